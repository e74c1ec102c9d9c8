/*
 * Builds the Collate page and handles its exports. The page shows a timeline of each log's time
 * span with its set-aside ranges and event marks, an editable list of channel comparisons, a table
 * of the events found, and buttons that save or copy CSV tables. Comparison edits change `_study`
 * directly and then call `Changed()`. Most of them also rebuild the page with
 * `GoTo(CollationStep.Collate)`; the tolerance box is the exception and does not rebuild. The
 * comparison results and event rows come from `_result`, read once when the page is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FENVETIA.Core.DataCollation;

namespace FENVETIA.UI.DataCollation;

// COLLATE. Line the logs up in time, show what is left aside, and turn the events into tables
// that an analyst can pivot: one row per reading (log, location, channel, time, value, and why a
// row was not used) is the shape Excel, R, Python and Prism all read directly.
public sealed partial class DataCollationWindow
{
    private FrameworkElement BuildCollatePage()
    {
        // A snapshot of the result at build time. The export buttons below read the `_result`
        // field when clicked, so they use whatever result is current at that moment.
        var result = _result;
        var root = new StackPanel();
        root.Children.Add(H("Line the logs up", 18));

        // --------- 1. THE TIMELINE ---------
        var lineCard = new StackPanel();
        lineCard.Children.Add(H("When each log ran"));
        lineCard.Children.Add(Dim("Logs that overlap in time can be compared reading by reading; the others are compared by their steady levels. Grey = set aside, amber marks = events."));
        var timeline = new TimelineView { Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(timeline, "DcTimeline");
        // Colours cycle through the palette in dataset order. With a six-colour palette, the
        // seventh log wraps back to the first colour.
        int colourIx = 0;
        // `Start` and `End` come from the first and last times of each series, so every series
        // needs at least one reading. Only active exclusions are drawn as grey. They must either
        // cover every channel (an empty `Channel`) or belong to a log with exactly one included
        // channel, where excluding that channel sets the whole log aside.
        timeline.SetData(_study.Datasets.Select(d => new TimelineView.Row
        {
            Label = d.ShortName,
            Start = d.Series.T[0],
            End = d.Series.T[^1],
            Colour = TraceChart.Palette[colourIx++ % TraceChart.Palette.Length],
            Aside = d.Exclusions.Where(e => (e.Active && e.Channel.Length == 0) ||
                                            (e.Active && d.Included.Count() == 1))
                  .Select(e => (e.From, e.To)).ToList(),
            Events = result.Events.Where(e => ReferenceEquals(e.Dataset, d)).Select(e => e.Start).ToList()
        }));
        lineCard.Children.Add(timeline);
        root.Children.Add(Card(lineCard));

        // --------- 2. COMPARISONS ---------
        var compCard = new StackPanel();
        var addBar = new DockPanel();
        var bar1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Puts the list back into automatic mode and rebuilds the page. Every manual edit below
        // sets `ComparisonsAuto` to false again.
        bar1.Children.Add(Btn("Suggest again", "Replace the list with Kolate's suggestion", "DcCmpSuggest", () =>
        {
            _study.ComparisonsAuto = true;
            Changed();
            GoTo(CollationStep.Collate);
        }));
        // The right-docked buttons must be added before the heading, because a `DockPanel`'s last
        // child fills the remaining space by default.
        DockPanel.SetDock(bar1, Dock.Right);
        addBar.Children.Add(bar1);
        addBar.Children.Add(H($"Comparisons ({_study.Comparisons.Count})"));
        compCard.Children.Add(addBar);
        compCard.Children.Add(Dim("Pairs of channels set side by side in Analyse and Visualise. Give an allowed difference to judge a pair (for example ±0.5 °C between two shelves); leave it empty to describe it."));

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        // The six columns are: first channel, "vs", second channel, how the pair was compared,
        // allowed difference, and the remove button.
        foreach (var w in new double[] { 300, 30, 300, 150, 120, 40 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        int gr = 0, ix = 0;
        // Iterates over a copy, so the live list can change without breaking this loop.
        foreach (var cmp in _study.Comparisons.ToList())
        {
            var ra = _study.Resolve(cmp.A);
            var rb = _study.Resolve(cmp.B);
            // A comparison whose channel reference no longer resolves gets no row. Both `gr` and
            // `ix` count only the rows actually drawn, so automation ids follow the displayed
            // position.
            if (ra is null || rb is null) continue;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tA = Txt(_study.LabelOf(ra.Value.d, ra.Value.ch)); tA.VerticalAlignment = VerticalAlignment.Center; Grid.SetRow(tA, gr); grid.Children.Add(tA);
            var tX = Dim("vs"); tX.VerticalAlignment = VerticalAlignment.Center; Grid.SetRow(tX, gr); Grid.SetColumn(tX, 1); grid.Children.Add(tX);
            var tB = Txt(_study.LabelOf(rb.Value.d, rb.Value.ch)); tB.VerticalAlignment = VerticalAlignment.Center; Grid.SetRow(tB, gr); Grid.SetColumn(tB, 2); grid.Children.Add(tB);

            // What the comparison found, when the study has been collated.
            var res = result.Comparisons.FirstOrDefault(x => ReferenceEquals(x.Comparison, cmp));
            // Results are matched to comparisons by reference. A comparison added since the last
            // collation has no match and shows "not enough readings".
            string how = res is null ? "not enough readings" : (res.Paired ? "reading by reading" : "steady levels");
            var tHow = Dim(how); tHow.FontSize = 11.5; tHow.VerticalAlignment = VerticalAlignment.Center; Grid.SetRow(tHow, gr); Grid.SetColumn(tHow, 3); grid.Children.Add(tHow);

            // An optional allowed difference; empty = describe only.
            var tol = Box(N(cmp.Tolerance), 70, $"DcCmp_{ix}_Tol", "Allowed difference", $"Allowed difference (±, {ra.Value.ch.Unit}); empty = describe only");
            var cmpRef = cmp;
            tol.TextChanged += (_, _) =>
            {
                var (ok, value) = ParseNum(tol.Text);
                // Text that does not parse leaves the previous tolerance in place.
                if (!ok) { Status("“" + tol.Text + "” is not a number."); return; }
                // "0.5" is stored as 0.5, while "0" or "-2" clear the tolerance, so the pair is
                // only described. The page is not rebuilt here, so the box keeps focus and the
                // "how" column is not refreshed.
                cmpRef.Tolerance = value.HasValue && value.Value > 0 ? Math.Abs(value.Value) : null;
                _study.ComparisonsAuto = false;
                Changed();
            };

            var tolRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            tolRow.Children.Add(Lbl("±"));
            tolRow.Children.Add(tol);
            Grid.SetRow(tolRow, gr); Grid.SetColumn(tolRow, 4); grid.Children.Add(tolRow);

            // Remove this comparison only.
            var rm = Btn("✕", "Remove this comparison", $"DcCmp_{ix}_Remove", () =>
            {
                _study.Comparisons.Remove(cmpRef);
                _study.ComparisonsAuto = false;
                Changed();
                GoTo(CollationStep.Collate);
            });
            rm.MinWidth = 30;
            Grid.SetRow(rm, gr); Grid.SetColumn(rm, 5); grid.Children.Add(rm);
            gr++;

            ix++;
        }
        // The grid is added only when at least one comparison was drawn.
        if (gr == 0) compCard.Children.Add(Dim("No comparisons yet.")); else compCard.Children.Add(grid);

        // Add a comparison: two pickers over the channels still in play.
        var add = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        add.Children.Add(Lbl("Compare"));
        var pickA = ChannelPicker("DcCmpAddA");
        var pickB = ChannelPicker("DcCmpAddB");
        add.Children.Add(pickA);
        add.Children.Add(Lbl("with"));
        add.Children.Add(pickB);
        add.Children.Add(Btn("Add", "Add this comparison", "DcCmpAdd", () =>
        {
            // Does nothing when either picker has no selection, for example when no channels are
            // in play.
            if (pickA.SelectedItem is not ComboBoxItem ca || pickB.SelectedItem is not ComboBoxItem cb) return;
            // The tags are reference strings built by `Study.Ref`, so comparing the strings
            // identifies the same channel.
            string ra = (string)ca.Tag, rb = (string)cb.Tag;
            if (ra == rb) { Status("Pick two different channels."); return; }
            var da = _study.Resolve(ra);
            var db = _study.Resolve(rb);
            // Units are checked only when both references resolve.
            if (da is not null && db is not null && da.Value.ch.Unit != db.Value.ch.Unit)
            {
                Status($"Those two channels have different units ({da.Value.ch.Unit}, {db.Value.ch.Unit}): only like with like can be compared.");
                return;
            }
            // The duplicate check ignores order: A–B counts the same as B–A.
            if (_study.Comparisons.Any(c => (c.A == ra && c.B == rb) || (c.A == rb && c.B == ra)))
            {
                Status("That comparison is already in the list.");
                return;
            }
            _study.Comparisons.Add(new Comparison { A = ra, B = rb });
            _study.ComparisonsAuto = false;
            Changed();
            GoTo(CollationStep.Collate);
        }));
        compCard.Children.Add(add);
        root.Children.Add(Card(compCard));

        // --------- 3. EVENTS ---------
        var evCard = new StackPanel();
        evCard.Children.Add(H($"Events found ({result.Events.Count})"));
        evCard.Children.Add(Dim("A channel leaving its normal level by more than its threshold (set in Organise, or worked out from the noise); channels of one log moving together are one event, such as a door opening. Back to normal = every channel back within its threshold."));
        var evTable = new DcTable { Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(evTable, "DcEvents");
        if (result.Events.Count == 0)
        {
            evCard.Children.Add(Dim("No events: every channel stayed near its normal level."));
        }
        else
        {
            // Only the first 300 events become rows. The log name is left blank when the study has
            // a single log, and any direction other than "drop" or "rise" is shown as "mixed".
            var rows = result.Events.Take(300).Select(e => new[]
            {
                _study.Datasets.Count > 1 ? e.Dataset.ShortName : "",
                e.Number.ToString(),
                e.Start.ToString("dd/MM HH:mm:ss"),
                e.Direction == "drop" ? "drop" : e.Direction == "rise" ? "rise" : "mixed",
                string.Join(", ", e.Parts.Select(pp => $"{pp.Name} {TraceChart.Num(pp.Peak)} {pp.Unit}")),
                e.AllRecovered ? Dur(e.BackAfterSec) : "not back by the end",
                e.Slowest
            }).ToList();
            Table(evTable, new[] { "Log", "#", "Started", "Change", "Furthest value", "Back to normal after", "Slowest channel" }, rows, new[] { 1 }, null, 420);
            evCard.Children.Add(evTable);
            // Says how many events were left out of the on-screen list.
            if (result.Events.Count > 300) evCard.Children.Add(Dim($"The first 300 of {result.Events.Count} are listed; the events table (CSV) has them all."));
        }
        root.Children.Add(Card(evCard));

        // --------- 4. EXPORT ---------
        var export = new StackPanel();
        export.Children.Add(H("The collated data as tables"));
        export.Children.Add(Dim("The tidy table has one row per reading - log, group, location, channel, position, unit, time, value and whether it was used (or why it was set aside) - the layout Excel pivot tables, R, Python and Prism read directly."));
        var expRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        expRow.Children.Add(Btn("Save tidy table (CSV)…", "Every reading of every log in one table", "DcExportTidy", ExportTidy));
        // The saved summary uses commas. The copied summary uses tabs so that it pastes into
        // spreadsheet cells.
        expRow.Children.Add(Btn("Save summary (CSV)…", "One row per channel with the figures of the Analyse step", "DcExportSummary", () => ExportText("summary", StudyExport.Summary(_study, _result, ','))));
        expRow.Children.Add(Btn("Save events (CSV)…", "One row per channel per event", "DcExportEvents", () => ExportText("events", StudyExport.Events(_study, _result))));
        expRow.Children.Add(Btn("Copy summary", "Copy the summary table (paste into Excel)", "DcCopySummary", () => CopyText(StudyExport.Summary(_study, _result, '\t'))));
        export.Children.Add(expRow);
        root.Children.Add(Card(export));

        return Scroll(root);
    }

    // A dropdown of every channel still in play, tagged with its reference.
    private ComboBox ChannelPicker(string id)
    {
        // Lists every included channel of every dataset, with its unit in brackets when it has
        // one. The first item is preselected so that Add works without a choice.
        var cb = new ComboBox { MinWidth = 280, Height = 26, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(cb, id);
        AutomationProperties.SetName(cb, "Channel");
        foreach (var d in _study.Datasets)
            foreach (var ch in d.Included)
                cb.Items.Add(new ComboBoxItem { Content = _study.LabelOf(d, ch) + (ch.Unit.Length > 0 ? " [" + ch.Unit + "]" : ""), Tag = Study.Ref(d, ch) });
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        return cb;
    }

    /// <summary>
    /// Streams the tidy table straight to the file and reports the row count that `WriteTidy`
    /// returns. `UTF8Encoding(true)` writes a byte-order mark at the start of the file.
    /// </summary>
    private void ExportTidy()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the tidy table", Filter = "CSV (*.csv)|*.csv",
            FileName = SafeFile(_study.Name) + " - tidy.csv",
            InitialDirectory = DefaultFolder()
        };
        // `ShowDialog` returns a nullable bool, and anything other than true, such as cancel, ends
        // the export.
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            long rows;
            // The writer is closed before success is announced, so a failure while flushing
            // reaches `Fail` instead of being reported as a save.
            using (var w = new StreamWriter(sfd.FileName, false, new UTF8Encoding(true)))
                rows = StudyExport.WriteTidy(_study, w);
            // The `#,0` format groups thousands, so 12345 rows shows as "12,345" with the current
            // culture's separator.
            FENVETIA.UI.Services.Notify.Success($"Saved {rows:#,0} rows: {Path.GetFileName(sfd.FileName)}", "Data Collation");
            Status("Saved " + sfd.FileName);
            FENVETIA.Core.Utils.Logger.Log($"[Collation] tidy table saved ({rows} rows) {sfd.FileName}");
        }
        catch (Exception ex) { Fail("The table could not be saved: " + ex.Message); }
    }

    /// <summary>
    /// The callers build the CSV text before this method runs, so the text is produced even if the
    /// dialog is then cancelled.
    /// </summary>
    private void ExportText(string what, string text)
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the " + what, Filter = "CSV (*.csv)|*.csv",
            FileName = SafeFile(_study.Name) + " - " + what + ".csv",
            InitialDirectory = DefaultFolder()
        };
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            // The whole text is written in one call, with a UTF-8 byte-order mark.
            File.WriteAllText(sfd.FileName, text, new UTF8Encoding(true));
            FENVETIA.UI.Services.Notify.Success("Saved " + Path.GetFileName(sfd.FileName), "Data Collation");
            Status("Saved " + sfd.FileName);
        }
        catch (Exception ex) { Fail("Could not save: " + ex.Message); }
    }

    // Writing to the clipboard: retry past the window where another program holds it.
    private void CopyText(string text)
    {
        // Makes up to 10 attempts with a 60 ms pause after each failure, blocking the calling
        // thread for roughly 600 ms at most. Any exception counts as a failed attempt.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                FENVETIA.UI.Services.Notify.Success("Copied.", "Data Collation");
                return;
            }
            catch
            {
                System.Threading.Thread.Sleep(60);
            }
        }
        // Reached only after all 10 attempts have thrown.
        FENVETIA.UI.Services.Notify.Warning("The clipboard is busy (another program is using it). Please try again.", "Data Collation");
    }
}
