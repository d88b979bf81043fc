using System;
using System.Runtime.InteropServices;

namespace ZalreRio.REST.ARiA
{
    /// <summary>user32 calls ARiA and the restart use (Windows only).</summary>
    internal static class AriaNativeMethods
    {
        public const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
