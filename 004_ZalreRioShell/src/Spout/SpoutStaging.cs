/*
 * Loads a native Spout receiver library embedded in this assembly, checked against a pin file also
 * embedded here. TryLoad reads the pin, then gives SpoutNativeDependency.Prepare a factory for the
 * DLL stream, a cache folder under local application data, and a trust callback. On success it
 * binds the library's exports by name through NativeLibrary and wraps them as ISpoutNativeExports.
 * Every failure along the way is logged as a warning and returns null, so callers must treat null
 * as Spout being unavailable.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using PRIVIVIK;

namespace ZalreRio.Shell.Spout
{
    internal static class SpoutNativeLibrary
    {
        private const string PinResource = "ZalreRio.Shell.native.mbxspout.pin.json";
        private const string DllResource = "ZalreRio.Shell.native.mbxspout.dll";
        private static readonly Logger _log = ShellLog.GetLogger("Spout");

        /// <summary>
        /// Catches every exception, so a caller only ever sees a loaded export set or null.
        /// </summary>
        internal static ISpoutNativeExports TryLoad()
        {
            try
            {
                var assembly = typeof(SpoutNative).Assembly;
                var pin = ReadPin(assembly);
                var cacheRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalreRio",
                    "native");
                // A missing DLL resource throws from the factory, which ends in either the failure
                // branch or the catch below. Unsigned development builds are passed as not
                // allowed.
                var prepared = SpoutNativeDependency.Prepare(
                    () => assembly.GetManifestResourceStream(DllResource)
                        ?? throw new InvalidOperationException(
                            $"embedded resource {DllResource} was not found"),
                    cacheRoot,
                    pin,
                    allowUnsignedDevelopment: false,
                    evaluateTrust: path => EvaluateTrust(path, pin));
                if (!prepared.Success)
                {
                    Warn("mbxspout unavailable: {0}", prepared.Failure ?? "unknown failure");
                    return null;
                }

                return DynamicSpoutExports.Load(prepared.Path);
            }
            catch (Exception ex)
            {
                Warn("mbxspout unavailable: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Property names are matched case-insensitively. A missing resource throws, and so does a
        /// JSON literal null, which deserializes to null. Both reach the catch in TryLoad.
        /// </summary>
        private static SpoutNativePin ReadPin(Assembly assembly)
        {
            using (var resource = assembly.GetManifestResourceStream(PinResource)
                ?? throw new InvalidOperationException($"embedded resource {PinResource} was not found"))
            {
                return JsonSerializer.Deserialize<SpoutNativePin>(
                    resource,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidOperationException("embedded mbxspout pin is empty");
            }
        }

        /// <summary>
        /// A verified signature counts as Verified only when the pin has a non-blank thumbprint
        /// equal to the image's thumbprint. Both sides are run through NormalizeHex and compared
        /// ordinally. A blank pin or a mismatch downgrades the result to NotPinned. The other
        /// states map one to one, and anything unrecognised becomes Unknown.
        /// </summary>
        private static SpoutNativeTrust EvaluateTrust(string path, SpoutNativePin pin)
        {
            var trust = ImageTrust.Evaluate(path);
            if (trust.State == ImageTrustState.Verified)
            {
                if (string.IsNullOrWhiteSpace(pin.SignerThumbprintSha256)
                    || !string.Equals(
                        SpoutNativeDependency.NormalizeHex(trust.ThumbprintSha256),
                        SpoutNativeDependency.NormalizeHex(pin.SignerThumbprintSha256),
                        StringComparison.Ordinal))
                {
                    return SpoutNativeTrust.NotPinned;
                }
                return SpoutNativeTrust.Verified;
            }

            return trust.State switch
            {
                ImageTrustState.Unsigned => SpoutNativeTrust.Unsigned,
                ImageTrustState.UntrustedSignature => SpoutNativeTrust.UntrustedSignature,
                ImageTrustState.NotPinned => SpoutNativeTrust.NotPinned,
                _ => SpoutNativeTrust.Unknown,
            };
        }

        /// <summary>
        /// Warn is called from TryLoad's catch block, so a throwing logger would otherwise escape
        /// TryLoad despite that catch. Swallowing the error keeps the null-on-failure rule.
        /// </summary>
        private static void Warn(string format, params object[] args)
        {
            try { _log.Warn(format, args); } catch { }
        }

        /// <summary>
        /// Resolves all six exports in the constructor, so a library missing any one of them fails
        /// at load time rather than at first use.
        /// </summary>
        private sealed class DynamicSpoutExports : ISpoutNativeExports, IDisposable
        {
            private readonly IntPtr _library;
            private readonly AbiVersionDelegate _abiVersion;
            private readonly OpenDelegate _open;
            private readonly ConnectDelegate _connect;
            private readonly PresentDelegate _present;
            private readonly StateDelegate _state;
            private readonly CloseDelegate _close;
            private bool _disposed;

            /// <summary>
            /// All entry points use the Cdecl convention. Connect passes the sender name as a UTF-8
            /// string.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate uint AbiVersionDelegate();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate IntPtr OpenDelegate(IntPtr targetWindow);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int ConnectDelegate(
                IntPtr receiver,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string senderName);
            /// <summary>
            /// Reports the presented frame's width, height and CPU time through out parameters,
            /// alongside an int status.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int PresentDelegate(
                IntPtr receiver,
                out uint width,
                out uint height,
                out double cpuMs);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int StateDelegate(IntPtr receiver);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void CloseDelegate(IntPtr receiver);

            private DynamicSpoutExports(IntPtr library)
            {
                _library = library;
                _abiVersion = Export<AbiVersionDelegate>(library, "mbxspout_abi_version");
                _open = Export<OpenDelegate>(library, "mbxspout_open");
                _connect = Export<ConnectDelegate>(library, "mbxspout_connect");
                _present = Export<PresentDelegate>(library, "mbxspout_present");
                _state = Export<StateDelegate>(library, "mbxspout_state");
                _close = Export<CloseDelegate>(library, "mbxspout_close");
            }

            /// <summary>
            /// If binding an export throws, the module handle is freed before rethrowing, so a
            /// failed bind does not leave the library loaded.
            /// </summary>
            public static DynamicSpoutExports Load(string absolutePath)
            {
                var library = NativeLibrary.Load(absolutePath);
                try
                {
                    return new DynamicSpoutExports(library);
                }
                catch
                {
                    NativeLibrary.Free(library);
                    throw;
                }
            }

            public uint AbiVersion() => _abiVersion();

            public IntPtr Open(IntPtr targetWindow) => _open(targetWindow);

            public int Connect(IntPtr receiver, string senderName) => _connect(receiver, senderName);

            public int Present(IntPtr receiver, out uint width, out uint height, out double cpuMs) =>
                _present(receiver, out width, out height, out cpuMs);

            public int State(IntPtr receiver) => _state(receiver);

            public void Close(IntPtr receiver) => _close(receiver);

            /// <summary>
            /// The _disposed flag makes repeated calls harmless. After the library is freed, the
            /// stored delegates point into an unloaded module, so no member may be called after
            /// Dispose.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                NativeLibrary.Free(_library);
            }

            /// <summary>
            /// NativeLibrary.GetExport throws when the name is absent, which triggers the cleanup
            /// in Load.
            /// </summary>
            private static T Export<T>(IntPtr library, string name) where T : Delegate =>
                Marshal.GetDelegateForFunctionPointer<T>(
                    NativeLibrary.GetExport(library, name));
        }
    }

    /// <summary>
    /// An immutable description of a Spout sender. The constructor is internal, so only this
    /// assembly creates instances.
    /// </summary>
    public sealed class SpoutSenderInfo
    {
        internal SpoutSenderInfo(
            string name,
            uint width,
            uint height,
            uint dxgiFormat,
            uint shareHandle,
            string description)
        {
            Name = name;
            Width = width;
            Height = height;
            DxgiFormat = dxgiFormat;
            ShareHandle = shareHandle;
            Description = description;
        }

        public string Name { get; }
        public uint Width { get; }
        public uint Height { get; }
        public uint DxgiFormat { get; }
        public uint ShareHandle { get; }
        public string Description { get; }

        /// <summary>
        /// Leaves out the share handle and description. For example, name Cam, size 1920 by 1080
        /// and format 28 give "Cam 1920x1080 fmt=28".
        /// </summary>
        public override string ToString() =>
            $"{Name} {Width}x{Height} fmt={DxgiFormat}";
    }
}
