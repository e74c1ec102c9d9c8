/*
 * Builds the import page's buttons and brings logs into the open study from a file dialog, dropped
 * files, the clipboard, the Data Plotter or a built-in example, and removes them again. File paths
 * are parsed on a background task and the results are handed back to the dispatcher before the
 * study is touched. Each added log passes through AddDataset, which de-duplicates its name, and is
 * followed by Changed and a return to the Import step. Removing a log also drops every comparison
 * and visual selection whose key starts with that log's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.DataPlotter;
using FENVETIA.Core.Utils;
using FENVETIA.UI.DataPlotter;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.DataCollation
{
    /// <summary>
    /// Data Collation: put the logs of a study in one place, check which are usable, and
    /// compare them against the expectations set per channel.
    /// </summary>
    public sealed partial class DataCollationWindow : Window
    {
        // LAYOUT HELPERS

        /// <summary>A chunky flat button with a title and a short caption.</summary>
        private Button BigBtn(string title, string sub, string id, Action click, bool primary = false)
        {
            // MaxWidth 220 keeps the caption wrapping inside the 245-wide button instead of
            // widening it.
            var sp = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            sp.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = sub, FontSize = 12, Opacity = 0.88, TextWrapping = TextWrapping.Wrap, MaxWidth = 220 });
            var b = new Button
            {
                Content = sp,
                Width = 245,
                MinHeight = 82,
                Margin = new Thickness(0, 0, 12, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                ToolTip = sub,
            };
            // If there is no current application or no such resource, style is null and the button
            // keeps the default look.
            var style = (System.Windows.Application.Current?.TryFindResource(primary ? "BtnPrimary3D" : "Btn3D")) as Style;
            if (style != null) b.Style = style;
            // The ellipsis is stripped from the accessible name, so a title such as "Add files…"
            // is announced as "Add files".
            AutomationProperties.SetAutomationId(b, id); AutomationProperties.SetName(b, title.Replace("…", "").Trim());
            b.Click += (_, _) => click(); return b;
        }

        private Button ExampleCard(string badge, string title, string blurb, string id, Action click)
        {
            var g = new DockPanel { Margin = new Thickness(4) };
            // SetResourceReference binds the badge colours dynamically, so a theme switch
            // recolours cards already on screen.
            var dot = new Border { Width = 62, Height = 62, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            dot.SetResourceReference(Border.BackgroundProperty, "Kt.Selection");
            var letter = new TextBlock { Text = badge, FontSize = 17, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            letter.SetResourceReference(TextBlock.ForegroundProperty, "Kt.SelectionFg");
            // The badge is docked left, and the text panel added after it fills the remaining
            // width as the last child.
            dot.Child = letter; DockPanel.SetDock(dot, Dock.Left);
            g.Children.Add(dot);
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(new TextBlock { Text = blurb, FontSize = 12, Opacity = 0.88, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            g.Children.Add(sp);
            var b = new Button
            {
                Content = g,
                Width = 348,
                MinHeight = 100,
                Margin = new Thickness(0, 0, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                ToolTip = "Open this example study",
            };
            var style = (System.Windows.Application.Current?.TryFindResource("Btn3D")) as Style;
            if (style != null) b.Style = style;
            AutomationProperties.SetAutomationId(b, id); AutomationProperties.SetName(b, $"Example: {title}");
            b.Click += (_, _) => click(); return b;
        }

        // IMPORT

        private void AddFiles()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add log files", Multiselect = true, Filter = "Log files (*.csv;*.txt;*.tsv;*.m70;*.dat;*.log)|*.csv;*.txt;*.tsv;*.m70;*.dat;*.log|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) };
            // ShowDialog returns a nullable bool, and anything other than true (for example a
            // cancel) ends here with nothing added.
            if (dlg.ShowDialog(this) != true) return;
            AddFilePaths(dlg.FileNames);
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                // Only a FileDrop payload of string paths is handled; other dragged data returns
                // without a message.
                if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
                // A study file wins over logs: dropping a.csv and b.kstudy together opens only
                // b.kstudy, and the other paths are ignored.
                var study = paths.FirstOrDefault(f => f.EndsWith(".kstudy", StringComparison.OrdinalIgnoreCase));
                if (study != null) { if (ConfirmDiscard()) OpenStudyFile(study); return; }
                AddFilePaths(paths);
            }
            catch (Exception ex) { Fail("The dropped file could not be read: " + ex.Message); }
        }

        /// <summary>Import logs by path.</summary>
        public void AddFilePaths(IEnumerable<string> paths)
        {
            // Paths that no longer exist are dropped silently, and if none remain no status is
            // shown.
            var files = paths.Where(File.Exists).ToList();
            if (files.Count == 0) return;
            // One file shows its name, for example "Reading run1.csv …", while three show "Reading
            // 3 files …".
            Status("Reading " + (files.Count == 1 ? Path.GetFileName(files[0]) : files.Count + " files") + " …");
            Cursor = System.Windows.Input.Cursors.Wait;
            // Parsing runs off the UI thread, and each file is caught on its own, so one
            // unreadable file becomes a tuple with a message rather than stopping the rest.
            System.Threading.Tasks.Task.Run(() => files.Select(f => { try { return (f, StudyImporter.FromFile(f), (string?)null); } catch (Exception ex) { return (f, (Dataset?)null, ex.Message); } }).ToList())
              .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
              {
                  // This runs on the dispatcher because the continuation itself is on a pool
                  // thread, and the study and controls belong to the UI.
                  Cursor = null;
                  // The task faults only if something outside the per-file catch throws, since
                  // read errors are already turned into results.
                  if (t.IsFaulted) { Fail("The files could not be read: " + t.Exception?.GetBaseException().Message); return; }
                  var bad = new List<string>(); var added = 0;
                  foreach (var (f, ds, err) in t.Result)
                  {
                      if (ds == null) { bad.Add(Path.GetFileName(f) + ": " + err); Logger.Log($"[Collation] import failed '{f}': {err}"); continue; }
                      AddDataset(ds); added++;
                  }
                  // Changed and the return to Import happen only when at least one log was added.
                  if (added > 0) { Changed(); GoTo(CollationStep.Import); }
                  // With two logs added and one bad, this reads "2 added; could not read x.csv:
                  // …", and it replaces the success status.
                  if (bad.Count > 0) Fail((added > 0 ? $"{added} added; " : "") + "could not read " + string.Join("; ", bad));
                  else Status($"{added} log{(added == 1 ? "" : "s")} added. Next: Organise.");
              })));
        }

        /// <summary>
        /// Duplicate names are renumbered on the dataset itself: if "Run" and "Run (2)" exist, the
        /// loop tries "Run (2)" and then settles on "Run (3)".
        /// </summary>
        private void AddDataset(Dataset d)
        {
            // A name already in the study is numbered rather than rejected.
            var baseName = d.Name; var n = 2;
            while (_study.Datasets.Any(x => x.Name == d.Name)) d.Name = $"{baseName} ({n++})";
            // The first log names an untitled study.
            if (_study.Datasets.Count == 0 && (_study.Name == "New study" || _study.Name.Trim().Length == 0))
            {
                // _loadingName is raised only while the name box is written, so code that checks
                // it can tell this change apart from typing.
                _study.Name = d.Name; _loadingName = true; _studyName.Text = _study.Name; _loadingName = false;
            }
            // The log is added after naming so that the duplicate check and the first-log test see
            // the study without it.
            _study.Datasets.Add(d);
            // Dt is formatted with up to three decimals, for example 0.5 as "0.5" and 0.0125 as
            // "0.013".
            Logger.Log($"[Collation] imported '{d.Name}': {d.Series.Count} rows, {d.Series.Channels.Count} channel(s), every {d.Series.Dt:0.###} s, profile {d.ProfileId}");
        }

        /// <summary>Paste cells copied from a spreadsheet as one log.</summary>
        private void Paste()
        {
            // text stays null until one read succeeds, giving at most ten attempts about 50 ms
            // apart; an empty clipboard yields "" and stops the loop.
            string? text = null;
            // The clipboard may be briefly held by another program - a few retries, not a fault.
            for (var t = 0; t < 10 && text == null; t++)
            {
                try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
                catch { System.Threading.Thread.Sleep(50); }
            }
            // Both a clipboard that stayed busy through every retry and one holding only
            // whitespace end here.
            if (string.IsNullOrWhiteSpace(text)) { Fail("The clipboard holds no table. Copy cells with a time column (for example from Excel) and press Paste again."); return; }
            try { AddParsed(UniversalDataParser.ParseTextContent(text, "Clipboard", "Clipboard text"), "Pasted table", "paste"); }
            catch (Exception ex) { Fail("The pasted table could not be read: " + ex.Message); }
        }

        /// <summary>Take whatever the Data Plotter has open.</summary>
        private void FromPlotter()
        {
            // Only the first open plotter window found in the application's window list is used.
            var plot = System.Windows.Application.Current.Windows.OfType<UniversalDataPlotterWindow>().FirstOrDefault();
            // The pattern fails both when no plotter is open and when its CurrentData is null.
            if (plot?.CurrentData is not { } data)
            { Fail("The Data Plotter is not open, or it has no data. Open a file there (Tools > Output > Data Plotter), then press this again."); return; }
            AddParsed(data, plot!.CurrentName, "plotter");
        }

        public void AddParsed(ParsedData p, string name, string kind)
        {
            try
            {
                // The extension is stripped, so "run1.csv" becomes "run1" before AddDataset
                // renumbers any clash.
                var ds = StudyImporter.FromParsed(p, Path.GetFileNameWithoutExtension(name), kind);
                AddDataset(ds); Changed(); GoTo(CollationStep.Import);
                Status($"Added “{ds.Name}”. Next: Organise.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void LoadExample(string id)
        {
            // Opening an example replaces the whole study, so the user must first agree to discard
            // it.
            if (!ConfirmDiscard()) return;
            try { var s = StudySamples.Make(id); LoadStudy(s, null); Status($"Example study opened: {s.Name}. Press Next to walk through the steps."); Logger.Log($"[Collation] example '{id}' opened: {s.Datasets.Count} log(s)"); }
            catch (Exception ex) { Fail("The example could not be made: " + ex.Message); }
        }

        // ORGANISE

        private void RemoveDataset(Dataset d)
        {
            // Comparisons and selections are keyed as "id|…". The separator keeps id "1" from
            // matching "12|x".
            _study.Datasets.Remove(d);
            _study.Comparisons.RemoveAll(c => c.A.StartsWith(d.Id + "|") || c.B.StartsWith(d.Id + "|"));
            _visSelected.RemoveWhere(k => k.StartsWith(d.Id + "|"));
            // Identity comparison clears the validation target only when it is this very object.
            if (ReferenceEquals(_valDataset, d)) _valDataset = null;
            Changed();
            // The view goes back to the Import step, so no page keeps showing the removed log.
            GoTo(CollationStep.Import);
            Status($"“{d.Name}” removed from the study.");
            Logger.Log($"[Collation] removed '{d.Name}'");
        }

        /// <summary>Continue a log in the Data Plotter, handed over as CSV.</summary>
        private void OpenInPlotter(Dataset d)
        {
            // Only the valid series is handed over. It is written to CSV and parsed back, so the
            // plotter receives its usual parsed format.
            try { UniversalDataPlotterWindow.ShowWith(UniversalDataParser.ParseTextContent(LabSamples.ToCsv(d.ValidSeries()), d.Name, "Data Collation"), d.Name); }
            catch (Exception ex) { FENVETIA.UI.Services.Notify.Error("Could not open the Data Plotter: " + ex.Message, "Data Collation"); }
        }

        /// <summary>Every log of the study as a card to describe it and its expectations.</summary>
        private FrameworkElement BuildOrganisePage()
        {
            var panel = new StackPanel();
            panel.Children.Add(H("Say what each log is", 18));
            var help = Dim("Kolate has filled in what it could tell from the file names and the readings - check it. The group (or condition) is how logs are compared: give two logs the same group to pool them, or different groups to set them side by side. Per channel, say where the probe sat and what was expected: the set-point and limits are what the results are judged against. Leave them empty to describe a channel without judging it.");
            help.Margin = new Thickness(0, 0, 0, 10); help.MaxWidth = 1000; help.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(help);
            var i = 0;
            // Each card gets its position in study order, counted from 0.
            foreach (var d in _study.Datasets) panel.Children.Add(OrganiseCard(d, i++));
            // The page is wrapped in a scroll viewer because a study can hold more cards than fit
            // on screen.
            return Scroll(panel);
        }
    }
}
