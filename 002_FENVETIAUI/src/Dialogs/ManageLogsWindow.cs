/*
 * Picks icons for the log manager's grids and holds saved-log rows: EventIconConverter maps event
 * text to a pack URI string, PackIconConverter turns such a URI string into a bitmap, and
 * SavedLogRow carries one saved file's display fields.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using FENVETIA.Core;

namespace FENVETIA.UI.Dialogs  {

// Dynamic icon for the Log Events grid.
public sealed class EventIconConverter : IValueConverter
{
    const string Root = "pack://application:,,,/Assets/Icons/ManageLogs/";
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value becomes empty text, and lowercasing makes every match below
        // case-insensitive.
        string evt = (value as string ?? "").ToLowerInvariant();
        string nm;
        // Tests run in order and the first match wins, so "logging enabled, backup created" gets
        // the green dot.
        if (evt.Contains("logging activated") || evt.Contains("logging enabled"))
            nm = "green_status_dot_32.png";
        else if (evt.Contains("backup created") || evt.Contains("checkpoint"))
            nm = "backup_created_event_32.png";
        else if (evt.Contains("search ran"))
            nm = "search_event_32.png";
        else if (evt.Contains("saved to cimadb"))
            nm = "log_saved_cloud_32.png";
        else if (evt.Contains("clipboard"))
            nm = "clipboard_event_32.png";
        else if (evt.Contains("restored") || evt.Contains("renamed") ||
                 evt.Contains("exported") || evt.Contains("deleted") || evt.Contains("cleared"))
            nm = "logging_event_folder_32.png";
        else
            nm = "logging_event_folder_32.png";
        // Yields URI text, not an image; "Search ran" gives Root plus search_event_32.png, and
        // unmatched text gets the folder icon.
        return Root + nm;
    }
    /// <summary>
    /// Both converters are one-way, so edits never flow back to the source.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

// Search-result icon: the pack URI in GrepResultRow.FoundIcon becomes the image it names. Empty
// text, or an icon the build does not carry, shows no image.
public sealed class PackIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string uri || uri.Length == 0) return null;
        // Malformed URI text is caught here too.
        try { return new System.Windows.Media.Imaging.BitmapImage(new Uri(uri)); }
        catch { return null; }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

// A saved-log file row.
public sealed class SavedLogRow
{
    public string Path { get; set; } = "";
    public string When { get; set; } = "";         // display date
    public DateTime WhenUtc { get; set; }
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// Rows with no session show a dash.
    /// </summary>
    public string Session { get; set; } = "—";
    public string Status { get; set; } = "Saved";
    public string Size { get; set; } = "";
}
}
