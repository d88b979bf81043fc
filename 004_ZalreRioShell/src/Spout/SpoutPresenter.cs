/*
 * Converts a native receiver's per-frame status into view states for a callback. It runs on a
 * Windows Forms timer, whose ticks run on the message-pumping thread. Only ISpoutNative is called:
 * Open on the window at construction and after each lost device, Present with the sender name on
 * each tick, and Close then Dispose on disposal.
 */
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

/// <summary>
/// Shows one Spout sender in a window: opens the receiver on the window's handle, presents a
/// frame on each timer tick and reports the view state as it changes. A sender that never
/// appears is abandoned after a while; a lost device is reopened once per loss.
/// </summary>
public sealed class SpoutPresenter : IDisposable
{
    private const int FrameMs = 33;
    /// <summary>
    /// Integer division gives 909 ticks, about 29.997 seconds at 33 ms per tick.
    /// </summary>
    private const int AbandonAfterTicks = 30_000 / FrameMs;
    private readonly ISpoutNative _native;
    private readonly string _sender;
    private readonly nint _window;
    private readonly Action<SpoutViewState> _changed;
    private readonly Timer _timer = new() { Interval = FrameMs };
    /// <summary>
    /// Only a good frame resets this count.
    /// </summary>
    private int _waitingTicks;

    public SpoutPresenter(ISpoutNative native, string sender, nint window, Action<SpoutViewState> changed)
    {
        _native = native;
        _sender = sender;
        _window = window;
        _changed = changed;
        _timer.Tick += (_, _) => Tick();
        // A failed open notifies the callback from inside the constructor. A successful open sets
        // Waiting, which already equals State, so no callback fires.
        if (_native.Open(_window) != SpoutStatus.Ok) Set(SpoutViewState.Failed);
        else { Set(SpoutViewState.Waiting); _timer.Start(); }
    }

    public SpoutViewState State { get; private set; } = SpoutViewState.Waiting;

    private void Tick()
    {
        switch (_native.Present(_sender))
        {
            case SpoutStatus.Ok:
                _waitingTicks = 0;
                Set(SpoutViewState.Live);
                break;
            case SpoutStatus.NoSender:
            case SpoutStatus.NoFrame:
                // While Live, short-circuiting skips the increment and only drops back to Waiting.
                // Otherwise the 909th frameless tick stops the timer and abandons.
                if (State != SpoutViewState.Live && ++_waitingTicks >= AbandonAfterTicks) { _timer.Stop(); Set(SpoutViewState.Abandoned); }
                else if (State == SpoutViewState.Live) Set(SpoutViewState.Waiting);
                break;
            case SpoutStatus.DeviceLost:
                Set(SpoutViewState.DeviceLost);
                // A successful reopen keeps ticking, with State still DeviceLost until the next
                // good frame.
                if (_native.Open(_window) != SpoutStatus.Ok) { _timer.Stop(); Set(SpoutViewState.Failed); }
                break;
            default:
                _timer.Stop();
                Set(SpoutViewState.Failed);
                break;
        }
    }

    private void Set(SpoutViewState state)
    {
        // Repeats are dropped, except Failed, which is reported every time.
        if (state == State && state != SpoutViewState.Failed) return;
        State = state;
        _changed(state);
    }

    public void Dispose()
    {
        // Disposing the timer first stops ticks before the receiver is closed and released.
        _timer.Dispose();
        _native.Close();
        _native.Dispose();
    }
}
