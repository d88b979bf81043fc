using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MBXCast
{
    // Control.DeviceDpi and DpiChangedAfterParent are .NET 4.7 members that Mono's WinForms lacks. Only the
    // one-line methods below name them, so under Mono the MissingMethodException stays here: the DPI falls
    // back to the screen's, and the change event (which Mono never raises) is not subscribed.
    internal static class Dpi
    {
        internal static int Of(Control control)
        {
            try { return DeviceDpi(control); }
            catch (MissingMethodException) { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return (int)g.DpiX; }
        }

        internal static void OnChanged(Control control, EventHandler handler)
        {
            try { Subscribe(control, handler); }
            catch (MissingMethodException) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int DeviceDpi(Control control) => control.DeviceDpi;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Subscribe(Control control, EventHandler handler) => control.DpiChangedAfterParent += handler;
    }
}
