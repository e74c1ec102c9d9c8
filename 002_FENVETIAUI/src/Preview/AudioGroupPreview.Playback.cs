using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Controls;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// The WAV tab's tile grid: deleting sounds with the persist shrink guard, Play / Pause / Stop /
    /// Export, Dual-ear with the ear-view meters, the channel test and the MV/HR auto rig.
    /// </summary>
    public partial class AudioGroupPreview : UserControl
    {
        /// <summary>
        /// Clearing / discarding a tile deletes its WAV + registry entry — the same single-bus policy
        /// the tray uses, supplied by the host.
        /// </summary>
        public Func<string, bool> DeleteByPath { get; set; }

        /// <summary>
        /// The grid's tile STRUCTURE changed (sounds deleted). The host uses it to raise the page's
        /// modified flag.
        /// </summary>
        public Action SheetStructureChanged { get; set; }

        /// <summary>
        /// Delete the checked or all sounds. Media still referenced by a surviving tile or by another
        /// saved sheet stays on disk; the rest is removed. Surviving tiles are packed to the front in
        /// the same relative order, and the sheet is persisted here as one authorised shrink. Returns
        /// the count deleted, -1 for an empty page or a whole-page delete.
        /// </summary>
        public int DeleteCheckedOrAll()
        {
            // Reset first, so a cancel or partial delete never leaves an earlier true behind.
            LastWholePageCleared = false;
            var victims = _tiles.Where(t => t.IsSelected && !string.IsNullOrWhiteSpace(t.FilePath)).ToList();
            var loaded = _tiles.Where(t => !string.IsNullOrWhiteSpace(t.FilePath)).ToList();
            // An empty page also returns -1, the same as a whole-page delete; LastWholePageCleared
            // tells them apart.
            if (loaded.Count == 0) { LblStatus.Text = "Delete: page is empty."; return -1; }
            var scope = Helpers.DeleteScopeDialog.Ask(this, victims.Count, loaded.Count, "sound");
            if (scope == Helpers.DeleteScope.Cancel) return 0;
            bool wholePage = scope == Helpers.DeleteScope.WholePage;
            // A whole-page choice ignores which tiles were checked.
            if (wholePage) victims = loaded;
            else if (victims.Count == 0) { LblStatus.Text = "Delete: no tiles are checked - nothing deleted."; return 0; }
            // Media REFERENCE scan: the survivors plus every other saved sheet form the reference
            // set. Computed before any deletion.
            var survivors = _tiles
                .Where(t => !victims.Contains(t) && !string.IsNullOrWhiteSpace(t.FilePath))
                .Select(t => (t.FilePath, t.UserLabel, t.Classification, t.Volume, t.Pan, t.IsMuted, t.IsSolo, StartOffsetMs: t.StartOffsetMs))
                .ToList();
            int deleted = 0;
            // Built before the loop deletes anything. Two victims sharing one file with no
            // survivor or other sheet are both unreferenced; the first deletes it, and the second
            // finds File.Exists false.
            var referenced = BuildReferencedMediaSet(survivors.Where(s => !string.IsNullOrWhiteSpace(s.FilePath))
                                                              .Select(s => s.FilePath));
            // A sound's media goes ONLY when nothing else references it — shared media is never
            // deleted through one tile while another still references it.
            foreach (var t in victims)
            {
                try
                {
                    // The set compares full paths case-insensitively, so "a.wav" and ".\A.WAV"
                    // from the same directory match.
                    if (referenced.Contains(NormMedia(t.FilePath)))
                        Logger.Log($"[AudioGrid] delete: KEPT shared media, still referenced elsewhere: '{t.FilePath}'");
                    else
                    {
                        // ONE bus: the tray's single deletion path (DeleteByPath, wired by the host)
                        // removes the registry ENTRY too — not just the WAV.
                        DeleteByPath?.Invoke(t.FilePath);
                        // Deletes the file if it still exists after the host callback, or when no
                        // callback is set. The callback's result is not used.
                        if (File.Exists(t.FilePath)) File.Delete(t.FilePath);
                    }
                    // Drop the file's WAV selection entry too, so a later re-import of this path
                    // starts fresh.
                    Logger.Log($"[SEL-WAV] DELETE-REMOVE key='{DataRoot.FixPath(t.FilePath)}'");
                    // Runs whether the media was deleted or kept.
                    TileSelectionStore.Wav.Remove(DataRoot.FixPath(t.FilePath));
                    // Counts tiles removed, including those whose shared media was kept. It is not
                    // a count of files deleted.
                    deleted++;
                }
                catch (Exception ex) { Logger.Log($"[AudioGrid] delete '{t.FilePath}': {ex.Message}"); }
            }
            // Persist the selection sweep right away.
            TileSelectionStore.Save();
            // The flag is raised around the clears so they are marked as programmatic.
            _progSel = true;
            foreach (var t in _tiles) t.ClearState();
            _progSel = false;
            // Re-populate surviving (non-deleted) tiles, preserving their state.
            int i = 0;
            // Packs survivors into the lowest slots in their old order. For victims at slots 1 and
            // 4 of six, slots 0,2,3,5 move to 0..3 and slots 4,5 stay cleared. Saved state is
            // applied after LoadFromFile.
            foreach (var s in survivors) { if (i >= _tiles.Count) break; var t = _tiles[i++]; t.UserLabel = s.UserLabel ?? ""; t.LoadFromFile(s.FilePath); t.Classification = s.Classification; t.Volume = s.Volume; t.Pan = s.Pan; t.IsMuted = s.IsMuted; t.IsSolo = s.IsSolo; t.StartOffsetMs = s.StartOffsetMs; }
            // Must come right before the persist. Only a persist that arrives with exactly
            // survivors.Count tiles may shrink the sheet.
            AuthoriseShrink(wholePage ? "user deleted the whole page" : $"user deleted {deleted} sound(s)", survivors.Count);
            // A persist failure is swallowed; the status still reports the delete.
            try { PersistGridToCurrentSheet(); } catch { }
            LblStatus.Text = wholePage ? $"deleted ALL {deleted} sound(s)" : $"deleted {deleted} sound(s)";
            // Raised only when at least one tile was removed.
            if (deleted > 0) SheetStructureChanged?.Invoke();
            if (wholePage) LastWholePageCleared = true;
            return wholePage ? -1 : deleted;
        }

        /// <summary>Canonical identity of a media path (full path, case-insensitive compare).</summary>
        private static string NormMedia(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // A path GetFullPath rejects is compared as its raw text. Relative paths resolve
            // against the process's current directory.
            try { return System.IO.Path.GetFullPath(p); } catch { return p; }
        }

        /// <summary>
        /// The set of media files still referenced by the surviving tiles OR by any other saved audio
        /// sheet. Built right before deleting one page's sounds, so a file being deleted from one page
        /// that another page still shows is a REFERENCE, not an orphan — it must stay on disk.
        /// </summary>
        private HashSet<string> BuildReferencedMediaSet(IEnumerable<string> survivorPaths)
        {
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in survivorPaths) if (!string.IsNullOrWhiteSpace(p)) referenced.Add(NormMedia(p));
            string cur = "";
            try { cur = string.IsNullOrWhiteSpace(CurrentSheetPath) ? "" : System.IO.Path.GetFullPath(CurrentSheetPath); } catch { }
            foreach (var other in EnumerateAllAudioSheetPaths())
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(other) || !File.Exists(other)) continue;
                    // The current sheet's file on disk is skipped; its live contents are the
                    // survivors already in the set.
                    if (!string.IsNullOrEmpty(cur) && string.Equals(System.IO.Path.GetFullPath(other), cur, StringComparison.OrdinalIgnoreCase)) continue; // live source is `referenced`
                    var sheet = FENVETIA.Core.Models.AudioSheet.Load(other);
                    foreach (var ts in sheet.Tiles ?? new List<FENVETIA.Core.Models.AudioTileState>())
                        if (!string.IsNullOrWhiteSpace(ts.Path)) referenced.Add(NormMedia(ts.Path));
                }
                catch (Exception ex) { Logger.Log($"[AudioGrid] refscan skip '{other}': {ex.Message}"); }
            }
            return referenced;
        }

        /// <summary>True if the most recent delete cleared the whole page.</summary>
        public bool LastWholePageCleared { get; private set; }

        /// <summary>
        /// Declare that the NEXT persist may genuinely SHRINK the sheet — paired with
        /// <paramref name="expectedRemaining"/> so a real authorised shrink cannot make that whole
        /// save a blanket suppressor: only a persist whose incoming tile count matches the
        /// declaration consumes the authorisation. A shrink path calls this just before it runs
        /// its persist.
        /// </summary>
        public void AuthoriseShrink(string reason, int expectedRemaining = -1)
        {
            _authorisedShrinkTiles = expectedRemaining;
            _authorisedShrinkReason = reason ?? "";
            ForcePersistLog($"[PERSIST-GUARD] shrink AUTHORISED: {_authorisedShrinkReason}" + (expectedRemaining >= 0 ? $" (expecting {expectedRemaining} tile(s))" : ""));
        }
        /// True (and the authorisation spent) ONLY for a persist whose incoming tile count is the
        /// count the declaring path said it would leave — so a genuine authorised shrink can never
        /// become a blanket override for unrelated automatic saves.
        private bool ConsumeShrinkAuthorisation(int newCount, out string reason)
        {
            reason = _authorisedShrinkReason;
            // The authorisation is spent on every call, matched or not. Authorising 3 then
            // persisting 5 tiles returns false and leaves nothing for a later persist. A negative
            // expectedRemaining accepts any count.
            bool ok = !string.IsNullOrEmpty(_authorisedShrinkReason) && (_authorisedShrinkTiles < 0 || newCount == _authorisedShrinkTiles);
            _authorisedShrinkTiles = 0; _authorisedShrinkReason = "";
            return ok;
        }

        // ── Playback / mix-export ──────────────────────────────────────────────

        private void BtnPlaySel_Click(object sender, RoutedEventArgs e)
        {
            var reqs = BuildSelectedRequests();
            if (reqs.Count == 0) { Services.Notify.Info("Select one or more tiles first."); return; }
            AudioEngineService.I.PlaySelection(reqs);
            FlashDone(BtnPlaySel, "▶ Play selected");
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            if (AudioEngineService.I.IsPaused) AudioEngineService.I.Resume(); else AudioEngineService.I.Pause();
            FlashDone(BtnPause, "⏯ Pause / Resume");
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            AudioEngineService.I.StopAll();
            FlashDone(BtnStop, "■ Stop");
        }

        // ── Dual-ear ───────────────────────────────────────────────────────────

        /// <summary>Display name of a dual-ear tile: its label, else its file name.</summary>
        private static string DualEarTileName(AudioTile t)
        {
            string label = t.UserLabel;
            if (!string.IsNullOrWhiteSpace(label)) return label;
            try { return System.IO.Path.GetFileNameWithoutExtension(t.FilePath); }
            catch { return $"tile {t.TileIndex}"; }
        }

        /// <summary>Plays exactly two ticked tiles, the first hard LEFT and the second hard RIGHT.</summary>
        private void BtnDualEar_Click(object sender, RoutedEventArgs e)
        {
            // Ordered by TileIndex, so the lower-numbered tile is always LEFT, whatever order they
            // were ticked in.
            var ticked = _tiles.Where(t => t.IsSelected && !string.IsNullOrWhiteSpace(t.FilePath)).OrderBy(t => t.TileIndex).ToList();
            if (ticked.Count != 2)
            {
                LblStatus.Text = $"Dual-ear needs exactly TWO ticked tiles — {ticked.Count} ticked. Tick two, then press L|R.";
                return;
            }
            var leftTile = ticked[0];
            var rightTile = ticked[1];
            var left = leftTile.ToTrackRequest();
            var right = rightTile.ToTrackRequest();
            if (left == null || right == null)
            {
                LblStatus.Text = "Dual-ear: one of the ticked tiles has no playable media (the tile shows the reason).";
                return;
            }
            bool monoSum = ChkMonoSum?.IsChecked == true;
            // Pan is forced hard and mute/solo are cleared, so a tile's own settings cannot pull a
            // side off its ear or silence it.
            left.Pan = -1f;
            right.Pan = 1f;
            left.Mute = right.Mute = false;
            left.Solo = right.Solo = false;
            left.MonoSum = right.MonoSum = monoSum;
            AudioEngineService.I.PlaySelection(new[] { left, right });
            // The ids and names are kept for the swap button, the Mono Σ toggle and the meter
            // labels.
            AudioEngineService.I.SetDualEarPair(left.TileId, right.TileId);
            _dualEarLeftId = left.TileId;
            _dualEarRightId = right.TileId;
            _dualEarLeftName = DualEarTileName(leftTile);
            _dualEarRightName = DualEarTileName(rightTile);
            if (BtnEarSwap != null) BtnEarSwap.IsEnabled = true;
            Logger.Log($"[DUALEAR] start L={_dualEarLeftId} '{_dualEarLeftName}' R={_dualEarRightId} '{_dualEarRightName}' MonoSum={monoSum}");
            LblStatus.Text = $"Dual-ear: '{_dualEarLeftName}' → LEFT ear, '{_dualEarRightName}' → RIGHT ear (Mono Σ {(monoSum ? "on" : "off")}). ⇄ swaps the ears.";
            FlashDone(BtnDualEar, "L | R ears");
        }

        private void BtnEarSwap_Click(object sender, RoutedEventArgs e)
        {
            if (_dualEarLeftId.Length == 0 || _dualEarRightId.Length == 0)
            {
                LblStatus.Text = "⇄ Swap: start a dual-ear play with L|R first.";
                return;
            }
            var engine = AudioEngineService.I;
            var loadedIds = engine.LoadedTileIds;
            // If the engine no longer has both ids loaded, the pairing is dropped and swap
            // disabled until L|R is pressed again.
            if (!loadedIds.Contains(_dualEarLeftId) || !loadedIds.Contains(_dualEarRightId))
            {
                _dualEarLeftId = _dualEarRightId = "";
                if (BtnEarSwap != null) BtnEarSwap.IsEnabled = false;
                Logger.Log("[DUALEAR] swap refused — pairing no longer loaded (press L|R again).");
                LblStatus.Text = "⇄ Swap: the dual-ear play is no longer loaded — press L|R again.";
                return;
            }
            // Ids and names swap together so the meter labels follow the ears.
            string id = _dualEarLeftId;
            _dualEarLeftId = _dualEarRightId;
            _dualEarRightId = id;
            string name = _dualEarLeftName;
            _dualEarLeftName = _dualEarRightName;
            _dualEarRightName = name;
            // Only the pair's ear routing changes; playback is not restarted here.
            engine.SetDualEarPair(_dualEarLeftId, _dualEarRightId);
            Logger.Log($"[DUALEAR] swap → L={_dualEarLeftId} '{_dualEarLeftName}' R={_dualEarRightId} '{_dualEarRightName}'");
            LblStatus.Text = $"Swapped: '{_dualEarLeftName}' → LEFT ear, '{_dualEarRightName}' → RIGHT ear.";
            FlashDone(BtnEarSwap, "⇄ Swap ears");
        }

        private void ChkMonoSum_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored during initialisation, so setting the box's initial state neither saves nor
            // logs.
            if (_initializing) return;
            bool on = ChkMonoSum?.IsChecked == true;
            _monoSumPref = on;
            SaveMonoSumPref(on);
            // Pushed live only while a pairing is recorded; otherwise it applies to the next
            // dual-ear play.
            if (_dualEarLeftId.Length > 0)
            {
                AudioEngineService.I.SetTileMonoSum(_dualEarLeftId, on);
                AudioEngineService.I.SetTileMonoSum(_dualEarRightId, on);
            }
            Logger.Log($"[DUALEAR] MonoSum pref = {on}");
            LblStatus.Text = "Mono Σ " + (on ? "ON" : "OFF") + " — applies live to a running dual-ear play and to the next one.";
        }

        // ── Machine self-diagnostic (report-only) ────────────────────────────
        /// <summary>
        /// Handler for the WAV-page channel-test button: measures on a background thread how many
        /// channels this machine mixes in real time and reports the result.
        /// </summary>
        private void BtnChanDiag_Click(object sender, RoutedEventArgs e)
        {
            // Re-entrancy guard: a second click while a test runs does nothing.
            if (_chanDiagRunning) return;
            _chanDiagRunning = true;
            if (BtnChanDiag != null) BtnChanDiag.IsEnabled = false;
            LblStatus.Text = "Channel test… measuring on a background thread — Kolate stays fully usable.";
            Logger.Log("[ChanDiag] requested from the WAV page.");
            // The callback is marshalled back to the UI thread before touching controls. n <= 0
            // means the test failed.
            Services.MachineCalibrationService.RunChannelCountAsync(n => Dispatcher.Invoke(() =>
            {
                _chanDiagRunning = false;
                if (BtnChanDiag != null) BtnChanDiag.IsEnabled = true;
                LblStatus.Text = n > 0
                    ? $"This machine mixed {n} simultaneous channel(s) in real time (report only — nothing is limited). Saved to machine_profile.json."
                    : "Channel test failed — see the log.";
            }));
        }

        // ── Ear-view meters ──────────────────────────────────────────────────

        /// <summary>Maps a linear peak onto 0..1 over a 48 dB range.</summary>
        private static double DbFrac(float lin)
        {
            // Peaks at or below 1e-6 (-120 dB) show as empty, which also keeps Log10 away from
            // zero.
            if (lin <= 1e-6f) return 0d;
            // -48 dB maps to 0 and 0 dB to 1. A peak of 0.5 is about -6.02 dB, giving (48 - 6.02)
            // / 48 ≈ 0.875. Peaks above 1.0 clamp to 1.
            double frac = (20d * Math.Log10(lin) + 48d) / 48d;
            if (frac < 0d) return 0d;
            if (frac > 1d) return 1d;
            return frac;
        }

        private static string EarShort(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            // The result is at most 18 characters: a 20-character name becomes its first 17 plus
            // "…".
            return n.Length > 18 ? n.Substring(0, 17) + "…" : n;
        }

        private static bool DualEarPairLoaded()
        {
            if (_dualEarLeftId.Length == 0 || _dualEarRightId.Length == 0) return false;
            var loadedIds = AudioEngineService.I.LoadedTileIds;
            return loadedIds.Contains(_dualEarLeftId) && loadedIds.Contains(_dualEarRightId);
        }

        /// <summary>Refreshes the little stereo ear meters while something plays.</summary>
        private void EarTimer_Tick(object sender, EventArgs e)
        {
            if (EarViewBorder == null || MtrEarL == null || MtrEarR == null) return;
            var engine = AudioEngineService.I;
            bool paired = DualEarPairLoaded();
            // Runs every tick, even when idle, so swap disables itself once the pair is unloaded.
            if (BtnEarSwap != null && BtnEarSwap.IsEnabled != paired) BtnEarSwap.IsEnabled = paired;
            // Paused still counts as active, so the meters stay visible while paused.
            if (!(engine.IsPlaying || engine.IsPaused))
            {
                if (EarViewBorder.Visibility != Visibility.Collapsed) EarViewBorder.Visibility = Visibility.Collapsed;
                return;
            }
            if (EarViewBorder.Visibility != Visibility.Visible) EarViewBorder.Visibility = Visibility.Visible;
            // Meter bars span 0..110 px.
            MtrEarL.Width = DbFrac(engine.MeterPeakL) * 110d;
            MtrEarR.Width = DbFrac(engine.MeterPeakR) * 110d;
            LblEarL.Text = paired ? "L ← " + EarShort(_dualEarLeftName) : "L";
            LblEarR.Text = paired ? EarShort(_dualEarRightName) + " → R" : "R";
        }

        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var reqs = BuildSelectedRequests();
            if (reqs.Count == 0) { Services.Notify.Info("Select one or more tiles first."); return; }
            var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "WAV file (*.wav)|*.wav", FileName = "Kolate_Mixdown.wav", AddExtension = true, OverwritePrompt = true };
            if (sfd.ShowDialog() != true) return;
            var idle = BtnExport.Content;
            BtnExport.IsEnabled = false; BtnExport.Content = "⏳ Exporting…";
            var oldCursor = Cursor; Cursor = System.Windows.Input.Cursors.AppStarting;
            // The path and requests are read on the UI thread before the render moves to the pool.
            string path = sfd.FileName; // captured on the UI thread
            try
            {
                // Render OFF the UI thread — a long or heavy-rate mix would otherwise freeze the window.
                await System.Threading.Tasks.Task.Run(() => AudioEngineService.I.ExportMixdown(path, reqs, 0));
                FlashDone(BtnExport, "Export.");
                Services.Notify.Success("Mix-down saved: " + System.IO.Path.GetFileName(path), "Export");
            }
            catch (Exception ex) { KolateMessageBox.Show("Export failed: " + ex.Message); }
            finally { BtnExport.Content = idle; BtnExport.IsEnabled = true; Cursor = oldCursor; }
        }

        // ── Auto rig (MV/HR stepping) ──────────────────────────────────────────
        // Each slider moves by its OWN step while armed. The MV and HR steps are independent.

        private static string AutoRigPath => System.IO.Path.Combine(DataRoot.Path, "mvhr_auto.json");

        private void LoadAutoRig()
        {
            // Stops the change handlers fired by filling the boxes below from saving half-loaded
            // settings.
            _rigLoading = true;
            try
            {
                // A missing file or one that deserialises to null gives defaults.
                var state = File.Exists(AutoRigPath)
                    ? JsonSerializer.Deserialize<AutoRigState>(File.ReadAllText(AutoRigPath)) ?? new AutoRigState()
                    : new AutoRigState();
                // Written with invariant culture so ParseD reads the same text back.
                MvStepBox.Text = state.MvStep.ToString("0.##", CultureInfo.InvariantCulture);
                MvIntBox.Text = state.MvIntervalMs.ToString(CultureInfo.InvariantCulture);
                HrStepBox.Text = state.HrStep.ToString("0.##", CultureInfo.InvariantCulture);
                HrIntBox.Text = state.HrIntervalMs.ToString(CultureInfo.InvariantCulture);
                ArmChk.IsChecked = state.Armed;
                RevChk.IsChecked = state.Reverse;
                AutoRigChk.IsChecked = state.Exposed;
                // Set directly because AutoRigChk_Changed returns early while loading.
                AutoRigPanel.Visibility = state.Exposed ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { Logger.Log("[MVHR] settings load: " + ex.Message); }
            finally { _rigLoading = false; }
        }

        private void SaveAutoRig()
        {
            if (_rigLoading) return;
            try
            {
                var state = new AutoRigState
                {
                    MvStep = ParseD(MvStepBox.Text, 0d),
                    MvIntervalMs = (int)ParseD(MvIntBox.Text, 0d),
                    HrStep = ParseD(HrStepBox.Text, 0d),
                    HrIntervalMs = (int)ParseD(HrIntBox.Text, 0d),
                    Armed = ArmChk.IsChecked == true,
                    Reverse = RevChk.IsChecked == true,
                    Exposed = AutoRigChk.IsChecked == true
                };
                // The whole file is rewritten on every setting change.
                File.WriteAllText(AutoRigPath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Logger.Log("[MVHR] settings save: " + ex.Message); }
        }

        private static double ParseD(string t, double fb)
        {
            // Invariant culture with NumberStyles.Float only: "0,5" is rejected and yields the
            // fallback, and surrounding spaces are trimmed first.
            return double.TryParse((t ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fb;
        }

        private void AutoRigChk_Changed(object sender, RoutedEventArgs e)
        {
            if (_rigLoading) return;
            bool shown = AutoRigChk.IsChecked == true;
            AutoRigPanel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the panel also stops a running rig.
            if (!shown) StopAutoRig("rig hidden");
            SaveAutoRig();
        }

        private void AutoRig_SettingChanged(object sender, RoutedEventArgs e) => SaveAutoRig();

        private void MvIncBtn_Click(object sender, RoutedEventArgs e) => StepRig(true, "manual");

        private void HrIncBtn_Click(object sender, RoutedEventArgs e) => StepRig(false, "manual");

        /// <summary>
        /// Moves MV or HR by its step. At a slider bound the value clamps, and with Reverse ticked
        /// the step's sign flips so the next pulse heads back.
        /// </summary>
        private void StepRig(bool isMv, string source)
        {
            try
            {
                TextBox stepBox = isMv ? MvStepBox : HrStepBox;
                Slider slider = isMv ? MasterVol : Headroom;
                double step = ParseD(stepBox.Text, 0d);
                // A zero or unparseable step does nothing, not even logging.
                if (Math.Abs(step) < 1e-9) return;
                double min = slider.Minimum;
                double max = slider.Maximum;
                double from = slider.Value;
                double to = from + step;
                bool flipped = false;
                // Landing exactly on a bound counts too. MV 0.95 with step 0.1 and max 1 clamps to
                // 1; with Reverse ticked the step becomes -0.1. Without Reverse, each later pulse
                // stays at the bound.
                if (to >= max) { to = max; flipped = RevChk.IsChecked == true; }
                else if (to <= min) { to = min; flipped = RevChk.IsChecked == true; }
                if (flipped)
                {
                    // Suppresses the save the text change would trigger; the single explicit save
                    // below persists the flipped sign.
                    _rigLoading = true;
                    try { stepBox.Text = (-step).ToString("0.##", CultureInfo.InvariantCulture); }
                    finally { _rigLoading = false; }
                    SaveAutoRig();
                }
                slider.Value = to;
                string label = isMv ? "MV" : "HR";
                Logger.Log($"[MVHR] {label} Inc ({source}): {from:0.00} → {to:0.00} (step {step:+0.##;-0.##}" + (flipped ? ", boundary reached - step sign FLIPPED" : "") + ")");
            }
            catch (Exception ex) { Logger.Log("[MVHR] step failed: " + ex.Message); }
        }

        private void AutoBtn_Click(object sender, RoutedEventArgs e)
        {
            // One button both starts and stops the rig.
            if (_rigRunning) { StopAutoRig("S pressed"); return; }
            StartAutoRig("A pressed");
        }
    }
}
