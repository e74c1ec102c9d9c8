using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Embedded;

namespace FENVETIA.UI.Services;

/// <summary>
/// Opens links in the user's browser, or in the one embedded viewer when UseEmbedded is on
/// (the main window's OPEN toggle). Tracked opens are remembered so CloseAllOpened can close
/// them again; with CloseOnSwitch the previous external window closes when the next link opens.
/// </summary>
public static class UrlNavigationService
{
    public static bool UseEmbedded { get; set; }
    public static bool CloseOnSwitch { get; set; } = true;

    private static EmbeddedBrowserWindow _viewer;
    private static Process _last;
    private static readonly List<Process> _tracked = new();

    /// <summary>Open one link; <paramref name="refreshCaptions"/> puts the link in the
    /// viewer's caption (otherwise the caption is left as it was).</summary>
    public static void Open(string url, Window owner, bool refreshCaptions)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        url = WithScheme(url);
        if (UseEmbedded)
        {
            var v = Viewer(owner);
            v.Navigate(url, refreshCaptions ? url : v.TitleBlock.Text);
            if (refreshCaptions) v.Title = url;
            return;
        }
        // The window of the previous link is closed first when switching.
        if (CloseOnSwitch) CloseProcess(_last);
        _last = StartExternal(url);
    }

    /// <summary>Open a link and remember it for CloseAllOpened. A <paramref name="switching"/>
    /// open (one link, not a batch) closes the previous link's window first with CloseOnSwitch.</summary>
    public static void OpenTracked(string url, string label, bool switching = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        url = WithScheme(url);
        if (UseEmbedded)
        {
            string caption = string.IsNullOrWhiteSpace(label) ? url : label;
            var v = Viewer(null);
            v.Navigate(url, caption);
            v.Title = caption;
            return;
        }
        if (switching && CloseOnSwitch) { CloseProcess(_last); _last = StartExternal(url); return; }
        var p = StartExternal(url);
        if (p != null) _tracked.Add(p);
    }

    // An address typed without a scheme opens as https.
    private static string WithScheme(string url)
    {
        url = url.Trim();
        return url.Contains("://") ? url : "https://" + url;
    }

    /// <summary>Closes the embedded viewer and every tracked browser window still open;
    /// returns how many browser windows were closed.</summary>
    public static int CloseAllOpened()
    {
        try { _viewer?.ShutdownCompletely(); } catch { }
        _viewer = null;
        int closed = 0;
        if (_last != null && !_tracked.Contains(_last)) _tracked.Add(_last);
        _last = null;
        foreach (var p in _tracked)
            if (CloseProcess(p)) closed++;
        _tracked.Clear();
        return closed;
    }

    private static EmbeddedBrowserWindow Viewer(Window owner)
    {
        if (_viewer != null) { try { _viewer.Activate(); } catch { } return _viewer; }
        _viewer = new EmbeddedBrowserWindow { Owner = owner ?? Application.Current?.MainWindow };
        _viewer.Closed += (_, __) => _viewer = null;
        _viewer.Show();
        return _viewer;
    }

    // A link handed to an already-running browser gives no process (or one that exits at
    // once), so only a browser started for it can be closed later.
    private static Process StartExternal(string url)
    {
        try { return Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log("[UrlNavigation] open '" + url + "' failed: " + ex.Message); return null; }
    }

    private static bool CloseProcess(Process p)
    {
        if (p == null) return false;
        try { return !p.HasExited && p.CloseMainWindow(); }
        catch { return false; }
        finally { try { p.Dispose(); } catch { } }
    }
}
