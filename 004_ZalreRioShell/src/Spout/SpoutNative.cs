/*
 * Loads a native receiver library on first use, checks its ABI major version, and drives one
 * receiver for a target window. Open creates the receiver. Present connects it to a named sender
 * when the name changes, pulls a frame and turns the native results into SpoutStatus values. Close
 * and Dispose release the receiver before the library. Every public call catches exceptions and
 * reports failure both as a status and through LastNativeCode.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalreRio.Shell.Spout;

/// <summary>
/// <c>mbxspout.dll</c> adapter.
/// </summary>
public sealed class SpoutNative : ISpoutNative
{
    internal const uint RequiredAbiMajor = 1;

    /// <summary>
    /// Called at most once per successful load, because EnsureExports caches the result; the public
    /// constructor passes SpoutNativeLibrary.TryLoad.
    /// </summary>
    private readonly System.Func<ISpoutNativeExports> _exportsFactory;
    private ISpoutNativeExports? _exports;
    private SpoutReceiverHandle? _receiver;
    /// <summary>
    /// Sender the receiver last connected to; null after any open or reopen, so Present connects
    /// again.
    /// </summary>
    private string? _connectedSender;
    private IntPtr _targetWindow;
    private bool _disposed;

    private static readonly Logger _log = ShellLog.GetLogger("Spout");

    public SpoutNative()
        : this(SpoutNativeLibrary.TryLoad)
    {
    }

    internal SpoutNative(System.Func<ISpoutNativeExports> exportsFactory)
    {
        _exportsFactory = exportsFactory ?? throw new System.ArgumentNullException(nameof(exportsFactory));
    }

    /// <summary>
    /// This is 0 after success and 3 after any Fail; otherwise it holds the native state code read
    /// by the last Present.
    /// </summary>
    public int LastNativeCode { get; private set; }
    internal uint LoadedAbiVersion { get; private set; }

    public SpoutStatus Open(IntPtr targetWindow)
    {
        try
        {
            if (_disposed || !EnsureExports()) return Fail();
            // Releases any earlier receiver first, so reopening replaces the native handle instead
            // of leaking it.
            Close();
            _targetWindow = targetWindow;
            IntPtr receiver = _exports!.Open(targetWindow);
            if (receiver == IntPtr.Zero) return Fail();
            // The handle calls the library's close export when disposed or finalized.
            _receiver = new SpoutReceiverHandle(receiver, _exports.Close);
            _connectedSender = null;
            LastNativeCode = 0;
            return SpoutStatus.Ok;
        }
        catch (System.Exception ex)
        {
            Warn("native open failed: {0}", ex.Message);
            return Fail();
        }
    }

    public SpoutStatus Present(string senderName)
    {
        try
        {
            if (_disposed || _exports is null || _receiver is null || _receiver.IsInvalid
                || _receiver.IsClosed)
                return Fail();

            string? sender = string.IsNullOrWhiteSpace(senderName) ? null : senderName;
            if (sender is null && _connectedSender is not null)
            {
                // Recreate the receiver to drop the current sender.
                _receiver.Dispose();
                IntPtr replacement = _exports.Open(_targetWindow);
                // If reopening fails the receiver stays null, so every later Present fails until
                // Open is called again.
                if (replacement == IntPtr.Zero)
                {
                    _receiver = null;
                    return Fail();
                }
                _receiver = new SpoutReceiverHandle(replacement, _exports.Close);
                _connectedSender = null;
            }
            // Connect runs only when the name differs ordinally from the cached one, so "Cam"
            // after "cam" reconnects while a repeated "Cam" does not; a native result other than 1
            // fails and leaves the cache unchanged.
            if (sender is not null
                && !string.Equals(sender, _connectedSender, StringComparison.Ordinal))
            {
                if (_exports.Connect(_receiver.DangerousGetHandle(), sender) != 1)
                    return Fail();
                _connectedSender = sender;
            }
            // A result of 1 means a frame arrived; the three out values are discarded.
            int result = _exports.Present(
                _receiver.DangerousGetHandle(), out _, out _, out _);
            if (result == 1)
            {
                LastNativeCode = 0;
                return SpoutStatus.Ok;
            }

            // Otherwise the native state decides: result 0 with state 0 is NoFrame, else MapState
            // turns 1 into NoSender, 2 into DeviceLost and unknown codes into Failed.
            int state = _exports.State(_receiver.DangerousGetHandle());
            LastNativeCode = state;
            return result == 0 && state == 0 ? SpoutStatus.NoFrame : MapState(state);
        }
        catch (System.Exception ex)
        {
            Warn("native present failed: {0}", ex.Message);
            return Fail();
        }
    }

    public void Close()
    {
        try
        {
            _receiver?.Dispose();
        }
        catch (System.Exception ex)
        {
            Warn("native close failed: {0}", ex.Message);
        }
        finally
        {
            _receiver = null;
            _connectedSender = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Receivers go first because releasing them calls into the library that is disposed next.
        Close();
        try
        {
            _exports?.Dispose();
        }
        catch (System.Exception ex)
        {
            Warn("native library release failed: {0}", ex.Message);
        }
        finally
        {
            _exports = null;
        }
    }

    private bool EnsureExports()
    {
        if (_exports is not null) return true;
        ISpoutNativeExports? created = null;
        try
        {
            created = _exportsFactory();
            if (created is null) return false;
            uint abi = created.AbiVersion();
            // Only the upper 16 bits are compared: 0x00010005 gives 1 and is kept, while
            // 0x00020000 gives 2 and is disposed.
            if ((abi >> 16) != RequiredAbiMajor)
            {
                Warn("mbxspout ABI 0x{0:X8} is incompatible; major {1} is required",
                    abi, RequiredAbiMajor);
                created.Dispose();
                return false;
            }
            LoadedAbiVersion = abi;
            _exports = created;
            return true;
        }
        catch (System.Exception ex)
        {
            Warn("mbxspout load failed: {0}", ex.Message);
            // _exports stays null on failure, so the next Open tries the factory again.
            try { created?.Dispose(); } catch { }
            return false;
        }
    }

    private SpoutStatus Fail()
    {
        LastNativeCode = 3; // FAILED
        return SpoutStatus.Failed;
    }

    private static SpoutStatus MapState(int state) => state switch
    {
        0 => SpoutStatus.Ok,
        1 => SpoutStatus.NoSender,
        2 => SpoutStatus.DeviceLost,
        _ => SpoutStatus.Failed,
    };

    private static void Warn(string format, params object[] args)
    {
        try { _log.Warn(format, args); }
        catch { }
    }

    private sealed class SpoutReceiverHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly System.Action<IntPtr> _close;

        public SpoutReceiverHandle(IntPtr receiver, System.Action<IntPtr> close)
            : base(true)
        {
            _close = close;
            SetHandle(receiver);
        }

        /// <summary>
        /// Errors from the native close are swallowed and true is returned, so the handle always
        /// counts as released.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            try { _close(handle); }
            catch { }
            return true;
        }
    }
}
