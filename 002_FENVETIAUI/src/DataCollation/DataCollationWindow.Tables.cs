/*
 * One part of the data collation window: the fixed tables of steps, set-aside reasons and picture
 * tabs, saving the current picture as a PNG file, and building the HTML tables used in the report.
 * It also holds a card, a table and their automation peer, so a screen reader meets each as a
 * named group rather than an anonymous panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using FENVETIA.Core.DataCollation;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.DataCollation;

/// <summary>A window that takes logs through a handful of named steps: bring them in, say what
/// each is, set aside what cannot be used, collate, analyse, see, report.</summary>
public sealed partial class DataCollationWindow : Window
{
    /// <summary>
    /// The invariant culture formats numbers the same whatever the user's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One entry per step, each pairing the enum value with its short name and a plain line saying
    /// what the step does.
    /// </summary>
    static readonly (CollationStep Step, string Name, string Says)[] Steps =
    [
        (CollationStep.Import,     "Import",      "Bring the logs in"),
        (CollationStep.Organise,   "Organise",    "Say what each one is"),
        (CollationStep.Validate,   "Validate",    "Set aside what cannot be used"),
        (CollationStep.Collate,    "Collate",     "Line them up, pair them"),
        (CollationStep.Analyse,    "Analyse",     "Figures and findings"),
        (CollationStep.Visualise,  "Visualise",   "See it"),
        (CollationStep.Present,    "Present",     "A report for others"),
    ];

    /// <summary>
    /// The last entry is the one that invites typed text instead of a fixed reason.
    /// </summary>
    static readonly string[] Reasons =
    [
        "Door open / loading samples", "Probe moved or handled", "Probe out of position",
        "Sensor fault", "Instrument maintenance or defrost", "Power cut", "Other — I'll type it",
    ];

    void SavePicture()
    {
        var bmp = CurrentPicture();
        // A null picture stops here with a status line, before any dialog opens.
        if (bmp == null) { Status("There is no picture to save: tick some channels first."); return; }
        // First throws if _visTab matches no key in VisTabs, so every tab key in use must have an
        // entry there.
        var what = VisTabs.First(t => t.Key == _visTab).Name;
        var dlg = new SaveFileDialog
        {
            Title = "Save the picture",
            Filter = "PNG picture (*.png)|*.png",
            FileName = SafeFile(_study.Name + " - " + what) + ".png",
            InitialDirectory = DefaultFolder()
        };
        // ShowDialog gives false or null on cancel or close, and then nothing is written.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file of that name, and the using block closes the
            // stream before the success notice.
            using (var f = File.Create(dlg.FileName)) png.Save(f);
            Notify.Success("Picture saved: " + Path.GetFileName(dlg.FileName), "Data Collation");
        }
        catch (Exception ex) { Fail("The picture could not be saved: " + ex.Message); }
    }

    /// <summary>
    /// SavePicture looks up Key against the current tab and puts Name into the suggested file name;
    /// Says is the tab's reading guide.
    /// </summary>
    static readonly (string Key, string Name, string Says)[] VisTabs =
    [
        ("time",   "Over time",        "Wheel = zoom, drag = zoom to a stretch, double-click = everything. Grey = set aside, amber = events, dotted = set-point, dashed red = limits."),
        ("events", "Events overlaid",  "Every event from its own start, as the change from the normal level. Dotted = each channel's event threshold: where the lines come back inside it, conditions are back to normal."),
        ("dist",   "Distributions",    "Box = middle half of the readings, whiskers = 5th to 95th percentile, ◆ = steady level, dotted = set-point, red = limits."),
        ("diff",   "Differences",      "A − B reading by reading for every comparison of logs taken at the same time. Dotted = no difference, dashed red = the allowed difference."),
    ];

    // ── The report's own table ────────────────────────────────────────────────────
    // One set of rules for every table in the report: a header rule under the first row, a rule
    // under each row, no borders marked by hand per column. A numeric column is lined at the
    // right because that is where a reading is read.
    internal static string ReportTable(string[] head, IEnumerable<string[]> rows, ISet<int> right = null)
    {
        // Header text goes through Enc, but row cells are appended as given, so callers may pass
        // markup and must encode plain text themselves. Rows are not padded to the header's width.
        // The right set holds zero-based column indexes: right = {2} sets the third cell of every
        // row right-aligned with no wrapping, and a null set leaves all cells left-aligned.
        var s = new System.Text.StringBuilder(
            "<table style=\"border-collapse:collapse;margin:4px 0 10px 0;font-size:13px\"><tr>");
        const string hd = "text-align:left;padding:4px 8px;border-bottom:1px solid #c9d1d9;background:#eef2f5;font-weight:600;vertical-align:bottom";
        const string rl = "padding:4px 8px;border-bottom:1px solid #e1e6ea;vertical-align:top";
        foreach (var h in head) s.Append($"<th style=\"{hd}\">{Enc(h)}</th>");
        s.Append("</tr>");
        foreach (var r in rows)
        {
            s.Append("<tr>");
            for (var i = 0; i < r.Length; i++)
                s.Append($"<td style=\"{(right != null && right.Contains(i) ? rl + ";text-align:right;white-space:nowrap" : rl)}\">{r[i]}</td>");
            s.Append("</tr>");
        }
        return s.Append("</table>").ToString();
    }
}

// A table or a card the screen reader can tell apart. A Grid by itself is anonymous; these two
// are named peers.
public sealed class DcCard : Border
{
    /// <summary>
    /// Reports a Group control type with the class name "DcCard".
    /// </summary>
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new DcElementPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, "DcCard");
}

public sealed class DcTable : Grid
{
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new DcElementPeer(this, System.Windows.Automation.Peers.AutomationControlType.Group, "DcTable");
}

/// <summary>
/// Returns whatever control type and class name it was built with. Both IsControlElementCore and
/// IsContentElementCore return true, so the element appears in the control and content views of the
/// automation tree.
/// </summary>
public sealed class DcElementPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
{
    readonly System.Windows.Automation.Peers.AutomationControlType _type;
    readonly string _className;

    public DcElementPeer(FrameworkElement owner, System.Windows.Automation.Peers.AutomationControlType type, string className)
        : base(owner) { _type = type; _className = className; }

    protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => _type;
    protected override string GetClassNameCore() => _className;
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
}
