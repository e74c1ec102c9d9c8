using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Containers;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// AudioGroup page-sheet adapters for the group preview player. A "sheet"
    /// here is one AudioSheet_*.json from the wavlist store (one per group page).
    /// </summary>
    public partial class AudioGroupPreview
    {
        /// <summary>Page number of the page currently shown (1-based; 0 = unknown/unprefixed). The grid tiles are this page's WAVs.</summary>
        public int CurrentPageNumber
        {
            get => _currentPageNumber;
            set
            {
                _currentPageNumber = value;
                // Example: page 3 gives tag "p3_". Page 0 gives no tag.
                var tag = value > 0 ? $"p{value}_" : "";
                foreach (var t in _tiles)
                {
                    t.EnginePageTag = tag;
                    // The tag has just changed, so each tile's error overlay is re-evaluated for
                    // the new page.
                    t.RefreshErrorState(); // the overlay belongs to the page currently shown
                }
            }
        }

        /// <summary>Ask the hosting format container to reload its pages list and selector.</summary>
        private void RequestContainerPagesRefresh()
        {
            try
            {
                DependencyObject node = this;
                // This walks up the visual tree to the nearest FormatContainer. If there is none,
                // nothing is refreshed.
                while (node != null && !(node is FormatContainer))
                    node = VisualTreeHelper.GetParent(node);
                (node as FormatContainer)?.RefreshPagesAndSelector();
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged, so the edit that triggered it still counts as
                // done.
                Logger.Log("[Inspector] pages refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Redistribute the whole session's tiles back over its pages (page N of
        /// the SAME sheet filenames) and save every page, so a tile added past a
        /// full canvas page lands on the next page instead of being dropped.
        /// Returns the paths actually saved.
        /// </summary>
        private List<string> RedistributeAndSave(List<SessionSheet> sheets,
            List<(SessionSheet Sheet, FENVETIA.Core.Models.AudioTileState Tile)> flat)
        {
            // Each sheet takes up to cap tiles in flat order and renumbers them from 1; the last
            // sheet also keeps any tiles beyond sheets.Count × cap. Example:
            // cap 8, 10 tiles over 2 sheets gives page 1 slots 1-8 and page 2 slots 1-2. A sheet
            // reached after flat runs out gets an empty batch and is saved empty if it held tiles.
            int cap = WavPerPage();
            var saved = new List<string>();
            int ti = 0;
            int surplus = flat.Count - sheets.Count * cap;
            foreach (var s in sheets)
            {
                bool isLast = sheets.IndexOf(s) == sheets.Count - 1;
                // Persist only pages that actually changed.
                var before = (s.Sheet.Tiles ?? new List<FENVETIA.Core.Models.AudioTileState>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Path)).OrderBy(t => t.Index)
                    .Select(t => Path.GetFileName(t.Path) + "|" + t.Index).ToList();
                var batch = new List<FENVETIA.Core.Models.AudioTileState>();
                for (int i = 0; (i < cap || isLast) && ti < flat.Count; i++, ti++)
                {
                    // This rewrites Index on the same tile objects the sheets hold, so "before"
                    // for this page has to be built before this loop runs.
                    flat[ti].Tile.Index = i + 1; // slot = position on the page
                    batch.Add(flat[ti].Tile);
                }
                // Only file name and slot are compared, so a change to label, volume or other
                // fields alone does not count as a change to the page.
                var after = batch.Select(t => Path.GetFileName(t.Path) + "|" + t.Index).ToList();
                if (!before.SequenceEqual(after))
                {
                    SafeSaveSheet(s, batch);
                    saved.Add(s.Path);
                }
            }
            // This is reached only when flat holds more than sheets.Count × cap tiles. The
            // remainder stays on the last page in this pass, with the warning.
            if (surplus > 0)
                // Should be unreachable. If it still happens, NEVER drop the
                // rest - but say so loudly, the operator needs to know
                // a page is not where it must be.
                ForcePersistLog($"[INSPECTOR] WARNING: {surplus} tile(s) did not fit the existing pages - " +
                                $"nothing was dropped, but a new page is needed.");

            // This reloads the grid only when the page being shown is among the saved paths.
            ReloadGridIfCurrent(saved.ToArray());
            // Only changed pages need a containers refresh.
            if (saved.Count > 0) RequestContainerPagesRefresh();
            return saved;
        }

        /// <summary>
        /// Flatten pages to one ordered list, skipping empty auto-page slots so
        /// they don't leave blank holes after a move.
        /// </summary>
        private List<(SessionSheet Sheet, FENVETIA.Core.Models.AudioTileState Tile)> FlattenSheets(
            List<SessionSheet> sheets)
        {
            // The order is sheet order, then slot order within each sheet. Tiles with a blank path
            // are skipped.
            var flat = new List<(SessionSheet, FENVETIA.Core.Models.AudioTileState)>();
            foreach (var s in sheets)
                foreach (var t in (s.Sheet.Tiles ?? new List<FENVETIA.Core.Models.AudioTileState>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Path)).OrderBy(t => t.Index))
                    flat.Add((s, t));
            return flat;
        }

        /// <summary>
        /// Tile MOVE (insert at position) or COPY-as-tile across the session.
        /// DUPLICATE inserts a clone of the source tile at the target slot
        /// (auto-creating a page at the end of the session if there is no
        /// room). Null = done; otherwise the reason.
        /// </summary>
        private string InspectorInsert(FENVETIA.UI.Dialogs.InspectorTileRef src,
                                       FENVETIA.UI.Dialogs.InspectorTileRef dst, bool duplicate)
        {
            Logger.Log($"[Inspector] INSERT requested: {src} → {dst} duplicate={duplicate}");
            var sheets = LoadSessionSheets();
            if (sheets.Count == 0) return "no pages found for this session.";
            // Slots are normalised before the lookups so src.Slot and dst.Slot match the Index
            // values on disk.
            foreach (var sheet in sheets) NormalizeSlots(sheet);
            var flat = FlattenSheets(sheets);
            int si = flat.FindIndex(x => x.Sheet.PageNumber == src.PageNumber && x.Tile.Index == src.Slot);
            if (si < 0) return $"no tile at source {src}.";
            // A target on an empty auto slot (beyond the real tiles) means
            // "append at the end" - which is exactly what the flat insert
            // does when the destination is not found.
            int di = flat.FindIndex(x => x.Sheet.PageNumber == dst.PageNumber && x.Tile.Index == dst.Slot);
            // -1 becomes flat.Count, which means append at the end.
            if (di < 0) di = flat.Count;

            if (duplicate)
            {
                var clone = CloneTile(flat[si].Tile);
                flat.Insert(Math.Min(di, flat.Count), (flat[si].Sheet, clone));
                // A duplicate adds exactly one tile, so at most one new page is ever needed here.
                int cap = sheets.Count * WavPerPage();
                if (flat.Count > cap)
                {
                    if (CreateNextSheetForSession == null)
                        return "the last page is full and page creation is not wired for this format.";
                    var basePath = sheets[sheets.Count - 1].Path;
                    var newPath = CreateNextSheetForSession(basePath);
                    if (string.IsNullOrWhiteSpace(newPath) || !File.Exists(newPath))
                        return "the last page is full and creating a new page failed (see log).";
                    sheets.Add(new SessionSheet
                    {
                        Path = newPath,
                        PageNumber = sheets[sheets.Count - 1].PageNumber + 1,
                        Sheet = FENVETIA.Core.Models.AudioSheet.Load(newPath)
                    });
                    ForcePersistLog(
                        $"[INSPECTOR] overflow → new page {sheets[sheets.Count - 1].PageNumber} created for the duplicated tile.");
                }
            }
            else
            {
                // Only a move is refused here; a duplicate onto its own slot is allowed.
                if (si == di) return "source and destination are the same tile.";
                var item = flat[si];
                flat.RemoveAt(si);
                // Insert runs after RemoveAt, so a forward move lands after the target and a
                // backward move lands before it. Example: [A,B,C,D] moving A onto C gives
                // [B,C,A,D], and moving D onto B gives [A,D,B,C]. Math.Min is needed because di
                // may equal the count from before the removal.
                flat.Insert(Math.Min(di, flat.Count), item);
            }

            RedistributeAndSave(sheets, flat);
            // A move can leave its source page empty: purge such leftover pages.
            PurgeEmptiedPagesAfterInspectorEdit();
            return null;
        }

        /// <summary>
        /// Rename one page of the session: the sheet JSON Title (what the name
        /// bar shows) AND the page's DB row, dumb overwrite. Null = done.
        /// </summary>
        private string InspectorApplyTitle(int pageNumber, string newTitle)
        {
            Logger.Log($"[Inspector] TITLE apply: page {pageNumber} → '{newTitle}'");
            var sheets = LoadSessionSheets();
            var sheet = sheets.FirstOrDefault(x => x.PageNumber == pageNumber);
            if (sheet == null) return "page not found on disk.";
            NormalizeSlots(sheet);
            sheet.Sheet.Title = newTitle;
            var ordered = (sheet.Sheet.Tiles ?? new List<FENVETIA.Core.Models.AudioTileState>())
                .OrderBy(t => t.Index).ToList();
            // The file is written before the DB. A DB failure therefore leaves the sheet renamed,
            // which the message below reports.
            SafeSaveSheet(sheet, ordered);
            // A missing delegate counts as a failed DB update.
            var dbOk = UpdateSheetTitleInDb?.Invoke(sheet.Path, newTitle) ?? false;
            if (!dbOk)
                return "sheet renamed, but the DB row was not updated (delegate missing or row not found).";
            // Refresh the container's pages list live.
            RequestContainerPagesRefresh();
            return null;
        }

        /// <summary>
        /// Inspector page REORDER: swap the selected page's position with its
        /// neighbour by renumbering both pages. Null = done.
        /// </summary>
        private string InspectorMovePage(int pageNumber, int delta)
        {
            Logger.Log($"[Inspector] PAGE ORDER: page {pageNumber} delta {delta}");
            if (SetSheetPageNumberInDb == null)
                return "page reordering is not wired for this format.";
            var sheets = LoadSessionSheets();
            int i = sheets.FindIndex(x => x.PageNumber == pageNumber);
            if (i < 0) return "page not found.";
            int j = i + delta;
            if (j < 0 || j >= sheets.Count) return delta < 0 ? "already the first page." : "already the last page.";
            // The neighbour is taken from the order LoadSessionSheets returns, not from number
            // arithmetic.
            var a = sheets[i];
            var b = sheets[j];
            // The second update is skipped if the first fails. If the first succeeds and the
            // second fails, the first row keeps its new number and failure is reported. Only DB
            // rows are renumbered here; no sheet file is written.
            if (!SetSheetPageNumberInDb.Invoke(a.Path, b.PageNumber) ||
                !SetSheetPageNumberInDb.Invoke(b.Path, a.PageNumber))
                return "the DB rows could not be renumbered (see log).";
            ForcePersistLog($"[INSPECTOR] pages reordered: {a.PageNumber} ↔ {b.PageNumber}");
            RequestContainerPagesRefresh();
            return null;
        }


        /// <summary>What a sheet keeps of one tile.</summary>
        private static FENVETIA.Core.Models.AudioTileState TileState(AudioTile t) => new FENVETIA.Core.Models.AudioTileState
        {
            Index = t.TileIndex, Label = t.UserLabel, Path = t.FilePath,
            Volume = (float)t.Volume, Pan = (float)t.Pan,
            Mute = t.IsMuted, Solo = t.IsSolo, OffsetMs = t.StartOffsetMs,
            Class = t.Classification,
            Skin = t.SkinColour,
            // Persist the full per-tile setup alongside path and gain.
            SettingsJson = t.GetSettings().ToJson()
        };

        /// <summary>Current grid tiles → the sheet file backing the page being shown.
        /// Uses the AudioSheetManager.Save entry point with the LOADED sheet's own
        /// identity - title/category/summary unchanged, so only the Tiles payload
        /// changes. Returns the saved (= current) sheet, or null on
        /// failure. CurrentSheetPath is set by the host before a group opens.</summary>
        private FENVETIA.Core.Models.AudioSheet PersistGridToCurrentSheet()
        {
            try
            {
                // HARD GUARD: NEVER persist without a bound current sheet.
                if (string.IsNullOrWhiteSpace(CurrentSheetPath) || !File.Exists(CurrentSheetPath))
                {
                    ForcePersistLog("[PERSIST-GUARD] REFUSED: no current sheet bound " +
                        $"(path='{CurrentSheetPath}') - grid NOT written anywhere. " +
                        "(Old behaviour would have overwritten the most recently modified sheet.)");
                    return null;
                }
                var manager = new FENVETIA.Core.Services.AudioSheetManager(null);

                // Clone identity from the CURRENT sheet, then replace only the tiles.
                var sheet = FENVETIA.Core.Models.AudioSheet.Load(CurrentSheetPath);

                // MIRROR GUARD: any tile whose path is OUTSIDE DataRoot is
                // copied into the store before saving; the tile adopts the
                // store path before it's serialised.
                foreach (var t in _tiles)
                {
                    if (string.IsNullOrWhiteSpace(t.FilePath)) continue;
                    if (FENVETIA.Core.Services.MediaPortabilityService.IsInsideDataRoot(t.FilePath)) continue; // already inside
                    var newPath = FENVETIA.Core.Services.MediaPortabilityService.EnsureInsideStore(t.FilePath);
                    // The tile adopts the new path only if the store copy really ended up inside
                    // DataRoot; otherwise it keeps and saves its original path.
                    if (FENVETIA.Core.Services.MediaPortabilityService.IsInsideDataRoot(newPath))
                        t.AdoptInStorePath(newPath);
                }

                // Tiles with a blank path are left out, so empty grid slots never count toward the
                // shrink comparison.
                var tiles = _tiles.Where(t => !string.IsNullOrWhiteSpace(t.FilePath))
                    .Select(TileState).ToList();

                // Blank-path entries on disk are ignored, matching how the grid list is built.
                var pendingOnDisk = (sheet.Tiles ?? new List<FENVETIA.Core.Models.AudioTileState>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Path)).ToList();
                // Don't persist a foreign page's tiles over this one.
                bool guardOverlap = FENVETIA.Core.Services.AudioPersistGuard
                    .Overlap(pendingOnDisk, tiles);
                // Overlap is checked only when both sides hold tiles. An empty side is handled by
                // the empty-grid and shrink guards below.
                if (pendingOnDisk.Count > 0 && tiles.Count > 0 && !guardOverlap)
                {
                    string incoming = pendingOnDisk[0].Label ?? "?";
                    ForcePersistLog($"[PERSIST-GUARD] REFUSED: grid content does not match target sheet " +
                        $"'{Path.GetFileName(CurrentSheetPath)}' (disk holds {pendingOnDisk.Count} track(s) incl " +
                        $"'{incoming}'; grid holds {tiles.Count} incl '{tiles[0].Label}'; no shared file OR label). " +
                        $"This write would have replaced one page with another page's tiles.");
                    return null;
                }

                // An empty grid over a non-empty sheet must NOT persist
                // without an explicit page clear.
                if (tiles.Count == 0 && pendingOnDisk.Count > 0 && !LastWholePageCleared)
                {
                    ForcePersistLog($"[PERSIST-GUARD] REFUSED: EMPTY grid over non-empty sheet " +
                        $"'{Path.GetFileName(CurrentSheetPath)}' (disk holds {pendingOnDisk.Count} track(s) incl " +
                        $"'{pendingOnDisk[0].Label}') without an explicit page clear - " +
                        $"the display has lost its tiles; the page file is left untouched.");
                    return null;
                }

                // The grid must NOT write a SMALLER track count over this sheet
                // unless something asked to delete/compact: a shrink consumes a
                // shrink authorisation for the count about to be written.
                bool isShrink = tiles.Count < pendingOnDisk.Count;
                if (isShrink)
                {
                    if (!ConsumeShrinkAuthorisation(tiles.Count, out var deleteReason))
                    {
                        ForcePersistLog($"[PERSIST-GUARD] REFUSED: UNDECLARED SHRINK on '{Path.GetFileName(CurrentSheetPath)}' " +
                            $"(disk holds {pendingOnDisk.Count} track(s), grid offers only {tiles.Count}). " +
                            $"No delete or compaction asked for this reduction, so it is treated as tile loss - " +
                            $"the page file is left untouched. Re-open the page to restore the display.");
                        return null;
                    }
                    ForcePersistLog($"[PERSIST-GUARD] shrink allowed on '{Path.GetFileName(CurrentSheetPath)}': " +
                        $"{pendingOnDisk.Count} -> {tiles.Count} ({deleteReason}).");
                }

                // LAST-KNOWN-GOOD BACKUP: park a .bak beside the page BEFORE
            // the write so a bad overwrite is restorable by copying it back.
            try { File.Copy(CurrentSheetPath, CurrentSheetPath + ".bak", overwrite: true); }
            catch (Exception bex) { ForcePersistLog($"[PERSIST-JOURNAL] .bak copy failed for '{Path.GetFileName(CurrentSheetPath)}': {bex.Message}"); }
            var firstLbl = tiles.Count > 0 ? (tiles[0].Label ?? "") : "(empty)";
            var lastLbl = tiles.Count > 0 ? (tiles[tiles.Count - 1].Label ?? "") : "(empty)";
            var logMsg = $"[PAGESYNC] WAV-PERSIST: grid → CURRENT page sheet '{Path.GetFileName(CurrentSheetPath)}' | tiles={tiles.Count} first='{firstLbl}' last='{lastLbl}'" +
                         (isShrink ? $" | SHRINK from {pendingOnDisk.Count}" : "");
            // Shrinks are always written to the log, even when logging is off.
            if (isShrink) ForcePersistLog(logMsg); else Logger.Log(logMsg);

            // SAVE-SIDE SKIN TRACE: did the grid hand us any skin at all, and
            // if it did, does the file we are about to write carry it?
            int skinIn = tiles.Count(t => !string.IsNullOrWhiteSpace(t.Skin));
            if (skinIn > 0)
            {
                foreach (var t in tiles.Where(t => !string.IsNullOrWhiteSpace(t.Skin)))
                    Logger.Log($"[SKIN-TRACE] SAVE -> '{Path.GetFileName(CurrentSheetPath)}' idx={t.Index} label='{t.Label}' skin='{t.Skin}'");
            }

            // Passing the loaded sheet's own title, category and summary keeps everything but
            // Tiles unchanged.
            manager.Save(sheet, sheet.Title, sheet.Category, sheet.Summary, tiles);

                if (skinIn > 0)
                {
                    try
                    {
                        // The file is re-read to confirm the skins survived serialisation. A null
                        // Tiles list or a read error is caught and only logged.
                        var onDisk = FENVETIA.Core.Models.AudioSheet.Load(CurrentSheetPath);
                        foreach (var t in onDisk.Tiles.Where(s => !string.IsNullOrWhiteSpace(s.Skin)))
                            Logger.Log($"[SKIN-TRACE] DISK-AFTER-SAVE '{Path.GetFileName(CurrentSheetPath)}' idx={t.Index} label='{t.Label}' skin='{t.Skin}'");
                        Logger.Log($"[SKIN-TRACE] DISK-AFTER-SAVE '{Path.GetFileName(CurrentSheetPath)}' skinnedOnDisk={onDisk.Tiles.Count(s => !string.IsNullOrWhiteSpace(s.Skin))} (grid offered {skinIn})");
                    }
                    catch (Exception rex) { Logger.Log("[SKIN-TRACE] DISK-AFTER-SAVE read failed: " + rex.Message); }
                }
                return sheet;
            }
            catch (Exception ex)
            {
                // Any failure returns null and never throws to the caller.
                ForcePersistLog("[AudioGroupPreview] PersistGridToCurrentSheet failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Persist-guard messages are always written: through the logger
        /// when it is enabled, otherwise raw with a marker.</summary>
        private static void ForcePersistLog(string msg)
        {
            // Exceptions are swallowed so logging can never break a persist path.
            try
            {
                if (Logger.Enabled) { Logger.Log(msg); return; }
                // Logging off: write raw, marked as forced.
                Logger.WriteRaw($"{DateTime.UtcNow:o}\t{msg}  [forced: logging was OFF]");
            }
            catch { }
        }

        /// <summary>All AudioSheet_*.json files in the wavlist store, oldest first.</summary>
        private static IEnumerable<string> EnumerateAllAudioSheetPaths()
        {
            // The path is DataRoot/ClipboardStore/wavlist. Because this is an iterator, the
            // existence check runs only when enumeration starts.
            var dir = Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore", "wavlist");
            if (!Directory.Exists(dir)) yield break;
            // Only the top directory is searched, sorted by file creation time with the oldest
            // first.
            foreach (var p in Directory.EnumerateFiles(dir, "AudioSheet_*.json", SearchOption.TopDirectoryOnly)
                                       .OrderBy(f => File.GetCreationTimeUtc(f)))
                yield return p;
        }
    }
}
