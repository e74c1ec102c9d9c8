using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FENVETIA.Core.Config;

namespace FENVETIA.UI.Dialogs;

/// <summary>
/// Every item of one classification, in the order a generated page lists them. Rows are moved
/// up or down and excluded or included; each change is saved at once through ClassArrangement,
/// which page generation reads. The caller's action plays or views the selected row, and
/// Preview generates the page as it now stands. Opens non-modally.
/// </summary>
public sealed class ClassificationReviewWindow : Window
{
    /// <summary>One item: Key is its file path or URL, the rest is shown.</summary>
    public sealed class Row
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Tile { get; set; } = "";
        public string Page { get; set; } = "";
        public string Category { get; set; } = "";
        public string Session { get; set; } = "";
        public bool Excluded { get; set; }
    }

    private readonly string _fmt;
    private readonly string _cls;
    private readonly ObservableCollection<Row> _rows;
    private readonly DataGrid _grid;

    public static void Open(string fmt, string cls, List<Row> rows, Action preview, string caption, Action<Row> act, Action stop = null)
    {
        new ClassificationReviewWindow(fmt, cls, rows, preview, caption, act, stop) { Owner = Application.Current?.MainWindow }.Show();
    }

    private ClassificationReviewWindow(string fmt, string cls, List<Row> rows, Action preview, string caption, Action<Row> act, Action stop)
    {
        _fmt = fmt;
        _cls = cls;
        _rows = new ObservableCollection<Row>(rows ?? new List<Row>());
        Title = $"{fmt} classification '{cls}' — {_rows.Count} item(s)";
        Width = 720; Height = 480; MinWidth = 480; MinHeight = 280;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single, Margin = new Thickness(8, 8, 8, 4)
        };
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Excluded", Binding = new Binding(nameof(Row.Excluded)) });
        foreach (var (header, prop) in new[] { ("Name", nameof(Row.Name)), ("Page", nameof(Row.Page)), ("Tile", nameof(Row.Tile)),
                                               ("Category", nameof(Row.Category)), ("Session", nameof(Row.Session)) })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(prop) });

        var bar = new WrapPanel { Margin = new Thickness(8, 0, 8, 8) };
        bar.Children.Add(MakeBtn("▲ Up", () => MoveSelected(-1)));
        bar.Children.Add(MakeBtn("▼ Down", () => MoveSelected(1)));
        bar.Children.Add(MakeBtn("Exclude / include", ToggleExcluded));
        bar.Children.Add(MakeBtn(caption, () => { if (_grid.SelectedItem is Row r) act?.Invoke(r); }));
        if (stop != null) bar.Children.Add(MakeBtn("■ Stop", stop));
        bar.Children.Add(MakeBtn("Preview page", () => preview?.Invoke()));
        bar.Children.Add(MakeBtn("Close", Close));
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_grid);
        Content = root;
        // Playback started from a row ends with the window.
        if (stop != null) Closed += (_, _) => stop();
    }

    private void MoveSelected(int delta)
    {
        int from = _grid.SelectedIndex, to = from + delta;
        if (from < 0 || to < 0 || to >= _rows.Count) return;
        _rows.Move(from, to);
        _grid.SelectedIndex = to;
        Save();
    }

    private void ToggleExcluded()
    {
        if (_grid.SelectedItem is not Row r) return;
        r.Excluded = !r.Excluded;
        _grid.Items.Refresh();
        Save();
    }

    private void Save() =>
        ClassArrangement.Set(_fmt, _cls, _rows.Select(r => r.Key), _rows.Where(r => r.Excluded).Select(r => r.Key));

    private static Button MakeBtn(string text, Action click)
    {
        var b = new Button { Content = text, MinWidth = 64, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1, 6, 1) };
        b.Click += (_, _) => click();
        return b;
    }
}
