using System;
using System.Diagnostics;
using System.Windows;

namespace FENVETIA.UI.Embedded;

/// <summary>
/// Application guide / browser window. The .xaml file declares TitleBlock, OpenExtBtn, CloseBtn
/// and Web (the WebView2) as named children; <see cref="Navigate"/> sets the title and the page.
/// </summary>
public partial class EmbeddedBrowserWindow
{
    /// <summary>
    /// Closing the window here is the fallback when the WebView2 runtime can't start, so the rest
    /// of the app keeps working.
    /// </summary>
    public EmbeddedBrowserWindow()
    {
        InitializeComponent();

        // Fire-and-forget WebView2 init — the control loads its CoreWebView2 lazily; we want the
        // user to see the guide as soon as it opens.
        Loaded += async (_, _) =>
        {
            try
            {
                if (Web.CoreWebView2 == null)
                    await Web.EnsureCoreWebView2Async();
            }
            catch
            {
                // WebView2 runtime missing — close the window; the main app keeps working.
                Close();
            }
        };

        OpenExtBtn.Click += (_, _) =>
        {
            try
            {
                // Source is null before any navigation, and after cleanup it points at
                // about:blank. In the null case nothing is launched.
                var url = Web.Source?.AbsoluteUri;
                if (!string.IsNullOrWhiteSpace(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        };
        CloseBtn.Click += (_, _) => Close();
    }

    // Hard media teardown: hiding the window does NOT stop an HTML5 <video>/<audio> element
    // or the WebView2 media renderer process. We pause every media element via script, then
    // navigate to about:blank to retire the page and dispose the control.
    private bool _cleanupDone;

    private void CleanupWebView()
    {
        // CleanupWebView runs from both ShutdownCompletely and OnClosing, and Close() in
        // ShutdownCompletely raises OnClosing. This flag makes the second call return early, so
        // the script, navigation and Dispose happen once.
        if (_cleanupDone) return;
        _cleanupDone = true;
        try { Web.Visibility = Visibility.Collapsed; } catch { }              // visual stop immediately
        try
        {
            // Pause + drop every <video>/<audio> element first (kills ongoing playback).
            Web.CoreWebView2?.ExecuteScriptAsync(
                "(function(){try{document.querySelectorAll('video,audio')" +
                ".forEach(function(m){try{m.pause();}catch(e){}try{m.src='';}catch(e){}" +
                "try{m.removeAttribute('src');}catch(e){}try{if(m.load) m.load();}catch(e){}});}" +
                "catch(e){};})();");
        }
        catch { }
        // The pause script above is not awaited, so this navigation is issued straight after it.
        try { Web.CoreWebView2?.Navigate("about:blank"); } catch { }          // retire the loaded page
        try { Web.Dispose(); } catch { }                                       // final release
    }

    /// <summary>Application quit path: tear down media/WebView and close the window so no page
    /// audio survives the app.</summary>
    public void ShutdownCompletely()
    {
        CleanupWebView();
        // Close() raises OnClosing, which calls CleanupWebView again. The guard flag makes that
        // call a no-op.
        try { Close(); } catch { }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        CleanupWebView();            // user closed via X / alt-F4 — same teardown
        base.OnClosing(e);
    }

    /// <summary>Navigate the guide to a URL with a descriptive title.</summary>
    public void Navigate(string url, string title)
    {
        TitleBlock.Text = title ?? "";
        try
        {
            // Before CoreWebView2 exists, setting Source queues the page for when initialisation
            // finishes. A relative or malformed url makes new Uri throw; the title is still set.
            if (Web.CoreWebView2 != null)
                Web.CoreWebView2.Navigate(url);
            else
                Web.Source = new Uri(url);
        }
        catch { }
    }
}
