using System.Windows.Controls;
using System.Linq;
using FENVETIA.UI.Controls;
using System.Windows;
using FENVETIA.UI.Audio;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;
using System;
using System.Text.Json;
using System.Windows.Threading;
using System.IO;

namespace FENVETIA.UI.Preview
{
    public partial class AudioGroupPreview
    {
        /// <summary>
        /// Recovers the destination tile from <see cref="CurrentSheetPath"/>,
        /// which is AUTHORITATIVE.
        /// Also RE-LANDS onto an earlier page with a free tile BEFORE
        /// rolling over, so deleting slot_32 on page 1 makes the next section
        /// save LAND THERE instead of starting a brand-new page 2. Rollover is
        /// the true last resort (every page genuinely full). Roll-over mirrors
        /// the recall ghost-refuse path (CreateNextSheetForSession +
        /// RequestContainerPagesRefresh) so pages/combo stay consistent.
        /// Returns null only when every page is full AND no empty tile exists.
        /// </summary>
        private AudioTile ResolveTargetFromAuthoritativeSheet(string path)
        {
            int per = WavPerPage();
            Logger.Log("[ADD-RESOLVE] live grid showed no empty tile; re-resolving from disk " +
                       "(current sheet='" + Path.GetFileName(CurrentSheetPath ?? "(none)") + "').");

            // LAND, DON'T ROLLOVER. Any page WITH capacity beats a new
            // page: prefer the earliest page that has a genuine empty tile
            // (covers section-safe pages where current is full but page 1 has
            // a hole, and the PENDING-PAGE case where the current resolved
            // page is full yet an earlier hole exists). Current-sheet check is
            // the fallback when its path is not among the session sheets yet.
            string target = FindLandingSheetPath(per);
            try
            {
                if (!string.IsNullOrWhiteSpace(CurrentSheetPath))
                {
                    var cur = LoadSessionSheets()
                        .FirstOrDefault(s => string.Equals(s.Path, CurrentSheetPath,
                            StringComparison.OrdinalIgnoreCase));
                    // The current page wins over the earliest landing page whenever it holds fewer
                    // than per path-bearing tiles, so a save stays on the page in view. With per
                    // 32 and 31 filled tiles it still takes one more. A null tile list counts as
                    // zero filled, and any failure in this check keeps the landing page.
                    if (cur != null &&
                        (cur.Sheet.Tiles ?? new System.Collections.Generic.List<AudioTileState>())
                            .Count(t => !string.IsNullOrWhiteSpace(t.Path)) < per)
                    {
                        target = cur.Path; // current page still has room
                    }
                }
            }
            catch (Exception ex) { Logger.Log("[ADD-RESOLVE] current-sheet room check failed: " + ex.Message); }

            if (string.IsNullOrWhiteSpace(target))
            {
                // Without a page creator there is no way to roll over, so null is returned.
                if (CreateNextSheetForSession == null)
                {
                    Logger.Log("[ADD-RESOLVE] every page full and CreateNextSheetForSession is not wired - cannot roll over.");
                    return null;
                }
                // Roll over from the last sheet of the session, not the current one, so the new
                // page is appended after every existing page. If the session list is empty or
                // cannot be read, the current sheet path, or an empty string, is passed instead.
                string from = CurrentSheetPath ?? "";
                try
                {
                    var all = LoadSessionSheets();
                    if (all.Count > 0) from = all[all.Count - 1].Path;
                }
                catch { }
                string np = null;
                try { np = CreateNextSheetForSession(from); }
                catch (Exception ex) { Logger.Log("[ADD-RESOLVE] CreateNextSheetForSession threw: " + ex.Message); }
                // A new page counts only when a non-blank path came back and the file already
                // exists on disk. Otherwise null is returned and the current sheet is left as it
                // was.
                if (string.IsNullOrWhiteSpace(np) || !File.Exists(np))
                {
                    Logger.Log("[ADD-RESOLVE] roll-over FAILED: new page not created.");
                    return null;
                }
                target = np;
                Logger.Log("[ADD-RESOLVE] rolled over to NEW page '" + Path.GetFileName(target) + "'.");
            }

            // Compared before CurrentSheetPath is overwritten on the next line, because after that
            // assignment the two would always be equal.
            bool pageChanged = !string.Equals(target, CurrentSheetPath,
                                              StringComparison.OrdinalIgnoreCase);
            CurrentSheetPath = target;
            try
            {
                // An ordinal of zero or less, or a failed lookup, leaves CurrentPageNumber as it
                // was.
                int ord = GetSheetInfo?.Invoke(target).Item1 ?? 0;
                if (ord > 0) CurrentPageNumber = ord;
            }
            catch { }
            // Reload before searching so the grid shows the chosen sheet. Reload and refresh
            // failures are logged or ignored rather than aborting.
            try { ReloadGridFromCurrentSheet(); }
            catch (Exception ex) { Logger.Log("[ADD-RESOLVE] reload failed: " + ex.Message); }
            try { RequestContainerPagesRefresh(); } catch { }

            // The empty tile is looked up on the reloaded grid, so it belongs to the sheet just
            // chosen. If the reload still shows none, null is returned even though
            // CurrentSheetPath has already moved.
            var empty = _tiles.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.FilePath));
            if (empty == null)
            {
                Logger.Log("[ADD-RESOLVE] reloaded grid STILL shows no empty tile - giving up.");
                return null;
            }

            int page = 0;
            try { page = GetSheetInfo?.Invoke(target).Item1 ?? 0; } catch { }
            // One-based tile number for the log and the toast.
            int idx = _tiles.IndexOf(empty) + 1;
            Logger.Log($"[ADD-RESOLVE] landed on page {page} tile {idx} " +
                       $"({(pageChanged ? "relanded/rolled" : "stale-grid reload in place")}).");
            try { ToastService.ShowSuccess($"Saved to page {page}, tile {idx}."); }
            catch { }
            return empty;
        }

        private void Page_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Copy is offered only for file drops; anything else gets no drop effect.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                        ? System.Windows.DragDropEffects.Copy
                        : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void Page_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;

            // Only the first audio file of a multi-file drop is used; the rest are ignored.
            var file = ((string[])e.Data.GetData(System.Windows.DataFormats.FileDrop))
                               .FirstOrDefault(f => IsAudio(f));
            if (file == null) return;

            // A drop fills the first empty tile on this page only and never rolls over to another
            // page.
            var empty = _tiles.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.FilePath));
            if (empty == null)
            {
                if (!_suppressErrorDialogs)
                    FENVETIA.UI.Services.Notify.Info(
                        "No empty tiles on this page." + System.Environment.NewLine
                        + System.Environment.NewLine
                        + "Tip: on the WAV page, click a tile to SELECT it (blue highlight),"
                        + System.Environment.NewLine + "then click Save Sections again — the section will land there."
                        + System.Environment.NewLine + System.Environment.NewLine
                        + "Or switch to a WAV page that has an empty slot.",
                        "Cannot add tile");
                return;
            }

            empty.LoadFromFile(file);
        }

        private void Tile_PlayRequested(object sender, EventArgs e)
        {
            if (sender is not AudioTile tile) return;
            var track = tile.ToTrackRequest();
            if (track == null) return;

            var eng = AudioEngineService.I;
            eng.PlaySingle(track);
            FlashDone(BtnPlaySel, "▶ Play selected");
            if (ArmChk?.IsChecked == true) StartAutoRig("tile-play");
        }

        private void Tile_PauseRequested(object sender, EventArgs e)
        {
            var eng = AudioEngineService.I;
            // Resumes when paused and pauses when playing. When the engine is idle, only the
            // button flashes.
            if (eng.IsPaused) eng.Resume();
            else if (eng.IsPlaying) eng.Pause();
            FlashDone(BtnPause, "⏯ Pause / Resume");
        }

        private void Tile_StopRequested(object sender, EventArgs e)
        {
            AudioEngineService.I.StopAll();
            FlashDone(BtnStop, "■ Stop");
        }

        /// <summary>Hover the Page box name → #PAGE-COMBO-ARCH (the same
        /// session-page list as the timeline combo, incl. pages from other
        /// WAV/GRP elements).</summary>
        private void PageTitleCombo_Open(object s, EventArgs e)
            => RefreshPageTitleCombo(keepSelection: true);

        /// <summary>External nudge (after a container save) so the open
        /// combo reflects a schema change immediately.</summary>
        public void RefreshPageTitleFromContainer()
            => RefreshPageTitleCombo(keepSelection: true);

        private void RefreshPageTitleCombo(bool keepSelection)
        {
            var fc = UxFeedback.FindAncestor<FormatContainer>(this);
            if (fc == null || CollTitleBox == null) return;
            try
            {
                // Suppresses PageTitleCombo_Changed while items and selection are rewritten, so
                // refreshing the list never jumps pages. The finally block clears it even if the
                // container throws.
                _suppressPageJump = true;
                var items = fc.GetPageItems();              // (#, "#n: name")
                // _pageNumbers is index-aligned with the combo items and maps a chosen row back to
                // its session page number.
                _pageNumbers = items.Select(i => i.Item1).ToList();
                CollTitleBox.ItemsSource = items.Select(i => i.Item2).ToList();
                // If the current page is not in the list, or keepSelection is false, the combo
                // shows no selection (index -1).
                int idx = fc.CurrentPageNumber is int cn
                    ? _pageNumbers.IndexOf(cn) : -1;
                CollTitleBox.SelectedIndex = keepSelection ? idx : -1;
                Logger.Log("[PAGESYNC] WAV-GRID-COMBO: " + items.Count
                    + " titles, showing '" + (idx >= 0 && idx < items.Count
                        ? items[idx].Item2 : "(none)") + "'");
            }
            finally { _suppressPageJump = false; }
        }

        /// <summary>Pick a title → jump to that page (session-wide numbering).</summary>
        private void PageTitleCombo_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_suppressPageJump || CollTitleBox.SelectedIndex < 0) return;
            int i = CollTitleBox.SelectedIndex;
            Logger.Log($"[PAGESYNC] WAV-GRID-COMBO: user chose index {i} → session page "
                + $"{(i < _pageNumbers.Count ? _pageNumbers[i] : -1)}");
            // The chosen row maps through _pageNumbers, so session page numbers need not match row
            // positions.
            if (i >= 0 && i < _pageNumbers.Count)
                UxFeedback.FindAncestor<FormatContainer>(this)
                    ?.GoToSessionPage(_pageNumbers[i]);
        }

        private void Tile_SelectionToggled(object sender, EventArgs e)
        {
            // Toggles made by code, such as the bulk untick before a section save, are ignored so
            // they do not rewrite the selection store.
            if (_progSel) return;
            if (sender is not AudioTile t) return;

            // One canonical key (backslashes): the store is written here and
            // read at playback with the same archive path — if either side
            // stored the file.Replace('\\','/') form, every membership check
            // missed (the old tile-sel root cause), and the page persisted
            // AFTER Save/Play Selected had already read the store and marked
            // those locked tiles Excluded ("app is locked").
            string key = t.FilePath;
            if (string.IsNullOrWhiteSpace(key)) return;
            // The key is normalised so writes here and reads at playback use the same form. A tile
            // without a file has no key and is never stored.
            key = FENVETIA.Core.Config.DataRoot.FixPath(key);

            Logger.Log($"[SEL-WAV] PAGE-WRITE tile='{t.FilePath}' key='{key}' on={t.IsSelected}");
            if (t.IsSelected)
                FENVETIA.Core.Recall.TileSelectionStore.Wav.Add(key);
            else
                FENVETIA.Core.Recall.TileSelectionStore.Wav.Remove(key);
            // The store is saved on every toggle, not batched.
            FENVETIA.Core.Recall.TileSelectionStore.Save();
            LogSelWavStore("after PAGE-WRITE");
        }

        /// <summary>Recount the header and persist the sheet, so the session
        /// is recoverable even if the app closes without an explicit Save.
        ///
        /// Changing a tile's INTERNAL SETTINGS never
        /// moves the sheet, so it never hops pages. The app rebuilt the whole
        /// grid on every volume nudge - 800 ms after the last change - which
        /// read to the client as the page flipping on its own. The grid is
        /// now reloaded only when the underlying archive actually changed:
        /// while you are editing a tile's settings you stay on the page you
        /// are looking at.</summary>
        private void Tile_StateChanged(object sender, EventArgs e)
        {
            int n = _tiles.Count(t => t.IsSelected);
            LblStatus.Text = $"{n} selected.";

            // Live-apply the changed setting to the RUNNING engine voice.
            if (sender is AudioTile t)
            {
                var e2 = AudioEngineService.I;
                // Engine voice key: the page tag, then slot_ and the tile index padded to two
                // digits, so tile 7 gives "<tag>slot_07". The studio cache key below uses the same
                // format and must stay in step with it.
                string key = $"{t.EnginePageTag}slot_{t.TileIndex:D2}";
                e2.SetTileVolume(key, (float)t.Volume);
                e2.SetTilePan(key, (float)t.Pan);
                e2.SetTileMute(key, t.IsMuted);
                e2.SetTileSolo(key, t.IsSolo);
                e2.SetTileOffsetMs(key, t.StartOffsetMs);
            }

            // While suppressed, the engine still gets the live values above, but no save is
            // queued.
            if (_suppressAutoPersist) return;
            // Debounce: each change stops and restarts one 800 ms timer, so a burst of changes
            // persists once. Changes at 0, 300 and 600 ms give a single persist near 1400 ms.
            _autoPersist ??= new DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(800) };
            _autoPersist.Stop();
            // Dedupe the handler: another surface's recall reloads this page's
            // XAML (InitializeComponent), which silently retains and
            // re-attaches handlers. Unsubscribe-then-subscribe makes it
            // structurally impossible to stack duplicates, and Stop() ABORTS
            // a persist that is already queued - so two persists racing on
            // the same pa-*.fenvetia can no longer rewrite the whole deck in the
            // opposite direction.
            _autoPersist.Tick -= AutoPersist_Tick;
            _autoPersist.Tick += AutoPersist_Tick;
            _autoPersist.Start();
        }

        // ---- Colour skin swatches + classification tick ---------------------

        /// <summary>
        /// Colour skin — one tap recolours every ticked (IsSelected)
        /// tile on this page to the vendor palette (including RED/PINK/PURPLE/
        /// BLUE/GREEN/ORANGE). A legacy/unknown tag, null payload, or non-tag
        /// sender is skipped silently — never throws into the event loop.
        /// </summary>
        private void SkinSwatch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.Controls.Button b) return;
                if (b.Tag is not string colour) return;

                // Hold Ctrl to tick EVERY tile of this colour on the
                // current page, regardless of existing ticks.
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(
                        System.Windows.Input.ModifierKeys.Control))
                {
                    int count = 0;
                    foreach (var t in _tiles.Where(t =>
                                 !string.IsNullOrWhiteSpace(t.FilePath) &&
                                 string.Equals(t.SkinColour ?? "", colour,
                                               System.StringComparison.OrdinalIgnoreCase)))
                    {
                        t.IsSelected = true;
                        count++;
                    }
                    LblStatus.Text = count > 0
                        ? $"Ticked {count} tile(s) of colour " +
                          $"'{(colour.Length == 0 ? "None" : colour.Replace('_', ' '))}' on this page."
                        : "No tile of that colour on this page.";
                    return;
                }

                // Only ticked tiles that hold a file are recoloured; empty slots are skipped even
                // when ticked.
                var selectedTiles = _tiles
                    .Where(t => t.IsSelected && !string.IsNullOrWhiteSpace(t.FilePath))
                    .ToList();

                if (selectedTiles.Count == 0)
                {
                    LblStatus.Text =
                        "Colour skin: tick the tile(s) to colour first, " +
                        "then press a swatch.";
                    return;
                }

                string label = string.IsNullOrWhiteSpace(colour)
                    ? "None (default skin)"
                    : colour.Replace('_', ' ');

                // Colour first, then untick, so the ticks still mark exactly the tiles to
                // recolour. A blank tag is assigned as is and reported as the default skin.
                foreach (var t in selectedTiles)
                    t.SkinColour = colour;

                foreach (var t in selectedTiles)
                    t.IsSelected = false;

                Logger.Log($"[SKIN] '{(string.IsNullOrWhiteSpace(colour) ? "NULL" : colour)}' " +
                           $"applied to {selectedTiles.Count} tile(s) on page {CurrentPageNumber}.");
                LblStatus.Text = $"Colour skin '{label}' applied to " +
                                 $"{selectedTiles.Count} tile(s).";

                // Persist so the skin survives a reopen (the tile change event
                // arrives too late to reliably run a listener-driven save).
                try { PersistGridToCurrentSheet(); }
                catch (Exception pex) { Logger.Log("[SKIN] persist: " + pex.Message); }
            }
            catch (Exception ex)
            {
                Logger.Log("[SKIN] swatch failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // DUAL-EAR LISTEN monitor-match preference.

        /// <summary>Persisted Mono sum monitor-match preference.</summary>
        private static string DualEarPrefPath
            => Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "dualear.json");

        private static bool LoadMonoSumPref()
        {
            try
            {
                if (File.Exists(DualEarPrefPath))
                    return (JsonSerializer.Deserialize<DualEarPrefs>(
                        File.ReadAllText(DualEarPrefPath)) ?? new DualEarPrefs())
                        .MonoSum;
            }
            catch { /* default on */ }
            // A missing file, unreadable file or bad JSON all fall back to mono-sum on.
            return true; // default mono-sequential
        }

        private static void SaveMonoSumPref(bool on)
        {
            try
            {
                // Write to a temp file and swap it in, so a failed write leaves the old preference
                // intact. File.Move throws when the target exists, so File.Replace handles that
                // case.
                string tmp = DualEarPrefPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(
                    new DualEarPrefs { MonoSum = on }));
                if (File.Exists(DualEarPrefPath))
                    File.Replace(tmp, DualEarPrefPath, null);
                else
                    File.Move(tmp, DualEarPrefPath);
            }
            catch { /* preference nicety — never fatal */ }
        }

        // ── WAV Classifications vendor list + window ─────
        private void BtnClassOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only one order window exists at a time; a second click brings the open one forward.
            if (_classOrderWin != null)
            {
                try { _classOrderWin.Activate(); } catch { }
                return;
            }
            _classOrderWin = new FENVETIA.UI.Dialogs.ClassificationOrderWindow(
                "WAV", Classifications.For("WAV"),
                (name, d) => Classifications.Move("WAV", name, d))
            {
                Owner = Window.GetWindow(this),
            };
            // Clearing the field on close lets the next click open a fresh window.
            _classOrderWin.Closed += (_, __) => _classOrderWin = null;
            _classOrderWin.Show();
        }

        // ── WAV tile classification tagging ─────────────────────────────────
        private void BtnTickClass_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string cls = GenClassBox.SelectedItem?.ToString() ?? "";
            // Blank and NONE are refused because NONE marks unclassified tiles, not a group.
            if (cls.Length == 0 ||
                string.Equals(cls, "NONE", StringComparison.OrdinalIgnoreCase))
            {
                LblStatus.Text = "Tick group: pick a classification (not NONE) in the dropdown first.";
                return;
            }
            int n = 0;
            // This only adds ticks, so tiles already ticked with another class stay ticked.
            // Matching ignores case and skips empty slots.
            foreach (var t in _tiles.Where(t => !string.IsNullOrWhiteSpace(t.FilePath) &&
                string.Equals(t.Classification ?? "", cls, StringComparison.OrdinalIgnoreCase)))
            {
                t.IsSelected = true;
                n++;
            }
            LblStatus.Text = n > 0
                ? $"Ticked {n} tile(s) classified '{cls}' on this page."
                : $"No tile on this page carries '{cls}'.";
        }

        /// <summary>Single colour→name pass over every tile on every
        /// page - no more per-page repeats.</summary>
        private void BtnGroupArrange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The flag and the disabled button stop a second arrange from starting while one runs.
            // Both are restored in finally, even on failure.
            if (_grouping) return;
            _grouping = true;
            if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = false;
            try
            {
                LblStatus.Text = "Grouping… step 1/3: reading every page of the session.";
                Logger.Log("[GROUP] WAV: arrange by colour→name requested (all pages).");
                var audioOrder = FENVETIA.Core.Config.Classifications.For("WAV").ToList();
                int total = 0;
                string err = FlattenEditRedistribute(flat =>
                {
                    total = flat.Count;
                    LblStatus.Text = $"Grouping… step 2/3: arranging {total} tile(s) — colours first, then your name order.";
                    int seq = 0;
                    // Tiles sort by colour index, then classification key, then original position.
                    // seq is fixed in flat order by the ToList before sorting, so ties keep the
                    // order the pages already had.
                    var ordered = flat
                        .Select(x => (pair: x,
                                      col: SkinColors.OrderIndex(x.Item2.Skin),
                                      cls: ClassOrderKey(audioOrder, x.Item2.Class),
                                      seq: seq++))
                        .ToList()
                        .OrderBy(k => k.col).ThenBy(k => k.cls).ThenBy(k => k.seq)
                        .Select(k => k.pair)
                        .ToList();
                    // The callback edits the list it was handed in place, so the new order must go
                    // back into flat itself. Returning null signals success.
                    flat.Clear();
                    flat.AddRange(ordered);
                    return null;
                });
                if (err != null)
                {
                    LblStatus.Text = "Grouping failed: " + err;
                    Logger.Log("[GROUP] WAV failed: " + err);
                    return;
                }
                LblStatus.Text = "Grouping… step 3/3: pages written — reloading the grid.";
                try { ReloadGridFromCurrentSheet(); }
                catch (Exception rex) { Logger.Log("[GROUP] WAV reload: " + rex.Message); }
                LblStatus.Text = $"Grouped {total} tile(s): colours in swatch order, " +
                    $"then your classification order, ungrouped last. Open the Inspector to view the whole session.";
                Logger.Log($"[GROUP] WAV: {total} tile(s) arranged.");
            }
            catch (Exception ex)
            {
                LblStatus.Text = "Grouping failed: " + ex.Message;
                Logger.Log("[GROUP] WAV: " + ex.Message);
            }
            finally
            {
                _grouping = false;
                if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sort key for a classification: its position in the configured order, int.MaxValue - 1
        /// for a name not in that order, and int.MaxValue for blank or NONE, so unknown names sort
        /// ahead of unclassified tiles. With order [A, B], "b" gives 1, "X" gives int.MaxValue - 1,
        /// and " none " gives int.MaxValue after trimming.
        /// </summary>
        private static int ClassOrderKey(System.Collections.Generic.List<string> order, string cls)
        {
            string c = (cls ?? "").Trim();
            if (c.Length == 0 || string.Equals(c, "NONE", StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
            int i = order.FindIndex(n => string.Equals(n, c, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : int.MaxValue - 1;
        }

        private void AutoPersist_Tick(object sender, System.EventArgs e)
        {
            // Stop first so the timer fires once per burst rather than every 800 ms.
            _autoPersist?.Stop();
            try { PersistGridToCurrentSheet(); }
            catch (Exception ex) { Logger.Log("[AudioGrid] auto-persist: " + ex.Message); }
            // The class count is refreshed even when the persist failed.
            RefreshClassCount();
        }

        // ---------------------------------------------------------------- Studio
        private void Tile_StudioRequested(object sender, System.EventArgs e)
        {
            if (!(sender is AudioTile tile)) return;
            try
            {
                // Number by STORE SLOT (the number on the tile), not by DOM order:
                // a GetGroups page-replace can reorder the deck (splice), which used
                // to make the header say the wrong slot number. The slot now travels
                // with every tile; the engine slot key stays as the fallback.
                string cacheKey = $"{tile.EnginePageTag}slot_{tile.TileIndex:D2}";
                // The header falls back to the engine slot key when no sheet info is available,
                // the lookup throws, or the page number is not positive.
                string displayId = cacheKey;
                try
                {
                    if (GetSheetInfo != null && !string.IsNullOrWhiteSpace(CurrentSheetPath))
                    {
                        // FormatContainer's resolver ALWAYS resolves a
                        // SHEET WAV page (any positive stamped tile yields a number);
                        // the old combo-first assignment fell back to an EMPTY current
                        // combo page -> toast "Page 0 Slot_02". Hygiene: partially-filled WAV pages carry their
                        // positive floor to disk (FloorWavSheetState on WAV saves +
                        // a resolver-side patch on grid-editing events).
                        var inf = GetSheetInfo(CurrentSheetPath);
                        if (inf.Item1 > 0)
                            displayId = $"Page {inf.Item1} Slot_{tile.TileIndex:D2}";
                    }
                }
                catch { }

                var studio = new AudioStudioWindow(displayId, tile.UserLabel,
                                                   tile.GetSettings(), tile.FilePath, cacheKey)
                { Owner = Window.GetWindow(this) };

                // Live feedback while the dialog is still open.
                studio.ApplyLive = s =>
                {
                    // Each change is applied to the tile while the dialog is still open, before OK
                    // or Cancel.
                    tile.ApplySettings(s);
                    Logger.Log("[AudioStudio] " + displayId + " settings APPLIED (studio open): "
                               + s.ToJson());
                };

                // SAVE SECTION: stage a temp WAV into the tile store, then book
                // it into this very deck using THIS grid's own add-path - the
                // same flow as a real file drop (first empty tile, reload,
                // persist). Standalone pages work; linked decks merge host-owned
                // exactly like a drop. Returns false ONLY when the
                // page is genuinely full (all path-bearing tiles are clips) -
                // decks pad to their full size, so an emptiness check here was
                // always true and "page full" could never occur; the add-path
                // is the single source of truth and refuses when the page is
                // actually full.
                studio.SaveSectionFile = (string tempPath, string label) =>
                {
                    try
                    {
                        // The saved section WAV used to
                        // be booked straight from its Data/Dratano_Studio/
                        // temp slot. The VERY FIRST thing any page deletion
                        // does is sweep the WHOLE Dratano_Studio dir
                        // (TouchMirror) — so a CUT section AUDITIONED BEFORE
                        // SAVING could take its own WAV: the add decoded a
                        // vanished file → "" → nothing landed (silently),
                        // and every later add re-pointed to the newest
                        // surviving slot, which an edited tile could SHARE
                        // → both tiles streaming the same "newest" section.
                        // Copy-in to the /Tile/ store FIRST: the section WAV
                        // gets its own stable home the way every drag/paste
                        // audio already does (drop-time copy-in), immune to
                        // the temp sweep. Failure is loud, never silent.
                        string landPath =
                            FENVETIA.Core.Services.MediaPortabilityService.EnsureInsideStore(tempPath);
                        // Only a copy that sits inside the data root is booked. A false return
                        // keeps the dialog open.
                        if (!FENVETIA.Core.Services.MediaPortabilityService.IsInsideDataRoot(landPath))
                        {
                            Logger.Log("[SectionSave] copy-in failed for '" + tempPath + "'");
                            return false;     // dialog stays open + visible
                        }

                        // TryAddFromFile places into the FIRST EMPTY tile, so
                        // every other tile must be UNSELECTED or the SELECTED-
                        // tile guard REFUSES the add
                        // ("Cannot add tile" on every save when one is ticked).
                        _progSel = true;
                        // Every tile is unticked first because the add refuses while any tile is
                        // ticked. _progSel keeps these programmatic changes out of the selection
                        // store.
                        foreach (var o in _tiles) o.IsSelected = false;
                        _progSel = false;
                        // The label is set just before the add so it applies to the tile this add
                        // creates.
                        PendingLabelForNextAdd = label;
                        bool added = TryAddFromFile(landPath);
                        // Clean up ONLY a genuine temp (Dratano_Studio/Tile_XX/sectionName),
                        // never one of our own store WAVs. The old cleanup
                        // matched any "/Tile_" (underscore) dir and DELETED the whole store
                        // tile dir (shadow + a deck audio it shared) whenever the copy-in
                        // no-op'd in a dev tree — the "tiles vanished" reports. Only the
                        // Dratano_Studio temp slot is ever removed now.
                        try
                        {
                            // The temp file is deleted only when the copy-in produced a different
                            // path, so the booked file is never removed.
                            if (!string.Equals(landPath, tempPath, StringComparison.OrdinalIgnoreCase)
                                && File.Exists(tempPath)) File.Delete(tempPath);
                            string td = Path.GetDirectoryName(tempPath);
                            if (td != null)
                            {
                                string leaf = Path.GetFileName(Path.GetDirectoryName(td) ?? "");
                                // The directory is removed only when its parent folder is named
                                // Dratano_Studio and it is empty. Any cleanup error is ignored.
                                if (leaf == "Dratano_Studio" && Directory.Exists(td)
                                    && !Directory.EnumerateFileSystemEntries(td).Any())
                                    Directory.Delete(td);
                            }
                        }
                        catch { /* temp cleanup is best-effort */ }
                        Logger.Log($"[SectionSave] '{label}' → '{landPath}' tile={(added ? "ADDED" : "REFUSED (page full?)")}");
                        // The dialog's result follows the add: false when no tile took the
                        // section.
                        return added;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("[SectionSave] failed: " + ex.Message);
                        return false;
                    }
                };

                var ok = studio.ShowDialog();
                // Settings are applied only on OK with a result; every other outcome is only
                // logged.
                if (ok == true && studio.Result != null)
                {
                    tile.ApplySettings(studio.Result);
                    Logger.Log("[AudioStudio] " + displayId + " settings applied: "
                               + studio.Result.ToJson());
                }
                else
                {
                    Logger.Log("[AudioStudio] " + displayId + " closed without saving (Cancel) - engine restored to tile values.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioStudio] open/apply failed: " + ex.Message);
            }
        }
    }
}
