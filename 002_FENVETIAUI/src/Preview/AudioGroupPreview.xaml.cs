/*
 * Shows one page of audio tiles, each holding a .wav or .mp3 file with its label, volume, pan,
 * mute, solo, start offset, class and skin colour, and builds the page and its toolbar in code.
 * Adding from the clipboard, from a path, by duplication and from the recall database all end in
 * AddTileFromFile, which picks the target tile and consumes the pending label and state that
 * callers set just before the call. Ticks are mirrored against TileSelectionStore.Wav, and
 * _progSel is set while code, not the user, changes them. The host supplies page and sheet
 * operations through public delegate fields. Timers drive the ear meters, a button highlight reset
 * and a deferred save that is flushed on unload.
 */
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.UI.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;
using Microsoft.Win32;
using System;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

#nullable disable
namespace FENVETIA.UI.Preview;

public partial class AudioGroupPreview : UserControl
    {
        /// <summary>
        /// The button currently showing a done mark; the _doneTimer tick restores its content from
        /// _lastBtnText, resets its weight and foreground, and clears this field.
        /// </summary>
        private Button _lastDoneButton;
        /// <summary>
        /// Set for the whole of LoadRecentFromRecallDb, so that AddTileFromFile on a full page
        /// returns false instead of looking for another sheet and showing a warning.
        /// </summary>
        private bool _suppressErrorDialogs;
        /// <summary>
        /// True only while code sets IsSelected on tiles (loading, clearing, deselecting, adding,
        /// duplicating).
        /// </summary>
        private bool _progSel;
        /// <summary>
        /// Deferred save timer; if it is still enabled when the control unloads, its tick handler
        /// is run once directly so a pending change is written before it stops.
        /// </summary>
        private DispatcherTimer _autoPersist;
        private bool _suppressPageJump;
        private bool _grouping;
        private bool _chanDiagRunning;
        /// <summary>
        /// Ticks every 120 ms; it runs only between the Loaded and Unloaded events.
        /// </summary>
        private DispatcherTimer _earTimer;
        private ClassificationOrderWindow _classOrderWin;
        private int _authorisedShrinkTiles;
        private bool _rigLoading;
        private bool _rigRunning;
        private bool _rigSawPlaying;
        private DispatcherTimer _rigMvTimer;
        private DispatcherTimer _rigHrTimer;
        private DispatcherTimer _rigWatchTimer;
        private bool _suppressAutoPersist;

        /// <summary>
        /// Page and sheet operations that the host assigns; as plain fields they are null until
        /// set, and each new assignment replaces the old one.
        /// </summary>
        public System.Func<string, bool> DeleteEmptyPageOp;
        public System.Action CompactPageNumbersOp;
        public System.Func<string, string, bool> UpdateSheetTitleInDb;
        public System.Func<string, int, bool> SetSheetPageNumberInDb;
        public System.Func<string, string> CreateNextSheetForSession;
        public System.Func<string, string> GetSheetDbTitle;
        private int _currentPageNumber = 0;

        /// <summary>
        /// Element references filled by InitializeComponent, which builds the whole layout in code;
        /// they are null until it runs, so the constructor only uses them after calling it.
        /// </summary>
        internal Border CollBand;
        internal ComboBox CollTitleBox;
        internal TextBox CollCategoryBox;
        internal TextBox CollSummaryBox;
        internal WrapPanel ZoneBar;
        internal Button BtnPlaySel;
        internal Button BtnPause;
        internal Button BtnStop;
        internal Button BtnDualEar;
        internal Button BtnEarSwap;
        internal CheckBox ChkMonoSum;
        internal Slider MasterVol;
        internal TextBlock MasterVolVal;
        internal Slider Headroom;
        internal TextBlock HeadroomVal;
        internal ComboBox OutputBackendCombo;
        internal CheckBox AutoRigChk;
        internal StackPanel AutoRigPanel;
        internal Button MvIncBtn;
        internal TextBox MvStepBox;
        internal TextBox MvIntBox;
        internal Button AutoBtn;
        internal CheckBox ArmChk;
        internal CheckBox RevChk;
        internal Button HrIncBtn;
        internal TextBox HrStepBox;
        internal TextBox HrIntBox;
        internal Button SkinRed;
        internal Button SkinPink;
        internal Button SkinMagenta;
        internal Button SkinViolet;
        internal Button SkinOrange;
        internal Button SkinYellow;
        internal Button SkinLimeGreen;
        internal Button SkinDarkGreen;
        internal Button SkinSkyBlue;
        internal Button SkinBrown;
        internal Button SkinTan;
        internal Button SkinDarkGrey;
        internal Button SkinNone;
        internal Button BtnNewClass;
        internal ComboBox GenClassBox;
        internal Border ClassCountBorder;
        internal TextBlock ClassCountText;
        internal Button BtnDelClass;
        internal Button BtnClassOrder;
        internal Button BtnTickClass;
        internal Button BtnGroupArrange;
        internal RadioButton ScopeCurrentRb;
        internal RadioButton ScopeAllRb;
        internal RadioButton ScopeAllSessionsRb;
        internal Button BtnGenPage;
        internal Button BtnRemoveClass;
        internal ComboBox GenZipBox;
        internal Button BtnCopyZip;
        internal Button BtnExport;
        internal Button BtnSaveGrid;
        internal Button BtnLoadGrid;
        internal Button BtnInspector;
        internal Button BtnChanDiag;
        internal CheckBox TapChk;
        internal ToggleButton BtnZoneHelp;
        internal WrapPanel TilesHost;
        internal Border QuickRenameBorder;
        internal TextBox QuickRenameBox;
        internal Button QuickRenameClearBtn;
        internal Border EarViewBorder;
        internal TextBlock LblEarL;
        internal System.Windows.Shapes.Rectangle MtrEarL;
        internal System.Windows.Shapes.Rectangle MtrEarR;
        internal TextBlock LblEarR;
        internal TextBlock LblStatus;

        /// <summary>
        /// One-shot label for the next AddTileFromFile; it is cleared only when a non-blank label
        /// was applied to a successfully loaded tile, so after a failed add it carries over to the
        /// next one.
        /// </summary>
        public string PendingLabelForNextAdd { get; set; }

        /// <summary>
        /// One-shot saved state for the next AddTileFromFile; unlike the label it is cleared on
        /// success and on every failure path inside that method, but not by the early returns in
        /// TryAddFromFile.
        /// </summary>
        public AudioTileState PendingStateForNextAdd { get; set; }

        /// <summary>
        /// The list order is the display order; MoveTile keeps TilesHost children, each TileIndex
        /// and each position box in step with it.
        /// </summary>
        private readonly List<AudioTile> _tiles = new List<AudioTile>();
        /// <summary>
        /// Fires once, one second after being started, to undo the done mark on _lastDoneButton.
        /// </summary>
        private readonly DispatcherTimer _doneTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string _lastBtnText = "";
        /// <summary>
        /// Becomes false only after the sliders, checkboxes and backend combo have their starting
        /// values.
        /// </summary>
        private bool _initializing = true;
        private List<int> _pageNumbers = new List<int>();
        private string _authorisedShrinkReason = "";
        /// <summary>
        /// Fed by TouchFocusTrail from a mouse-down on any tile.
        /// </summary>
        private readonly List<int> _focusTrail = new List<int>();
        /// <summary>
        /// -1 means no tile is the target of a quick rename.
        /// </summary>
        private int _quickRenameTargetPos = -1;

        public AudioGroupPreview()
        {
            // Must come first: every element field used below is created there.
            InitializeComponent();
            LoadAutoRig();

            GenClassBox.ItemsSource = Classifications.For("WAV");
            // Restores the sticky class; Classifications.Add returns the key to select, and a
            // blank sticky class selects "NONE".
            GenClassBox.SelectedItem = string.IsNullOrWhiteSpace(_stickyClass) ? "NONE" : Classifications.Add("WAV", _stickyClass);
            GenClassBox.SelectionChanged += (sender, args) =>
            {
                string key = GenClassBox.SelectedItem as string ?? "";
                // "NONE" in any letter case is stored as an empty sticky class.
                _stickyClass = string.Equals(key, "NONE", StringComparison.OrdinalIgnoreCase) ? "" : key;
                RefreshClassCount();
            };

            // The all-sessions scope is enabled only in registered mode; outside it, a checked
            // all-sessions choice is moved to All pages before the counts are refreshed.
            Loaded += (sender, args) =>
            {
                bool registered = MainWindow.RegisteredMode;
                ScopeAllSessionsRb.IsEnabled = registered;
                if (!registered)
                {
                    if (ScopeAllSessionsRb.IsChecked.GetValueOrDefault())
                        ScopeAllRb.IsChecked = true;
                    ScopeAllSessionsRb.ToolTip = "All-sessions export is available in registered Dratano only";
                }
                ScopeCurrentRb.Checked += (s, e) => RefreshClassCount();
                ScopeAllRb.Checked += (s, e) => RefreshClassCount();
                ScopeAllSessionsRb.Checked += (s, e) => RefreshClassCount();
                RefreshClassCount();
                RefreshGeneratedZips();
                LoadCollectionHeader();
            };

            // A limit below 1 falls back to WaveGridDefaults.MaxTiles, so the page always has at
            // least that many tiles.
            int tileCount = FenvetiaLimits.EffectiveAudioPerPage;
            if (tileCount < 1)
                tileCount = WaveGridDefaults.MaxTiles;

            for (int i = 0; i < tileCount; i++)
            {
                // TileIndex is 1-based; the list index is always TileIndex - 1.
                AudioTile tile = new AudioTile { TileIndex = i + 1, Width = 330, Margin = new Thickness(3) };
                tile.PlayRequested += Tile_PlayRequested;
                tile.PauseRequested += Tile_PauseRequested;
                tile.StopRequested += Tile_StopRequested;
                tile.StateChanged += Tile_StateChanged;
                tile.SelectionToggledByUser += Tile_SelectionToggled;
                tile.StudioRequested += Tile_StudioRequested;
                // Registered with handledEventsToo set, so the focus trail still sees clicks that
                // a control inside the tile has already handled.
                tile.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((s, e) => TouchFocusTrail((AudioTile)s)), true);
                tile.DeleteRequested += cleared =>
                {
                    // Counted after the tile was cleared, so the shrink is authorised for the new,
                    // smaller number of filled tiles before the save runs.
                    int filled = _tiles.Count(t => !string.IsNullOrWhiteSpace(t.FilePath));
                    AuthoriseShrink("user cleared one tile", filled);
                    // A failing save is swallowed so SheetStructureChanged is still raised.
                    try
                    {
                        PersistGridToCurrentSheet();
                    }
                    catch
                    {
                    }
                    SheetStructureChanged?.Invoke();
                };
                tile.PosBoxPublic.Items.Clear();
                // Each tile's position box lists slots 1 to tileCount and selects its own slot.
                for (int pos = 1; pos <= tileCount; pos++)
                    tile.PosBoxPublic.Items.Add(new ComboBoxItem { Content = pos.ToString() });
                tile.PosBoxPublic.SelectedIndex = i;
                // Positions arrive 1-based, as shown in the position box.
                tile.MoveRequested += (from, to) => MoveTile(from, to);
                tile.DuplicateRequested += DuplicateTile;
                _tiles.Add(tile);
                TilesHost.Children.Add(tile);
            }

            MasterVol.Value = AudioEngineService.I.MasterVolume;
            if (MasterVolVal != null)
                MasterVolVal.Text = MasterVol.Value.ToString("0.00");
            if (Headroom != null)
            {
                Headroom.Value = AudioEngineService.I.Headroom;
                if (HeadroomVal != null)
                    HeadroomVal.Text = Headroom.Value.ToString("0.00");
            }
            if (TapChk != null)
                TapChk.IsChecked = AudioEngineService.I.DebugTapEnabled;
            if (ChkMonoSum != null)
                ChkMonoSum.IsChecked = _monoSumPref;
            if (BtnEarSwap != null)
                BtnEarSwap.IsEnabled = DualEarPairLoaded();

            _earTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _earTimer.Tick += EarTimer_Tick;
            // Loaded and Unloaded can fire more than once, so the ear timer is restarted and
            // stopped each time the page is shown or left.
            Loaded += (sender, args) => _earTimer?.Start();
            Unloaded += (sender, args) => _earTimer?.Stop();
            Unloaded += (sender, args) =>
            {
                try
                {
                    if (_autoPersist != null && _autoPersist.IsEnabled)
                    {
                        Logger.Log("[AudioGrid] page left with a change pending - saved now");
                        AutoPersist_Tick(this, EventArgs.Empty);
                    }
                    _autoPersist?.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioGrid] save on leave: " + ex.Message);
                }
            };

            if (OutputBackendCombo != null)
                OutputBackendCombo.SelectedIndex = AudioEngineService.I.OutputBackend == AudioEngineService.OutputBackendKind.Wasapi ? 1 : 0;

            _initializing = false;
            LblStatus.Text = $"Tiles: {tileCount}. Drag/drop .wav or .mp3 onto any tile or the page.";

            // Runs once per start: stops itself, then restores the marked button.
            _doneTimer.Tick += (sender, args) =>
            {
                _doneTimer.Stop();
                if (_lastDoneButton != null)
                {
                    _lastDoneButton.Content = _lastBtnText;
                    _lastDoneButton.FontWeight = FontWeights.Normal;
                    _lastDoneButton.ClearValue(Control.ForegroundProperty);
                    _lastDoneButton = null;
                }
            };
        }

        /// <summary>
        /// Builds the control in a DockPanel: collection band, toolbar and quick rename row docked
        /// to the top, status line and ear meters to the bottom, and the scrolling tile area, added
        /// last, fills the rest. Skin swatches carry their colour name in Tag and the None button
        /// an empty Tag, and drops are accepted anywhere on the control.
        /// </summary>
        private void InitializeComponent()
        {
            Button MakeButton(string text) => new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
            Button MakeSkin(Brush brush, string tag)
            {
                var b = new Button { Width = 18, Height = 18, Margin = new Thickness(1), Background = brush, Tag = tag };
                b.Click += SkinSwatch_Click;
                return b;
            }
            TextBox MakeNumberBox() => new TextBox { Width = 40, Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };

            CollTitleBox = new ComboBox { IsEditable = true, MinWidth = 220, Margin = new Thickness(2) };
            CollCategoryBox = new TextBox { MinWidth = 140, Margin = new Thickness(2) };
            CollSummaryBox = new TextBox { MinWidth = 260, Margin = new Thickness(2) };
            StackPanel collRow = new StackPanel { Orientation = Orientation.Horizontal };
            collRow.Children.Add(CollTitleBox);
            collRow.Children.Add(CollCategoryBox);
            collRow.Children.Add(CollSummaryBox);
            CollBand = new Border { Padding = new Thickness(4), Child = collRow };
            CollTitleBox.DropDownOpened += PageTitleCombo_Open;
            CollTitleBox.SelectionChanged += PageTitleCombo_Changed;
            CollCategoryBox.LostFocus += CollMeta_LostFocus;
            CollSummaryBox.LostFocus += CollMeta_LostFocus;

            BtnPlaySel = MakeButton("Play");
            BtnPause = MakeButton("Pause");
            BtnStop = MakeButton("Stop");
            BtnDualEar = MakeButton("Dual ear");
            BtnEarSwap = MakeButton("Swap ears");
            ChkMonoSum = new CheckBox { Content = "Mono sum", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            MasterVol = new Slider { Minimum = 0, Maximum = 1, Width = 100, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
            MasterVolVal = new TextBlock { Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
            Headroom = new Slider { Minimum = 0, Maximum = 1, Width = 100, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
            HeadroomVal = new TextBlock { Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
            OutputBackendCombo = new ComboBox { Width = 90, Margin = new Thickness(2) };
            OutputBackendCombo.Items.Add(new ComboBoxItem { Content = "WaveOut" });
            OutputBackendCombo.Items.Add(new ComboBoxItem { Content = "WASAPI" });
            BtnPlaySel.Click += BtnPlaySel_Click;
            BtnPause.Click += BtnPause_Click;
            BtnStop.Click += BtnStop_Click;
            BtnDualEar.Click += BtnDualEar_Click;
            BtnEarSwap.Click += BtnEarSwap_Click;
            ChkMonoSum.Checked += ChkMonoSum_Changed;
            ChkMonoSum.Unchecked += ChkMonoSum_Changed;
            MasterVol.ValueChanged += MasterVol_ValueChanged;
            Headroom.ValueChanged += Headroom_ValueChanged;
            OutputBackendCombo.SelectionChanged += OutputBackendCombo_Changed;

            AutoRigChk = new CheckBox { Content = "Auto rig", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            MvIncBtn = MakeButton("Vol +");
            MvStepBox = MakeNumberBox();
            MvIntBox = MakeNumberBox();
            AutoBtn = MakeButton("Auto");
            ArmChk = new CheckBox { Content = "Arm", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            RevChk = new CheckBox { Content = "Reverse", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            HrIncBtn = MakeButton("Headroom +");
            HrStepBox = MakeNumberBox();
            HrIntBox = MakeNumberBox();
            AutoRigPanel = new StackPanel { Orientation = Orientation.Horizontal };
            AutoRigPanel.Children.Add(MvIncBtn);
            AutoRigPanel.Children.Add(MvStepBox);
            AutoRigPanel.Children.Add(MvIntBox);
            AutoRigPanel.Children.Add(AutoBtn);
            AutoRigPanel.Children.Add(ArmChk);
            AutoRigPanel.Children.Add(RevChk);
            AutoRigPanel.Children.Add(HrIncBtn);
            AutoRigPanel.Children.Add(HrStepBox);
            AutoRigPanel.Children.Add(HrIntBox);
            AutoRigChk.Checked += AutoRigChk_Changed;
            AutoRigChk.Unchecked += AutoRigChk_Changed;
            MvIncBtn.Click += MvIncBtn_Click;
            HrIncBtn.Click += HrIncBtn_Click;
            AutoBtn.Click += AutoBtn_Click;
            foreach (CheckBox box in new[] { ArmChk, RevChk })
            {
                box.Checked += AutoRig_SettingChanged;
                box.Unchecked += AutoRig_SettingChanged;
            }
            foreach (TextBox box in new[] { MvStepBox, MvIntBox, HrStepBox, HrIntBox })
                box.LostFocus += AutoRig_SettingChanged;

            SkinRed = MakeSkin(Brushes.Red, "Red");
            SkinPink = MakeSkin(Brushes.Pink, "Pink");
            SkinMagenta = MakeSkin(Brushes.Magenta, "Magenta");
            SkinViolet = MakeSkin(Brushes.Violet, "Violet");
            SkinOrange = MakeSkin(Brushes.Orange, "Orange");
            SkinYellow = MakeSkin(Brushes.Yellow, "Yellow");
            SkinLimeGreen = MakeSkin(Brushes.LimeGreen, "Lime_Green");
            SkinDarkGreen = MakeSkin(Brushes.DarkGreen, "Dark_Green");
            SkinSkyBlue = MakeSkin(Brushes.SkyBlue, "Sky_Blue");
            SkinBrown = MakeSkin(Brushes.Brown, "Brown");
            SkinTan = MakeSkin(Brushes.Tan, "Tan");
            SkinDarkGrey = MakeSkin(Brushes.DarkGray, "Dark_Grey");
            SkinNone = MakeButton("None");
            SkinNone.Tag = "";
            SkinNone.Click += SkinSwatch_Click;

            BtnNewClass = MakeButton("New class");
            GenClassBox = new ComboBox { MinWidth = 120, Margin = new Thickness(2) };
            ClassCountText = new TextBlock { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            ClassCountBorder = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(2), Child = ClassCountText };
            BtnDelClass = MakeButton("Delete class");
            BtnClassOrder = MakeButton("Class order");
            BtnTickClass = MakeButton("Tick class");
            BtnGroupArrange = MakeButton("Arrange by class");
            ScopeCurrentRb = new RadioButton { Content = "This page", GroupName = "Scope", IsChecked = true, Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            ScopeAllRb = new RadioButton { Content = "All pages", GroupName = "Scope", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            ScopeAllSessionsRb = new RadioButton { Content = "All sessions", GroupName = "Scope", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            BtnGenPage = MakeButton("Generate page");
            BtnRemoveClass = MakeButton("Remove class");
            GenZipBox = new ComboBox { MinWidth = 160, Margin = new Thickness(2) };
            BtnCopyZip = MakeButton("Copy zip");
            BtnExport = MakeButton("Export");
            BtnSaveGrid = MakeButton("Save grid");
            BtnLoadGrid = MakeButton("Load grid");
            BtnInspector = MakeButton("Inspector");
            BtnChanDiag = MakeButton("Channel check");
            TapChk = new CheckBox { Content = "Debug tap", Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            BtnZoneHelp = new ToggleButton { Content = "?", Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
            BtnNewClass.Click += BtnNewClass_Click;
            ClassCountBorder.MouseLeftButtonUp += ClassCountBorder_Click;
            BtnDelClass.Click += BtnDelClass_Click;
            BtnClassOrder.Click += BtnClassOrder_Click;
            BtnTickClass.Click += BtnTickClass_Click;
            BtnGroupArrange.Click += BtnGroupArrange_Click;
            BtnGenPage.Click += BtnGenPage_Click;
            BtnRemoveClass.Click += BtnRemoveClass_Click;
            BtnCopyZip.Click += BtnCopyZip_Click;
            BtnExport.Click += BtnExport_Click;
            BtnSaveGrid.Click += BtnSaveGrid_Click;
            BtnLoadGrid.Click += BtnLoadGrid_Click;
            BtnInspector.Click += (sender, args) => OpenInspector();
            BtnChanDiag.Click += BtnChanDiag_Click;
            TapChk.Checked += TapChk_Changed;
            TapChk.Unchecked += TapChk_Changed;

            ZoneBar = new WrapPanel { Margin = new Thickness(2) };
            foreach (UIElement element in new UIElement[]
            {
                BtnPlaySel, BtnPause, BtnStop, BtnDualEar, BtnEarSwap, ChkMonoSum,
                MasterVol, MasterVolVal, Headroom, HeadroomVal, OutputBackendCombo,
                AutoRigChk, AutoRigPanel,
                SkinRed, SkinPink, SkinMagenta, SkinViolet, SkinOrange, SkinYellow, SkinLimeGreen,
                SkinDarkGreen, SkinSkyBlue, SkinBrown, SkinTan, SkinDarkGrey, SkinNone,
                BtnNewClass, GenClassBox, ClassCountBorder, BtnDelClass, BtnClassOrder, BtnTickClass, BtnGroupArrange,
                ScopeCurrentRb, ScopeAllRb, ScopeAllSessionsRb, BtnGenPage, BtnRemoveClass,
                GenZipBox, BtnCopyZip, BtnExport, BtnSaveGrid, BtnLoadGrid, BtnInspector, BtnChanDiag,
                TapChk, BtnZoneHelp
            })
                ZoneBar.Children.Add(element);

            QuickRenameBox = new TextBox { MinWidth = 200, Margin = new Thickness(2) };
            QuickRenameClearBtn = MakeButton("Clear");
            QuickRenameBox.KeyDown += QuickRenameBox_KeyDown;
            QuickRenameClearBtn.Click += QuickRenameClearBtn_Click;
            StackPanel renameRow = new StackPanel { Orientation = Orientation.Horizontal };
            renameRow.Children.Add(QuickRenameBox);
            renameRow.Children.Add(QuickRenameClearBtn);
            QuickRenameBorder = new Border { Padding = new Thickness(4), Visibility = Visibility.Collapsed, Child = renameRow };

            LblEarL = new TextBlock { Text = "L", Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            MtrEarL = new System.Windows.Shapes.Rectangle { Height = 8, Width = 0, Fill = Brushes.LimeGreen, VerticalAlignment = VerticalAlignment.Center };
            MtrEarR = new System.Windows.Shapes.Rectangle { Height = 8, Width = 0, Fill = Brushes.LimeGreen, VerticalAlignment = VerticalAlignment.Center };
            LblEarR = new TextBlock { Text = "R", Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            StackPanel earRow = new StackPanel { Orientation = Orientation.Horizontal };
            earRow.Children.Add(LblEarL);
            earRow.Children.Add(MtrEarL);
            earRow.Children.Add(MtrEarR);
            earRow.Children.Add(LblEarR);
            EarViewBorder = new Border { Padding = new Thickness(4), Visibility = Visibility.Collapsed, Child = earRow };

            LblStatus = new TextBlock { Margin = new Thickness(4) };

            TilesHost = new WrapPanel { Focusable = true };
            ScrollViewer tilesScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = TilesHost };

            DockPanel root = new DockPanel();
            DockPanel.SetDock(CollBand, Dock.Top);
            DockPanel.SetDock(ZoneBar, Dock.Top);
            DockPanel.SetDock(QuickRenameBorder, Dock.Top);
            DockPanel.SetDock(LblStatus, Dock.Bottom);
            DockPanel.SetDock(EarViewBorder, Dock.Bottom);
            root.Children.Add(CollBand);
            root.Children.Add(ZoneBar);
            root.Children.Add(QuickRenameBorder);
            root.Children.Add(LblStatus);
            root.Children.Add(EarViewBorder);
            root.Children.Add(tilesScroll);
            Content = root;
            AllowDrop = true;
            DragOver += Page_DragOver;
            Drop += Page_Drop;
        }

        public bool HasAnyContent()
        {
            // A tile counts as filled when FilePath is not blank; the same test is used
            // throughout.
            return _tiles.Any(t => !string.IsNullOrWhiteSpace(t.FilePath));
        }

        public List<(string, string)> GetCheckedFiles()
        {
            List<(string, string)> result = new List<(string, string)>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walks the selection store, not the tiles, so a ticked file that is not on this page
            // is still returned, labelled from the map or its file name.
            foreach (string path in TileSelectionStore.Wav)
            {
                // Missing files and repeated paths, compared without letter case, are skipped.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !seen.Add(path))
                    continue;
                // Label order: the tile's trimmed label, then DisplayNameMap, then the file name;
                // for example C:\a\Kick.wav with neither label gives ("Kick", C:\a\Kick.wav).
                string label = _tiles.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase))?.UserLabel?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(label))
                    label = DisplayNameMap.Get(path) ?? "";
                if (string.IsNullOrWhiteSpace(label))
                    label = Path.GetFileNameWithoutExtension(path);
                result.Add((label, path));
            }
            return result;
        }

        public void LoadRecentFromRecallDb(RecallEngineSqlite db, int maxCount)
        {
            Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb ENTRY: maxCount={maxCount}");
            // A null database is the only case in which the method returns without touching the
            // tiles or the suppress flag.
            if (db == null)
            {
                Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: db is null, exiting");
                return;
            }
            _suppressErrorDialogs = true;

            // A null query result is treated as an empty list.
            List<ClipRecord> wavClips = db.GetRecent("WAV", maxCount) ?? new List<ClipRecord>();
            List<ClipRecord> mp3Clips = db.GetRecent("MP3", maxCount) ?? new List<ClipRecord>();
            Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb: Found WAV={wavClips.Count}, MP3={mp3Clips.Count}");
            // Each type is capped at maxCount before merging, the newest maxCount of the union
            // are kept, and they are loaded oldest first. For example, maxCount 20 with 15 WAV and
            // 12 MP3 gives 27 records, of which the newest 20 are kept.
            List<ClipRecord> clips = wavClips.Concat(mp3Clips).OrderByDescending(cr => cr.CreatedAt).Take(maxCount).OrderBy(cr => cr.CreatedAt).ToList();
            Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb: Processing {clips.Count} total clips");

            int added = 0;
            foreach (ClipRecord clip in clips)
            {
                // FullPath is preferred; Path is used only when FullPath is blank.
                string fullPath = !string.IsNullOrWhiteSpace(clip.FullPath) ? clip.FullPath : clip.Path;
                if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                {
                    Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Skipping non-existent file: " + fullPath);
                    continue;
                }

                string fileName = Path.GetFileName(fullPath);
                // A saved sheet file expands into each tile it lists, with label and state, so one
                // record can add many tiles.
                if (fileName.StartsWith("AudioSheet_", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Detected AudioSheet file: " + fileName);
                    try
                    {
                        AudioSheet sheet = AudioSheet.Load(fullPath);
                        if (sheet != null && sheet.Tiles != null && sheet.Tiles.Count > 0)
                        {
                            Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb: Loading {sheet.Tiles.Count} tiles from AudioSheet");
                            foreach (AudioTileState state in sheet.Tiles)
                            {
                                if (string.IsNullOrWhiteSpace(state.Path) || !File.Exists(state.Path))
                                {
                                    Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Skipping tile (file not found): " + state.Path);
                                    continue;
                                }
                                PendingLabelForNextAdd = state.Label;
                                PendingStateForNextAdd = state;
                                if (AddTileFromFile(state.Path))
                                {
                                    added++;
                                    Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Added tile from AudioSheet: " + state.Label + " -> " + Path.GetFileName(state.Path));
                                }
                                // maxCount limits tiles added, not records read; this break leaves
                                // only the sheet loop, and the outer check below then stops the
                                // record loop.
                                if (added >= maxCount)
                                {
                                    Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb: Reached maxCount={maxCount}, stopping");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: AudioSheet is empty or null");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Error loading AudioSheet: " + ex.Message);
                    }
                }
                else
                {
                    Logger.Log("[AudioGroupPreview] LoadRecentFromRecallDb: Loading regular audio file: " + fileName);
                    string displayName = DisplayNameMap.Get(fullPath);
                    if (!string.IsNullOrWhiteSpace(displayName))
                        PendingLabelForNextAdd = displayName;
                    if (AddTileFromFile(fullPath))
                        added++;
                }

                if (added >= maxCount)
                {
                    Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb: Reached maxCount={maxCount}, stopping");
                    break;
                }
            }

            // Re-reads every tick from the store by the FixPath key; empty tiles get an empty key,
            // so the next-empty tick that AddTileFromFile set is cleared again here.
            _progSel = true;
            Logger.Log($"[SEL-WAV] PAGE-READ begin: {_tiles.Count} tile(s) on the loaded page; store has {TileSelectionStore.Wav.Count} key(s).");
            foreach (AudioTile tile in _tiles)
            {
                string key = string.IsNullOrWhiteSpace(tile.FilePath) ? "" : DataRoot.FixPath(tile.FilePath);
                bool inStore = !string.IsNullOrWhiteSpace(key) && TileSelectionStore.Wav.Contains(key);
                tile.IsSelected = inStore;
                Logger.Log($"[SEL-WAV] PAGE-READ tile='{tile.FilePath}' key='{key}' inStore={inStore}");
            }
            _progSel = false;

            // Deferred at Background priority so the title combo is refreshed after the work
            // already queued.
            Dispatcher.BeginInvoke(new Action(() => RefreshPageTitleCombo(true)), DispatcherPriority.Background);
            Logger.Log($"[AudioGroupPreview] LoadRecentFromRecallDb EXIT: Added {added} tiles");
            _suppressErrorDialogs = false;
        }

        public void ClearAllTiles()
        {
            // Only the tiles are cleared; the selection store and the saved sheet are left as they
            // are.
            Logger.Log($"[AudioGroupPreview] ClearAllTiles: Clearing {_tiles.Count} tiles");
            _progSel = true;
            foreach (AudioTile tile in _tiles)
                tile.ClearState();
            _progSel = false;
            Logger.Log("[AudioGroupPreview] ClearAllTiles: All tiles cleared");
        }

        private void MoveTile(int fromIndex, int toIndex)
        {
            // Compared before clamping, so a move to the same position does nothing, even when out
            // of range.
            if (fromIndex == toIndex)
                return;
            // Positions are 1-based and clamped into range; moving 1 to 3 on A B C D E gives B C A
            // D E, after which every tile is renumbered and re-added in the new order.
            int from = Math.Clamp(fromIndex - 1, 0, _tiles.Count - 1);
            int to = Math.Clamp(toIndex - 1, 0, _tiles.Count - 1);
            AudioTile moved = _tiles[from];
            _tiles.RemoveAt(from);
            _tiles.Insert(to, moved);
            TilesHost.Children.Clear();
            for (int i = 0; i < _tiles.Count; i++)
            {
                _tiles[i].TileIndex = i + 1;
                _tiles[i].PosBoxPublic.SelectedIndex = i;
                TilesHost.Children.Add(_tiles[i]);
            }
        }

        public bool TryAddFromClipboard()
        {
            try
            {
                // Files in the clipboard are tried first, and only the first audio file that loads
                // is added.
                if (Clipboard.ContainsFileDropList())
                {
                    foreach (string file in Clipboard.GetFileDropList())
                    {
                        if (IsAudio(file) && AddTileFromFile(file))
                            return true;
                    }
                }
                if (Clipboard.ContainsText())
                {
                    // Text is taken as a path after trimming spaces and surrounding quotes.
                    string text = Clipboard.GetText()?.Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(text) && File.Exists(text) && IsAudio(text))
                        return AddTileFromFile(text);
                }
            }
            catch
            {
            }
            return false;
        }

        public void DeselectAllTiles()
        {
            // The finally block resets the flag even when a tile throws.
            try
            {
                _progSel = true;
                foreach (AudioTile tile in _tiles)
                    tile.IsSelected = false;
            }
            finally
            {
                _progSel = false;
            }
        }

        public bool TryAddFromFile(string path)
        {
            // Blank, missing or non-audio paths return false before any tile is touched.
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (!File.Exists(path))
                return false;
            string ext = Path.GetExtension(path) ?? "";
            if (!ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                return false;
            return AddTileFromFile(path);
        }

        /// <summary>A copy of the tile (its file, label and settings) goes into the first empty
        /// tile of the page, and the page is saved.</summary>
        private void DuplicateTile(AudioTile src)
        {
            // An empty source tile has nothing to copy.
            if (string.IsNullOrWhiteSpace(src.FilePath)) return;
            if (!_tiles.Any(t => string.IsNullOrWhiteSpace(t.FilePath)))
            {
                LblStatus.Text = "Duplicate: this page has no empty tile.";
                return;
            }
            // An add lands on a ticked tile first, so every tile is unticked, as the section save does.
            _progSel = true;
            foreach (var t in _tiles) t.IsSelected = false;
            _progSel = false;
            PendingLabelForNextAdd = src.UserLabel;
            // The state is captured before the add, while the source still holds its values.
            PendingStateForNextAdd = TileState(src);
            // On failure nothing is saved and no structure change is raised.
            if (!TryAddFromFile(src.FilePath)) { LblStatus.Text = "Duplicate: the copy could not be added."; return; }
            PersistGridToCurrentSheet();
            SheetStructureChanged?.Invoke();
            LblStatus.Text = "Duplicated '" + src.UserLabel + "' into the first empty tile.";
        }

        private static bool IsAudio(string path)
        {
            // Tests only the extension, without letter case; the file need not exist.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".wav" || ext == ".mp3";
        }

        /// <summary>
        /// Picks the first ticked empty tile and only falls back to the first empty one. Ticking
        /// therefore works as the insertion cursor, and a tile that already holds a file is never
        /// chosen.
        /// </summary>
        private bool AddTileFromFile(string path)
        {
            AudioTile target = _tiles.FirstOrDefault(t => t.IsSelected && string.IsNullOrWhiteSpace(t.FilePath))
                ?? _tiles.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.FilePath));

            // Only a full page reaches here; outside a recall load another sheet is asked for a
            // tile, and a warning is shown if none is found.
            if (target == null && !_suppressErrorDialogs)
            {
                target = ResolveTargetFromAuthoritativeSheet(path);
                if (target == null)
                {
                    Notify.Warning("Every WAV page is full and a new page could not be created." + Environment.NewLine + Environment.NewLine + "See the log (fenvetia.log) for the page-creation error.", "Cannot add tile");
                    PendingStateForNextAdd = null;
                    return false;
                }
            }
            // During a recall load a full page simply rejects the file.
            if (target == null)
            {
                PendingStateForNextAdd = null;
                return false;
            }
            // A file that fails to load drops the pending state so it cannot reach a later tile.
            if (!target.LoadFromFile(path))
            {
                PendingStateForNextAdd = null;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(PendingLabelForNextAdd))
            {
                target.UserLabel = PendingLabelForNextAdd;
                PendingLabelForNextAdd = null;
            }

            if (PendingStateForNextAdd != null)
            {
                AudioTileState state = PendingStateForNextAdd;
                target.Volume = state.Volume;
                target.Pan = state.Pan;
                target.IsMuted = state.Mute;
                target.IsSolo = state.Solo;
                target.StartOffsetMs = state.OffsetMs;
                // Null class and skin become empty strings on the tile.
                target.Classification = state.Class ?? "";
                target.SkinColour = state.Skin ?? "";
                if (!string.IsNullOrWhiteSpace(state.Skin) || !string.IsNullOrWhiteSpace(target.SkinColour))
                    Logger.Log($"[SKIN-TRACE] LOAD idx={state.Index} label='{state.Label}' sheetSkin='{state.Skin}' -> tile.SkinColour='{target.SkinColour}'");
                // Settings from JSON are applied after the individual fields.
                if (!string.IsNullOrWhiteSpace(state.SettingsJson))
                    target.ApplySettings(AudioTileSettings.FromJson(state.SettingsJson));
                PendingStateForNextAdd = null;
            }

            if (target.PosBoxPublic != null)
                target.PosBoxPublic.SelectedIndex = Math.Max(0, target.TileIndex - 1);

            _progSel = true;
            // The new tile is ticked only when its path is in the store; otherwise it is unticked
            // even if it was the cursor.
            target.IsSelected = !string.IsNullOrWhiteSpace(target.FilePath) && TileSelectionStore.Wav.Contains(DataRoot.FixPath(target.FilePath));
            if (target.IsSelected)
                Logger.Log("[SEL-WAV] LOAD-RESTORE tile='" + target.FilePath + "' -> ticked from store.");
            // Ticks the next empty tile as the cursor for the following add; with tiles 1 to 4
            // filled, tile 5 is ticked.
            AudioTile nextEmpty = _tiles.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.FilePath));
            if (nextEmpty != null)
                nextEmpty.IsSelected = true;
            _progSel = false;
            return true;
        }
}
