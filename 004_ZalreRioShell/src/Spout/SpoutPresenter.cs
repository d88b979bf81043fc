using System.Drawing.Imaging;
using System.Runtime;
using Timer = System.Windows.Forms.Timer;

namespace ZalreRio.Shell.Spout;

public interface ISpoutNative : IDisposable
{
    SpoutStatus Open(nint targetWindow);
    void Close();
    SpoutStatus Present(string senderName);
    int LastNativeCode { get; }
}

internal enum SpoutNativeTrust { Unknown, Unsigned, UntrustedSignature, NotPinned, Verified }

internal interface ISpoutNativeExports : IDisposable
{
    uint AbiVersion();
    nint Open(nint targetWindow);
    int Connect(nint receiver, string senderName);
    int Present(nint receiver, out uint width, out uint height, out double cpuMs);
    int State(nint receiver);
    void Close(nint receiver);
}

public enum SpoutViewState { Waiting, Live, DeviceLost, Failed, Abandoned }

public enum SpoutStatus { Ok, NoSender, DeviceLost, Failed, NoFrame }
