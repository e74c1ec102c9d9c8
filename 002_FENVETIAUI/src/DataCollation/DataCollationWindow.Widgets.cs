/*
 * Supplies the collation window's single entry point from elsewhere in the program, its keyboard
 * shortcuts and status reporting, and the small builders that every page uses: verdict chips, a
 * flat button template, cards, grid tables, text blocks, buttons and text boxes. Most theme
 * colours are attached with SetResourceReference, so they are dynamic resource references that
 * follow a theme switch after the element is built. BuildImportPage shows BuildWelcome while the
 * study has no datasets. Otherwise it lists one card per dataset, with buttons bound to that
 * dataset. Both pages are wrapped by Scroll so long content scrolls vertically and never
 * horizontally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.DataPlotter;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Models;
using FENVETIA.UI.Services;
using Microsoft.Win32;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// Data Collation: brings logs from several instruments together into a study, checks
/// them, sets aside readings that cannot be used with the reason recorded, analyses
/// them and writes a report.
/// </summary>
public sealed partial class DataCollationWindow : Window
{
    /// <summary>
    /// Finds the first DataCollationWindow among the application's open windows and reuses it, so
    /// repeated calls feed one window. A new one is owned by the main window and shown before the
    /// data is added. In both paths the data is added with source kind "plotter", and the same
    /// window is returned.
    /// </summary>
    public static DataCollationWindow ShowWith(ParsedData data, string name)
    {
        var win = Application.Current.Windows.OfType<DataCollationWindow>().FirstOrDefault();
        if (win == null)
        {
            win = new DataCollationWindow { Owner = Application.Current.MainWindow };
            win.Show();
        }
        else
        {
            // A minimised window is restored first, because Activate alone would leave it
            // minimised on the taskbar.
            if (win.WindowState == WindowState.Minimized)
                win.WindowState = WindowState.Normal;
            win.Activate();
        }

        win.AddParsed(data, name, "plotter");
        return win;
    }

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+S or Ctrl+Alt+O fall through and do
        // nothing here.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Setting Handled stops the key routing further once a shortcut has run.
        if (e.Key == Key.S)      { SaveStudy(false); e.Handled = true; }
        else if (e.Key == Key.O) { OpenStudy();      e.Handled = true; }
        else if (e.Key == Key.PageDown) { Move(+1);  e.Handled = true; }
        else if (e.Key == Key.PageUp)   { Move(-1);  e.Handled = true; }
    }

    private void Status(string s) => _status.Text = s;

    /// <summary>
    /// Reports a problem three ways at once: the status line, a warning dialog titled "Data
    /// Collation", and the log with a "[Collation]" prefix so collation messages can be picked out.
    /// </summary>
    private void Fail(string s)
    {
        Status(s);
        Notify.Warning(s, "Data Collation");
        Logger.Log("[Collation] " + s);
    }

    // ---------------------------------------------------------- themed bits

    // Severity colours come from the trace painter's traffic-light colours. They are
    // only used when the theme has no brush for the verdict.
    private static Color SevColour(Severity s) => s switch
    {
        Severity.Pass => TraceChart.OkC,
        Severity.Check => TraceChart.LookC,
        Severity.Fail => TraceChart.BadC,
        _ => TraceChart.NoteC,
    };

    /// <summary>The brush for a verdict, read from the live theme.</summary>
    private Brush SevText(Severity s) => TryFindResource(SevKey(s)) as Brush ?? new SolidColorBrush(SevColour(s));

    /// <summary>
    /// Public, and maps each verdict to the word shown on chips. Fail reads "OUT OF LIMITS", and
    /// any value other than Fail, Check or Pass falls through to "NOTE".
    /// </summary>
    public static string SevWord(Severity s) => s switch
    {
        Severity.Fail => "OUT OF LIMITS",
        Severity.Check => "LOOK",
        Severity.Pass => "OK",
        _ => "NOTE",
    };

    /// <summary>The dynamic-resource key for a verdict's colour.</summary>
    private static string SevKey(Severity s) => s switch
    {
        Severity.Pass => "Kt.State.OnFg",
        Severity.Fail => "Kt.Danger.Fg",
        Severity.Check => "Kt.Studio.Amber",
        _ => "Kt.TextHeading",
    };

    /// <summary>
    /// A compact status word drawn as an outlined pill.
    /// </summary>
    private Border Chip(Severity s, string text = null)
    {
        // The pill's background comes from the plain surface resource, while its border and text
        // both come from the verdict's key. The verdict therefore shows as an outline and coloured
        // text rather than a fill. MinWidth keeps a short word such as "OK" from giving a narrower
        // pill than its neighbours.
        var b = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.2),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 46,
        };
        b.SetResourceReference(Border.BackgroundProperty, "Kt.Surface");
        b.SetResourceReference(Border.BorderBrushProperty, SevKey(s));
        // A caller's text replaces the verdict word, but the colour still follows the verdict.
        var t = new TextBlock
        {
            Text = text ?? SevWord(s),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, SevKey(s));
        b.Child = t;
        return b;
    }

    /// <summary>
    /// A bare push-button template: flat, no native chrome.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        // Replaces the button's native chrome with a single rounded Border. Because of the
        // TemplatedParent bindings below, Background, BorderBrush, BorderThickness and Padding set
        // on the button itself still take effect.
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        bd.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The name "bd" is what the hover setter targets. Renaming it here without changing the
        // setter would break the hover effect.
        bd.Name = "bd";
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        bd.AppendChild(content);
        t.VisualTree = bd;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // While the mouse is over the button, the border takes the theme's accent brush as a
        // dynamic resource. When the mouse leaves, the trigger lapses and the bound BorderBrush
        // returns.
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Kt.Accent"), "bd"));
        t.Triggers.Add(hover);
        return t;
    }

    // ----------------------------------------------------------- cards/tables

    private static Border Card(UIElement child, double bottom = 10)
    {
        // DcCard is assigned where a Border is returned, so it is a Border. The bottom margin, 10
        // by default, spaces cards stacked in a page.
        var b = new DcCard
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 0, 0, bottom),
            Child = child,
        };
        b.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");
        b.SetResourceReference(Border.BackgroundProperty, "Kt.SurfaceAlt");
        return b;
    }

    /// <summary>A simple table: header row, bordered cells, optional per-cell colour.</summary>
    private static void Table(Grid g, IReadOnlyList<string> head, IEnumerable<string[]> rows,
                              IReadOnlyCollection<int> right = null, Func<int, int, Brush> colour = null, double maxCell = 420)
    {
        // Clears children, rows and columns first, so the same grid can be rebuilt in place on
        // each call without leftovers.
        g.Children.Clear();
        g.RowDefinitions.Clear();
        g.ColumnDefinitions.Clear();
        // One auto-width column per header. Cells beyond the header count are dropped by the inner
        // loop, and rows with fewer cells leave the trailing columns empty.
        for (int c = 0; c < head.Count; c++)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int r = 0;

        // Adds one row at index r and then advances r. A Border spanning every column is added
        // before the cells, so it sits behind them and draws the bottom rule and, for the header,
        // the shaded background.
        void Row(string[] cells, bool header)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var line = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            line.SetResourceReference(Border.BorderBrushProperty, "Kt.Grid.Lines");
            if (header) line.SetResourceReference(Border.BackgroundProperty, "Kt.Grid.Header");
            Grid.SetRow(line, r);
            Grid.SetColumnSpan(line, head.Count);
            g.Children.Add(line);
            for (int i = 0; i < cells.Length && i < head.Count; i++)
            {
                var tb = new TextBlock
                {
                    Text = cells[i],
                    Margin = new Thickness(8, 4, 8, 4),
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = maxCell,
                };
                // Right alignment and the Consolas font apply only to data cells in the listed
                // columns, so figures line up by digit while header cells stay as they are.
                if (!header && right != null && right.Contains(i))
                {
                    tb.TextAlignment = TextAlignment.Right;
                    tb.FontFamily = new FontFamily("Consolas");
                }
                // The colour callback receives the data-row index, not the grid row. The header
                // takes grid row 0, so the first data row (r = 1) is passed as 0, together with
                // the column index. A null brush falls back to the theme's text colour.
                var br = header ? null : colour?.Invoke(r - 1, i);
                if (br != null) tb.Foreground = br;
                else tb.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
                Grid.SetRow(tb, r);
                Grid.SetColumn(tb, i);
                g.Children.Add(tb);
            }
            r++;
        }
        // The header must go first, because the r - 1 offset above assumes grid row 0 is the
        // header.
        Row(head.ToArray(), true);
        foreach (var cells in rows) Row(cells, false);
    }

    private static TextBlock Txt(string s)
    {
        var t = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        return t;
    }

    private static TextBlock Dim(string s)
    {
        var t = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextDim");
        return t;
    }

    private static TextBlock H(string s, double size = 16)
    {
        var t = new TextBlock { Text = s, FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextHeading");
        return t;
    }

    internal static TextBlock Lbl(string s)
    {
        var t = new TextBlock { Text = s, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        return t;
    }

    internal static Button Btn(string text, string tip, string id, Action click)
    {
        var b = new Button
        {
            Content = text,
            MinWidth = 74,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 0, 10, 0),
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Takes the application's "Btn3D" style when that resource exists. Without it the button
        // keeps the default style.
        if (Application.Current?.TryFindResource("Btn3D") is Style kt) b.Style = kt;
        AutomationProperties.SetAutomationId(b, id);
        // The automation name drops the ellipsis and trims, so "Add log files…" is announced and
        // found as "Add log files".
        AutomationProperties.SetName(b, text.Replace("…", "").Trim());
        // The sender and event arguments are discarded. The callback only learns that a click
        // happened.
        b.Click += (_, _) => click();
        return b;
    }

    private static TextBox Box(string text, double width, string id, string name, string tip)
    {
        var t = new TextBox
        {
            Text = text,
            Width = width,
            Height = 26,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 8, 2),
            ToolTip = tip,
        };
        // The automation id lets the box be found in UI automation, and the name is what assistive
        // tools read out, since the box has no label of its own.
        AutomationProperties.SetAutomationId(t, id);
        AutomationProperties.SetName(t, name);
        return t;
    }

    // ------------------------------------------------------------- formatting

    private static string N(double? v) => v is double d && double.IsFinite(d) ? d.ToString("0.###", Inv) : "";

    /// <summary>Parses a number typed in a box; blank gives no value, text that is not a number is not ok.</summary>
    private static (bool ok, double? value) ParseNum(string text)
    {
        // Accepts a comma as the decimal point and a Unicode minus sign. For example "−3,5"
        // becomes "-3.5" and parses as -3.5. A thousands separator breaks this: "1,234.5" becomes
        // "1.234.5", which fails.
        string s = (text ?? "").Trim().Replace(',', '.').Replace('−', '-');
        // Blank or null input counts as valid, with no value, so an empty box can mean "not set"
        // rather than an error.
        if (s.Length == 0) return (true, null);
        // Text that is not a number, and NaN or infinity (which TryParse accepts), return (false,
        // null), so callers can tell bad input from blank input.
        return double.TryParse(s, NumberStyles.Float, Inv, out double d) && double.IsFinite(d) ? (true, d) : (false, null);
    }

    /// <summary>
    /// Formatting goes through LabAnalyzer, so figures on screen use the same rounding and signs as
    /// the analysis itself.
    /// </summary>
    private static string F(double v, int dec, bool sign = false) => LabAnalyzer.F(v, dec, sign);
    private static string Dur(double s) => LabAnalyzer.Dur(s);

    /// <summary>Wraps a page's content so a long page scrolls inside the window.</summary>
    private static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0, 0, 8, 0),
    };

    /// <summary>
    /// An empty study shows the welcome page instead of an empty list.
    /// </summary>
    private FrameworkElement BuildImportPage()
    {
        if (_study.Datasets.Count == 0)
            return BuildWelcome();

        var page = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(Btn("Add log files…", "Add more logs to this study (you can also drop files on the window)", "DcAddFiles", AddFiles));
        toolbar.Children.Add(Btn("Paste a table", "Add a table copied to the clipboard (a time column and number columns)", "DcPaste", Paste));
        toolbar.Children.Add(Btn("From the Data Plotter", "Add the data open in the Data Plotter", "DcFromPlotter", FromPlotter));
        // The toolbar is docked right and added before the heading. Since a DockPanel's last child
        // fills the remaining space by default, the heading takes the rest of the row.
        DockPanel.SetDock(toolbar, Dock.Right);
        head.Children.Add(toolbar);
        head.Children.Add(H($"Logs in this study ({_study.Datasets.Count})", 18));
        page.Children.Add(head);
        page.Children.Add(Dim("Each log is kept exactly as it was read. Remove one here, or add more: files from several instruments and days can be compared side by side."));
        page.Children.Add(new Border { Height = 10 });

        int n = 0;
        // Iterates over a copy of the datasets list, so the loop does not enumerate the study's
        // own collection directly.
        foreach (var d in _study.Datasets.ToList())
        {
            var ser = d.Series;
            var stack = new DockPanel();
            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            // Each card's buttons capture this card's dataset. The counter n makes the automation
            // ids unique and in list order, for example "DcRemove_0" for the first card.
            var row = d;
            tools.Children.Add(Btn("Open in Data Plotter", "Show this log (without the set-aside readings) in the Data Plotter", "DcToPlotter_" + n,
                () => OpenInPlotter(row)));
            tools.Children.Add(Btn("Remove", "Take this log out of the study (the file itself is not touched)", "DcRemove_" + n,
                () => RemoveDataset(row)));
            DockPanel.SetDock(tools, Dock.Right);
            stack.Children.Add(tools);
            var body = new StackPanel();
            var name = new TextBlock { Text = d.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
            body.Children.Add(name);
            // Example and pasted logs get a fixed label. Plotter logs add the path only when it is
            // non-empty, and any other kind shows the source path alone.
            string src = d.SourceKind switch
            {
                "example" => "Example (made-up data)",
                "paste" => "Pasted table",
                "plotter" => "From the Data Plotter" + (d.SourcePath.Length > 0 ? ": " + d.SourcePath : ""),
                _ => d.SourcePath,
            };
            body.Children.Add(Dim(src));
            // Reads the first and last timestamps, so every listed dataset's series must hold at
            // least one time. Dates show day/month/year with a 24-hour clock.
            body.Children.Add(Txt($"{ser.Count:#,0} rows · a reading every {Dur(ser.Dt)} · {ser.T[0]:dd/MM/yyyy HH:mm} to {ser.T[^1]:dd/MM/yyyy HH:mm} ({Dur(ser.Duration.TotalSeconds)})"));
            var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var ch in d.Channels)
            {
                var pill = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(0, 0, 6, 4) };
                pill.SetResourceReference(Border.BackgroundProperty, "Kt.Selection");
                // Each channel pill pairs its label with the quantity's noun from LabQuantity.
                var t = new TextBlock { Text = ch.Label + "  ·  " + LabQuantity.Noun(ch.Quantity), FontSize = 12 };
                t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.SelectionFg");
                pill.Child = t;
                chips.Children.Add(pill);
            }
            body.Children.Add(chips);
            // At most three source notes are shown per log, keeping a noisy import from stretching
            // its card.
            foreach (var note in d.SourceNotes.Take(3))
            {
                var t = Dim(note); t.FontSize = 11.5;
                body.Children.Add(t);
            }
            stack.Children.Add(body);
            var card = Card(stack);
            AutomationProperties.SetAutomationId(card, "DcLog_" + n);
            page.Children.Add(card);
            n++;
        }
        var hint = Dim("Next: Organise - say what each log is (instrument, location, condition), where each probe sat and what was expected (set-point, limits).");
        hint.Margin = new Thickness(0, 6, 0, 0);
        page.Children.Add(hint);
        return Scroll(page);
    }

    // A window that opens on an empty text box tells the user nothing about what it is for.
    private FrameworkElement BuildWelcome()
    {
        // Width is capped and the page is left-aligned, so on a wide window the text lines stay
        // readable.
        var page = new StackPanel { MaxWidth = 1080, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 2, 0, 0) };
        var title = new TextBlock { Text = "Bring your measurements together. Check them. Explain them.", FontSize = 25, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        page.Children.Add(title);
        var intro = Dim("Add the logs from your probes, data loggers and instruments - freezers, incubators, fridges, cold rooms, water baths, light sources. Kolate lines them up, sets aside the readings that cannot be used (and says why), works out the figures that matter with honest confidence intervals, and writes a report a colleague can follow without having been there.");
        intro.FontSize = 14;
        intro.Margin = new Thickness(0, 8, 0, 18);
        intro.MaxWidth = 900;
        intro.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(intro);

        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 22) };
        // Only the first start button is passed true, which sets it apart from the other three.
        row.Children.Add(BigBtn("Add log files…", "CSV, TXT, TSV, Vaisala .m70 … several at once. Or drop them on this window.", "DcStartAdd", AddFiles, true));
        row.Children.Add(BigBtn("Paste a table", "Cells copied from Excel: a time column and number columns.", "DcStartPaste", Paste, false));
        row.Children.Add(BigBtn("From the Data Plotter", "The log open in the Data Plotter now.", "DcStartPlotter", FromPlotter, false));
        row.Children.Add(BigBtn("Open a saved study…", "A .kstudy file: logs, choices and reasons as you left them.", "DcStartOpen", OpenStudy, false));
        page.Children.Add(row);

        page.Children.Add(H("Or open an example study"));
        var hint = Dim("Made-up logs that walk through all seven steps. Open one, then press Next.");
        hint.Margin = new Thickness(0, 0, 0, 8);
        page.Children.Add(hint);
        var ex = new WrapPanel();
        foreach (var (id, name, blurb) in StudySamples.List)
        {
            // Picks the short badge for each example by its id: "freezer" shows "−20°",
            // "incubators" shows "CO₂", and any other id shows "2–8°".
            var range = id switch { "freezer" => "−20°", "incubators" => "CO₂", _ => "2–8°" };
            // The deconstructed id is a fresh variable on each pass, so each card loads its own
            // example.
            ex.Children.Add(ExampleCard(range, name, blurb, "DcExample_" + id, () => LoadExample(id)));
        }
        page.Children.Add(ex);

        // The steps, so the whole workflow can be seen at a glance.
        page.Children.Add(new Border { Height = 12 });
        page.Children.Add(H("How it works"));
        var flow = new WrapPanel();
        // One box per entry in Steps, numbered from 1. Item2 is the step's title and Item3 its
        // short description.
        for (int i = 0; i < Steps.Length; i++)
        {
            var box = new StackPanel { Width = 138, Margin = new Thickness(0, 4, 10, 4) };
            var t = new TextBlock { Text = (i + 1) + "  " + Steps[i].Item2, FontWeight = FontWeights.SemiBold, FontSize = 13 };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
            box.Children.Add(t);
            var n = Dim(Steps[i].Item3); n.FontSize = 12;
            box.Children.Add(n);
            flow.Children.Add(box);
        }
        page.Children.Add(flow);
        return Scroll(page);
    }
}
