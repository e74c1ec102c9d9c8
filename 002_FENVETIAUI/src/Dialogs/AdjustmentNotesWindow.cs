/*
 * Shows one tile's adjustment points as editable rows and changes the caller's list in place.
 * RefreshRows rebuilds every row from the list; row buttons delete a point or pass its index to
 * the jump callback, and an editable combo writes the point's note back as it changes. Deleting
 * and clearing call the list-changed callback and then rebuild the rows, while note edits call
 * only the note-changed callback. Jump glyphs are set while rows are built, so the owner should
 * call UpdateGlyphs when playback state changes.
 */
using System;
using FENVETIA.Core.Models;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Dialogs;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The read list + review controls for the persistent adjustment points: time, remove, note, a
/// per-row jump button (▶/⏸) and a "Clear all".
/// Points live on <see cref="AudioTileSettings.AdjustmentPoint"/> lists (saved with the tile); this window
/// edits the list in place and the studio repaints markers via ListChanged/NoteChanged callbacks.
/// </summary>
public sealed class AdjustmentNotesWindow : Window
{
    /// <summary>
    /// The caller's list itself: removals and note edits here change the tile's points directly,
    /// and a row's index is its position in this list.
    /// </summary>
    private readonly List<AudioTileSettings.AdjustmentPoint> _points;
    /// <summary>
    /// Returns the index of the point playback is at and whether the tile is paused; it is queried
    /// again for each jump button whenever glyphs are set.
    /// </summary>
    private readonly Func<(int activeIdx, bool paused)> _state;
    /// <summary>
    /// Receives the zero-based row index of the clicked jump button; what the click then does is up
    /// to the caller.
    /// </summary>
    private readonly Action<int> _jump;
    private readonly Action _listChanged;
    private readonly Action _noteChanged;
    private readonly StackPanel _rows;
    /// <summary>
    /// True while RefreshRows builds controls, so the combo handlers ignore the change events fired
    /// when each combo is filled with its saved note.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Jump buttons in row order, so entry i belongs to point i; UpdateGlyphs depends on this
    /// pairing.
    /// </summary>
    private readonly List<Button> _jumpButtons = new();

    public AdjustmentNotesWindow(string tileTitle,
                                 List<AudioTileSettings.AdjustmentPoint> points,
                                 Func<(int activeIdx, bool paused)> state,
                                 Action<int> jump,
                                 Action listChanged,
                                 Action noteChanged)
    {
        _points = points;
        _state = state;
        _jump = jump;
        _listChanged = listChanged;
        _noteChanged = noteChanged;
        Title = "Adjustment notes — " + tileTitle;
        Width = 440; Height = 360; MinWidth = 360; MinHeight = 220;
        Background = StudioTheme.WindowBg; Foreground = StudioTheme.Text;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var root = new DockPanel { Margin = new Thickness(10) };
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var clearAll = MakeButton("Clear all", 74);
        clearAll.ToolTip = "Remove EVERY adjustment point and note for this tile (they are otherwise persistent).";
        // Nothing is asked when the list is already empty, and nothing is cleared unless the
        // answer is Yes. The callback runs before the rebuild so the owner can update its markers.
        clearAll.Click += (_, _) =>
        {
            if (_points.Count == 0) return;
            if (KolateMessageBox.Show("Clear ALL adjustment points and notes for this tile?",
                    "Dratano — Adjustment notes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _points.Clear();
            _listChanged();
            RefreshRows();
        };
        DockPanel.SetDock(clearAll, Dock.Left);
        bar.Children.Add(clearAll);
        var close = MakeButton("Close", 74);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        bar.Children.Add(close);
        // The bar is docked and added before the scroll viewer, so the viewer, as the DockPanel's
        // last child, fills the space above the bar.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        _rows = new StackPanel();
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _rows,
        });
        Content = root;
        WindowLayoutPersistence.Attach(this, "studio_adjustment_notes");
        RefreshRows();
    }

    private static Button MakeButton(string text, double w)
    {
        var b = new Button { Content = text, Width = w, Height = 24 };
        b.Background = StudioTheme.BtnFace; b.Foreground = StudioTheme.BtnFg;
        b.BorderBrush = StudioTheme.BtnBorder; return b;
    }

    private static string Fmt(double ms)
    {
        // Negative positions clamp to zero. Minutes come from TotalMinutes, so they go past 59
        // instead of wrapping: 75,250 ms gives 01:15.250 and 3,725,000 ms gives 62:05.000.
        var ts = TimeSpan.FromMilliseconds(ms < 0 ? 0 : ms);
        return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    /// <summary>▶ when idle for this point; ⏸ while the TILE is paused AT this point (a second click
    /// resumes playback from it). Refreshed via <see cref="UpdateGlyphs"/>.</summary>
    private void SetJumpGlyph(Button b, int idx)
    {
        var (activeIdx, paused) = _state();
        // Only a row that is both the active index and paused shows ⏸; the active row shows ▶
        // while playback runs.
        bool atIt = idx == activeIdx && paused;
        b.Content = atIt ? "⏸" : "▶";
        b.ToolTip = atIt ? "Paused AT this point — click to continue playing"
                         : "Play from this point (again: snap here and pause · again: continue)";
    }

    public void UpdateGlyphs()
    {
        // Updates the existing buttons without rebuilding rows; with no rows it does nothing.
        for (int i = 0; i < _jumpButtons.Count; i++) SetJumpGlyph(_jumpButtons[i], i);
    }

    // Friendly suggestions for the point's ADJUSTMENT TYPE — the note field is an editable combo,
    // so the common ones can be picked (typing a custom one works too).
    private static readonly string[] Suggestions =
    {
        "Volume", "Gain", "Pan", "Headroom", "Limiter", "Normalize",
        "EQ low", "EQ mid", "EQ high", "Fade in", "Fade out",
        "Trim start", "Trim end", "Offset", "Phase", "Re-record", "Other"
    };

    public void RefreshRows()
    {
        _building = true;
        try
        {
        _rows.Children.Clear();
        _jumpButtons.Clear();
        if (_points.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = "No adjustment points yet.\nDrop one with ⏸ (pause + mark) or \"o\" (mark while playing) in the Studio.",
                Foreground = StudioTheme.TextDim, Margin = new Thickness(4, 8, 4, 0), TextWrapping = TextWrapping.Wrap,
            });
            // Returning inside the try still runs the finally, so _building is reset.
            return;
        }
        for (int i = 0; i < _points.Count; i++)
        {
            // A copy made for each pass: the handlers below capture idx, while capturing the
            // shared loop variable would give every row its last value.
            int idx = i;
            var p = _points[i];
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The {idx + 1,2} format right-aligns the one-based number in two characters, for
            // example " 3  00:04.500", so the times line up in the fixed-width Consolas column.
            var tb = new TextBlock
            {
                Text = $"{idx + 1,2}  {Fmt(p.PositionMs)}", Width = 96, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = StudioTheme.Text,
            };
            DockPanel.SetDock(tb, Dock.Left);
            row.Children.Add(tb);
            var del = MakeButton("✕", 24);
            del.ToolTip = "Delete this adjustment point (its note goes with it)";
            del.Click += (_, _) =>
            {
                // The bounds check stops an outdated row from throwing if the list shrank after it
                // was built. The rebuild then renumbers the rows, because later points move down
                // by one.
                if (idx < _points.Count) _points.RemoveAt(idx);
                _listChanged();
                RefreshRows();
            };
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            var jump = MakeButton("▶", 24);
            jump.Margin = new Thickness(4, 0, 4, 0);
            SetJumpGlyph(jump, idx);
            jump.Click += (_, _) => _jump(idx);
            DockPanel.SetDock(jump, Dock.Right);
            row.Children.Add(jump);
            _jumpButtons.Add(jump);
            // ADJUSTMENT TYPE — editable combo: pick from the suggestions or type
            // (the studio repaints markers via NoteChanged).
            var combo = new ComboBox { IsEditable = true };
            combo.Height = 24;
            combo.ToolTip = "The TYPE of adjustment needed here — pick one or type your own. Saved with the tile until cleared.";
            foreach (var s in Suggestions) combo.Items.Add(s);
            combo.Text = p.Note;
            // A routed TextBoxBase.TextChanged handler on the combo catches typing in its editable
            // text box; a null Text is stored as an empty string.
            combo.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
            {
                if (_building) return;
                if (idx < _points.Count) _points[idx].Note = combo.Text ?? "";   // live while typing
                _noteChanged();
            }));
            combo.SelectionChanged += (_, _) =>
            {
                if (_building) return;
                // Queued on the dispatcher because an editable ComboBox's Text can still hold the
                // previous value while SelectionChanged runs; by the time the queued action runs,
                // the picked suggestion is in Text.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (idx < _points.Count) _points[idx].Note = combo.Text ?? "";
                    _noteChanged();
                }));
            };
            row.Children.Add(combo);
            _rows.Children.Add(row);
        }
        }
        finally { _building = false; }
    }
}
