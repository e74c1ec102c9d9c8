using System;
using System.Runtime.InteropServices;

namespace FENVETIA.UI
{
    /// <summary>
    /// Win32 FLASHWINFO for user32 FlashWindowEx (MainWindow.FlashTaskbarOnce): the window to
    /// flash, what flashes (dwFlags, FLASHW_TRAY = 2 for the taskbar button only), how many times
    /// and at what rate (0 = the cursor blink rate).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
