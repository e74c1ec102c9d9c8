/*
 * Drives the audio group preview page from its controls to the shared AudioEngineService instance,
 * the grid's tiles (_tiles) and the audio sheet files on disk. An automation rig steps the master
 * volume and headroom sliders on separate DispatcherTimers, and a 200 ms watcher stops it once a
 * sound that was playing has ended. Slider, backend and tap handlers push values to the engine
 * only after _initializing is cleared. Grid save and load move tile state to and from sheet files.
 * Classification commands (count, review, remove, delete) combine the live tiles with saved sheets
 * chosen by the scope radio buttons via SheetPathsForScope, which leaves out CurrentSheetPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FENVETIA.Core.Utils;        // Logger
using FENVETIA.Core.Config;       // Classifications, ClassArrangement
using FENVETIA.Core.Models;       // AudioSheet
using FENVETIA.Core.Services;     // AudioSheetManager
using FENVETIA.UI.Audio;          // AudioEngineService
using FENVETIA.UI.Controls;       // AudioTile
using FENVETIA.UI.Services;       // Notify

namespace FENVETIA.UI.Preview
{
    public partial class AudioGroupPreview
    {
        // ---------------- Automation rig ----------------
        // Step timers on the two master levels (master volume / headroom).
        //   MV INTERVAL (ms) / HR INTERVAL (ms): <= 0 -> that axis stands still;
        //   both <= 0 -> the rig refuses to start.
        //   AUTO starts/stops the rig; it auto-stops once the sound that was playing
        //   ends (a 200 ms playback watcher).

        private void StartAutoRig(string source)
        {
            // A second AUTO press while the rig runs returns here, so duplicate timers are never
            // created.
            if (_rigRunning) return;
            // The int cast drops any fraction, so "250.7" gives a 250 ms interval; zero or a
            // negative value keeps that axis still.
            int mvMs = (int)ParseD(MvIntBox.Text, 0), hrMs = (int)ParseD(HrIntBox.Text, 0);
            if (mvMs <= 0 && hrMs <= 0)
            {
                Logger.Log("[MVHR] start refused: both intervals are 0 - nothing to automate.");
                return;
            }
            _rigRunning = true;
            // Seeding with the current playing state matters to the watcher: started during
            // playback it stops on the next silent tick, but started in silence it waits until
            // something has played and then ended.
            _rigSawPlaying = AudioEngineService.I.IsPlaying;
            if (mvMs > 0)
            {
                // Each axis has its own timer, so the two intervals run independently; with MV 500
                // and HR 0 only the MV timer exists and _rigHrTimer stays null.
                _rigMvTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(mvMs) };
                // The MV timer passes true and the HR timer passes false to StepRig. The label
                // captures the interval as it was at start.
                _rigMvTimer.Tick += (_, __) => StepRig(true, $"auto {mvMs}ms");
                _rigMvTimer.Start();
            }
            if (hrMs > 0)
            {
                _rigHrTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(hrMs) };
                _rigHrTimer.Tick += (_, __) => StepRig(false, $"auto {hrMs}ms");
                _rigHrTimer.Start();
            }
            // Each tick either records that playback was seen or, if playback had been seen and is
            // now off, stops the rig. No tick ever restarts anything.
            _rigWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _rigWatchTimer.Tick += (_, __) =>
            {
                if (AudioEngineService.I.IsPlaying) { _rigSawPlaying = true; return; }
                if (_rigSawPlaying) StopAutoRig("sound ended");
            };
            _rigWatchTimer.Start();
            // A resource reference rather than a fixed brush keeps the button colour in step with
            // the theme's resource.
            AutoBtn.Content = "■ Stop";
            AutoBtn.SetResourceReference(Control.ForegroundProperty, "Kt.Danger.Fg");
            // The step values are read here only for the log. The format "+0.##;-0.##;0" prints
            // 1.5 as "+1.5", -0.25 as "-0.25" and zero as "0".
            Logger.Log($"[MVHR] AUTOMATION START ({source}): MV step {ParseD(MvStepBox.Text, 0):+0.##;-0.##;0} every {mvMs}ms, " +
                       $"HR step {ParseD(HrStepBox.Text, 0):+0.##;-0.##;0} every {hrMs}ms, reverse={RevChk.IsChecked==true}, " +
                       $"MV now {MasterVol.Value:0.00}, HR now {Headroom.Value:0.00}.");
        }

        private void StopAutoRig(string reason)
        {
            // The guard makes stopping idempotent, so the watcher and the AUTO button can both
            // call this without harm.
            if (!_rigRunning) return;
            _rigRunning = false;
            // Null-conditional calls cover axes whose interval was zero and so never got a timer.
            // Exceptions are swallowed so the remaining cleanup and the button reset still run.
            try { _rigMvTimer?.Stop(); _rigHrTimer?.Stop(); _rigWatchTimer?.Stop(); } catch { }
            // Clearing the references means the next start builds fresh timers and tick handlers.
            _rigMvTimer = _rigHrTimer = null; _rigWatchTimer = null;
            // Reset so the next start reseeds the flag from the engine's state at that moment.
            _rigSawPlaying = false;
            AutoBtn.Content = "▶ Auto";
            AutoBtn.SetResourceReference(Control.ForegroundProperty, "Kt.State.OnFg");
            Logger.Log($"[MVHR] AUTOMATION STOP ({reason}): MV {MasterVol.Value:0.00}, HR {Headroom.Value:0.00}.");
        }
        private void MasterVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The readout updates even during initialization. Its null check covers ValueChanged
            // firing while XAML is still loading and later-named elements do not exist yet.
            if (MasterVolVal != null) MasterVolVal.Text = MasterVol.Value.ToString("0.00");
            // While _initializing is set, the engine is not written, so its own value is not
            // overwritten by the slider's initial value.
            if (_initializing) return;
            AudioEngineService.I.MasterVolume = (float)MasterVol.Value;
        }

        private void Headroom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same pattern as the master volume handler: the readout always updates, the engine
            // only after initialization.
            if (HeadroomVal != null) HeadroomVal.Text = Headroom.Value.ToString("0.00");
            if (_initializing) return;
            AudioEngineService.I.Headroom = (float)Headroom.Value;
        }
        private void OutputBackendCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during initialization so that setting the combo's initial selection does not
            // touch the engine.
            if (_initializing) return;
            if (OutputBackendCombo?.SelectedItem is ComboBoxItem item)
            {
                // Any entry other than "WASAPI" (compared case-insensitively), including empty
                // content, selects WaveOut.
                bool wasapi = string.Equals(item.Content?.ToString(), "WASAPI", StringComparison.OrdinalIgnoreCase);
                AudioEngineService.I.OutputBackend = wasapi
                    ? AudioEngineService.OutputBackendKind.Wasapi
                    : AudioEngineService.OutputBackendKind.WaveOut;
                // Playback is stopped and restarted only when the engine reports it is playing.
                // When idle, only the backend property is set here.
                if (AudioEngineService.I.IsPlaying)
                {
                    AudioEngineService.I.Stop();
                    AudioEngineService.I.Play();
                }
            }
        }

        private void TapChk_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing) return;
            // A null or unchecked state both count as off.
            AudioEngineService.I.DebugTapEnabled = TapChk.IsChecked == true;
        }

        // ---------------- Save / Load Grid ----------------
        private void BtnSaveGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save = persist the current grid into the current sheet file (no dialog).
                AudioSheet? sheet = PersistGridToCurrentSheet();
                // A null result from the persist step becomes an exception, so this catch is the
                // single place where the failure message box appears.
                if (sheet == null) throw new InvalidOperationException("sheet persist failed (see log)");
                // The status text shows the sheet's FileName; load below shows the file name taken
                // from FullPath instead.
                FlashDone(BtnSaveGrid, "Save Grid");
                LblStatus.Text = "Saved grid to: " + sheet.FileName;
            }
            catch (Exception ex) { KolateMessageBox.Show("Save Grid failed: " + ex.Message); }
        }

        private void BtnLoadGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Audio sheet (*.json)|*.json", Title = "Load Audio Sheet" };
                // Cancelling the dialog returns without clearing anything.
                if (dlg.ShowDialog() != true) return;
                var sheet = AudioSheet.Load(dlg.FileName);
                // Every tile is cleared before the sheet is applied. Tiles that the sheet does not
                // cover, or whose file is missing, stay empty rather than keeping their old
                // content.
                foreach (var t in _tiles) t.ClearState();
                foreach (var st in sheet.GetTiles())
                {
                    // Sheet entries are matched by TileIndex. An index with no matching tile, or a
                    // path that no longer exists, is skipped without any message.
                    var tile = _tiles.FirstOrDefault(x => x.TileIndex == st.Index);
                    if (tile == null) continue;
                    if (!File.Exists(st.Path)) continue;
                    tile.UserLabel = st.Label ?? "";
                    tile.LoadFromFile(st.Path);
                    // Volume, pan, mute, solo and offset come from the sheet entry. Any settings
                    // JSON is applied afterwards and can override them.
                    tile.Volume = st.Volume; tile.Pan = st.Pan; tile.IsMuted = st.Mute; tile.IsSolo = st.Solo; tile.StartOffsetMs = st.OffsetMs;
                    if (!string.IsNullOrWhiteSpace(st.SettingsJson))
                        tile.ApplySettings(AudioTileSettings.FromJson(st.SettingsJson));
                    // Runs last, after the file, offset and settings are in place.
                    tile.SyncPositionCombo();
                }
                FlashDone(BtnLoadGrid, "Load Grid");
                LblStatus.Text = "Loaded grid from: " + Path.GetFileName(sheet.FullPath);
            }
            catch (Exception ex) { KolateMessageBox.Show("Load Grid failed: " + ex.Message); }
        }

        // ---------------- Selection / playback ----------------
        private List<AudioEngineService.TrackRequest> BuildSelectedRequests()
        {
            // Solo only counts among selected tiles. With A (solo) and B selected and C (solo)
            // unselected, only A plays. With no selected solo tile, every selected tile is
            // included.
            bool anySolo = _tiles.Any(t => t.IsSelected && t.IsSolo);
            var reqs = new List<AudioEngineService.TrackRequest>();
            foreach (var t in _tiles.Where(t => t.IsSelected))
            {
                if (anySolo && !t.IsSolo) continue;
                var r = t.ToTrackRequest();
                // A tile whose ToTrackRequest returns null is dropped, so the list can be shorter
                // than the selection or empty.
                if (r != null) reqs.Add(r);
            }
            return reqs;
        }

        /// <summary>
        /// Only the button is handed to the shared UxFeedback helper.
        /// </summary>
        private void FlashDone(Button btn, string original) => FENVETIA.UI.Helpers.UxFeedback.FlashDone(btn);

        // ---------------- Generated rows / classification ----------------

        /// <summary>Scope-wiring hook: returns the audio sheet paths of the current session.
        /// When unset, scope queries yield no other-page tiles.</summary>
        public Func<string, List<string>>? GetSessionSheetPaths { get; set; }
        /// <summary>
        /// Host hook mapping a sheet path to its page, session and category for review rows. When
        /// unset, rows use (0, "-", "-").
        /// </summary>
        public Func<string, (int Page, string Session, string Category)>? GetSheetInfo { get; set; }
        /// <summary>Host hook: returns the collection meta (group; category/collection;
        /// summary). Null => header is left as is.</summary>
        public Func<(string Group, string Category, string Summary)>? GetCollectionMeta { get; set; }
        /// <summary>Host hook: persists category/collection and summary (the group is passed
        /// empty).</summary>
        public Func<string, string, string, bool>? UpdateCollectionMeta { get; set; }

        /// <summary>Fills the page header fields from the collection meta.</summary>
        public void LoadCollectionHeader()
        {
            try
            {
                // With no host hook, the header boxes keep whatever text they already hold.
                if (GetCollectionMeta == null) return;
                // The group part of the tuple is discarded; only category and summary are shown.
                var (_, cat, sum) = GetCollectionMeta();
                CollCategoryBox.Text = cat;
                CollSummaryBox.Text = sum;
            }
            catch (Exception ex) { Logger.Log("[AudioGroupPreview] LoadCollectionHeader: " + ex.Message); }
        }
        private void CollMeta_LostFocus(object sender, RoutedEventArgs e)
        {
            if (UpdateCollectionMeta == null) return;
            // Either box losing focus writes both trimmed values at once. This handler has no
            // try/catch, so the hook's own error handling applies.
            UpdateCollectionMeta("", CollCategoryBox.Text?.Trim() ?? "", CollSummaryBox.Text?.Trim() ?? "");
        }
        /// <summary>Name of the locked first classification.</summary>
        private static string NoneClass => "NONE";
        /// <summary>Sheet paths for the current scope: none for this page only; the rest of the
        /// current session ("All pages"); all registered-mode sessions ("All sessions").
        /// The current sheet path is excluded.</summary>
        private List<string> SheetPathsForScope()
        {
            // "All sessions" applies only in registered mode. Otherwise the scope is "All pages"
            // if that radio is checked, else the current page.
            bool all = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
            bool wantAll = ScopeAllRb.IsChecked == true || all;
            var paths = new List<string>();
            // For the current page the list is empty, so callers work from the live _tiles alone.
            if (!wantAll) return paths;
            // For session scope, both the hook and a current sheet path are needed; without
            // either, the list stays empty.
            if (all)
                paths = EnumerateAllAudioSheetPaths().ToList();
            else if (GetSessionSheetPaths != null && !string.IsNullOrWhiteSpace(CurrentSheetPath))
                paths = GetSessionSheetPaths(CurrentSheetPath) ?? new List<string>();
            // The current sheet is removed by comparing full paths case-insensitively, since
            // callers count the live tiles already. For example, "a\..\Sheet.json" and
            // "Sheet.json" resolve to the same path and are dropped.
            if (!string.IsNullOrWhiteSpace(CurrentSheetPath))
            {
                var cur = Path.GetFullPath(CurrentSheetPath);
                paths = paths.Where(sp => !string.Equals(Path.GetFullPath(sp), cur, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return paths;
        }

        public void RefreshClassCount()
        {
            try
            {
                // Returns quietly if called before these controls exist.
                if (ClassCountText == null || GenClassBox == null) return;
                string? sel = GenClassBox.SelectedItem as string;
                // No selection or NONE shows a dash instead of a count.
                if (string.IsNullOrWhiteSpace(sel) || string.Equals(sel, NoneClass, StringComparison.OrdinalIgnoreCase))
                { ClassCountText.Text = "–"; ClassCountText.ToolTip = "Select a classification to count its tiles in the selected scope"; return; }
                bool all = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
                bool wantAll = ScopeAllRb.IsChecked == true || all;
                // The count starts from the live tiles, matched case-insensitively.
                int n = _tiles.Count(t => string.Equals(t.Classification, sel, StringComparison.OrdinalIgnoreCase));
                foreach (string sp in SheetPathsForScope())
                {
                    try
                    {
                        // Each sheet is read fresh from disk. A sheet that fails to load is
                        // skipped silently, which lowers the count. A null Class counts as "".
                        var sh = AudioSheet.Load(sp);
                        n += sh.Tiles.Count(st => string.Equals(st.Class ?? "", sel, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }
                }
                // The label mirrors SheetPathsForScope's own scope choice so the tooltip and log
                // name the scope that was counted.
                string scope = all ? "All sessions" : wantAll ? "All pages" : "Current page";
                ClassCountText.Text = n.ToString();
                ClassCountText.ToolTip = $"'{sel}': {n} tile(s) in scope {scope}";
                Logger.Log($"[PAGESYNC] WAV-CLASS-COUNT: '{sel}' = {n} ({scope})");
            }
            catch (Exception ex) { Logger.Log("[AudioGroupPreview] RefreshClassCount: " + ex.Message); }
        }

        /// <summary>Class Count badge -> class review window for the chosen scope.</summary>
        private void ClassCountBorder_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string? sel = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(sel) || string.Equals(sel, NoneClass, StringComparison.OrdinalIgnoreCase))
                { Notify.Info("Select a classification in the green dropdown first.", "Classification review"); return; }
                var rows = new List<FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row>();
                // Rows are deduplicated by file path, case-insensitively, and the live tiles go
                // first. So a sound used on two pages appears once, credited to the current page.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string curPath = CurrentSheetPath;
                // With no current sheet path, the code tries
                // AudioSheetManager.CreateOrReuseMostRecent. A failure leaves the path blank and
                // the defaults apply.
                if (string.IsNullOrWhiteSpace(curPath))
                {
                    try { curPath = new AudioSheetManager(null).CreateOrReuseMostRecent().FullPath; }
                    catch { }
                }
                var curInfo = GetSheetInfo?.Invoke(curPath) ?? (0, "-", "-");
                foreach (var t in _tiles.Where(t => !string.IsNullOrWhiteSpace(t.FilePath)))
                {
                    if (!string.Equals(t.Classification, sel, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!seen.Add(t.FilePath)) continue;
                    // A live row's Page shows "cur" when the host reports no positive page number.
                    rows.Add(new FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row
                    {
                        Key = t.FilePath,
                        Name = string.IsNullOrWhiteSpace(t.UserLabel) ? Path.GetFileNameWithoutExtension(t.FilePath) : t.UserLabel,
                        Tile = t.TileIndex.ToString(),
                        Page = curInfo.Page > 0 ? curInfo.Page.ToString() : "cur",
                        Category = curInfo.Category,
                        Session = curInfo.Session
                    });
                }
                foreach (string sp in SheetPathsForScope())
                {
                    try
                    {
                        // Saved-sheet rows show "?" instead of "cur" when no page number is known.
                        var info = GetSheetInfo?.Invoke(sp) ?? (0, "-", "-");
                        var sh = AudioSheet.Load(sp);
                        foreach (var st in sh.GetTiles())
                        {
                            if (string.IsNullOrWhiteSpace(st.Path)) continue;
                            if (!string.Equals(st.Class ?? "", sel, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!seen.Add(st.Path)) continue;
                            rows.Add(new FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row
                            {
                                Key = st.Path,
                                Name = string.IsNullOrWhiteSpace(st.Label) ? Path.GetFileNameWithoutExtension(st.Path) : st.Label,
                                Tile = st.Index.ToString(),
                                Page = info.Page > 0 ? info.Page.ToString() : "?",
                                Category = info.Category,
                                Session = info.Session
                            });
                        }
                    }
                    catch { }
                }
                // ClassArrangement supplies the stored row order and exclusion set for this WAV
                // classification.
                var (arrangement, exclusions) = ClassArrangement.Get("WAV", sel);
                var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Only a key's first position is kept: arrangement [b, a, b] gives b=0 and a=1.
                for (int k = 0; k < arrangement.Count; k++) if (!rank.ContainsKey(arrangement[k])) rank[arrangement[k]] = k;
                // Ranked rows come first in rank order, then unranked rows in the order found.
                // Rows x, a, b with arrangement [b, a] give b, a, x.
                var ordered = rows
                    .Where(r => rank.ContainsKey(r.Key)).OrderBy(r => rank[r.Key])
                    .Concat(rows.Where(r => !rank.ContainsKey(r.Key))).ToList();
                // The Excluded flag is set on every row, so rows not in the exclusion set are
                // explicitly false.
                foreach (var r in ordered) r.Excluded = exclusions.Contains(r.Key);
                Logger.Log($"[PAGESYNC] WAV-CLASS-REVIEW: opened for '{sel}' with {ordered.Count} row(s)");
                // The window gets GenPageCore(true) as its regenerate action, a per-row play
                // action and a stop-all action.
                FENVETIA.UI.Dialogs.ClassificationReviewWindow.Open(
                    "WAV", sel, ordered, () => GenPageCore(true),
                    "▶ Play row",
                    row =>
                    {
                        // Checked at click time, because the file may have been removed after the
                        // rows were built.
                        if (!File.Exists(row.Key))
                        {
                            Notify.Warning("The sound file no longer exists:\n" + row.Key, "");
                            return;
                        }
                        // Every review playback uses the fixed TileId "classreview".
                        AudioEngineService.I.PlaySingle(new AudioEngineService.TrackRequest
                        { TileId = "classreview", Path = row.Key });
                    },
                    () => AudioEngineService.I.StopAll());
                // Runs once Open returns, to refresh the badge.
                RefreshClassCount();
            }
            catch (Exception ex) { Logger.Log("[AudioGroupPreview] ClassReview: " + ex.Message); }
        }
        public void RefreshGeneratedZips()
        {
            try
            {
                if (GenZipBox == null) return;
                string? prev = GenZipBox.SelectedItem as string;
                var files = FENVETIA.UI.Helpers.GeneratedZips.List("WAV");
                GenZipBox.ItemsSource = files;
                // The previous selection is kept if it is still listed; otherwise the first item,
                // or -1 for an empty list. If "x.zip" is gone from [a, b], index 0 is chosen.
                GenZipBox.SelectedIndex = prev != null && files.Contains(prev) ? files.IndexOf(prev)
                                        : files.Count > 0 ? 0 : -1;
            }
            catch (Exception ex) { Logger.Log("[AudioGroupPreview] RefreshGeneratedZips: " + ex.Message); }
        }
        private void BtnCopyZip_Click(object sender, RoutedEventArgs e)
        {
            string? name = GenZipBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) { LblStatus.Text = "no generated zip selected - Generate page first"; return; }
            // The helper's return string becomes the status text directly.
            LblStatus.Text = FENVETIA.UI.Helpers.GeneratedZips.CopyToClipboard("WAV", name);
        }
        private void BtnRemoveClass_Click(object sender, RoutedEventArgs e)
            => FENVETIA.UI.Helpers.UxFeedback.Run(sender as Button, RemoveClassCore);
        private void RemoveClassCore()
        {
            string? sel = GenClassBox.SelectedItem as string;
            // NONE and an empty selection are refused before the confirmation prompt.
            if (string.IsNullOrWhiteSpace(sel) || string.Equals(sel, NoneClass, StringComparison.OrdinalIgnoreCase))
            { Notify.Info("Select a classification in the green dropdown first (NONE cannot be removed).", "Remove classification"); return; }
            bool all = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
            bool wantAll = ScopeAllRb.IsChecked == true || all;
            string scopeName = all ? "All sessions" : wantAll ? "All pages" : "Current page";
            var ask = KolateMessageBox.Show(
                $"Remove classification '{sel}' from every tile in scope: {scopeName}?{Environment.NewLine}{Environment.NewLine}" +
                "The tiles revert to NONE. The classification name itself is kept.",
                "Remove classification", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;
            int cleared = 0;
            foreach (var t in _tiles)
                if (string.Equals(t.Classification, sel, StringComparison.OrdinalIgnoreCase)) { t.Classification = ""; cleared++; }
            // The current page is written through the persist step, because targets below never
            // include the current sheet. Its return value is not checked here.
            PersistGridToCurrentSheet();
            var targets = SheetPathsForScope();
            if (targets.Count > 0)
            {
                // One manager is shared by every target sheet.
                var mgr = new AudioSheetManager(null);
                FENVETIA.UI.Helpers.GenerationProgress.Run("Remove classification", progress =>
                {
                    // Progress is advanced once per sheet, and the total is the number of target
                    // paths.
                    progress.SetPhase($"Removing '{sel}' from pages ({scopeName})");
                    progress.SetTotal(targets.Count);
                    foreach (string sp in targets)
                    {
                        progress.Step(Path.GetFileName(sp));
                        try
                        {
                            var sh = AudioSheet.Load(sp);
                            int n = 0;
                            foreach (var st in sh.Tiles)
                                if (string.Equals(st.Class ?? "", sel, StringComparison.OrdinalIgnoreCase)) { st.Class = ""; n++; }
                            // Only sheets with at least one change are saved. cleared is captured
                            // by the lambda and adds up across sheets.
                            if (n > 0) { mgr.Save(sh, null, null, null, sh.Tiles); cleared += n; }
                        }
                        catch (Exception ex) { Logger.Log("[AudioGroupPreview] RemoveClass '" + sp + "': " + ex.Message); }
                    }
                });
            }
            // The count includes the live tiles plus the tiles cleared in saved sheets.
            LblStatus.Text = $"Removed '{sel}' from {cleared} tile(s) - scope: {scopeName}.";
            Logger.Log($"[PAGESYNC] WAV-REMOVE-CLASS: '{sel}' cleared from {cleared} tile(s), scope={scopeName}");
            RefreshClassCount();
        }
        private void BtnNewClass_Click(object sender, RoutedEventArgs e)
        {
            string? name = Microsoft.VisualBasic.Interaction.InputBox(
                "Name of the new classification (e.g. Worship, Effects, Jingles):",
                "New Classification", "");
            // Cancel or a blank entry adds nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            string added = Classifications.Add("WAV", name.Trim());
            // An empty result or NONE from Classifications.Add leaves the selection and status
            // unchanged.
            if (string.IsNullOrEmpty(added) || added == NoneClass) return; // NONE is never re-added
            GenClassBox.SelectedItem = added;
            LblStatus.Text = "Classification added: " + added;
            Logger.Log("[AudioGroupPreview] Classification added: " + added);
        }

        private void BtnDelClass_Click(object sender, RoutedEventArgs e)
        {
            string? sel = GenClassBox.SelectedItem as string;
            // NONE cannot be deleted and is refused before the confirmation prompt.
            if (string.IsNullOrWhiteSpace(sel) || string.Equals(sel, NoneClass, StringComparison.OrdinalIgnoreCase))
            { Notify.Info("Select the classification to delete in the green dropdown." + Environment.NewLine + "NONE cannot be deleted.", "Delete Classification"); return; }
            var ask = KolateMessageBox.Show("Delete the classification '" + sel + "'?" + Environment.NewLine + Environment.NewLine +
                "Every URL cell and audio tile using it (on every page) will revert to NONE.", "Delete Classification", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;
            // Scrub the current grid, then every saved audio sheet.
            int localCleared = 0;
            foreach (var t in _tiles)
                if (string.Equals(t.Classification, sel, StringComparison.OrdinalIgnoreCase)) { t.Classification = ""; localCleared++; }
            int sheetsScrubbed = 0;
            // Unlike Remove, deletion ignores the scope radios and walks every enumerated sheet,
            // including the current one. It saves through the sheet's own Save method.
            foreach (string sp in EnumerateAllAudioSheetPaths())
            {
                try
                {
                    var s = AudioSheet.Load(sp);
                    bool dirty = false;
                    foreach (var st in s.Tiles)
                        if (string.Equals(st.Class, sel, StringComparison.OrdinalIgnoreCase)) { st.Class = ""; dirty = true; }
                    // sheetsScrubbed counts changed sheets, not tiles; a sheet that fails to load
                    // or save is logged and skipped.
                    if (dirty) { s.Save(); sheetsScrubbed++; }
                }
                catch (Exception ex) { Logger.Log("[AudioGroupPreview] DelClass sheet scrub failed for " + sp + ": " + ex.Message); }
            }
            // The name leaves the registry only after every tile and sheet reference has been
            // scrubbed.
            Classifications.Remove("WAV", sel);
            // Falls back to NONE so no deleted name stays selected.
            GenClassBox.SelectedItem = NoneClass;
            LblStatus.Text = $"Deleted classification '{sel}' ({localCleared} tile(s) here, {sheetsScrubbed} sheet(s) updated)";
            Logger.Log($"[AudioGroupPreview] Deleted classification '{sel}': live={localCleared}, sheets={sheetsScrubbed}");
        }

        private void BtnGenPage_Click(object sender, RoutedEventArgs e)
            => FENVETIA.UI.Helpers.UxFeedback.Run(sender as Button, () => GenPageCore());
        /// <summary>
        /// The button path passes false; the review window's regenerate action passes true.
        /// </summary>
        private void GenPageCore() => GenPageCore(false);
    }
}
