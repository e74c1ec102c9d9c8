/*
 * Hosts an interactive editor for a StudioLayoutService.LayoutModel, drawn on a canvas as bands of
 * cells on a six-unit grid. A click selects a cell, and the buttons then change the model in
 * place. Each change first saves a JSON snapshot with Push, so Undo and Redo swap whole models
 * rather than reversing single steps. After every change, Redraw rebuilds the canvas from
 * StudioLayoutService.Pack and refills the hit rectangles that Cv_Click tests. Accept runs
 * Validate once more and exposes the result through ResultModel before it closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FENVETIA.UI.Services;
using FENVETIA.UI.Controls;

namespace FENVETIA.UI.Dialogs;

/// <summary>
/// The Studio Layout editor. A live preview of the 6-unit grid; select a
/// block, then Up/Down/Width/Half/Pair buttons modify the model. Every action
/// pushes an undo snapshot; Accept validates and returns the model, Default
/// restores strip order, Cancel discards. Disallowed actions are refused with
/// a one-line notice.
/// </summary>
public sealed class StudioLayoutWindow : Window
{
    /// <summary>
    /// The model being edited, replaced outright by undo, redo, Default and presets. Every other
    /// action mutates it in place.
    /// </summary>
    private StudioLayoutService.LayoutModel _m;
    /// <summary>
    /// Index into _m.Cells of the selected cell. -1 means nothing is selected, and each action
    /// checks for that before it touches the model.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// JSON snapshots of earlier and undone models. The newest entry is at the end of each list.
    /// </summary>
    private readonly List<string> _undo = new(), _redo = new();
    private readonly Canvas _cv = new() { Background = Brushes.Transparent };
    private readonly TextBlock _status;
    private Button? _bUndo;
    private Button? _bRedo;
    /// <summary>
    /// Filled by Redraw. Each entry pairs a cell's flow index with the 52-pixel-tall rectangle
    /// drawn for it, so clicks map back to cells.
    /// </summary>
    private readonly List<(int cellIdx, Rect r)> _hits = new();

    /// <summary>
    /// Stays null unless Accept closes the dialog.
    /// </summary>
    public StudioLayoutService.LayoutModel? ResultModel { get; private set; }

    /// <summary>
    /// Parses a colour string with a new BrushConverter on every call.
    /// </summary>
    private static Brush Br(string hex)
        => (Brush)new BrushConverter().ConvertFromString(hex)!;

    public StudioLayoutWindow(StudioLayoutService.LayoutModel current)
    {
        // Validates the incoming model up front so the editor starts from a model that Validate
        // accepts.
        _m = StudioLayoutService.Validate(current);
        Title = "Studio Layout — arrange the workspace";
        Width = 580; Height = 660; MinWidth = 480; MinHeight = 440;
        Background = StudioTheme.WindowBg;
        Foreground = StudioTheme.Text;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        WindowLayoutPersistence.Attach(this, "studio_layout_editor");

        var root = new DockPanel { Margin = new Thickness(12) };
        _status = new TextBlock { Text = "Click a block to select it, then use the buttons. Green = visualization, blue = controls.",
            Foreground = StudioTheme.TextDim, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) };
        // Docked elements take their edges in the order they are added, and the border added last
        // fills what remains as the preview area.
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);

        // Bottom toolbar — undo/redo are disabled while their stack is empty.
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
        // Mk is the local helper at the end of the constructor, and each button's handler only
        // calls the matching action method.
        _bUndo = Mk("Undo", "Revert the last layout action (full history)", (_, __) => Undo_()); bar.Children.Add(_bUndo);
        _bRedo = Mk("Redo", "Re-apply an undone action", (_, __) => Redo_()); bar.Children.Add(_bRedo);
        var dflt = Mk("Default", "Restore the classic full-width strip order (the fallback)", (_, __) => Default_()); bar.Children.Add(dflt);
        var pk1 = Mk("Compact", "Preset: Compact visuals — Limiter curve + Phase scope as a half-height pair just under the waveform, so nothing hides at the bottom.",
            (_, __) => Preset_(StudioLayoutService.PresetCompactVisuals(), "Compact visuals")); bar.Children.Add(pk1);
        var pk2 = Mk("Visuals", "Preset: Visuals first — all graphs grouped at the top (waveform, EQ + comp curves, paired scopes), controls beneath.",
            (_, __) => Preset_(StudioLayoutService.PresetVisualsFirst(), "Visuals first")); bar.Children.Add(pk2);
        var pk3 = Mk("2-column", "Preset: Two-column workbench — each graph beside the controls that drive it (EQ, compressor, limiter, phase).",
            (_, __) => Preset_(StudioLayoutService.PresetTwoColumn(), "Two-column workbench")); bar.Children.Add(pk3);
        // Accept and Cancel are docked right. Because Accept is added first, it ends up at the far
        // right.
        var accept = Mk("Accept", "Apply this arrangement to the Sound Studio and persist it (global, per machine)",
            (_, __) => Accept_());
        accept.Background = StudioTheme.Accent;
        accept.Foreground = StudioTheme.OnAccent;
        accept.FontWeight = FontWeights.SemiBold;
        var cancel = Mk("Cancel", "Close without changing the studio",
            (_, __) => DialogResult = false);
        DockPanel.SetDock(accept, Dock.Right);
        DockPanel.SetDock(cancel, Dock.Right);
        bar.Children.Add(accept);
        bar.Children.Add(cancel);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var leftBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        leftBar.Children.Add(Mk("▲ Up", "Move the selected cell earlier in the flow", (_, __) => Move(-1)));
        leftBar.Children.Add(Mk("▼ Down", "Move the selected cell later in the flow", (_, __) => Move(1)));
        leftBar.Children.Add(Mk("Width", "Cycle the selected cell's width 1/3 → 2/3 → 1 (widths below the block's guardrail are skipped)",
            (_, __) => Width_()));
        leftBar.Children.Add(Mk("½ height", "Toggle half-height (Limiter curve and Phase scope only — everything else stays full readability)",
            (_, __) => Half_()));
        leftBar.Children.Add(Mk("Pair ⇊", "Stack the selected cell with the cell after it into ONE column cell (max two blocks)",
            (_, __) => Pair_()));
        leftBar.Children.Add(Mk("Unpair ⇈", "Split a stacked cell back into two cells", (_, __) => Unpair_()));
        DockPanel.SetDock(leftBar, Dock.Bottom);
        root.Children.Add(leftBar);

        // scopeBg lane token + neutral border around the preview canvas.
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _cv };
        // The second argument looks like a fallback colour for when the theme key is absent.
        var paneBorderBg = StudioTheme.Get("Kt.Studio.ScopeBg", "#131922");
        var previewBorder = new Border
        {
            Background = paneBorderBg,
            BorderBrush = StudioTheme.InputBorder,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Child = sv,
        };
        root.Children.Add(previewBorder);
        Content = root;

        _cv.MouseLeftButtonDown += Cv_Click;
        // Keeps the canvas 18 pixels narrower than the viewer, presumably for the vertical
        // scrollbar, and never below 300 pixels, then redraws at the new width.
        sv.SizeChanged += (_, __) => { _cv.Width = Math.Max(300, sv.ActualWidth - 18); Redraw(); };
        // Redraws on Loaded because widths are not known before the window is laid out.
        Loaded += (_, __) => Redraw();

        Button Mk(string txt, string tip, RoutedEventHandler l)
        {
            var btn = new Button
            {
                Content = txt,
                Height = 26,
                Padding = new Thickness(10, 1, 10, 1),
                Margin = new Thickness(0, 0, 6, 0),
                Background = StudioTheme.BtnFace,
                Foreground = StudioTheme.BtnFg,
                BorderBrush = StudioTheme.BtnBorder,
                ToolTip = tip,
            };
            btn.Click += l;
            return btn;
        }
    }

    private void Status(string s) => _status.Text = s;

    /// <summary>A thirds/6 fraction rendered as its reduced readable form (2/6→1/3, 6/6→1).</summary>
    private static string Frac(int t)
    {
        const int bar = 6;
        if (t >= bar) return "1";
        int g = Gcd(t, bar);
        return $"{t / g}/{bar / g}";
    }

    /// <summary>
    /// Euclid's algorithm, for example Gcd(4, 6) runs 4, 6 → 6, 4 → 4, 2 → 2, 0 and returns 2.
    /// </summary>
    private static int Gcd(int a, int b) { while (b != 0) { var x = b; b = a % b; a = x; } return a; }

    /// <summary>Enables undo/redo only while their stack holds an entry.</summary>
    private void RefreshUndoBtns()
    {
        if (_bUndo != null) _bUndo.IsEnabled = _undo.Count > 0;
        if (_bRedo != null) _bRedo.IsEnabled = _redo.Count > 0;
    }

    private void ClampSel()
    {
        // Only clamps from above, for when a restored snapshot has fewer cells than the current
        // one. A -1 selection is left alone.
        if (_sel >= _m.Cells.Count) _sel = _m.Cells.Count - 1;
    }

    // ---- history ----
    private void Push()
    {
        // Snapshots the state before the change, so undo returns to it.
        _undo.Add(StudioLayoutService.ToJson(_m));
        // History is capped at 100 snapshots, and the oldest is dropped first.
        if (_undo.Count > 100) _undo.RemoveAt(0);
        // A new edit invalidates the redo branch.
        _redo.Clear();
        RefreshUndoBtns();
    }

    /// <summary>
    /// Discards the snapshot of a refused edit without touching the model. The redo stack was
    /// already cleared by Push.
    /// </summary>
    private void PopUndoSilently()
    {
        if (_undo.Count > 0) _undo.RemoveAt(_undo.Count - 1);
        RefreshUndoBtns();
    }

    // ---- actions ----
    private void Undo_()
    {
        if (_undo.Count == 0) { Status("Nothing to undo."); return; }
        // Saves the current model for redo before restoring the newest undo snapshot.
        _redo.Add(StudioLayoutService.ToJson(_m));
        _m = StudioLayoutService.FromJson(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        ClampSel();
        Redraw(); Status("Undone.");
    }

    private void Redo_()
    {
        if (_redo.Count == 0) { Status("Nothing to redo."); return; }
        _undo.Add(StudioLayoutService.ToJson(_m));
        _m = StudioLayoutService.FromJson(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        ClampSel();
        Redraw(); Status("Redone.");
    }

    /// <summary>
    /// d is -1 for Up and +1 for Down. The move swaps the selected cell with its neighbour in the
    /// flow.
    /// </summary>
    private void Move(int d)
    {
        if (_sel < 0) { Status("Select a block first — click it in the preview."); return; }
        int j = _sel + d;
        if (j < 0 || j >= _m.Cells.Count) { Status("Already at the edge."); return; }
        // Pushes before the swap so that a refused move can be taken back with PopUndoSilently.
        Push();
        (_m.Cells[_sel], _m.Cells[j]) = (_m.Cells[j], _m.Cells[_sel]);
        // B2 stays in the top two slots: a move that would bury it is reverted.
        int modePos = _m.Cells.FindIndex(c => c.Blocks.Contains("B2"));
        if (modePos > 1)
        {
            (_m.Cells[j], _m.Cells[_sel]) = (_m.Cells[_sel], _m.Cells[j]);
            PopUndoSilently();
            Status("Presets · mode · points (B2) is anchored to the top two slots — that move would bury it.");
            return;
        }
        // The selection follows the moved cell.
        _sel = j;
        Redraw(); Status("Moved.");
    }

    private void Width_()
    {
        if (_sel < 0) { Status("Select a block first."); return; }
        var c = _m.Cells[_sel];
        // The cell's minimum width is the largest MinThirds among its blocks.
        int minT = c.Blocks.Max(id => StudioLayoutService.Def(id).MinThirds);
        int next = c.Thirds;
        // Steps through widths 1 to 6 and wraps around, stopping at the first width at or above
        // the minimum. For Thirds 6 and minT 4, it tries 1, 2 and 3, then stops at 4. For Thirds 2
        // and minT 3, it stops at 3.
        for (int guard = 0; guard < 6; guard++)
        {
            next = next % 6 + 1;            // 1,2,3,4,5,6,1…
            if (next >= minT) break;
        }
        // The loop comes back to the current width only when no other width meets the minimum. For
        // example, minT 6 tries 1 to 5 and lands back on 6.
        if (next == c.Thirds)
        {
            // At the guardrail (or no alternative width exists): explain why.
            Status($"Guardrail: this cell needs at least {Frac(minT)} width to stay usable.");
            return;
        }
        Push();
        c.Thirds = next;
        Redraw();
        Status($"Width → {Frac(next)}." + (next == minT && minT > 1
            ? $" ({Frac(minT)} is this cell's guardrail minimum.)" : ""));
    }

    private void Half_()
    {
        if (_sel < 0) { Status("Select a block first."); return; }
        var c = _m.Cells[_sel];
        // Half-height is allowed ONLY for blocks that opt in (the Limiter curve
        // and the Phase scope); everything else stays full-height for readability.
        if (!c.Blocks.All(id => StudioLayoutService.Def(id).HalfCapable))
        { Status("Guardrail: half-height is only for the Limiter curve and Phase scope — meters, EQ/comp curves and control grids must stay instantly readable."); return; }
        Push();
        c.Half = !c.Half;
        Redraw();
        Status(c.Half ? "Half-height on." : "Full height restored.");
    }

    private void Pair_()
    {
        if (_sel < 0) { Status("Select a block first."); return; }
        if (_sel + 1 >= _m.Cells.Count) { Status("Pair needs a cell after the selected one."); return; }
        var a = _m.Cells[_sel]; var b = _m.Cells[_sel + 1];
        // Two single-block cells are the only combination that passes this check.
        if (a.Blocks.Count + b.Blocks.Count > 2) { Status("A cell holds at most TWO stacked blocks."); return; }
        Push();
        // The merged cell takes the narrower of the two widths, raised to the largest block
        // minimum. For example, widths 4 and 2 with minT 3 give max(3, 2) = 3.
        int minT = a.Blocks.Concat(b.Blocks).Max(id => StudioLayoutService.Def(id).MinThirds);
        _m.Cells[_sel] = new StudioLayoutService.LayoutCell
        {
            Blocks = a.Blocks.Concat(b.Blocks).ToList(),
            Thirds = Math.Max(minT, Math.Min(a.Thirds, b.Thirds)),
            Half = false,
        };
        // The following cell is removed after the merged cell replaces the selected one. The
        // selection stays on the merged cell.
        _m.Cells.RemoveAt(_sel + 1);
        Redraw(); Status("Paired — the two blocks now stack in one column cell.");
    }

    private void Unpair_()
    {
        if (_sel < 0) { Status("Select a block first."); return; }
        var c = _m.Cells[_sel];
        if (c.Blocks.Count < 2) { Status("This cell holds a single block — nothing to unpair."); return; }
        Push();
        // The second block moves into a new cell placed right after the current one, and the first
        // block stays.
        var moved = c.Blocks[1];
        c.Blocks.RemoveAt(1);
        // Each resulting cell is widened when needed to meet its remaining block's MinThirds.
        c.Thirds = Math.Max(c.Thirds, StudioLayoutService.Def(c.Blocks[0]).MinThirds);
        var newCell = new StudioLayoutService.LayoutCell { Blocks = { moved },
            Thirds = Math.Max(c.Thirds, StudioLayoutService.Def(moved).MinThirds) };
        _m.Cells.Insert(_sel + 1, newCell);
        Redraw(); Status("Unpaired.");
    }

    private void Default_()
    {
        Push();
        // Replaces the whole model, and the selection is cleared because old indices no longer
        // apply.
        _m = StudioLayoutService.Default();
        _sel = -1;
        Redraw(); Status("Default restored (classic full-width strips). Accept to apply, Undo to go back.");
    }

    /// <summary>Load a preset as a NEW edit (one undo step) so the operator can tweak before accepting.</summary>
    private void Preset_(StudioLayoutService.LayoutModel model, string name)
    {
        Push();
        // Presets go through Validate like every other model that enters the editor.
        _m = StudioLayoutService.Validate(model);
        _sel = -1;
        Redraw(); Status($"Preset loaded: {name}. Re-arrange as you like, then Accept — or Undo to go back.");
    }

    private void Accept_()
    {
        // Validates the edited model again before handing it out, then closes the dialog with a
        // true result.
        ResultModel = StudioLayoutService.Validate(_m);
        DialogResult = true;
    }

    private void Cv_Click(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(_cv);
        // Takes the first hit rectangle containing the point. A click outside every cell changes
        // nothing.
        foreach (var (idx, r) in _hits)
        {
            if (r.Contains(p))
            {
                // The hit index counts cells in the order Pack yields them and is used directly as
                // an index into _m.Cells.
                _sel = idx;
                Redraw();
                var cell = _m.Cells[idx];
                Status($"Selected: {string.Join(" + ", cell.Blocks.Select(id => StudioLayoutService.Def(id).Title))}  (width {Frac(cell.Thirds)}{(cell.Half ? ", ½ height" : "")}).");
                return;
            }
        }
    }

    private void Redraw()
    {
        _cv.Children.Clear();
        _hits.Clear();
        // Falls back to 480 pixels while the canvas width is still unset or under 100.
        double w = double.IsNaN(_cv.Width) || _cv.Width < 100 ? 480 : _cv.Width;
        double y = 4;
        int cellIdx = 0;
        foreach (var band in StudioLayoutService.Pack(_m))
        {
            double x = 4;
            // Each band's usable width, inset 4 pixels on each side, is split into six units. At w
            // = 480, a unit is about 78.7 pixels, so a 2-unit cell draws about 153.3 pixels wide.
            double unit = (w - 8) / 6;
            foreach (var cell in band)
            {
                // The 4 pixels subtracted from the cell width leave a gap before the next cell,
                // while x still advances by the full span.
                double cw = unit * cell.Thirds - 4;
                int n = cell.Blocks.Count;
                // Stacked blocks share the 52-pixel cell height. With two blocks, each row is 26
                // pixels, and the first is drawn 2 pixels shorter to leave a gap.
                double rowH = 52.0 / n;
                _hits.Add((cellIdx, new Rect(x, y, cw, 52)));
                for (int k = 0; k < n; k++)
                {
                    var d = StudioLayoutService.Def(cell.Blocks[k]);
                    var box = new Rectangle
                    {
                        Width = cw,
                        Height = Math.Max(6, rowH - (n > 1 && k == 0 ? 2 : 0)),
                        Fill = Br(d.IsViz ? "#16412B" : "#16283F"),
                        Stroke = Br(cellIdx == _sel ? "#4AA3FF" : "#2A3240"),
                        StrokeThickness = cellIdx == _sel ? 2.2 : 1.2,
                        RadiusX = 3, RadiusY = 3,
                    };
                    Canvas.SetLeft(box, x); Canvas.SetTop(box, y + k * rowH);
                    _cv.Children.Add(box);
                    var label = new TextBlock
                    {
                        Text = $"{d.Id}  {d.Title}  ({Frac(cell.Thirds)}{(cell.Half ? " · ½" : "")})",
                        Foreground = Br("#E6EDF3"), FontSize = 10,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Width = Math.Max(10, cw - 12),
                    };
                    Canvas.SetLeft(label, x + 6);
                    // Centres a text line of about 14 pixels in its row, but never less than 2
                    // pixels from the row top.
                    Canvas.SetTop(label, y + k * rowH + Math.Max(2, (rowH - 14) / 2));
                    _cv.Children.Add(label);
                }
                x += unit * cell.Thirds;
                cellIdx++;
            }
            // Each band takes 56 pixels: the 52-pixel cell plus a gap.
            y += 56;
        }
        // Sizes the canvas to the drawn content so the ScrollViewer can scroll when there are many
        // bands.
        _cv.Height = y + 4;
        // Refreshes the Undo and Redo buttons here because every action ends in Redraw.
        RefreshUndoBtns();
    }
}
