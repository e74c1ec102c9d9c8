/*
 * Partial of MainWindow holding small helpers and data types: a sidebar-width dependency property,
 * a play-id pattern, a format set, a GIF frame-delay reader, and the save-notice bar.
 * ShowSaveNotice sets the text and colour, then starts one lazily created DispatcherTimer whose
 * tick hides the bar; ClearSaveNotice stops that timer and hides the bar at once. It also reads
 * the first clipboard file name and defines the queue and session rows.
 */
using FENVETIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using FENVETIA.Core;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Validation;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Services;
using WpfClipboard = System.Windows.Clipboard;
using WpfApp = System.Windows.Application;
using WpfIDataObject = System.Windows.IDataObject;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Threading;
using System.Buffers;
using Microsoft.Win32;














namespace FENVETIA.UI;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// A dependency property can be the target of a WPF animation; it defaults to 0.0, and every
    /// change calls OnAnimatedSidebarWidthChanged.
    /// </summary>
    public static readonly DependencyProperty AnimatedSidebarWidthProperty = DependencyProperty.Register(
        nameof(AnimatedSidebarWidth),
        typeof(double),
        typeof(MainWindow),
        new PropertyMetadata(0.0, OnAnimatedSidebarWidthChanged));

    // --- Constants & Static Fields ---
    /// <summary>
    /// Matches ids such as "p3_slot_12", with the first number in group 1 and the second in group
    /// 2.
    /// </summary>
    private static readonly Regex PlayIdRx = new(@"^p(\d+)_slot_(\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// The comparer is case-insensitive, so "png" and "Png" both match "PNG".
    /// </summary>
    private static readonly HashSet<string> TitleChoiceFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "TXT", "RTF", "HTML", "PNG", "BMP", "JPEG", "GIF", "SVG", "PDF", "FILECOLLECTION"
    };

    // --- Helper Methods ---
    internal static TimeSpan GetGifDelay(System.Windows.Media.Imaging.BitmapFrame f)
    {
        // Metadata queries can throw, so any error falls through to the 100 ms default.
        try
        {
            // The GIF delay is stored in hundredths of a second: d = 5 gives 50 ms; a zero or
            // missing delay uses the default.
            if (f.Metadata is System.Windows.Media.Imaging.BitmapMetadata m &&
                m.GetQuery("/grctlext/Delay") is ushort d && d > 0) return TimeSpan.FromMilliseconds(d * 10);
        }
        catch { }
        return TimeSpan.FromMilliseconds(100);
    }

    private void SaveNoticeTimer_Tick(object? s, EventArgs e)
    {
        // Returning before Stop leaves the timer running, so the check repeats each interval until
        // the pointer leaves the bar.
        if (SaveNoticeBar.IsMouseOver) return;
        _saveNoticeTimer?.Stop();
        SaveNoticeBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Explains a save's outcome under the Save button, coloured by its kind. A sticky notice
    /// stays until the next save clears it; any other hides after SaveNoticeSeconds.
    /// </summary>
    private void ShowSaveNotice(string message, NoticeKind kind, bool sticky = false)
    {
        SaveNoticeText.Text = message;
        SaveNoticeText.Foreground = kind switch
        {
            NoticeKind.Success => Notice.SuccessBrush,
            NoticeKind.Warning => Notice.WarningBrush,
            NoticeKind.Error => Notice.ErrorBrush,
            _ => Notice.InfoBrush
        };
        SaveNoticeBar.Visibility = Visibility.Visible;
        // Stopping first makes a new notice restart the full countdown instead of inheriting the
        // old one; a sticky notice leaves the timer stopped.
        _saveNoticeTimer?.Stop();
        if (sticky) return;
        // The timer is built once, so the Tick handler is attached only once and never fires twice
        // per interval.
        if (_saveNoticeTimer == null)
        {
            _saveNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SaveNoticeSeconds) };
            _saveNoticeTimer.Tick += SaveNoticeTimer_Tick;
        }
        _saveNoticeTimer.Start();
    }

    private void ClearSaveNotice()
    {
        _saveNoticeTimer?.Stop();
        SaveNoticeText.Text = "";
        SaveNoticeBar.Visibility = Visibility.Collapsed;
    }

    private void UpdateSessionBoxAppearance()
    {
        // A resource reference, unlike a fixed brush, follows later changes to the named resource;
        // read-only selects the disabled background key.
        SessionBox.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, SessionBox.IsReadOnly ? "Kt.Input.DisabledBg" : "Kt.Input.Bg");
    }


    /// <summary>
    /// Returns the name, without extension, of the first file in the clipboard's file drop list (if any).
    /// </summary>
    internal static string? TryGetClipboardFileDropList()
    {
        try
        {
            // Clipboard access can throw while another process holds it; the catch turns that into
            // a null result.
            if (WpfClipboard.ContainsFileDropList())
            {
                var drop = System.Windows.Clipboard.GetFileDropList();
                // Only the first dropped path is used; an empty list returns null.
                if (drop is { Count: > 0 })
                    return System.IO.Path.GetFileNameWithoutExtension(drop[0]);
            }
        }
        catch { /* clipboard locked by another process */ }
        return null;
    }
    public sealed class QueueEntry
    {
        public int Page { get; init; }
        public int Slot { get; init; }
        /// <summary>
        /// Nullable, so an entry can exist without a clip id.
        /// </summary>
        public long? ClipId { get; init; }
        public string Display { get; init; } = "";
        public string Summary { get; init; } = "";
        public string Format { get; init; } = "";
    }



    public class SessionDisplayItem
    {
        public string SessionName { get; set; } = "";
        public int PageCount { get; set; }
        public int TotalItems { get; set; }
        public int IncompletePages { get; set; }
        public string Format { get; set; } = "";
        /// <summary>
        /// SessionName "A", 3 pages, 10 items, 2 incomplete gives "A (3 page(s), 10 item(s), 2
        /// incomplete)"; with 0 incomplete it gives "A (3 page(s), 10 item(s))".
        /// </summary>
        public string DisplayText =>
            $"{SessionName} ({PageCount} page(s), {TotalItems} item(s)"
            + (IncompletePages > 0 ? $", {IncompletePages} incomplete)" : ")");
    }
}
