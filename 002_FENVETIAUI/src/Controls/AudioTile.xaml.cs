using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.Wave;

using FENVETIA.UI.Audio;
using FENVETIA.Core.Config;      // ⟵ classification enumeration
using FENVETIA.Core.Models;      // ⟵ per-tile audio settings model
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Controls
{
    public partial class AudioTile : System.Windows.Controls.UserControl
    {
        public enum TileTheme 
        { 
            Grey, 
            Black
        }

        private TileTheme _theme;

        /// <summary>
        /// Both arguments are 1-based positions: the tile's current TileIndex first, then the
        /// position picked in the combo.
        /// </summary>
        public event System.Action<int, int> MoveRequested;
        public event System.Action<AudioTile> DeleteRequested;
        public event System.Action<AudioTile> DuplicateRequested;
        public event System.EventHandler PlayRequested;
        public event System.EventHandler PauseRequested;
        public event System.EventHandler StopRequested;
        public event System.EventHandler StateChanged;   // ⟵ fires on any user change (select, label, file)
        public event System.EventHandler SelectionToggledByUser; // ⟵ SELECT checkbox specifically — used by the page's multi-select rule
        public event System.EventHandler StudioRequested;   // asks the page to open the audio studio for THIS tile

        /// <summary>
        /// Snapshot this tile's CURRENT user-controlled settings (level/pan/mute/solo/offset + all per-tile engine params)
        /// into a detached AudioTileSettings value.
        /// </summary>
        public AudioTileSettings GetSettings()
        {
            // The live control values are written into the held model before cloning, so the
            // snapshot carries what the sliders and boxes show now. The clone keeps callers from
            // changing this tile's own copy.
            _settings.Volume = (float)Volume;
            _settings.Pan = (float)Pan;
            _settings.Mute = IsMuted;
            _settings.Solo = IsSolo;
            _settings.OffsetMs = StartOffsetMs;
            return _settings.Clone();
        }

        /// <summary>
        /// Apply a previously-saved AudioTileSettings to this tile's UI controls (level/pan/mute/solo/offset + the held
        /// per-tile engine params). Sliders clamp to their ranges (0.0–1.0 / -1.0–1.0) — out-of-range persisted values
        /// are coerced, never thrown.
        /// </summary>
        public void ApplySettings(AudioTileSettings s)
        {
            if (s == null) return;
            // Cloned so the caller's object and this tile never share state. Each setter below
            // raises StateChanged, so applying fires it several times.
            _settings = s.Clone();
            Volume = _settings.Volume;
            Pan = _settings.Pan;
            IsMuted = _settings.Mute;
            IsSolo = _settings.Solo;
            StartOffsetMs = _settings.OffsetMs;
        }
        


        public int TileIndex
        {
            get { return _tileIndex; }
            set
            {
                // Positions are 1-based; zero or negative becomes 1. The combo is 0-based, so
                // position 3 selects index 2. The handler is detached around the write so a
                // programmatic sync never raises MoveRequested.
                _tileIndex = Math.Max(1, value);
                if (PosBox != null)
                {
                    PosBox.SelectionChanged -= PosBox_SelectionChanged;
                    PosBox.SelectedIndex = _tileIndex - 1;
                    PosBox.SelectionChanged += PosBox_SelectionChanged;
                }
            }
        }

        public bool IsSelected
        {
            get { return SelectChk?.IsChecked == true; }
            set { if (SelectChk != null) SelectChk.IsChecked = value; StateChanged?.Invoke(this, EventArgs.Empty); }
        }

        public string UserLabel
        {
            get { return LabelText?.Text ?? ""; }
            set { if (LabelText != null) LabelText.Text = value ?? ""; StateChanged?.Invoke(this, EventArgs.Empty); }
        }

        // FilePath is NOT user-editable — it IS the content. Internally driven by load/clear only; the
        // UI shows a status line ("stored in the data store ✔" or "(none)") with the full path as tooltip.
        private string _filePath = "";
        public string FilePath
        {
            get { return _filePath; }
            private set
            {
                _filePath = value ?? "";
                if (FileText != null)
                {
                    // An empty or whitespace path shows "(none)" and clears the tooltip.
                    FileText.Text = string.IsNullOrWhiteSpace(_filePath)
                        ? "(none)"
                        : "stored in the data store ✔";
                    FileText.ToolTip = string.IsNullOrWhiteSpace(_filePath) ? null : _filePath;
                }
                StateChanged?.Invoke(this, EventArgs.Empty);   // persistence rides the existing change-flag
            }
        }

        /// <summary>
        /// Adopt the in-store path after a reuse import (the store returned its EXISTING copy — its name
        /// may differ from our default filename). Replaces the content WITHOUT resetting the user label
        /// and without raising StateChanged.
        /// </summary>
        public void AdoptInStorePath(string newPath)
        {
            if (string.IsNullOrWhiteSpace(newPath)) return;
            // The same path, compared case-insensitively, is a no-op with nothing logged.
            if (string.Equals(_filePath, newPath, StringComparison.OrdinalIgnoreCase)) return;
            // Writes the field directly, bypassing the FilePath setter, so no StateChanged is
            // raised.
            _filePath = newPath;
            if (FileText != null)
            {
                FileText.Text = "stored in the data store ✔";
                FileText.ToolTip = _filePath;
            }
            Logger.Log($"[AudioTile] slot {TileIndex}: adopted in-store path {_filePath}");
        }

        public string Classification
        {
            // "NONE" is the no-selection sentinel — surface it as empty.
            get
            {
                var s = ClassBox?.SelectedItem as string ?? string.Empty;
                return string.Equals(s, "NONE", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty : s;
            }
            set
            {
                // This setter raises nothing itself; ClassBox_SelectionChanged raises StateChanged
                // only when the selection actually changes.
                if (ClassBox == null) return;
                // Validate against the canonical WAV enumeration — unknown falls back to NONE
                if (string.IsNullOrWhiteSpace(value)
                    || string.Equals(value, "NONE", StringComparison.OrdinalIgnoreCase)
                    || !FENVETIA.Core.Config.Classifications.Contains("WAV", value))
                    ClassBox.SelectedItem = "NONE";
                else
                    ClassBox.SelectedItem = value.Trim();
            }
        }

        // ⟵ fire StateChanged on classification change (for session/autosave)
        private void ClassBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }


        // —— Per-tile user-set audio (level/pan/offset/mute/solo)



        public double Volume
        {
            // These fallbacks match the XAML slider defaults (0.8 level, 0 pan).
            get { return VolSlider?.Value ?? 0.8; }
            set { if (VolSlider != null) VolSlider.Value = Math.Clamp(value, 0.0, 1.0); StateChanged?.Invoke(this, EventArgs.Empty); }
        }
        public double Pan
        {
            get { return PanSlider?.Value ?? 0.0; }
            set { if (PanSlider != null) PanSlider.Value = Math.Clamp(value, -1.0, 1.0); StateChanged?.Invoke(this, EventArgs.Empty); }
        }
        public bool IsMuted
        {
            get { return MuteChk?.IsChecked == true; }
            set { if (MuteChk != null) MuteChk.IsChecked = value; StateChanged?.Invoke(this, EventArgs.Empty); }
        }
        public bool IsSolo
        {
            get { return SoloChk?.IsChecked == true; }
            set { if (SoloChk != null) SoloChk.IsChecked = value; StateChanged?.Invoke(this, EventArgs.Empty); }
        }
        // OffsetBox is an integer ms box — empty/non-numeric/negative reads as 0 (never throws).
        public int StartOffsetMs
        {
            get
            {
                // Parsed with the invariant culture: "250" reads 250, "-40" reads 0. A number
                // beyond the int range also fails to parse and reads 0.
                return int.TryParse(OffsetBox?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                    ? Math.Max(0, v) : 0;
            }
            // Negative writes are stored as 0.
            set { if (OffsetBox != null) OffsetBox.Text = Math.Max(0, value).ToString(CultureInfo.InvariantCulture); StateChanged?.Invoke(this, EventArgs.Empty); }
        }
        // Read-only accessor to this tile's own position combo.
        public System.Windows.Controls.ComboBox PosBoxPublic { get { return PosBox; } }


        // ——— Public Properties ———————————————————————————————

        // Per-tile engine params; snapshotted via GetSettings(), restored by ApplySettings().
        private AudioTileSettings _settings = new AudioTileSettings();


        private int _tileIndex = 1;
        private string _skin = "";

        // Set by the host page right after construction — prefixes this tile's engine TileId.
        public string EnginePageTag { get; set; } = "";

        public AudioTile() 
        { 
            InitializeComponent();

            // WAV-type classifications; NONE is the default selection.
            ClassBox.ItemsSource = FENVETIA.Core.Config.Classifications.For("WAV"); 
            // The items must be in place before NONE is selected, or the selection would find no
            // matching item.
            ClassBox.SelectedItem = "NONE";

            // ⟵ initial slider/checkbox state; offset text box starts at 0.
            Volume = 0.8;
            Pan = 0.0;
            StartOffsetMs = 0;
            IsMuted = false;
            IsSolo = false;

            this.KeyDown += AudioTile_KeyDown;
            // Assigns the first icon set; the XAML images carry no source of their own.
            ApplyTheme(TileTheme.Grey); 
        }
        public string SkinColour 
        { 
            get { return _skin; } 
            set 
            { 
                string v = value ?? ""; 
                // An unchanged value returns early so it doesn't repaint. While the tile is in
                // error the new skin is only stored; SetError(false) later repaints with it
                // through ApplyTheme(Grey).
                if (v == _skin) return;
                _skin = v; 
                if (!HasError) ApplyTheme(TileTheme.Grey); 
            } 
        }
        private static Dictionary<string, string> _skinAccent => SkinColors.Accent; // swatch → outline hex (see SkinColors.cs)
        private static string Tint(string hex, double f) => SkinColors.Tint(hex, f); // returns a hex STRING; callers wrap in B()

        public TileTheme Theme => _theme;
        // True while this tile flags an error state — a skin change does not
        // repaint the tile until the error clears.
        public bool HasError { get; private set; }
        /// <summary>
        /// Parses a hex string such as "#0B0B0C" into a new brush on every call.
        /// </summary>
        private static SolidColorBrush B(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
       /// <summary>
       /// Ico("grey", "play") loads Assets/Icons/Tile/grey/play_grey.png from the application pack.
       /// </summary>
       private static ImageSource Ico(string theme, string name) =>
            new BitmapImage(new Uri($"pack://application:,,,/Assets/Icons/Tile/{theme}/{name}_{theme}.png"));

        // Colour Skin button icons: one PNG per button (Play/Pause/Stop/Duplicate/Clear/Settings)
        // in each skin colour's folder.
        private static ImageSource SkinIco(string colour, string name) =>
            new BitmapImage(new Uri($"pack://application:,,,/Assets/Icons/ColourSkin/{colour}/{name}_{colour.ToLowerInvariant()}.png"));

        public void ApplyTheme(TileTheme theme)
        {
            _theme = theme;

            bool isBlack = theme == TileTheme.Black;
            // The Black theme uses the "green" icon pack; every other case uses the "grey" pack.
            string icoPack = isBlack ? "green" : "grey";

            // Black ignores _skin entirely; a skin only tints the Grey theme.
            if (isBlack)
            {
                Resources["TileCardBg"]     = B("#0B0B0C");
                Resources["TileCardBorder"] = B("#2B2B2E");
                Resources["TileFg"]         = B("#F2F2F3");
                Resources["TileCtlBg"]      = B("#141416");
                Resources["TileCtlBorder"]  = B("#3A3A3E");
                Resources["TileAccent"]     = B("#6FD44A"); // green
                Resources["TileTrack"]      = B("#4A4A4E");
                Resources["TileThumb"]      = B("#8A8A90");
            }
            else
            {
                string swatch;
                // An empty or unknown skin name falls back to the plain grey palette below.
                if (!string.IsNullOrWhiteSpace(_skin) && _skinAccent.TryGetValue(_skin, out swatch))
                {
                    // Skin tints the tile frame: card = swatch at 14%, control borders at 55%,
                    // track at 30%; border and accent = full swatch.
                    Resources["TileCardBg"]     = B(Tint(swatch, 0.14));
                    Resources["TileCardBorder"] = B(swatch);
                    Resources["TileFg"]         = B("#1B1B1D");
                    Resources["TileCtlBg"]      = B("#FFFFFF");
                    Resources["TileCtlBorder"]  = B(Tint(swatch, 0.55));
                    Resources["TileAccent"]     = B(swatch);
                    Resources["TileTrack"]      = B(Tint(swatch, 0.30));
                    Resources["TileThumb"]      = B("#FFFFFF");
                }
                else
                {
                    Resources["TileCardBg"]     = B("#F7F7F8");
                    Resources["TileCardBorder"] = B("#DCDCDF");
                    Resources["TileFg"]         = B("#1B1B1D");
                    Resources["TileCtlBg"]      = B("#FFFFFF");
                    Resources["TileCtlBorder"]  = B("#C9C9CE");
                    Resources["TileAccent"]     = B("#6E6E76");
                    Resources["TileTrack"]      = B("#D8D8DC");
                    Resources["TileThumb"]      = B("#FFFFFF");
                }
            }

            // Swap the transport icons too — "Change All Tiles" must move the icons, not just the colors.
            try
            {
                // This mirrors the colour branch above: plain icons unless a known skin is shown
                // on the Grey theme. Skin icon file names are lowercased but the folder is not, so
                // skin "Teal" loads ColourSkin/Teal/play_teal.png.
                if (isBlack || string.IsNullOrWhiteSpace(_skin) || !_skinAccent.ContainsKey(_skin))
                {
                    // If one load throws, the icons already assigned in this block stay and the
                    // rest keep their previous image.
                    IcoPlay.Source      = Ico(icoPack, "play");
                    IcoPause.Source     = Ico(icoPack, "pause");
                    IcoStop.Source      = Ico(icoPack, "stop");
                    IcoDuplicate.Source = Ico(icoPack, "duplicate");
                    IcoClear.Source     = Ico(icoPack, "clear");
                    IcoSettings.Source  = Ico(icoPack, "settings");
                }
                else
                {
                    IcoPlay.Source      = SkinIco(_skin, "play");
                    IcoPause.Source     = SkinIco(_skin, "pause");
                    IcoStop.Source      = SkinIco(_skin, "stop");
                    IcoDuplicate.Source = SkinIco(_skin, "duplicate");
                    IcoClear.Source     = SkinIco(_skin, "clear");
                    IcoSettings.Source  = SkinIco(_skin, "settings");
                }
            }
            catch { /* keep the current icons if a pack file is missing */ }
        }

        /// <summary>
        /// Mark the tile as an error tile (or clear it). Theme-fixed (Black theme, never a
        /// colour skin), hover-informative (`reason` becomes the card tooltip), logged.
        /// </summary>
        public void SetError(bool isError, string reason = null)
        {
            HasError = isError;
            // An error always forces Black, ignoring the skin. Clearing returns to Grey, which
            // re-applies the current skin.
            ApplyTheme(isError ? TileTheme.Black : TileTheme.Grey);
            this.RootCard.ToolTip = isError
                ? "This tile has a problem: " + (string.IsNullOrWhiteSpace(reason) ? "see the log." : reason)
                : null;
            // Only setting an error is logged; clearing is silent.
            if (isError) Logger.Log($"[AudioTile] ERROR THEME slot {TileIndex}: {reason ?? "(no reason given)"}");
        }

        /// <summary>Re-check THIS tile against any missing backing file; flag it when the path is gone.</summary>
        public void RefreshErrorState()
        {
            try
            {
                // An empty path never flags. When the path is empty or the file exists, any error
                // is cleared, whatever set it.
                if (!string.IsNullOrWhiteSpace(FilePath) && !System.IO.File.Exists(FilePath))
                    SetError(true, "the media file is missing: " + FilePath);
                else if (HasError)
                    SetError(false, null);
            }
            catch { /* UI must never die from a stale path */ }
        }
  



        /// <summary>
        /// Sync this tile's position combo to its current TileIndex. The combo must reflect
        /// its actual position after a swap (otherwise a later manual change behaves wrong).
        /// </summary>
        public void SyncPositionCombo()
        {
            // The same detach/reattach as the TileIndex setter, so the sync never raises
            // MoveRequested.
            PosBox.SelectionChanged -= PosBox_SelectionChanged;
            PosBox.SelectedIndex = Math.Max(0, TileIndex - 1);
            PosBox.SelectionChanged += PosBox_SelectionChanged;
        }

        /// <summary>Reset this tile's user-editable state (used by CLEAR ALL / DELETE).</summary>
        public void ClearState()
        {
            // Every setter below raises StateChanged, so listeners see a burst of events from one
            // clear.
            IsSelected = false;
            UserLabel = "";
            FilePath = "";




            IsMuted = false;
            IsSolo = false;
            Volume = 0.8;
            Pan = 0.0;
            StartOffsetMs = 0;
            // If an error is still flagged, resetting the skin doesn't repaint. SetError(false)
            // must come last so the plain grey theme is painted after the skin is emptied.
            SkinColour = "";
            SyncPositionCombo();
            SetError(false);        // a cleared tile is clean
        }
  

        /// <summary>
        /// Load a file path into THIS tile (shared by the Import button and drag-drop, so
        /// both behave identically and the registered file is never lost).
        /// </summary>
        public bool LoadFromFile(string path)
        {
            try
            {
                // Every failure before FilePath is assigned leaves the tile's existing file in
                // place.
                if (string.IsNullOrWhiteSpace(path)) return false;
                if (!File.Exists(path)) { SetError(true, "the file was not found: " + path); return false; }


                // Lowercased, so ".WAV" and ".Mp3" pass. A path with no extension gives an empty
                // ext and is rejected.
                string ext = Path.GetExtension(path)?.ToLowerInvariant();
                if (ext != ".wav" && ext != ".mp3") { SetError(true, "unsupported file type '" + ext + "' (only .wav and .mp3 play)."); return false; }

                FilePath = path;

                // Only an empty label is filled, so a user-set label survives loading a new file.
                if (string.IsNullOrWhiteSpace(UserLabel))
                    UserLabel = Path.GetFileNameWithoutExtension(path);
                SetError(false); // a freshly loaded tile is clean
                return true;
            }
            catch (Exception ex) { SetError(true, "load failed — " + ex.Message); return false; }
        }

        // ——— Engine request — builds this tile's TrackRequest from a GetSettings() snapshot. Null when the
        //      tile has no file or its file is missing.
        public AudioEngineService.TrackRequest ToTrackRequest()
        {
            if (string.IsNullOrWhiteSpace(FilePath)) return null;
            // Surface a missing backing file early as an error tile rather than hand the engine a path it can't read.
            if (!System.IO.File.Exists(FilePath)) { SetError(true, "the media file is missing: " + FilePath); return null; }
            AudioTileSettings settings = GetSettings();
            // Example: EnginePageTag "p2_" and TileIndex 3 give TileId "p2_slot_03". D2 pads only
            // below 10, so TileIndex 12 gives "p2_slot_12".
            return new AudioEngineService.TrackRequest
            {
                TileId = $"{EnginePageTag}slot_{TileIndex:D2}",
                Kind = AudioEngineService.TrackKind.WavOrMp3,
                Path = FilePath,
                Volume = (float)Volume,
                Pan = (float)Pan,
                Mute = IsMuted,
                Solo = IsSolo,
                StartOffsetMs = StartOffsetMs,
                // Per-tile engine params snapshotted from the model.
                GainDb = settings.GainDb,
                TileHeadroom = settings.Headroom,
                LimiterEnabled     = settings.LimiterEnabled,
                LimiterDrive       = settings.LimiterDrive,
                NormalizeEnabled   = settings.NormalizeEnabled,
                NormalizeTargetPeak= settings.NormalizeTargetPeak,
                FadeInMs           = settings.FadeInMs,
                FadeOutMs          = settings.FadeOutMs,
                TrimStartMs        = settings.TrimStartMs,
                TrimEndMs          = settings.TrimEndMs,
                // Equalizer
                EqEnabled          = settings.EqEnabled,
                EqLowDb            = settings.EqLowDb,
                EqMidDb            = settings.EqMidDb,
                EqHighDb           = settings.EqHighDb,
                EqLowFreq          = settings.EqLowFreq,
                EqLowQ             = settings.EqLowQ,
                EqMidFreq          = settings.EqMidFreq,
                EqMidQ             = settings.EqMidQ,
                EqHighFreq         = settings.EqHighFreq,
                EqHighQ            = settings.EqHighQ,
                // High-pass / low-pass filters
                HpEnabled          = settings.HpEnabled,
                HpFreq             = settings.HpFreq,
                HpQ                = settings.HpQ,
                LpEnabled          = settings.LpEnabled,
                LpFreq             = settings.LpFreq,
                LpQ                = settings.LpQ,
                // Compressor
                CompEnabled        = settings.CompEnabled,
                CompThresholdDb    = settings.CompThresholdDb,
                CompRatio          = settings.CompRatio,
                CompAttackMs       = settings.CompAttackMs,
                CompReleaseMs      = settings.CompReleaseMs,
                CompMakeupDb       = settings.CompMakeupDb,
                // Polarity + delay
                InvertPolarity      = settings.InvertPolarity,
                PhaseDelaySamples   = settings.PhaseDelaySamples,
            };
        }

        // ——— Event Handlers ——————————————————————————

        private void SelectChk_Changed(object sender, RoutedEventArgs e) 
        { 
            StateChanged?.Invoke(this, EventArgs.Empty); 
            SelectionToggledByUser?.Invoke(this, EventArgs.Empty); // ⟵ the page's multi-select rule hooks this explicit event
        }

        private void LabelText_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string oldLabel = UserLabel ?? "";
            string result = Microsoft.VisualBasic.Interaction.InputBox("Rename tile:", "Rename Sound Label", oldLabel);
            string newLabel = result?.Trim() ?? "";

            // InputBox returns an empty string on Cancel, so Cancel, blank input and an unchanged
            // label all leave the label alone.
            if (newLabel.Length == 0 || newLabel == oldLabel) 
                return; // no change

            UserLabel = newLabel;
        }



        private void LabelText_TextChanged(object sender, TextChangedEventArgs e) 
        { 
            StateChanged?.Invoke(this, EventArgs.Empty); 
        }

        private void PosBox_SelectionChanged(object sender, SelectionChangedEventArgs e) 
        {
            // SelectedIndex is -1 when the combo has no selection, and that is ignored. Index 2
            // requests position 3.
            if (PosBox.SelectedIndex >= 0)
            {
                int newPos = PosBox.SelectedIndex + 1;
                MoveRequested?.Invoke(TileIndex, newPos);
            }
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e) 
        { 
            PlayRequested?.Invoke(this, EventArgs.Empty); 
        }
        
        private void BtnPause_Click(object sender, RoutedEventArgs e) 
        { 
            PauseRequested?.Invoke(this, EventArgs.Empty); 
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e) 
        { 
            StopRequested?.Invoke(this, EventArgs.Empty); 
        }

        private void BtnStudio_Click(object sender, RoutedEventArgs e) =>
            StudioRequested?.Invoke(this, EventArgs.Empty);

        private void BtnDelete_Click(object sender, RoutedEventArgs e) 
        { 
            // The tile is reset before the page hears DeleteRequested, so handlers receive an
            // already cleared tile.
            ClearState(); 
            DeleteRequested?.Invoke(this); 
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e) 
        { 
            DuplicateRequested?.Invoke(this); 
        }

        // ⟵ ANY user change fires StateChanged (session/autosave)
        private void VolSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { StateChanged?.Invoke(this, EventArgs.Empty); }
        private void PanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { StateChanged?.Invoke(this, EventArgs.Empty); }
        private void MuteSolo_Changed(object sender, RoutedEventArgs e)                              { StateChanged?.Invoke(this, EventArgs.Empty); }
        private void OffsetBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { StateChanged?.Invoke(this, EventArgs.Empty); }

        private void AudioTile_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) 
            {
                // Toggles through IsSelected, so the checkbox's Checked/Unchecked handler runs
                // just as on a click.
                IsSelected = !IsSelected;
                e.Handled = true;
            }
            else if (e.Key == Key.Delete) 
            {
                // Delete alone does nothing; only Ctrl+Delete clears and removes the tile, the
                // same sequence as the Clear button.
                if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl)) 
                {
                    ClearState();
                    DeleteRequested?.Invoke(this);
                    e.Handled = true;
                }
            }
        }
    }
}
