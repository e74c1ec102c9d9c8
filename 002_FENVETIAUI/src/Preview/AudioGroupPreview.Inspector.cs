using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Utils;
using FENVETIA.UI;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Dialogs;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FENVETIA.UI.Preview
{
    public partial class AudioGroupPreview : UserControl
    {
        /// <summary>SEAL: after any edit, remove pages left with NO content (they were
        /// just emptied by a move). The bound current page is kept even when emptied,
        /// so the session always keeps a home for its tiles. Returns how many pages
        /// were removed.</summary>
        private int PurgeEmptiedPages()
        {
            int removed = 0;
            try
            {
                // SELF-HEAL STAND-DOWN. Never purge while no page has room: every empty
                // page is then the ONLY landing spot a Move can use, and deleting it is
                // what made a second Move flatten back to one page. Cleanup runs on the
                // NEXT edit that opens space, exactly when the surplus it removes exists.
                if (string.IsNullOrWhiteSpace(FindLandingSheetPath(WavPerPage())))
                {
                    Logger.Log("[SEAL] purge stood down: no page has room, so an empty page is the landing spot, not an orphan.");
                    return 0;
                }
                var sheets = LoadSessionSheets();
                foreach (var s in sheets)
                {
                    // A page counts as empty when no tile has a non-blank path. A null Tiles list
                    // counts as empty.
                    bool empty = !(s.Sheet.Tiles ?? new List<AudioTileState>()).Any(t => !string.IsNullOrWhiteSpace(t.Path));
                    if (!empty) continue;
                    // Paths are compared case-insensitively, so a different casing of the same
                    // file still counts as the bound page.
                    bool isCurrent = string.Equals(s.Path, CurrentSheetPath, StringComparison.OrdinalIgnoreCase);
                    if (isCurrent)
                    {
                        // SESSION STAYS REAL. Deleting the last page of a session silently
                        // destroyed the session itself — the next start found no sheets and
                        // quietly built a demo. A session always keeps one home for its
                        // tiles: the bound page, emptied but alive. Next edit puts tiles
                        // back into it.
                        Logger.Log($"[SEAL] page {s.PageNumber} empty but CURRENT - kept.");
                        continue;
                    }
                    bool ok = false;
                    // A null DeleteEmptyPageOp or a thrown delete leaves ok false. The page is not
                    // counted, and the loop goes on to the next page.
                    try { ok = DeleteEmptyPageOp?.Invoke(s.Path) ?? false; } catch (Exception ex) { Logger.Log($"[SEAL] purge page {s.PageNumber}: {ex.Message}"); }
                    if (ok)
                    {
                        removed++;
                        Logger.Log($"[SEAL] REMOVED blank page {s.PageNumber} after edit.");
                    }
                }

                // Renumbering and the container refresh run only when at least one page was
                // actually deleted.
                if (removed > 0)
                {
                    // Renumber the survivors contiguously (no gaps into an edited page-count label).
                    try { CompactPageNumbersOp?.Invoke(); } catch { }

                    // CONTRACT: a Container edit can remove pages, and the SEAL pass just
                    // renumbered the survivors. Govern that from the single writer.
                    RequestContainerPagesRefresh();
                }
            }
            catch (Exception ex) { Logger.Log("[SEAL] PurgeEmptiedPages failed: " + ex.Message); }
            return removed;
        }

        /// <summary>GRID GOVERNANCE. The Inspector is the ONLY writer allowed to flatten+redistribute,
        /// and it writes to disk natively. After it returns, purge whatever it emptied
        /// and repaint — otherwise the on-screen grid keeps the surplus pages until
        /// something else happens to redistribute.</summary>
        private int PurgeEmptiedPagesAfterInspectorEdit()
        {
            int removed = 0;
            try
            {
                var sheets = LoadSessionSheets();
                // A session with no sheets has nothing to purge.
                if (sheets.Count == 0) return 0;

                // Pages with content survive; contentless pages are candidates for removal.
                var candidates = sheets.Where(s2 => !SheetHasAnyTile(s2)).ToList();
                if (candidates.Count == 0) return 0;

                // The bound page must never dangle at a deleted page number.
                // If it went away, bind to the last surviving page and say so.
                bool boundIsEmpty = candidates.Any(s2 => string.Equals(s2.Path, CurrentSheetPath, StringComparison.OrdinalIgnoreCase));
                // This is the highest-numbered page that still has content. Example: pages 1
                // (bound, empty), 2 and 3 (both filled) rebind to page 3.
                var boundSurvivor = sheets.Where(SheetHasAnyTile).OrderBy(s2 => s2.PageNumber).LastOrDefault();
                if (boundIsEmpty && boundSurvivor == null)
                {
                    // Session fully empty: the bound page stays as the sole page.
                    Logger.Log("[SEAL] Inspector purge: session fully empty - the bound page is kept as the sole page.");
                    // With no page holding content, the bound page is taken out of the delete
                    // list, so the session still has one page afterwards.
                    candidates.RemoveAll(s2 => string.Equals(s2.Path, CurrentSheetPath, StringComparison.OrdinalIgnoreCase));
                }
                else if (boundIsEmpty && boundSurvivor != null)
                {
                    string gone = Path.GetFileName(CurrentSheetPath ?? "(none)");
                    CurrentSheetPath = boundSurvivor.Path;
                    CurrentPageNumber = boundSurvivor.PageNumber;
                    // The bound page is about to be deleted, so the grid must be rebuilt from the
                    // newly bound page.
                    ReloadGridFromCurrentSheet();
                    Logger.Log($"[SEAL] Inspector purge REBOUND grid: '{gone}' -> " +
                               $"'{Path.GetFileName(boundSurvivor.Path)}' (last non-empty page).");
                }

                foreach (var s in candidates)
                {
                    bool ok = false;
                    try { ok = DeleteEmptyPageOp?.Invoke(s.Path) ?? false; }
                    catch (Exception ex) { Logger.Log($"[SEAL] Inspector purge page {s.PageNumber}: {ex.Message}"); }
                    if (ok) { removed++; Logger.Log($"[SEAL] REMOVED blank page {s.PageNumber} after Inspector edit."); }
                }

                if (removed > 0)
                {
                    try { CompactPageNumbersOp?.Invoke(); } catch { }
                    // Track the newly-numbered bound page WITHOUT touching the grid — the
                    // Inspector already flatten+redistributed natively; reloading here would DROP tiles.
                    // Only persist the renumbered page so the header reads the right page.
                    // Then repaint the container's count/pages from the file.
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(CurrentSheetPath))
                        {
                            // Item1 is read as the bound sheet's page number after compaction. A
                            // null delegate or a non-positive result leaves CurrentPageNumber
                            // unchanged.
                            int renumbered = GetSheetInfo?.Invoke(CurrentSheetPath).Item1 ?? 0;
                            if (renumbered > 0) CurrentPageNumber = renumbered;
                        }
                    }
                    catch { }
                    // The container repaints its page count and pages from disk after renumbering.
                    RequestContainerPagesRefresh();
                }
            }
            catch (Exception ex) { Logger.Log("[SEAL] PurgeEmptiedPagesAfterInspectorEdit failed: " + ex.Message); }
            return removed;
        }

        // ============================================================
        // INSPECTOR DELETE / REPLACE  (the Inspector tells us WHICH tile it means
        // by absolute page+slot, never a stored id)
        // ============================================================

        /// <summary>Delete one tile. The flatten+redistribute below closes the gap it leaves —
        /// everything after it slides one slot DOWN the sheet. The freed final slot
        /// reads as empty.</summary>
        private string InspectorDelete(InspectorTileRef src)
        {
            Logger.Log($"[Inspector] DELETE requested: {src}");
            return FlattenEditRedistribute(flat =>
            {
                // The first entry whose page number and slot Index both match is the target. The
                // callback returns null to apply the edit, or a message to refuse it.
                int hit = flat.FindIndex(x => x.Item1.PageNumber == src.PageNumber && x.Item2.Index == src.Slot);
                if (hit < 0) return $"no tile at {src}.";
                // Every later entry in the flat list moves up one position. The redistribution
                // then refills slots in list order.
                flat.RemoveAt(hit);
                return null;
            });
        }

        /// <summary>Replace: the source tile takes the place of an ALREADY OCCUPIED destination
        /// tile; the destination's previous tile is dropped. Source is cleared.</summary>
        private string InspectorReplace(InspectorTileRef src, InspectorTileRef dst)
        {
            Logger.Log($"[Inspector] REPLACE requested: {src} → {dst}");
            return FlattenEditRedistribute(flat =>
            {
                int a = flat.FindIndex(x => x.Item1.PageNumber == src.PageNumber && x.Item2.Index == src.Slot);
                if (a < 0) return $"no tile at source {src}.";
                int b = flat.FindIndex(x => x.Item1.PageNumber == dst.PageNumber && x.Item2.Index == dst.Slot);
                // Replace is refused when the destination slot holds no tile.
                if (b < 0) return $"no tile at destination {dst} (Replace needs an occupied destination; use Swap to move into an empty slot).";
                // Without this check, replacing a tile with itself would overwrite it and then
                // remove it.
                if (a == b) return "source and destination are the same tile.";
                // The destination keeps its own sheet (Item1) and takes the source tile, so the
                // tile lands on the destination page. The destination's previous tile is gone once
                // it is overwritten.
                var (_, srcTile) = flat[a];
                // The source entry is removed only after the destination slot is written. If the
                // source comes first (a < b), removing it first would shift the destination down
                // by one and leave b pointing at the wrong entry.
                flat[b] = (flat[b].Item1, srcTile);
                flat.RemoveAt(a);
                return null;
            });
        }

        /// <summary>Repaint the live grid ONLY if it is currently showing one of the edited
        /// pages — otherwise the grid is showing an OLDER committed layout and reloading
        /// it would be the destructive snapshot trap. When the grid does NOT match, the
        /// disk is already authoritative and leaving the grid untouched is correct.</summary>
        private void ReloadGridIfCurrent(params string[] changedPaths)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(CurrentSheetPath)) return;
                string cur = Path.GetFullPath(CurrentSheetPath);
                // Both sides go through GetFullPath, so relative and absolute forms of one file
                // compare equal. Blank entries never match.
                if (!changedPaths.Any(p => !string.IsNullOrWhiteSpace(p) &&
                        string.Equals(Path.GetFullPath(p), cur, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                ReloadGridFromCurrentSheet();
            }
            catch (Exception ex) { Logger.Log("[Inspector] grid reload check failed: " + ex.Message); }
        }

        /// <summary>Reload the on-screen grid from the currently-bound sheet file (clear + rebuild), so
        /// a Inspector edit is reflected without touching the shell.
        /// Loop-safe: suppresses the autosave that the tile loads below would otherwise fire.</summary>
        public void ReloadGridFromCurrentSheet()
        {
            // The flag is set before the try, so the finally clears it on every path, including
            // the early return and any failure while loading tiles.
            _suppressAutoPersist = true;
            try
            {
                // A blank or missing sheet returns before ClearAllTiles, so the grid keeps
                // whatever it already shows.
                if (string.IsNullOrWhiteSpace(CurrentSheetPath) || !File.Exists(CurrentSheetPath)) return;
                var sheet = AudioSheet.Load(CurrentSheetPath);
                ClearAllTiles();
                // Only tiles with a non-blank path are restored, in ascending Index order. A null
                // Tiles list restores nothing.
                var toRestore = (sheet.Tiles ?? new List<AudioTileState>())
                                .Where(t => !string.IsNullOrWhiteSpace(t.Path))
                                .OrderBy(t => t.Index).ToList();
                foreach (var tile in toRestore)
                {
                    // Tiles whose media file is absent are skipped and not placed on the grid.
                    if (File.Exists(tile.Path))
                    {
                        // The pending label and state are set right before each TryAddFromFile, so
                        // each add picks up its own tile's data and not a previous tile's.
                        PendingLabelForNextAdd = tile.Label;
                        PendingStateForNextAdd = tile;
                        TryAddFromFile(tile.Path);
                    }
                }
                Logger.Log("[Inspector] live grid reloaded from '" + Path.GetFileName(CurrentSheetPath) + "'");
            }
            catch (Exception ex) { Logger.Log("[Inspector] ReloadGridFromCurrentSheet failed: " + ex.Message); }
            finally { _suppressAutoPersist = false; }
        }

        // ── Pages Inspector: open ───────────────────────────────────────────────────────
        public void OpenInspector()
        {
            try
            {
                if (GetSessionSheetPaths == null || string.IsNullOrWhiteSpace(CurrentSheetPath))
                {
                    LblStatus.Text = "Inspector needs a loaded page first - navigate to any page of the session, then try again.";
                    return;
                }
                string session = "";
                // The session name stays blank if the lookup is missing or throws.
                try { session = GetSheetInfo?.Invoke(CurrentSheetPath).Item2 ?? ""; } catch { }
                var win = new PagesInspectorWindow("WAV", session,
                    // page models: every slot of every page, with missing-media flags
                    () =>
                    {
                        // Slots are 1-based, from 1 to the per-page count read once per model
                        // build. Every slot gets a model, filled or not.
                        int perPage = WavPerPage();
                        var pages = new List<InspectorPageModel>();
                        foreach (var sheet in LoadSessionSheets())
                        {
                            string dbTitle = "";
                            try { dbTitle = GetSheetDbTitle?.Invoke(sheet.Path) ?? ""; } catch { }
                            var page = new InspectorPageModel { PageNumber = sheet.PageNumber };
                            // A non-blank database title takes precedence over the title stored in
                            // the sheet.
                            page.Title = string.IsNullOrWhiteSpace(dbTitle) ? (sheet.Sheet.Title ?? "") : dbTitle;
                            for (int slot = 1; slot <= perPage; slot++)
                            {
                                var tile = TileAt(sheet, slot);
                                bool missing = false;
                                string mediaPath = tile?.Path ?? "";
                                // The missing flag is checked only for tiles with a path. The
                                // check uses the path after DataRoot.FixPath, and that fixed path
                                // is what MediaPath reports.
                                if (tile != null && !string.IsNullOrWhiteSpace(mediaPath))
                                {
                                    mediaPath = DataRoot.FixPath(mediaPath);
                                    missing = !File.Exists(mediaPath);
                                }
                                // HasContent follows whether a tile exists, not whether its path
                                // is blank.
                                page.Tiles.Add(new InspectorTileModel
                                {
                                    Slot = slot, Label = tile?.Label ?? "", HasContent = tile != null,
                                    MediaMissing = missing, MediaPath = mediaPath, Skin = tile?.Skin ?? ""
                                });
                            }
                            pages.Add(page);
                        }
                        return pages;
                    },
                    InspectorSwap, InspectorReplace, InspectorDelete, InspectorInsert, InspectorApplyTitle, InspectorMovePage, InspectorRenameTile, InspectorPlayPage, InspectorPausePlayback, InspectorStopPlayback, ReloadGridFromCurrentSheet, InspectorMuteTile, null,
                    (pg, sl) => { var wp = WavPathAt(pg, sl); return !string.IsNullOrWhiteSpace(wp) && TileSelectionStore.Wav.Contains(wp); },
                    (pg, sl, on) =>
                    {
                        var wp = WavPathAt(pg, sl);
                        Logger.Log($"[SEL-WAV] INSP-WRITE pg={pg} slot={sl} on={on} key='{wp}'" + (string.IsNullOrWhiteSpace(wp) ? "  <<< EMPTY KEY: nothing written!" : ""));
                        // A blank key is never written to the store, and nothing is saved in that
                        // case.
                        if (string.IsNullOrWhiteSpace(wp)) return;
                        if (on) TileSelectionStore.Wav.Add(wp); else TileSelectionStore.Wav.Remove(wp);
                        TileSelectionStore.Save();
                        Logger.Log($"[SEL-WAV] INSP-WRITE done: store now {TileSelectionStore.Wav.Count} key(s); contains-just-written={TileSelectionStore.Wav.Contains(wp)}");
                        RefreshWavSelectionVisuals();
                    },
                    // ALL-ON/OFF batch write - ONE store mutation + ONE save + ONE
                    // visual refresh for the whole page, instead of per-tile save+refresh cycles.
                    (pairs, on) =>
                    {
                        var sheets0 = LoadSessionSheets();
                        foreach (var (pg, slot) in pairs)
                        {
                            var sh = sheets0.FirstOrDefault(s => s.PageNumber == pg);
                            // Unknown page numbers and tiles without a path are skipped. The rest
                            // of the batch still applies.
                            if (sh == null) continue;
                            string wp = TileAt(sh, slot)?.Path ?? "";
                            if (string.IsNullOrWhiteSpace(wp)) continue;
                            var cfp = DataRoot.FixPath(wp);
                            if (on) TileSelectionStore.Wav.Add(cfp); else TileSelectionStore.Wav.Remove(cfp);
                        }
                        // One save and one repaint cover the whole batch, even when no key
                        // changed.
                        TileSelectionStore.Save();
                        Logger.Log($"[SEL-WAV] INSP-WRITE(batch) on={on} pairs={pairs.Count} store now {TileSelectionStore.Wav.Count} key(s).");
                        RefreshWavSelectionVisuals();
                    },
                    // ONE disk load -> checked set for ALL still-visible tiles.
                    pairs =>
                    {
                        var checkedSet = new HashSet<(int, int)>();
                        var sheets0 = LoadSessionSheets();
                        foreach (var (pg, slot) in pairs)
                        {
                            var sh = sheets0.FirstOrDefault(s => s.PageNumber == pg);
                            if (sh == null) continue;
                            string wp = TileAt(sh, slot)?.Path ?? "";
                            if (string.IsNullOrWhiteSpace(wp)) continue;
                            // Membership is looked up under the DataRoot.FixPath form of the path,
                            // the same form the batch writer stores.
                            if (TileSelectionStore.Wav.Contains(DataRoot.FixPath(wp))) checkedSet.Add((pg, slot));
                        }
                        LogSelWavStore("INSP-READ(batch)");
                        Logger.Log($"[SEL-WAV] INSP-READ(batch) pairs={pairs.Count} checked={checkedSet.Count}");
                        return checkedSet;
                    });
                // ShowDialog blocks until the window closes, so the count refresh below runs once,
                // after all edits.
                win.Owner = Window.GetWindow(this);
                win.SsViewLoader = SsViewLoadPages;
                win.SsViewWriter = SsViewApply;
                Logger.Log($"[Inspector] OPEN: WAV, session='{session}', {LoadSessionSheets().Count} page(s)");
                win.ShowDialog();
                Logger.Log("[Inspector] CLOSED");
                // COUNT-REFRESH CONTRACT: membership may have changed — the header + TOTAL pill must recount.
                RefreshClassCount();
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] open failed: " + ex.Message);
                LblStatus.Text = "Inspector failed to open: " + ex.Message;
            }
        }

        // ── Pages Inspector: rename tile ────────────────────────────────────────────────
        // Sets the tile's label on its page and saves the page, then repaints the grid
        // if it is showing that page.
        private string InspectorRenameTile(int pageNumber, int slot, string newLabel)
        {
            Logger.Log($"[Inspector] RENAME tile: Page {pageNumber} Slot {slot} → '{newLabel}'");
            // A blank label is refused. Any other label is stored trimmed.
            if (string.IsNullOrWhiteSpace(newLabel)) return "the new label is empty.";

            var target = LoadSessionSheets().FirstOrDefault(x => x.PageNumber == pageNumber);
            if (target == null) return "page not found on disk.";

            // Slots are normalized before TileAt, so the slot number the Inspector sends matches
            // the tile's Index.
            NormalizeSlots(target);   // slot index agreement with the binder
            var tile = TileAt(target, slot);
            if (tile == null) return $"no tile at Page {pageNumber} Slot {slot}.";

            tile.Label = newLabel.Trim();
            // The page is saved with its tiles in Index order.
            SafeSaveSheet(target, (target.Sheet.Tiles ?? new List<AudioTileState>()).OrderBy(t => t.Index).ToList());
            ReloadGridIfCurrent(target.Path);
            return null;
        }

        // ── Pages Inspector: play page ──────────────────────────────────────────────────
        // Plays the page's tiles (or only the ticked slots) through the native audio engine,
        // with each tile's own settings.
        private string InspectorPlayPage(int pageNumber, List<int> slots)
        {
            Logger.Log($"[Inspector] PLAY page {pageNumber}" +
                       (slots != null && slots.Count > 0 ? " slots [" + string.Join(",", slots) + "]" : " (all tiles)"));

            var sheets = LoadSessionSheets();
            var target = sheets.FirstOrDefault(s => s.PageNumber == pageNumber);
            if (target == null) return "page not found on disk.";

            NormalizeSlots(target);
            // A null or empty slot list means every playable tile on the page.
            var wanted = slots != null && slots.Count > 0 ? new HashSet<int>(slots) : null;
            var tracks = new List<AudioEngineService.TrackRequest>();
            foreach (var tile in (target.Sheet.Tiles ?? new List<AudioTileState>())
                                 .Where(t => !string.IsNullOrWhiteSpace(t.Path))
                                 .OrderBy(t => t.Index))
            {
                if (wanted != null && !wanted.Contains(tile.Index)) continue;
                // Tiles whose file is absent are dropped silently. They surface only when no track
                // remains.
                if (!File.Exists(tile.Path)) continue;
                var st = AudioTileSettings.FromJson(tile.SettingsJson);
                // TileId follows the "p{page}_slot_{NN}" pattern that InspectorMuteTile rebuilds.
                // Both sides must change together.
                tracks.Add(new AudioEngineService.TrackRequest
                {
                    TileId = $"p{pageNumber}_slot_{tile.Index:D2}",
                    Kind = AudioEngineService.TrackKind.WavOrMp3,
                    Path = tile.Path,
                    Volume = tile.Volume, Pan = tile.Pan, Mute = tile.Mute, Solo = tile.Solo,
                    StartOffsetMs = tile.OffsetMs,
                    GainDb = st.GainDb, TileHeadroom = st.Headroom,
                    LimiterEnabled = st.LimiterEnabled, LimiterDrive = st.LimiterDrive,
                    NormalizeEnabled = st.NormalizeEnabled, NormalizeTargetPeak = st.NormalizeTargetPeak,
                    FadeInMs = st.FadeInMs, FadeOutMs = st.FadeOutMs,
                    TrimStartMs = st.TrimStartMs, TrimEndMs = st.TrimEndMs,
                    EqEnabled = st.EqEnabled,
                    EqLowDb = st.EqLowDb, EqMidDb = st.EqMidDb, EqHighDb = st.EqHighDb,
                    EqLowFreq = st.EqLowFreq, EqLowQ = st.EqLowQ,
                    EqMidFreq = st.EqMidFreq, EqMidQ = st.EqMidQ,
                    EqHighFreq = st.EqHighFreq, EqHighQ = st.EqHighQ,
                    HpEnabled = st.HpEnabled, HpFreq = st.HpFreq, HpQ = st.HpQ,
                    LpEnabled = st.LpEnabled, LpFreq = st.LpFreq, LpQ = st.LpQ,
                    CompEnabled = st.CompEnabled, CompThresholdDb = st.CompThresholdDb,
                    CompRatio = st.CompRatio, CompAttackMs = st.CompAttackMs,
                    CompReleaseMs = st.CompReleaseMs, CompMakeupDb = st.CompMakeupDb,
                    InvertPolarity = st.InvertPolarity, PhaseDelaySamples = st.PhaseDelaySamples
                });
            }
            // The message tells apart "ticked tiles unplayable" from "page has nothing playable".
            if (tracks.Count == 0) return wanted != null ? "none of the ticked tiles is playable." : "the page has no playable tiles.";

            try
            {
                var engine = AudioEngineService.I;
                engine.LoadSelection(tracks);   // NEVER tear the engine down (see LoadSelection)
                engine.Play();
                return null;
            }
            catch (Exception ex) { return "engine refused: " + ex.Message; }
        }

        private void InspectorPausePlayback()
        {
            // Failures are swallowed, and the log line is written only when Pause returns
            // normally.
            try { AudioEngineService.I.Pause(); Logger.Log("[Inspector] PAUSE playback"); } catch { }
        }

        /// <summary>PER-TILE MUTE FROM THE INSPECTOR: sets the mute flag of one voice in the
        /// audio engine, addressed by page and slot. Un-muting lets the voice rejoin.</summary>
        private void InspectorMuteTile(int pageNumber, int slot, bool mute)
        {
            try
            {
                // This id must match the TileId built in InspectorPlayPage, or the mute reaches no
                // voice. D2 pads to at least two digits: page 3, slot 7 gives "p3_slot_07", and
                // slot 123 gives "p3_slot_123".
                string id = $"p{pageNumber}_slot_{slot:D2}";
                AudioEngineService.I.SetTileMute(id, mute);
                Logger.Log($"[Inspector] {(mute ? "SILENCE" : "REJOIN")} voice {id}");
            }
            catch (Exception ex) { Logger.Log("[Inspector] mute voice failed: " + ex.Message); }
        }

        private void InspectorStopPlayback()
        {
            // Failures are swallowed, and the log line is written only when Stop returns normally.
            try { AudioEngineService.I.Stop(); Logger.Log("[Inspector] STOP playback"); } catch { }
        }

        /// <summary>Shallow copy of a tile (plain data), so a Move/Copy doesn't alias.</summary>
        private static AudioTileState CloneTile(AudioTileState t) => new AudioTileState
        {
            Index = t.Index, Label = t.Label, Path = t.Path,
            Volume = t.Volume, Pan = t.Pan, Mute = t.Mute, Solo = t.Solo,
            OffsetMs = t.OffsetMs, Class = t.Class, Skin = t.Skin, SettingsJson = t.SettingsJson
        };
    }
}
