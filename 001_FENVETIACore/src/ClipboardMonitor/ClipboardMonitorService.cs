using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace FENVETIA.Core.ClipboardMonitor
{
    /// <summary>
    /// Raises <see cref="ClipboardChanged"/> each time the system clipboard changes. A hidden
    /// message-only window receives WM_CLIPBOARDUPDATE through AddClipboardFormatListener; when
    /// that cannot be registered and the Win32 fallback is enabled, the window joins the
    /// clipboard viewer chain instead (WM_DRAWCLIPBOARD). Create it on a WPF dispatcher thread:
    /// the event is raised on that thread.
    /// </summary>
    public sealed class ClipboardMonitorService : IDisposable
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private const int WM_DRAWCLIPBOARD = 0x0308;
        private const int WM_CHANGECBCHAIN = 0x030D;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);
        [DllImport("user32.dll")] private static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly HwndSource _source;
        private readonly bool _listener;
        private readonly bool _viewer;
        private IntPtr _nextViewer;
        // Joining the viewer chain delivers one WM_DRAWCLIPBOARD for what is already on the
        // clipboard; with suppressInitially it is not reported as a change.
        private bool _skipNext;
        private bool _disposed;

        public event EventHandler ClipboardChanged;

        public ClipboardMonitorService(bool enableWin32Fallback = false, bool suppressInitially = true)
        {
            _source = new HwndSource(new HwndSourceParameters("FENVETIA.ClipboardMonitor")
            {
                ParentWindow = HWND_MESSAGE, WindowStyle = 0, Width = 0, Height = 0
            });
            _source.AddHook(WndProc);
            _listener = AddClipboardFormatListener(_source.Handle);
            if (!_listener && enableWin32Fallback)
            {
                _skipNext = suppressInitially;
                _viewer = true;
                _nextViewer = SetClipboardViewer(_source.Handle);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_CLIPBOARDUPDATE:
                    ClipboardChanged?.Invoke(this, EventArgs.Empty);
                    handled = true;
                    break;
                case WM_DRAWCLIPBOARD:
                    if (_skipNext) _skipNext = false;
                    else ClipboardChanged?.Invoke(this, EventArgs.Empty);
                    // Every viewer passes the message on to the next one in the chain.
                    if (_nextViewer != IntPtr.Zero) SendMessage(_nextViewer, msg, wParam, lParam);
                    handled = true;
                    break;
                case WM_CHANGECBCHAIN:
                    // A viewer leaving the chain: relink past it, or pass the news on.
                    if (wParam == _nextViewer) _nextViewer = lParam;
                    else if (_nextViewer != IntPtr.Zero) SendMessage(_nextViewer, msg, wParam, lParam);
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_listener) RemoveClipboardFormatListener(_source.Handle);
            if (_viewer) ChangeClipboardChain(_source.Handle, _nextViewer);
            _source.RemoveHook(WndProc);
            _source.Dispose();
        }
    }
}
