/*
 * Builds two pages of the data-collation window: a card for each log, where its name, group,
 * instrument, location, kind, notes and per-channel details and limits are edited, and the report
 * page, where the study's texts, report sections and sharing actions are set. Every editor is
 * given its starting value before its handler is attached, so building a page writes nothing back.
 * Each handler then writes straight into the Dataset, channel, study or report options it captured
 * and calls some mix of Changed, MarkUnsaved and UpdateRepInfo. The "Usual limits" button applies
 * the chosen profile and then builds the Organise step again, because the boxes keep the text they
 * were built with.
 */
namespace FENVETIA.UI.DataCollation;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FENVETIA.Core.DataCollation;

// Step 2 - describe each log: a card per log, then one shared table for its channels.

public sealed partial class DataCollationWindow
{
    // -- 2. Describe -----------------------------------------------------

    // One log's details: its name, how it is told apart from the others, what instrument and
    // location, which kind of instrument, and the channels it holds.
    private FrameworkElement OrganiseCard(Dataset d, int di)
    {
        // The header is kept in a variable so that the name box below can retitle the card as the
        // user types.
        var s = new StackPanel();
        var title = H(d.Name, 15);
        s.Children.Add(title);

        // The summary line reads the first and last timestamps, so the series is expected to hold
        // at least one sample. The "#,0" format groups thousands, so 12345 rows shows as "12,345"
        // under a culture that uses commas.
        s.Children.Add(Dim($"{d.Series.Count:#,0} rows · every {Dur(d.Series.Dt)} · " +
                           $"{d.Series.T[0]:dd/MM/yyyy HH:mm} to {d.Series.T[^1]:dd/MM/yyyy HH:mm}"));

        // This is a fixed three-row, four-column grid that holds two label and editor pairs per
        // row. Place adds elements to it.
        var fg = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        foreach (var w in new[] { 130d, 330d, 150d, 260d }) fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        for (var k = 0; k < 3; k++) fg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var name = Box(d.Name, 310, $"DcOrgName_{di}", "Log name",
            "The name used for this log everywhere (tables, charts, the report)");
        // A rename also updates the card's header. It calls MarkUnsaved, while the group, kind,
        // unit and limit editors call Changed.
        name.TextChanged += (_, _) => { d.Name = name.Text.Trim(); title.Text = d.Name; MarkUnsaved(); UpdateRepInfo(); };
        Place(Lbl("Name"), 0, 0);
        Place(name, 0, 1);

        var grp = Box(d.Group, 240, $"DcOrgGroup_{di}", "Group or condition",
            "Logs with the same group are one condition (pooled); different groups are compared. For example: Incubator A, Before service, Shelf 3");
        grp.TextChanged += (_, _) => { d.Group = grp.Text.Trim(); Changed(); UpdateRepInfo(); };
        Place(Lbl("Group / condition"), 0, 2);
        Place(grp, 0, 3);

        var inst = Box(d.Instrument, 310, $"DcOrgInstrument_{di}", "Instrument",
            "What was measured: the instrument or room, with its asset number if it has one");
        // Instrument and location edits only update the model and the report info, with neither
        // Changed nor MarkUnsaved.
        inst.TextChanged += (_, _) => { d.Instrument = inst.Text.Trim(); UpdateRepInfo(); };
        Place(Lbl("Instrument"), 1, 0);
        Place(inst, 1, 1);

        var loc = Box(d.Location, 240, $"DcOrgLocation_{di}", "Location", "Room, bench or site");
        loc.TextChanged += (_, _) => { d.Location = loc.Text.Trim(); UpdateRepInfo(); };
        Place(Lbl("Location"), 1, 2);
        Place(loc, 1, 3);

        var kindStrip = new StackPanel { Orientation = Orientation.Horizontal };
        var kind = new ComboBox
        {
            Width = 310, Height = 26,
            Margin = new Thickness(0, 2, 8, 2),
            ToolTip = "The kind of instrument: it gives the usual set-point and limits, how fast it should recover from a door opening, and the optional instrument check",
        };
        AutomationProperties.SetAutomationId(kind, $"DcOrgProfile_{di}");
        AutomationProperties.SetName(kind, "Kind of instrument");
        foreach (var p in LabProfiles.All) kind.Items.Add(p);
        // The selection is set before the SelectionChanged handler below is attached, so building
        // the card never overwrites d.ProfileId. An unknown or missing profile id
        // shows General without writing it back.
        kind.SelectedItem = LabProfiles.ById(d.ProfileId) ?? LabProfiles.General;
        kindStrip.Children.Add(kind);
        // The button always reads d.ProfileId when it is pressed, so it uses whatever kind is
        // selected at that moment.
        var defaults = Btn("Usual limits",
            "Put this kind of instrument's usual set-point and limits into every channel below",
            $"DcOrgDefaults_{di}", () => ApplyDefaultsToChannels(d));
        kindStrip.Children.Add(defaults);
        kind.SelectionChanged += (_, _) =>
        {
            // Changing the kind copies only the profile's id. Channel limits stay as they are
            // until "Usual limits" is pressed.
            if (kind.SelectedItem is LabProfile p) d.ProfileId = p.Id;
            Changed(); UpdateRepInfo();
        };
        Place(Lbl("Kind"), 2, 0);
        // The kind combo box and its button span columns 1 to 3 of the grid.
        Place(kindStrip, 2, 1, span: 3);

        s.Children.Add(fg);

        var notes = new TextBox
        {
            Text = d.Notes, Width = 840, MinHeight = 44, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 8),
            ToolTip = "Anything a reader needs to know: how the probes were placed, what was stored, what happened during the log",
        };
        AutomationProperties.SetAutomationId(notes, $"DcOrgNotes_{di}");
        AutomationProperties.SetName(notes, "Notes");
        notes.TextChanged += (_, _) => { d.Notes = notes.Text.Trim(); UpdateRepInfo(); };
        // The label is docked left at 124 wide to line up roughly with the grid's first column.
        // The notes box, added last, fills the rest of the row.
        var notesRow = new DockPanel();
        var notesLabel = Lbl("Notes");
        notesLabel.Width = 124;
        notesLabel.VerticalAlignment = VerticalAlignment.Top;
        notesLabel.Margin = new Thickness(0, 6, 6, 0);
        DockPanel.SetDock(notesLabel, Dock.Left);
        notesRow.Children.Add(notesLabel);
        notesRow.Children.Add(notes);
        s.Children.Add(notesRow);

        // ----- the channels: one table for this log -----

        s.Children.Add(H("Channels", 13.5));
        var cg = new Grid();
        // A width of 1 is a marker for the star-sized Readings column, which takes all remaining
        // width. No fixed 1-pixel column can be declared in this list.
        foreach (var w in new[] { 44d, 200, 140, 130, 70, 86, 86, 86, 96, 1 })
            cg.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w == 1 ? new GridLength(1, GridUnitType.Star) : new GridLength(w),
            });
        // The row counter is shared by Header and the channel loop. Header takes row 0, so the
        // first channel lands on row 1.
        var row = 0;
        Header("Use", "Channel", "Probe position", "Measures", "Unit",
               "Set-point", "Low limit", "High limit", "Event at ±", "Readings");

        // This index is separate from row because of the header offset. It numbers the channels
        // from 0 in the automation ids.
        var i = 0;
        foreach (var c in d.Channels)
        {
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Raw may be null. In that case the Readings cell is left empty.
            var raw = d.Raw(c.Key);

            var use = new CheckBox { IsChecked = c.Include, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Untick to leave this channel out of everything" };
            AutomationProperties.SetAutomationId(use, $"DcCh_{di}_{i}_Use");
            AutomationProperties.SetName(use, "Use " + c.Name);
            // The checkbox holds a nullable value, so the test compares with true. The study is
            // marked changed only when Include actually changes, but the report info is updated
            // either way.
            use.Checked += (_, _) => { if (c.Include != true) { c.Include = true; Changed(); } UpdateRepInfo(); };
            use.Unchecked += (_, _) => { if (c.Include == true) { c.Include = false; Changed(); } UpdateRepInfo(); };
            Cell(use, row);

            var nm = Box(c.Name, 190, $"DcCh_{di}_{i}_Name", c.Key + " name", "The channel's name (in the file: " + c.Key + ")");
            nm.TextChanged += (_, _) =>
            {
                c.Name = nm.Text.Trim();
                MarkUnsaved(); UpdateRepInfo();
            };
            Cell(nm, row, 1);

            var pos = Box(c.Position, 130, $"DcCh_{di}_{i}_Position", c.Key + " position", "Where the probe sat: top, bottom, rear left, shelf 3, in a water bottle …");
            pos.TextChanged += (_, _) => { c.Position = pos.Text.Trim(); UpdateRepInfo(); };
            Cell(pos, row, 2);

            var q = new ComboBox
            {
                Width = 122, Height = 26,
                Margin = new Thickness(0, 2, 8, 2),
                ToolTip = "What this channel measures: it decides the checks (humidity cannot exceed 100 %) and the smallest move that counts as an event",
            };
            AutomationProperties.SetAutomationId(q, $"DcCh_{di}_{i}_Quantity");
            AutomationProperties.SetName(q, c.Key + " measures");
            foreach (Quantity x in Enum.GetValues(typeof(Quantity)))
                q.Items.Add(new ComboBoxItem { Content = LabQuantity.Noun(x), Tag = x });
            // Indexing by the enum's integer value assumes Quantity's values run 0, 1, 2 … in the
            // order GetValues returns them. For example, a member with value 2 selects the third
            // item.
            q.SelectedIndex = (int)c.Quantity;
            q.SelectionChanged += (_, _) =>
            {
                // The guard skips a change when the same quantity is picked again. Setting
                // SelectedIndex above runs before this handler exists, so it triggers nothing.
                if ((q.SelectedItem as ComboBoxItem)?.Tag is Quantity qq && qq != c.Quantity)
                { c.Quantity = qq; Changed(); }
            };
            Cell(q, row, 3);

            var un = Box(c.Unit, 60, $"DcCh_{di}_{i}_Unit", c.Key + " unit", "The unit (°C, %, rpm …)");
            // A unit edit calls Changed and then updates the report info.
            un.TextChanged += (_, _) => { c.Unit = un.Text.Trim(); Changed(); UpdateRepInfo(); };
            Cell(un, row, 4);

            var col = 5;
            // These four numeric boxes fill columns 5 to 8, and col advances once per box. The
            // field string picks both the automation id and the property written.
            foreach (var (field, val, tip) in new[]
            {
                ("SetPoint", c.SetPoint, "What the instrument is set to (37, 5.0, -20 …). Empty = none"),
                ("Low", c.Low, "The lowest acceptable reading. Empty = no lower limit"),
                ("High", c.High, "The highest acceptable reading. Empty = no upper limit"),
                ("Event", c.EventThreshold, "A move this far from the normal level counts as an event (a door opening). Empty = Kolate decides from the noise"),
            })
            {
                // N formats the stored value for the box. The Event box is 86 wide and the other
                // three are 76.
                var b = Box(N(val), field == "Event" ? 86 : 76, $"DcCh_{di}_{i}_{field}",
                    $"{c.Key} {field}", tip);
                b.TextChanged += (_, _) =>
                {
                    var text = b.Text.Trim();
                    // Parsing uses the invariant culture and NumberStyles.Float, with no thousands
                    // separator allowed. So "37.5" and "1e3" parse, while "37,5" does not.
                    var ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed);
                    Paint(b, text.Length > 0 && !ok);
                    // Text that does not parse leaves the model at its last good value and skips
                    // Changed. Only the red outline shows the problem.
                    if (text.Length > 0 && !ok) return;

                    // An empty box stores null, which the tooltips describe as no set-point, no
                    // limit, or an automatic event threshold.
                    double? f = text.Length == 0 ? null : parsed;
                    switch (field)
                    {
                        case "SetPoint": c.SetPoint = f; break;
                        case "Low": c.Low = f; break;
                        case "High": c.High = f; break;
                        // The only field left for the default case is "Event".
                        default: c.EventThreshold = f; break;
                    }
                    Changed();
                    UpdateRepInfo();
                };
                Cell(b, row, col++);
            }

            // the values it ranges over
            if (raw is not null)
            {
                // Only the valid count, minimum and maximum are taken from the tuple. The other
                // three values are discarded.
                var (valid, min, max, _, _, _) = LabSignal.Basic(raw.V, 0, -1);
                // A non-positive valid count shows "no readings" instead of a range. Otherwise the
                // range is shown with the channel's unit.
                var lb = Dim(valid <= 0 ? "no readings" : $"{TraceChart.Num(min)} to {TraceChart.Num(max)} {c.Unit}");
                lb.FontSize = 11.5;
                lb.VerticalAlignment = VerticalAlignment.Center;
                Cell(lb, row, 9);
            }

            // Row and i advance together, so each channel has exactly one table row.
            row++;
            i++;
        }
        s.Children.Add(cg);

        var card = Card(s, 10);
        AutomationProperties.SetAutomationId(card, "DcOrgCard_" + di);
        return card;

        // Place is a local helper for the details grid fg. The span parameter defaults to a single
        // column.
        void Place(UIElement e, int r, int c, int span = 1)
        {
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            Grid.SetColumnSpan(e, span);
            fg.Children.Add(e);
        }

        // Cell is a local helper for the channel grid cg. The column defaults to 0, the Use
        // checkbox column.
        void Cell(UIElement e, int r, int c = 0)
        {
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            cg.Children.Add(e);
        }

        // Header adds one dim label per column, from column 0 upward. Its ten labels match the ten
        // columns declared above.
        void Header(params string[] labels)
        {
            cg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var k = 0; k < labels.Length; k++)
            {
                var t = Dim(labels[k]);
                Grid.SetRow(t, row);
                Grid.SetColumn(t, k);
                cg.Children.Add(t);
            }
            row++;
        }
    }

    // "Usual limits": the kind's set-point and limits put into every channel of the log.
    private void ApplyDefaultsToChannels(Dataset d)
    {
        // The fallback to General matches the one used when the kind combo box is built, so the
        // limits applied belong to the kind shown.
        StudyImporter.ApplyProfile(d, LabProfiles.ById(d.ProfileId) ?? LabProfiles.General);
        Changed();
        // The boxes still show what they were built with, so the page is built again.
        GoTo(CollationStep.Organise);
    }

    // A box whose text is not a number is outlined in the danger colour until it reads again.
    private static void Paint(TextBox b, bool bad)
    {
        // A resource reference follows the brush if the resource changes later. ClearValue returns
        // the border to whatever the style supplies.
        if (bad) b.SetResourceReference(Control.BorderBrushProperty, "Kt.Danger.Fg");
        else b.ClearValue(Control.BorderBrushProperty);
    }

    // -- step 4: the report -----------------------------------------------

    private FrameworkElement BuildPresentPage()
    {
        // The result is captured when the page is built, and the summary button below reads
        // r.Summary from this capture.
        var r = _result;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        // The left column stretches, the middle one is a 16-wide gap, and the right column is a
        // fixed 420 for the sharing panel.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });

        var left = new StackPanel();
        left.Children.Add(H("A report for others", 18));
        var intro = Dim("Written for someone who was not there: what was measured and how, what was set aside and why, the figures, the pictures and the conclusion. Fill in the boxes; everything else comes from the steps before.");
        intro.Margin = new Thickness(0, 0, 0, 10);
        left.Children.Add(intro);

        // Field is a local helper. Heights above 30 allow line breaks, so Title and Author (26)
        // stay single-line, while Purpose (60) and Conclusion (110) accept Enter.
        TextBox Field(string label, string val, string id, double height, string tip, Action<string> set)
        {
            var b = Box(val, 420, id, label, tip);
            b.MinHeight = height; b.AcceptsReturn = height > 30; b.TextWrapping = TextWrapping.Wrap;
            b.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The model gets the trimmed text on every keystroke.
            b.TextChanged += (_, _) => { set(b.Text.Trim()); UpdateRepInfo(); };
            left.Children.Add(Lbl(label));
            left.Children.Add(b);
            return b;
        }
        Field("Title", _study.Name, "DcRepTitle", 26, "The report's title (also the study's name)", v => _study.Name = v);
        Field("Prepared by", _study.Author, "DcRepAuthor", 26, "Your name (and team)", v => _study.Author = v);
        Field("Purpose - the question this study answers", _study.Purpose, "DcRepPurpose", 60, "For example: Does freezer F-07 hold -20 °C from top to bottom?", v => _study.Purpose = v);
        // The conclusion box is kept so that the summary button can fill it.
        var concl = Field("Conclusion", _study.Conclusion, "DcRepConclusion", 110, "Your conclusion. Empty = Kolate's summary is used", v => _study.Conclusion = v);
        var useSummary = Btn("Start from Kolate's summary", "Put Kolate's summary into the conclusion box, to edit",
            "DcRepUseSummary", () =>
            {
                // Assigning the text already runs the box's TextChanged handler, which stores a
                // trimmed copy. The next line then stores the summary as it is.
                concl.Text = r.Summary;
                _study.Conclusion = r.Summary;
                UpdateRepInfo();
            });
        useSummary.HorizontalAlignment = HorizontalAlignment.Left;
        useSummary.Margin = new Thickness(0, -4, 0, 12);
        left.Children.Add(useSummary);

        left.Children.Add(H("Include", 13.5));
        var inc = new WrapPanel();
        // The toggles write straight into this report options object. They call UpdateRepInfo, but
        // not Changed.
        var o = _study.Report;

        // Toggle is a local helper. The key becomes part of each checkbox's automation id.
        void Toggle(string label, string key, bool value, Action<bool> set)
        {
            var cb = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 2, 14, 2) };
            AutomationProperties.SetAutomationId(cb, "DcRepInclude_" + key);
            cb.Checked += (_, _) => { set(true); UpdateRepInfo(); };
            cb.Unchecked += (_, _) => { set(false); UpdateRepInfo(); };
            inc.Children.Add(cb);
        }
        Toggle("In short + findings", "Summary", o.Summary, v => o.Summary = v);
        Toggle("Data and methods", "Methods", o.Methods, v => o.Methods = v);
        Toggle("Validation", "Validation", o.Validation, v => o.Validation = v);
        Toggle("Figures per channel", "Results", o.Results, v => o.Results = v);
        Toggle("Comparisons", "Comparisons", o.Comparisons, v => o.Comparisons = v);
        Toggle("Events", "Events", o.Events, v => o.Events = v);
        Toggle("Picture: over time", "FigTime", o.FigTime, v => o.FigTime = v);
        Toggle("Picture: distributions", "FigDistribution", o.FigDistribution, v => o.FigDistribution = v);
        Toggle("Picture: events overlaid", "FigEvents", o.FigEvents, v => o.FigEvents = v);
        Toggle("Picture: differences", "FigDifference", o.FigDifference, v => o.FigDifference = v);
        Toggle("Instrument check", "InstrumentChecks", o.InstrumentChecks, v => o.InstrumentChecks = v);
        left.Children.Add(inc);

        var leftScroll = Scroll(left);
        Grid.SetColumn(leftScroll, 0);
        grid.Children.Add(leftScroll);

        var stack = new StackPanel();
        stack.Children.Add(H("Share it", 15));
        // The four sharing actions share one layout: a full-width, 34-high button with its note as
        // the tooltip.
        foreach (var (label, note, id, act) in new (string, string, string, Action)[]
        {
            ("Open in my browser", "See the report in your web browser; print it to PDF from there", "DcRepOpen", OpenReportInBrowser),
            ("Save as web page…", "Save the report as an .html file (opens in any browser, Word can open it too)", "DcRepSave", SaveReportFile),
            ("Save into Kolate", "Save the report as an HTML entry of the current session (like a Save CB capture)", "DcRepKolate", SaveReportIntoKolate),
            ("Copy report", "Copy the report: paste into Word, Outlook or Kolate", "DcRepCopy", CopyReport),
        })
        {
            var b = Btn(label, note, id, act);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Height = 34;
            b.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(b);
        }
        var pdf = Dim("A PDF: open the report in your browser and choose Print → Save as PDF.");
        pdf.FontSize = 11.5;
        pdf.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(pdf);
        // The info block is created fresh each time this page is built, and the field is
        // reassigned to it.
        _repInfo = Txt("");
        AutomationProperties.SetAutomationId(_repInfo, "DcRepInfo");
        stack.Children.Add(Card(_repInfo, 10));
        var saveStudy = Btn("Save the study", "Keep the whole study (logs, choices, reasons, these texts) as one file",
            "DcRepSaveStudy", () => { SaveStudy(askName: false); UpdateRepInfo(); });
        saveStudy.HorizontalAlignment = HorizontalAlignment.Stretch;
        saveStudy.Height = 30;
        stack.Children.Add(saveStudy);
        Grid.SetColumn(stack, 2);
        grid.Children.Add(stack);

        // This call comes last, once the info block exists and every field holds its starting
        // value.
        UpdateRepInfo();
        return grid;
    }
}
