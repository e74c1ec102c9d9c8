/*
 * Shows one page of tiles at a time as a WPF grid, with a row per tile and a column per entry in
 * the static Cols table, and saves each cell edit as soon as it is made. Pages come from the
 * loader callback. ShowPage picks a page by index, and BuildTable rebuilds every cell. Each
 * checkbox toggle or accepted number goes through Commit, which changes the row's
 * AudioTileSettings in place and then passes that same object to the writer callback. The
 * _building flag stops the page combo's SelectionChanged handler from reacting while code refills
 * or reselects it. Every page change reloads from the loader and finds the page again by
 * PageNumber, not by list position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FENVETIA.UI.Controls;
using FENVETIA.Core.Models;

namespace FENVETIA.UI.Dialogs;

/// <summary>
/// The Sound Studio View grid: every page's tiles as one row each, every audio setting
/// an editable cell. Columns marked “live” (Vol/Pan/Mute/Solo/Offset) change a playing
/// tile instantly; the rest are "baked" and heard on the next play or audition.
/// Opens non-modally. The host wires the load/save callbacks.
/// </summary>
public sealed class SoundStudioViewWindow : Window
{
    /// <summary>
    /// Called on every reload; a null result is treated as an empty page list.
    /// </summary>
    private readonly Func<List<SsViewPage>> _loader;
    /// <summary>
    /// Receives the page, the row's Slot and the same settings object that Commit has just changed.
    /// </summary>
    private readonly Action<SsViewPage, int, AudioTileSettings> _writer;
    private List<SsViewPage> _pages = new();
    /// <summary>
    /// Index into _pages for the page now shown; ShowPage clamps it into range before it is used.
    /// </summary>
    private int _pageIx;
    /// <summary>
    /// True while code fills or selects items in _pageCombo, so the combo's SelectionChanged
    /// handler ignores those changes.
    /// </summary>
    private bool _building;
    private readonly ComboBox _pageCombo = new() { Width = 220, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _table = new() { Margin = new Thickness(8) };
    private readonly TextBlock _status = new() { Foreground = StudioTheme.TextDim, Margin = new Thickness(8, 2, 8, 6) };

    /// <summary>
    /// Describes one grid column. Num columns use GetN/SetN with Step, Min, Max and Fmt; Chk
    /// columns use GetB/SetB. The default delegates make whichever pair a column does not use do
    /// nothing.
    /// </summary>
    private sealed class Col
    {
        public string Head = "";
        public Kind Kind;
        public double Step, Min, Max;
        public string Fmt = "0.00";
        public Func<AudioTileSettings, double> GetN = _ => 0;
        public Action<AudioTileSettings, double> SetN = (_, __) => { };
        public Func<AudioTileSettings, bool> GetB = _ => false;
        public Action<AudioTileSettings, bool> SetB = (_, __) => { };
        public string Tip = "";
    }
    private enum Kind { Num, Chk }

    // THE column list — Kind selects the cell: Num = text + step arrows, Chk = checkbox.
    // Min/Max/Step match the per-tile Settings ranges (the cells clamp to them).
    private static readonly List<Col> Cols = new()
    {
        new Col { Head="Vol",   Step=0.01,  Min=0,     Max=1,     Fmt="0.00", GetN=s=>s.Volume,          SetN=(s,v)=>s.Volume=(float)v,          Tip="Volume, linear 0-1 (live)" },
        new Col { Head="Gain",  Step=0.1,   Min=-24,   Max=24,    Fmt="0.0",  GetN=s=>s.GainDb,          SetN=(s,v)=>s.GainDb=(float)v,          Tip="Gain dB (baked - heard on next play/audition)" },
        new Col { Head="Pan",   Step=0.01,  Min=-1,    Max=1,     Fmt="0.00", GetN=s=>s.Pan,             SetN=(s,v)=>s.Pan=(float)v,             Tip="Pan -1..+1 (live)" },
        new Col { Head="Head",  Step=0.01,  Min=0.05,  Max=1.00,  Fmt="0.00", GetN=s=>s.Headroom,        SetN=(s,v)=>s.Headroom=(float)v,        Tip="Per-tile headroom ratio (baked)" },
        new Col { Head="Lim",   Kind=Kind.Chk, GetB=s=>s.LimiterEnabled,   SetB=(s,v)=>s.LimiterEnabled=v,   Tip="Limiter on/off (baked)" },
        new Col { Head="Drive", Step=0.01, Min=0.01, Max=2.00, Fmt="0.00", GetN=s=>s.LimiterDrive,       SetN=(s,v)=>s.LimiterDrive=(float)v,    Tip="Limiter drive 0.01-2.00, 1.00 = bypass (baked)" },
        new Col { Head="Nrm",   Kind=Kind.Chk, GetB=s=>s.NormalizeEnabled, SetB=(s,v)=>s.NormalizeEnabled=v, Tip="Normalize on/off (baked)" },
        new Col { Head="Target",Step=0.01,  Min=0.1,   Max=1.0,   Fmt="0.00", GetN=s=>s.NormalizeTargetPeak, SetN=(s,v)=>s.NormalizeTargetPeak=(float)v, Tip="Normalize target peak (baked)" },
        new Col { Head="Offset",Step=1,     Min=0,     Max=600000,Fmt="0",    GetN=s=>s.OffsetMs,         SetN=(s,v)=>s.OffsetMs=(int)v,          Tip="Start offset ms (live)" },
        new Col { Head="FadeIn",Step=1,     Min=0,     Max=600000,Fmt="0",    GetN=s=>s.FadeInMs,         SetN=(s,v)=>s.FadeInMs=(int)v,          Tip="Fade in ms (baked)" },
        new Col { Head="FadeOut",Step=1,    Min=0,     Max=600000,Fmt="0",    GetN=s=>s.FadeOutMs,        SetN=(s,v)=>s.FadeOutMs=(int)v,         Tip="Fade out ms (baked)" },
        new Col { Head="TrimS", Step=1,     Min=0,     Max=600000,Fmt="0",    GetN=s=>s.TrimStartMs,      SetN=(s,v)=>s.TrimStartMs=(int)v,       Tip="Trim start ms (baked)" },
        new Col { Head="TrimE", Step=1,     Min=-600000,Max=600000,Fmt="0",   GetN=s=>s.TrimEndMs,        SetN=(s,v)=>s.TrimEndMs=(int)v,         Tip="Trim end ms - magnitude removed from the END (baked)" },
        new Col { Head="EQ",    Kind=Kind.Chk, GetB=s=>s.EqEnabled,        SetB=(s,v)=>s.EqEnabled=v,      Tip="3-band EQ on/off (baked)" },
        new Col { Head="Low",   Step=0.1,   Min=-12,   Max=12,    Fmt="0.0",  GetN=s=>s.EqLowDb,          SetN=(s,v)=>s.EqLowDb=(float)v,         Tip="EQ low shelf dB (baked)" },
        new Col { Head="LowF",  Step=5,     Min=40,    Max=1000,  Fmt="0",    GetN=s=>s.EqLowFreq,        SetN=(s,v)=>s.EqLowFreq=(float)v,       Tip="Low shelf corner Hz (baked, SESSION 5)" },
        new Col { Head="LowQ",  Step=0.01,  Min=0.3,   Max=1.5,   Fmt="0.00", GetN=s=>s.EqLowQ,           SetN=(s,v)=>s.EqLowQ=(float)v,          Tip="Low shelf Q (baked)" },
        new Col { Head="Mid",   Step=0.1,   Min=-12,   Max=12,    Fmt="0.0",  GetN=s=>s.EqMidDb,          SetN=(s,v)=>s.EqMidDb=(float)v,         Tip="EQ peaking dB (baked)" },
        new Col { Head="MidF",  Step=10,    Min=100,   Max=8000,  Fmt="0",    GetN=s=>s.EqMidFreq,        SetN=(s,v)=>s.EqMidFreq=(float)v,       Tip="Mid peak centre Hz (baked, SESSION 5)" },
        new Col { Head="MidQ",  Step=0.01,  Min=0.3,   Max=10,    Fmt="0.00", GetN=s=>s.EqMidQ,           SetN=(s,v)=>s.EqMidQ=(float)v,          Tip="Mid peak Q (baked)" },
        new Col { Head="High",  Step=0.1,   Min=-12,   Max=12,    Fmt="0.0",  GetN=s=>s.EqHighDb,         SetN=(s,v)=>s.EqHighDb=(float)v,        Tip="EQ high shelf dB (baked)" },
        new Col { Head="HighF", Step=50,    Min=1000,  Max=16000, Fmt="0",    GetN=s=>s.EqHighFreq,       SetN=(s,v)=>s.EqHighFreq=(float)v,      Tip="High shelf corner Hz (baked, SESSION 5)" },
        new Col { Head="HighQ", Step=0.01,  Min=0.3,   Max=1.5,   Fmt="0.00", GetN=s=>s.EqHighQ,          SetN=(s,v)=>s.EqHighQ=(float)v,         Tip="High shelf Q (baked)" },
        new Col { Head="HP",    Kind=Kind.Chk, GetB=s=>s.HpEnabled,       SetB=(s,v)=>s.HpEnabled=v,      Tip="High-pass on/off (baked, needs EQ on)" },
        new Col { Head="HPf",   Step=5,     Min=20,    Max=1000,  Fmt="0",    GetN=s=>s.HpFreq,           SetN=(s,v)=>s.HpFreq=(float)v,          Tip="High-pass cutoff Hz (baked)" },
        new Col { Head="HPq",   Step=0.01,  Min=0.5,   Max=2.0,   Fmt="0.00", GetN=s=>s.HpQ,              SetN=(s,v)=>s.HpQ=(float)v,             Tip="High-pass Q (baked)" },
        new Col { Head="LP",    Kind=Kind.Chk, GetB=s=>s.LpEnabled,       SetB=(s,v)=>s.LpEnabled=v,      Tip="Low-pass on/off (baked, needs EQ on)" },
        new Col { Head="LPf",   Step=50,    Min=1000,  Max=20000, Fmt="0",    GetN=s=>s.LpFreq,           SetN=(s,v)=>s.LpFreq=(float)v,          Tip="Low-pass cutoff Hz (baked)" },
        new Col { Head="LPq",   Step=0.01,  Min=0.5,   Max=2.0,   Fmt="0.00", GetN=s=>s.LpQ,              SetN=(s,v)=>s.LpQ=(float)v,             Tip="Low-pass Q (baked)" },
        new Col { Head="Cmp",    Kind=Kind.Chk, GetB=s=>s.CompEnabled,       SetB=(s,v)=>s.CompEnabled=v,      Tip="Compressor on/off (baked, SESSION 6)" },
        new Col { Head="Thr",    Step=0.5,   Min=-60,   Max=0,     Fmt="0.0",  GetN=s=>s.CompThresholdDb, SetN=(s,v)=>s.CompThresholdDb=(float)v, Tip="Compressor threshold dBFS (baked)" },
        new Col { Head="Ratio",  Step=0.1,   Min=1,     Max=20,    Fmt="0.0",  GetN=s=>s.CompRatio,        SetN=(s,v)=>s.CompRatio=(float)v,       Tip="Compressor ratio N:1 (baked)" },
        new Col { Head="Atk",    Step=0.5,   Min=0.1,   Max=200,   Fmt="0.0",  GetN=s=>s.CompAttackMs,     SetN=(s,v)=>s.CompAttackMs=(float)v,    Tip="Compressor attack ms (baked)" },
        new Col { Head="Rel",    Step=5,     Min=5,     Max=2000,  Fmt="0",    GetN=s=>s.CompReleaseMs,    SetN=(s,v)=>s.CompReleaseMs=(float)v,   Tip="Compressor release ms (baked)" },
        new Col { Head="MkUp",   Step=0.1,   Min=0,     Max=24,    Fmt="0.0",  GetN=s=>s.CompMakeupDb,     SetN=(s,v)=>s.CompMakeupDb=(float)v,    Tip="Compressor makeup gain dB (baked)" },
        new Col { Head="Mute",  Kind=Kind.Chk, GetB=s=>s.Mute,             SetB=(s,v)=>s.Mute=v,           Tip="Mute (live)" },
        new Col { Head="Solo",  Kind=Kind.Chk, GetB=s=>s.Solo,             SetB=(s,v)=>s.Solo=v,           Tip="Solo (live)" },
    };

    /// <summary>loader: the Sound Studio's pages with their tile rows. writer: persists
    /// one tile's settings. startPage: selected first.</summary>
    public SoundStudioViewWindow(
        Func<List<SsViewPage>> loader,
        Action<SsViewPage, int, AudioTileSettings> writer,
        int startPage)
    {
        // The constructor builds the whole control tree first, then loads pages and shows the
        // first one, so ShowPage can rely on _table and _pageCombo already existing.
        _loader = loader;
        _writer = writer;
        Title = "Sound Studio View";
        Width = 1180;
        Height = 520;
        MinWidth = 700;
        MinHeight = 320;
        Background = StudioTheme.WindowBg;
        Foreground = StudioTheme.Text;

        var root = new DockPanel { Margin = new Thickness(8) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
        var prev = new Button { Content = "◀ PREV", Width = 70, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Show the previous page's settings" };
        var next = new Button { Content = "NEXT ▶", Width = 70, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Show the next page's settings" };
        // Both buttons check the index bounds themselves, so clicking at the first or last page
        // does nothing. Otherwise they reload from the loader, so the next page shows freshly
        // saved values.
        prev.Click += (_, __) => { if (_pageIx > 0) ShowPage(_pageIx - 1, reload: true); };
        next.Click += (_, __) => { if (_pageIx < _pages.Count - 1) ShowPage(_pageIx + 1, reload: true); };
        // SelectedIndex is -1 while the item list is empty, for example right after Items.Clear,
        // and that case is skipped.
        _pageCombo.SelectionChanged += (_, __) => { if (!_building && _pageCombo.SelectedIndex >= 0) ShowPage(_pageCombo.SelectedIndex, reload: true); };
        top.Children.Add(prev);
        top.Children.Add(_pageCombo);
        top.Children.Add(next);
        top.Children.Add(new TextBlock
        {
            Text = "Every valid edit is saved immediately, pushed to a playing tile in real time, and shows in that tile's Sound Studio.",
            Foreground = StudioTheme.TextDim, Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _table };
        root.Children.Add(scroll);
        Content = root;

        // Any exception from attaching layout persistence is swallowed, so the window still opens
        // without it.
        try { FENVETIA.UI.Services.WindowLayoutPersistence.Attach(this, "sound_studio_view"); }
        catch { }
        ReloadPages();
        // startPage is matched by PageNumber, not by position. If no page has that number,
        // FindIndex returns -1 and the first page is shown.
        int ix = _pages.FindIndex(p => p.PageNumber == startPage);
        // reload is false because ReloadPages has just run.
        ShowPage(ix >= 0 ? ix : 0, reload: false);
    }

    private void ReloadPages()
    {
        // If the loader throws, the list becomes empty and the exception message goes to the
        // status line.
        try { _pages = _loader() ?? new List<SsViewPage>(); }
        catch (Exception ex) { _pages = new List<SsViewPage>(); _status.Text = "Load failed: " + ex.Message; }
        // Items.Clear can raise SelectionChanged with index -1, and the guard keeps the handler
        // from calling ShowPage while the list is rebuilt.
        _building = true;
        try
        {
            _pageCombo.Items.Clear();
            foreach (var p in _pages)
                _pageCombo.Items.Add($"Page {p.PageNumber}" + (string.IsNullOrWhiteSpace(p.Title) ? "" : " — " + p.Title));
        }
        finally { _building = false; }
    }

    /// <summary>
    /// The ix passed in is an index into the list as it was before the reload. It is turned into a
    /// page number first and then looked up again in the reloaded list.
    /// </summary>
    private void ShowPage(int ix, bool reload)
    {
        if (reload)
        {
            // The number is captured before reloading because the new list may add, drop or
            // reorder pages. Example: with pages [1,2,5], NEXT from index 1 asks for index 2,
            // which is page 5. If the reload returns [1,5], page 5 is found at index 1.
            int wasPage = PageNumberAt(ix);
            ReloadPages();
            // If the wanted page is no longer there, FindIndex gives -1, and the clamp below turns
            // that into 0.
            ix = _pages.FindIndex(p => p.PageNumber == wasPage);
        }
        // With no pages, the grid is emptied and nothing is selected.
        if (_pages.Count == 0) { _table.Children.Clear(); _status.Text = "No pages."; return; }
        // Clamps into 0..Count-1. Example: ix -1 becomes 0, and ix 7 with 3 pages becomes 2.
        _pageIx = Math.Max(0, Math.Min(_pages.Count - 1, ix));
        _building = true;
        // Setting SelectedIndex fires SelectionChanged. Without the guard, that would call
        // ShowPage again and reload and rebuild a second time.
        try { _pageCombo.SelectedIndex = _pageIx; }
        finally { _building = false; }
        BuildTable(_pages[_pageIx]);
    }

    /// <summary>
    /// For an out-of-range index this falls back to the first page's number, or to 1 when the list
    /// is empty.
    /// </summary>
    private int PageNumberAt(int ix) => ix >= 0 && ix < _pages.Count ? _pages[ix].PageNumber : (_pages.Count > 0 ? _pages[0].PageNumber : 1);

    private void BuildTable(SsViewPage page)
    {
        // All cells, rows and columns are cleared, so a rebuild never keeps old cells or the event
        // handlers attached to them.
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        _table.ColumnDefinitions.Clear();
        // Col 0 = Slot, col 1 = Sound (read-only), then one column per setting (Chk = 40 wide).
        _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        foreach (var c in Cols)
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Kind == Kind.Chk ? 40 : 74) });
        // Row 0 holds the headers, so tile r goes into grid row r + 1.
        _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddHeader("Slot", 0);
        AddHeader("Sound", 1);
        // Setting columns start at grid column 2, after Slot and Sound.
        for (int c = 0; c < Cols.Count; c++) AddHeader(Cols[c].Head, c + 2, Cols[c].Tip);

        for (int r = 0; r < page.Rows.Count; r++)
        {
            _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = page.Rows[r];
            // The slot number is zero-padded to two digits, for example 3 becomes "03".
            AddCellText(row.Slot.ToString("00"), 0, r + 1, bold: true);
            AddCellText(row.Label, 1, r + 1, bold: false);
            for (int c = 0; c < Cols.Count; c++)
            {
                var col = Cols[c];
                if (col.Kind == Kind.Chk) AddChkCell(page, row, col, c + 2, r + 1);
                else AddNumCell(page, row, col, c + 2, r + 1);
            }
        }
        // This replaces any earlier status text, including a previous "Saved" message, each time a
        // page is built.
        _status.Text =
            $"Page {page.PageNumber}: {page.Rows.Count} tile(s). " +
            "Arrows appear when a field has focus. 'live' columns change a playing sound instantly; 'baked' columns are heard on the next play or audition.";
    }

    /// <summary>
    /// An empty or whitespace tip becomes a null ToolTip, so "Slot" and "Sound" get no tooltip.
    /// </summary>
    private void AddHeader(string text, int col, string tip = "")
    {
        var tb = new TextBlock
        {
            Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 2, 4, 4),
            ToolTip = string.IsNullOrWhiteSpace(tip) ? null : tip,
        };
        Grid.SetRow(tb, 0);
        Grid.SetColumn(tb, col);
        _table.Children.Add(tb);
    }

    private void AddCellText(string text, int col, int row, bool bold)
    {
        // The full text is also set as the tooltip, so a label cut off by the ellipsis can still
        // be read.
        var tb = new TextBlock
        {
            Text = text, Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text,
        };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, col);
        _table.Children.Add(tb);
    }

    private void AddChkCell(SsViewPage page, SsViewTileRow row, Col col, int c, int r)
    {
        // IsChecked is set before the handlers are attached, so the initial value does not trigger
        // a save.
        var cb = new CheckBox
        {
            IsChecked = col.GetB(row.Settings), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = col.Tip,
        };
        // Each toggle is committed at once, with the new state passed as a constant.
        cb.Checked += (_, __) => Commit(page, row, () => col.SetB(row.Settings, true));
        cb.Unchecked += (_, __) => Commit(page, row, () => col.SetB(row.Settings, false));
        Grid.SetRow(cb, r);
        Grid.SetColumn(cb, c);
        _table.Children.Add(cb);
    }

    private void AddNumCell(SsViewPage page, SsViewTileRow row, Col col, int c, int r)
    {
        // Each number cell has two parts: a star-width text box and a 14-pixel column for the step
        // arrows.
        var grid = new Grid { Margin = new Thickness(2, 1, 2, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        var box = new TextBox
        {
            Text = col.GetN(row.Settings).ToString(col.Fmt, CultureInfo.InvariantCulture),
            TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = col.Tip,
        };
        var arrows = new StackPanel { Visibility = Visibility.Collapsed };
        // Holding an arrow repeats its Click every 80 ms after a 400 ms delay. The arrows cannot
        // take focus, so clicking them keeps keyboard focus inside the cell, and the arrows stay
        // visible.
        var up = new RepeatButton { Content = "▲", FontSize = 7, Height = 11, Padding = new Thickness(0), Delay = 400, Interval = 80, Focusable = false };
        var dn = new RepeatButton { Content = "▼", FontSize = 7, Height = 11, Padding = new Thickness(0), Delay = 400, Interval = 80, Focusable = false };
        arrows.Children.Add(up);
        arrows.Children.Add(dn);
        // Set while Commit2 writes the box text itself, so the TextChanged handler does not commit
        // the same value a second time.
        bool syncing = false;
        // writeBox is true only for arrow clicks. For typed text the box is left as typed, so a
        // clamped value is stored while the typed text stays on screen.
        void Commit2(double v, bool writeBox)
        {
            // Clamps to the column range. Example: Vol typed as 1.5 stores 1, and Offset at 600000
            // plus a step of 1 gives 600001, which is clamped back to 600000.
            v = Math.Max(col.Min, Math.Min(col.Max, v));
            if (writeBox) { syncing = true; try { box.Text = v.ToString(col.Fmt, CultureInfo.InvariantCulture); } finally { syncing = false; } }
            // Int columns cast with (int), which drops the fraction; for example, Offset 12.7 is
            // stored as 12.
            Commit(page, row, () => col.SetN(row.Settings, v));
        }
        // Every keystroke that leaves parseable text commits a value. Partial input such as "-" or
        // an empty box does not parse and is not saved.
        box.TextChanged += (_, __) =>
        {
            if (syncing) return;
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                Commit2(v, false);
        };
        // If the box text cannot be parsed, the arrows step from the stored value instead.
        // Example: Gain showing "abc" with a stored value of 2.0 steps up to 2.1.
        double Cur() => double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : col.GetN(row.Settings);
        up.Click += (_, __) => Commit2(Cur() + col.Step, true);
        dn.Click += (_, __) => Commit2(Cur() - col.Step, true);
        // The arrows show only while keyboard focus is somewhere inside this cell's grid.
        grid.IsKeyboardFocusWithinChanged += (_, e) => arrows.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(box, 0);
        Grid.SetColumn(arrows, 1);
        grid.Children.Add(box);
        grid.Children.Add(arrows);
        Grid.SetRow(grid, r);
        Grid.SetColumn(grid, c);
        _table.Children.Add(grid);
    }

    /// <summary>The single commit path: mutate, then hand the tile's settings to the
    /// writer. A bad value (parse) just doesn't land.</summary>
    private void Commit(SsViewPage page, SsViewTileRow row, System.Action mutate)
    {
        // A single try covers both steps. An exception from the mutation or from the writer ends
        // up in the status line. If the writer throws, the change already made to row.Settings
        // stays in memory.
        try
        {
            mutate();
            _writer(page, row.Slot, row.Settings);
            // Slot is shown zero-padded to two digits here, the same way as in the Slot column.
            _status.Text = $"Saved: Page {page.PageNumber} Slot {row.Slot:00} — '{row.Label}'.";
        }
        catch (Exception ex) { _status.Text = "Save failed: " + ex.Message; }
    }
}
