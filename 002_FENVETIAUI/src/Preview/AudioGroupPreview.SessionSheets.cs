/*
 * Code-behind for the audio page control that works on a session's pages of sound tiles. It builds
 * a shareable HTML page of every sound carrying one classification, by collecting tiles, copying
 * their files and writing an index. It also serves a session inspector: it loads all sheets of a
 * session in page order, applies per-tile mixer settings to the audio engine and to disk, and
 * swaps tiles between slots. Gap sealing repacks tiles densely across pages and moves the grid to
 * a page that still has room. Sheets can store tile indexes from 0 or from 1, so SlotOf and
 * NormalizeSlots map both to 1-based slots before any slot comparison or rewrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;
using Path = System.IO.Path;

namespace FENVETIA.UI.Preview
{
    public partial class AudioGroupPreview : UserControl
    {
        /// <summary>
        /// Builds the classified sound page; preview adds a "Preview_" folder prefix and skips the
        /// zip export. Tiles are gathered from the live grid first, then optionally from other
        /// sheets, so live labels win when a path appears twice.
        /// </summary>
        private void GenPageCore(bool preview)
        {
            try
            {
                string selected = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
                {
                    Notify.Info("Select a classification in the green dropdown first" + Environment.NewLine + "(NONE cannot be generated; create one with 'New' if needed).", "Generate page");
                    return;
                }

                // The all-sessions scope only counts when the app runs in registered mode;
                // otherwise the choice falls back to this session or this page.
                bool allSessions = ScopeAllSessionsRb.IsChecked.GetValueOrDefault() && MainWindow.RegisteredMode;
                // Choosing all sessions implies scanning all pages too.
                bool allPages = ScopeAllRb.IsChecked.GetValueOrDefault() | allSessions;

                var rows = new List<(string Label, string Path)>();
                // Paths are deduplicated without regard to case, so the same file classified on
                // several tiles or pages is listed once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (AudioTile tile in _tiles)
                {
                    if (!string.IsNullOrWhiteSpace(tile.FilePath)
                        && string.Equals(tile.Classification, selected, StringComparison.OrdinalIgnoreCase)
                        && seen.Add(tile.FilePath))
                    {
                        string label = string.IsNullOrWhiteSpace(tile.UserLabel) ? Path.GetFileNameWithoutExtension(tile.FilePath) : tile.UserLabel;
                        // Runs of whitespace in the label are joined with underscores, e.g. "Big
                        // door slam" becomes "Big_door_slam".
                        rows.Add((string.Join("_", label.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)), tile.FilePath));
                    }
                }

                AudioSheet currentSheet = null;
                if (allPages)
                {
                    // Saves the grid first and keeps the returned sheet so the scan below can skip
                    // it, since its tiles were already read from the live grid.
                    currentSheet = PersistGridToCurrentSheet();
                    HashSet<string> allowedSheets = null;
                    // Session filtering is only tried when the scope is this session and the
                    // session lookup delegate is set.
                    if (!allSessions && GetSessionSheetPaths != null && currentSheet is not null)
                    {
                        try
                        {
                            List<string> sessionPaths = GetSessionSheetPaths(currentSheet.FullPath);
                            if (sessionPaths != null && sessionPaths.Count > 0)
                            {
                                // Paths are made absolute so the membership test below matches the
                                // absolute path of each enumerated sheet.
                                allowedSheets = new HashSet<string>(sessionPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
                            }
                            // A null or empty lookup leaves allowedSheets null, and then no sheet
                            // is filtered out by session.
                            Logger.Log($"[AudioGroupPreview] Generate: DB-anchored session set = {allowedSheets?.Count ?? 0} sheet(s)");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[AudioGroupPreview] Generate: sheet-set resolve failed - " + ex.Message);
                        }
                    }

                    // The list is built before the progress run so its count can be given as the
                    // total.
                    List<string> sheetPathList = EnumerateAllAudioSheetPaths().ToList();
                    GenerationProgress.Run("Generate sound page", progress =>
                    {
                        progress.SetPhase("Scanning audio pages");
                        progress.SetTotal(sheetPathList.Count);
                        foreach (string sheetPath in sheetPathList)
                        {
                            progress.Step(Path.GetFileName(sheetPath));
                            if (currentSheet is not null
                                && string.Equals(Path.GetFullPath(sheetPath), Path.GetFullPath(currentSheet.FullPath), StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Without a resolved session set every enumerated sheet passes this
                            // test.
                            if (!allSessions && allowedSheets != null && !allowedSheets.Contains(Path.GetFullPath(sheetPath)))
                            {
                                continue;
                            }

                            AudioSheet sheet;
                            try
                            {
                                sheet = AudioSheet.Load(sheetPath);
                            }
                            catch
                            {
                                // A sheet that fails to load is skipped without a log entry.
                                continue;
                            }

                            foreach (AudioTileState state in sheet.Tiles)
                            {
                                if (!string.IsNullOrWhiteSpace(state.Path)
                                    && string.Equals(state.Class, selected, StringComparison.OrdinalIgnoreCase)
                                    && seen.Add(state.Path))
                                {
                                    // Labels from other sheets are used as stored, without the
                                    // whitespace joining applied to live tiles.
                                    rows.Add((string.IsNullOrWhiteSpace(state.Label) ? Path.GetFileNameWithoutExtension(state.Path) : state.Label, state.Path));
                                }
                            }
                        }
                    });
                }

                // The collected rows pass through the arrangement set for WAV and this class
                // before the emptiness check.
                rows = ClassArrangement.Apply("WAV", selected, rows, r => r.Path);
                if (rows.Count == 0)
                {
                    // The message names the widest scope that was searched.
                    string scope = allSessions ? "in any session yet." : allPages ? "on any page of this session yet." : "on this page yet.";
                    Notify.Info("No sounds carry the classification '" + selected + "' " + scope + Environment.NewLine + Environment.NewLine + "Set it in the green dropdown of the relevant tiles, then try again.", "Generate page");
                    return;
                }

                // Invalid file name characters are removed and spaces become underscores, e.g.
                // "Rain / Wind" gives "Rain__Wind".
                string safeClass = string.Concat(selected.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
                string exportsDir = MediaVault.WorkDir(Path.Combine(DataRoot.Path, "Exports"), "Exports");
                // A second-resolution timestamp keeps each export in its own folder.
                string outputDir = Path.Combine(exportsDir, $"{(preview ? "Preview_" : "")}Audio_{safeClass}_{DateTime.Now:yyyyMMdd_HHmmss}");
                string mediaDir = Path.Combine(outputDir, "media");
                Directory.CreateDirectory(mediaDir);

                var pageRows = new List<(string Label, string Href)>();
                int copied = 0;
                GenerationProgress.Run("Generate sound page", progress =>
                {
                    progress.SetPhase("Copying sound files");
                    progress.SetTotal(rows.Count);
                    foreach (var (label, source) in rows)
                    {
                        progress.Step(Path.GetFileName(source));
                        // A missing source is logged and left out without stopping the run.
                        if (!File.Exists(source))
                        {
                            Logger.Log("[AudioGroupPreview] Generate: missing file skipped - " + source);
                            continue;
                        }

                        // The counter only grows for files that exist, so prefixes run 001, 002
                        // with no gaps and keep same-named files from different folders apart,
                        // e.g. the third found "kick.wav" becomes "003_kick.wav".
                        copied++;
                        string safeName = string.Concat(Path.GetFileName(source).Split(Path.GetInvalidFileNameChars()));
                        string targetName = $"{copied:000}_{safeName}";
                        MediaVault.CopyOut(source, Path.Combine(mediaDir, targetName), true);
                        // Links are relative to index.html so the output folder can be moved or
                        // zipped intact.
                        pageRows.Add((label, "media/" + targetName));
                    }
                });

                // The output folder has already been created at this point and stays behind when
                // nothing was copied.
                if (pageRows.Count == 0)
                {
                    KolateMessageBox.Show("None of the classified sound files could be found on disk.", "Generate page", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string indexPath = Path.Combine(outputDir, "index.html");
                File.WriteAllText(indexPath, BuildAudioClassifiedHtml(selected, pageRows), Encoding.UTF8);
                Logger.Log($"[AudioGroupPreview] Generated sound page: {indexPath} ({pageRows.Count} sounds, allPages={allPages}, allSessions={allSessions})");
                LblStatus.Text = $"Generated {pageRows.Count} sound(s) → {indexPath}";
                // Shell execute opens the page with the system's default handler for .html files.
                Process.Start(new ProcessStartInfo(indexPath) { UseShellExecute = true });

                // Only a full generation is zipped; previews stay as loose folders.
                if (!preview)
                {
                    GeneratedZips.ZipExport("WAV", selected, outputDir);
                    RefreshGeneratedZips();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioGroupPreview] BtnGenPage error: " + ex.Message);
                KolateMessageBox.Show("Generate page failed: " + ex.Message, "Generate page", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Path of the sheet shown in the grid; session loading is anchored on it and gap sealing
        /// can change it.
        /// </summary>
        public string CurrentSheetPath { get; set; }

        /// <summary>
        /// Returns the 1-based slot of a tile; on a sheet detected as zero-based, index 0 maps to
        /// slot 1.
        /// </summary>
        private static int SlotOf(AudioTileState state, SessionSheet session)
        {
            return state.Index + (session.ZeroBased ? 1 : 0);
        }

        /// <summary>
        /// Shifts every index on a zero-based sheet up by one in memory and clears the flag, so
        /// later code can compare Index directly with a slot. Nothing reaches disk until the sheet
        /// is saved.
        /// </summary>
        private static void NormalizeSlots(SessionSheet session)
        {
            if (!session.ZeroBased)
            {
                return;
            }
            foreach (AudioTileState state in session.Sheet.Tiles ?? new List<AudioTileState>())
            {
                state.Index += 1;
            }
            session.ZeroBased = false;
        }

        /// <summary>
        /// Builds the inspector's page list from the session sheets, with one row per filled tile
        /// in index order. Pages with no filled tile are left out.
        /// </summary>
        private List<SsViewPage> SsViewLoadPages()
        {
            var pages = new List<SsViewPage>();
            foreach (SessionSheet session in LoadSessionSheets())
            {
                string title = "";
                try
                {
                    // The database title comes first, then the sheet's own title; a failing lookup
                    // leaves the title empty.
                    title = GetSheetDbTitle?.Invoke(session.Path) ?? session.Sheet.Title ?? "";
                }
                catch
                {
                }

                var page = new SsViewPage { PageNumber = session.PageNumber, Title = title, SheetPath = session.Path };
                var filled = (session.Sheet.Tiles ?? new List<AudioTileState>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Path))
                    .OrderBy(t => t.Index);
                foreach (AudioTileState state in filled)
                {
                    AudioTileSettings settings = AudioTileSettings.FromJson(state.SettingsJson) ?? new AudioTileSettings();
                    // The tile's plain fields override the same values held in its settings JSON.
                    settings.Volume = state.Volume;
                    settings.Pan = state.Pan;
                    settings.Mute = state.Mute;
                    settings.Solo = state.Solo;
                    settings.OffsetMs = state.OffsetMs;
                    page.Rows.Add(new SsViewTileRow
                    {
                        Slot = SlotOf(state, session),
                        Label = state.Label ?? Path.GetFileNameWithoutExtension(state.Path),
                        Settings = settings
                    });
                }

                if (page.Rows.Count > 0)
                {
                    pages.Add(page);
                }
            }
            return pages;
        }

        /// <summary>
        /// Applies settings for one slot in three stages: the live audio engine, the sheet file,
        /// then the matching grid tile if that sheet is on screen. Only a failure writing the sheet
        /// reaches the caller.
        /// </summary>
        private void SsViewApply(SsViewPage page, int slot, AudioTileSettings st)
        {
            // Engine key built from page and two-digit slot, e.g. page 3 slot 5 gives
            // "p3_slot_05".
            string tileKey = $"p{page.PageNumber}_slot_{slot:D2}";
            try
            {
                AudioEngineService engine = AudioEngineService.I;
                engine.SetTileVolume(tileKey, st.Volume);
                engine.SetTilePan(tileKey, st.Pan);
                engine.SetTileMute(tileKey, st.Mute);
                engine.SetTileSolo(tileKey, st.Solo);
                engine.SetTileOffsetMs(tileKey, st.OffsetMs);
            }
            catch
            {
            }

            // The sheet is reloaded from disk so the write applies to its current contents, not
            // the copy read when the inspector opened.
            try
            {
                AudioSheet sheet = AudioSheet.Load(page.SheetPath);
                List<AudioTileState> filled = (sheet.Tiles ?? new List<AudioTileState>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Path))
                    .ToList();
                // Zero-basing is detected again from this file, as in LoadSessionSheets, and slot
                // 5 maps to index 4 when the lowest filled index is 0.
                bool zeroBased = filled.Count > 0 && filled.Min(t => t.Index) == 0;
                AudioTileState target = filled.FirstOrDefault(t => t.Index == (zeroBased ? slot - 1 : slot));
                if (target is null)
                {
                    Logger.Log($"[SSVIEW] Page {page.PageNumber} Slot {slot}: tile not found in sheet - nothing written.");
                    return;
                }

                target.Volume = st.Volume;
                target.Pan = st.Pan;
                target.Mute = st.Mute;
                target.Solo = st.Solo;
                target.OffsetMs = st.OffsetMs;
                // The settings JSON is rewritten alongside the plain fields so both agree on the
                // next load.
                target.SettingsJson = st.ToJson();
                try
                {
                    // A backup is taken before saving; if it fails the save still goes ahead.
                    File.Copy(page.SheetPath, page.SheetPath + ".bak", true);
                }
                catch
                {
                }
                sheet.Save();
                ForcePersistLog($"[SSVIEW] wrote Page {page.PageNumber} Slot {slot:00} '{target.Label}' (vol {st.Volume:0.00}, gain {st.GainDb:+0.0;-0.0;0.0}dB, drive {st.LimiterDrive:0.00}).");
            }
            catch (Exception ex)
            {
                Logger.Log($"[SSVIEW] persist failed for Page {page.PageNumber} Slot {slot}: {ex.Message}");
                // Rethrown after logging so the caller sees that nothing was persisted.
                throw;
            }

            try
            {
                if (string.Equals(page.SheetPath, CurrentSheetPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Grid tiles are matched on TileIndex against the 1-based slot.
                    _tiles.FirstOrDefault(t => t.TileIndex == slot && !string.IsNullOrWhiteSpace(t.FilePath))?.ApplySettings(st);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[SSVIEW] live-tile adopt: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads every sheet of the current session, sorted by page number. It returns an empty
        /// list when no session lookup is set or no current sheet is known.
        /// </summary>
        private List<SessionSheet> LoadSessionSheets()
        {
            var sheets = new List<SessionSheet>();
            if (GetSessionSheetPaths == null || string.IsNullOrWhiteSpace(CurrentSheetPath))
            {
                return sheets;
            }

            foreach (string sheetPath in GetSessionSheetPaths(CurrentSheetPath) ?? new List<string>())
            {
                try
                {
                    // Blank or missing paths are skipped rather than failing the whole load.
                    if (string.IsNullOrWhiteSpace(sheetPath) || !File.Exists(sheetPath))
                    {
                        continue;
                    }

                    int pageNumber = 0;
                    try
                    {
                        // A failing or absent page lookup leaves page number 0, which sorts such
                        // sheets first.
                        pageNumber = GetSheetInfo?.Invoke(sheetPath).Item1 ?? 0;
                    }
                    catch
                    {
                    }

                    AudioSheet sheet = AudioSheet.Load(sheetPath);
                    List<AudioTileState> filled = (sheet.Tiles ?? new List<AudioTileState>())
                        .Where(t => !string.IsNullOrWhiteSpace(t.Path))
                        .ToList();
                    // A sheet counts as zero-based when its lowest filled index is 0; an empty
                    // sheet is treated as 1-based.
                    bool zeroBased = filled.Count > 0 && filled.Min(t => t.Index) == 0;
                    sheets.Add(new SessionSheet { Path = sheetPath, PageNumber = pageNumber, Sheet = sheet, ZeroBased = zeroBased });
                }
                catch (Exception ex)
                {
                    // A sheet that fails to load is logged and left out; the rest still load.
                    Logger.Log("[Inspector] skip '" + sheetPath + "': " + ex.Message);
                }
            }

            // The sort is stable, so sheets with the same page number keep the order given by the
            // session lookup.
            return sheets.OrderBy(s => s.PageNumber).ToList();
        }

        /// <summary>
        /// Tiles per WAV page from the configured limits, never below 1, and 12 when the lookup
        /// throws.
        /// </summary>
        private static int WavPerPage()
        {
            try
            {
                return Math.Max(1, FenvetiaLimits.GetMaxItemsForFormat("WAV"));
            }
            catch
            {
                return 12;
            }
        }

        /// <summary>
        /// Replaces a sheet's tiles and saves it, keeping a ".bak" copy of the previous file. A
        /// failed backup is journalled but does not stop the save.
        /// </summary>
        private void SafeSaveSheet(SessionSheet session, List<AudioTileState> tiles)
        {
            try
            {
                File.Copy(session.Path, session.Path + ".bak", true);
            }
            catch (Exception ex)
            {
                ForcePersistLog("[INSPECTOR-JOURNAL] .bak failed for '" + Path.GetFileName(session.Path) + "': " + ex.Message);
            }

            session.Sheet.SetTiles(tiles);
            session.Sheet.Save();

            // First and last labels are journalled so a rewrite can be checked against the page
            // afterwards.
            string firstLabel = tiles.Count <= 0 ? "(empty)" : tiles[0].Label ?? "";
            string lastLabel = tiles.Count <= 0 ? "(empty)" : tiles[tiles.Count - 1].Label ?? "";
            ForcePersistLog($"[INSPECTOR] wrote page {session.PageNumber} '{Path.GetFileName(session.Path)}' | tiles={tiles.Count} first='{firstLabel}' last='{lastLabel}'");
        }

        /// <summary>
        /// Returns the normalized file path at a page and slot, or "" when the page or tile is
        /// absent or anything fails. Each call reloads all session sheets.
        /// </summary>
        private string WavPathAt(int page, int slot)
        {
            try
            {
                SessionSheet session = LoadSessionSheets().FirstOrDefault(x => x.PageNumber == page);
                if (session == null)
                {
                    return "";
                }
                string path = TileAt(session, slot)?.Path ?? "";
                return string.IsNullOrWhiteSpace(path) ? "" : DataRoot.FixPath(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Ticks grid tiles whose normalized path is in the WAV selection store and unticks the
        /// rest.
        /// </summary>
        private void RefreshWavSelectionVisuals()
        {
            try
            {
                // The flag is raised for the loop and cleared in the finally block, even if the
                // loop throws.
                _progSel = true;
                int ticked = 0;
                foreach (AudioTile tile in _tiles)
                {
                    bool selected = !string.IsNullOrWhiteSpace(tile.FilePath) && TileSelectionStore.Wav.Contains(DataRoot.FixPath(tile.FilePath));
                    tile.IsSelected = selected;
                    if (selected)
                    {
                        ticked++;
                    }
                }
                Logger.Log($"[SEL-WAV] REFRESH-VISUALS loaded page: {ticked}/{_tiles.Count} tile(s) ticked (store has {TileSelectionStore.Wav.Count} key(s)).");
            }
            finally
            {
                _progSel = false;
            }
        }

        /// <summary>
        /// Writes every key in the WAV selection store to the log under a tag; any error is
        /// swallowed.
        /// </summary>
        private static void LogSelWavStore(string tag)
        {
            try
            {
                HashSet<string> store = TileSelectionStore.Wav;
                Logger.Log($"[SEL-WAV] STORE-DUMP ({tag}) count={store.Count}");
                int i = 0;
                foreach (string key in store)
                {
                    Logger.Log($"[SEL-WAV]   store[{i++}]='{key}'");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the filled tile at a 1-based slot, using SlotOf so zero-based sheets match too.
        /// </summary>
        private static AudioTileState TileAt(SessionSheet session, int slot)
        {
            List<AudioTileState> tiles = session.Sheet.Tiles;
            if (tiles == null)
            {
                return null;
            }
            return tiles.FirstOrDefault(t => SlotOf(t, session) == slot && !string.IsNullOrWhiteSpace(t.Path));
        }

        /// <summary>
        /// Swaps the tiles at two slots, on one page or on two pages, and returns null on success
        /// or a message for the user. One empty side turns the swap into a move.
        /// </summary>
        private string InspectorSwap(InspectorTileRef first, InspectorTileRef second)
        {
            Logger.Log($"[Inspector] SWAP requested: {first} ↔ {second}");
            List<SessionSheet> sheets = LoadSessionSheets();
            SessionSheet firstSheet = sheets.FirstOrDefault(s => s.PageNumber == first.PageNumber);
            SessionSheet secondSheet = sheets.FirstOrDefault(s => s.PageNumber == second.PageNumber);
            if (firstSheet == null || secondSheet == null)
            {
                return "page not found on disk.";
            }

            // Tiles are found before normalizing; they are the same objects normalizing then
            // updates, so their new indexes are seen below.
            AudioTileState firstTile = TileAt(firstSheet, first.Slot);
            AudioTileState secondTile = TileAt(secondSheet, second.Slot);
            if (firstTile is null && secondTile is null)
            {
                return "both tiles are empty - nothing to swap.";
            }

            // Both lookups return the same object when the page numbers match, which marks a
            // same-page swap.
            bool samePage = ReferenceEquals(firstSheet, secondSheet);
            NormalizeSlots(firstSheet);
            if (!samePage)
            {
                NormalizeSlots(secondSheet);
            }

            // Working copies of the tile lists; for one page both names point to one list so the
            // removals and additions act together.
            List<AudioTileState> firstTiles = (firstSheet.Sheet.Tiles ?? new List<AudioTileState>()).ToList();
            List<AudioTileState> secondTiles = samePage ? firstTiles : (secondSheet.Sheet.Tiles ?? new List<AudioTileState>()).ToList();
            // After normalizing, Index equals the slot, so these remove whatever occupies each
            // target slot, empty entries included.
            firstTiles.RemoveAll(t => t.Index == first.Slot);
            secondTiles.RemoveAll(t => t.Index == second.Slot);
            // Example: swapping page 1 slot 3 with page 2 slot 1 gives the page 2 tile index 3 in
            // page 1's list, and the page 1 tile index 1 in page 2's list.
            if (secondTile is not null)
            {
                secondTile.Index = first.Slot;
                firstTiles.Add(secondTile);
            }
            if (firstTile is not null)
            {
                firstTile.Index = second.Slot;
                secondTiles.Add(firstTile);
            }

            // Tiles are saved in index order; the second page is written only when it differs.
            SafeSaveSheet(firstSheet, firstTiles.OrderBy(t => t.Index).ToList());
            if (!samePage)
            {
                SafeSaveSheet(secondSheet, secondTiles.OrderBy(t => t.Index).ToList());
            }
            // The grid reloads if either sheet is the one on screen.
            ReloadGridIfCurrent(new[] { firstSheet.Path, secondSheet.Path });
            return null;
        }

        public bool GapSealEnabled { get; set; }

        /// <summary>
        /// When enabled, repacks the session's tiles so no slot is left empty before a new entry,
        /// then lands the grid on a page with room. Errors abort sealing but are only logged, and
        /// the result holds what was done so far.
        /// </summary>
        public SealResult SealGapsForNextEntry()
        {
            var result = new SealResult();
            if (!GapSealEnabled)
            {
                return result;
            }

            try
            {
                List<SessionSheet> sheets = LoadSessionSheets();
                if (sheets.Count == 0)
                {
                    return result;
                }

                foreach (SessionSheet session in sheets)
                {
                    NormalizeSlots(session);
                }

                // TilesTotal counts every flattened tile.
                var flat = FlattenSheets(sheets);
                result.TilesTotal = flat.Count;
                int perPage = WavPerPage();
                int outOfPlace = 0;
                int position = 0;
                foreach (SessionSheet session in sheets)
                {
                    // Compares the flat list with a dense layout, where position p belongs on the
                    // sheet at p / perPage and slot p % perPage + 1. With 12 per page, position 13
                    // is expected on the second sheet at slot 2. Each mismatch counts as one gap
                    // closed.
                    for (int slot = 0; slot < perPage && position < flat.Count; slot++, position++)
                    {
                        if (!ReferenceEquals(flat[position].Item1, session) || flat[position].Item2.Index != slot + 1)
                        {
                            outOfPlace++;
                        }
                    }
                }
                result.GapsClosed = outOfPlace;

                // A dense session needs no rewrite, but the grid may still move to a page with
                // room; pages are purged only after such a move.
                if (outOfPlace == 0)
                {
                    Logger.Log("[SEAL] no gaps - session already dense; nothing written.");
                    RelandOnPageWithRoom(result, perPage);
                    if (result.Relanded)
                    {
                        result.PagesRemoved = PurgeEmptiedPages();
                    }
                    return result;
                }

                Logger.Log($"[SEAL] START: {flat.Count} sound(s) over {sheets.Count} page(s), {outOfPlace} tile(s) out of place.");
                // Redistribution only happens when at least one tile is out of place.
                List<string> rewritten = RedistributeAndSave(sheets, flat);
                result.SheetsRewritten = rewritten.Count;
                RelandOnPageWithRoom(result, perPage);
                result.PagesRemoved = PurgeEmptiedPages();
                Logger.Log($"[SEAL] DONE: {result.Summary} ({result.SheetsRewritten} sheet(s) rewritten)");
            }
            catch (Exception ex)
            {
                Logger.Log("[SEAL] ABORTED (save continues): " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Shared path for inspector edits: loads and normalizes all sheets, lets the callback
        /// change the flat list, then repacks and saves. A non-null callback result is returned as
        /// the error and nothing is saved.
        /// </summary>
        private string FlattenEditRedistribute(Func<List<(SessionSheet, AudioTileState)>, string> edit)
        {
            List<SessionSheet> sheets = LoadSessionSheets();
            if (sheets.Count == 0)
            {
                return "no pages found for this session.";
            }

            foreach (SessionSheet session in sheets)
            {
                NormalizeSlots(session);
            }

            var flat = FlattenSheets(sheets);
            string error = edit(flat);
            if (error != null)
            {
                return error;
            }

            RedistributeAndSave(sheets, flat);
            // Pages emptied by the repack are purged after the save.
            PurgeEmptiedPagesAfterInspectorEdit();
            return null;
        }

        /// <summary>
        /// Moves the grid to the page found by FindLandingSheetPath and marks the result as
        /// relanded. Nothing changes when there is no such page or it is already shown.
        /// </summary>
        private void RelandOnPageWithRoom(SealResult res, int perPage)
        {
            string landingPath = FindLandingSheetPath(perPage);
            if (string.IsNullOrWhiteSpace(landingPath))
            {
                return;
            }
            if (string.Equals(landingPath, CurrentSheetPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string previous = Path.GetFileName(CurrentSheetPath ?? "(none)");
            // The current path is switched before the reload so the grid reads the landing sheet.
            CurrentSheetPath = landingPath;
            try
            {
                int pageNumber = GetSheetInfo?.Invoke(landingPath).Item1 ?? 0;
                // The page number is kept unchanged when the lookup gives 0 or fails.
                if (pageNumber > 0)
                {
                    CurrentPageNumber = pageNumber;
                }
            }
            catch
            {
            }

            ReloadGridFromCurrentSheet();
            RequestContainerPagesRefresh();
            res.Relanded = true;
            Logger.Log($"[SEAL] RELANDED grid: '{previous}' -> '{Path.GetFileName(landingPath)}' (the page with room).");
        }

        /// <summary>
        /// Returns the last sheet in page order that is partly filled, holding at least one tile
        /// but fewer than perPage. With 12 per page and pages holding 12, 5 and 0 tiles, the page
        /// with 5 is chosen. Returns null when none qualifies or the load fails.
        /// </summary>
        private string FindLandingSheetPath(int perPage)
        {
            try
            {
                List<SessionSheet> sheets = LoadSessionSheets();
                if (sheets.Count == 0)
                {
                    return null;
                }

                SessionSheet landing = null;
                foreach (SessionSheet session in sheets)
                {
                    int filled = (session.Sheet.Tiles ?? new List<AudioTileState>()).Count(t => !string.IsNullOrWhiteSpace(t.Path));
                    if (filled > 0 && filled < perPage)
                    {
                        landing = session;
                    }
                }
                return landing?.Path;
            }
            catch (Exception ex)
            {
                Logger.Log("[SEAL] FindLandingSheetPath failed: " + ex.Message);
                return null;
            }
        }
    }
}
