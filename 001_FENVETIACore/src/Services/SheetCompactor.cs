using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Packs a grid-tile session's items leftwards so each page holds up to perPage tiles read
    /// in order (page 1 = tiles 1..perPage, page 2 = next perPage, ...). Holes / non-left-packed
    /// sheet files are re-packed. Pages that empty out are removed and the session's page
    /// numbering is compacted.
    /// Format-specific bits:
    ///   URL : a page file may hold "::EMPTY::" marker pairs for empty cells; tiles are only
    ///         non-empty pairs in order, packed into page files of perPage*2 entries.
    ///   WAV : a sheet file IS a tile list; tiles = Tiles (index-ordered, non-empty path).
    /// </summary>
    public static class SheetCompactor
    {
        /// <summary>
        /// Error stays null unless a page file was missing or an exception was caught. After a
        /// caught exception the counts gathered so far are dropped and only Error comes back.
        /// </summary>
        public sealed class Result
        {
            public int MovedTiles;
            public int ChangedPages;
            public int RemovedPages;
            public string Error;
        }

        /// <summary>
        /// Exceptions are logged and returned in Result.Error instead of propagating. Format tags
        /// match case-insensitively, and a null tag counts as an unknown format. A perPage below 1
        /// is treated as 1.
        /// </summary>
        public static Result Compact(RecallEngineSqlite db, string session, string formatTag, int perPage)
        {
            string fmt = (formatTag ?? "").ToUpperInvariant();
            if (perPage < 1) perPage = 1;
            try
            {
                switch (fmt)
                {
                    case "URL": return CompactUrl(db, session, perPage);
                    case "WAV": return CompactWav(db, session, perPage);
                    default:
                        // Other formats: nothing to normalize; return empty.
                        return new Result();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[SheetCompactor] {fmt} EXCEPTION: {ex.Message}");
                return new Result { Error = ex.Message };
            }
        }

        // ---------------- URL ----------------

        private sealed class UrlTile { public string Label = "", Url = "", Score = "", Cls = "", Skin = ""; }

        private static Result CompactUrl(RecallEngineSqlite db, string session, int perPage)
        {
            var r = new Result();
            var pages = db.GetPagesForSession(session, "URL");
            if (pages.Count == 0) return r;

            // 1) Resolve each page's file path up front. If any page file is missing we bail
            //    out BEFORE touching anything.
            var paths = new List<string>(pages.Count);
            foreach (var p in pages)
            {
                string full = DataRoot.FixPath(p.FullPath ?? "");
                if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
                {
                    r.Error = $"URL page file missing ({Path.GetFileName(p.FullPath ?? "?")}) - re-flow skipped";
                    Logger.Log($"[SheetCompactor] {r.Error}");
                    return r;
                }
                paths.Add(full);
            }

            // 2) Collect every non-empty tile across the session, in page/cell order, carrying sidecar state.
            var perPageTiles = new List<List<UrlTile>>(pages.Count);
            foreach (var full in paths)
            {
                var meta = UrlSheetMeta.LoadFor(full);
                var pairs = UrlSheet.FromFile(full).ReadPairs().ToList();
                var tiles = new List<UrlTile>();
                // Pairs are read as the page keeps them (label/URL lines, or the prepared page's
                // "label<TAB>::EMPTY::" lines). Cells holding the empty marker or a blank URL are
                // dropped, so only real tiles take part in packing.
                for (int cell = 0; cell < pairs.Count; cell++)
                {
                    var label = pairs[cell].Label ?? "";
                    var url = (pairs[cell].Url ?? "").Trim();
                    if (string.Equals(label, UrlSheet.EmptyMarker, StringComparison.Ordinal)) continue;
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    // Sidecar metadata is keyed by the cell's position in the old file. It must be
                    // looked up here, before the tile changes place.
                    tiles.Add(new UrlTile
                    {
                        Label = label.Trim(),
                        Url   = url,
                        Score = meta.Scores.TryGetValue(cell, out var s) ? (s ?? "") : "",
                        Cls   = meta.Classes.TryGetValue(cell, out var c) ? (c ?? "") : "",
                        Skin  = meta.Skins.TryGetValue(cell, out var k) ? (k ?? "") : ""
                    });
                }
                perPageTiles.Add(tiles);
            }

            var all = perPageTiles.SelectMany(x => x).ToList();
            // This is ceiling division: 7 tiles at perPage 3 give 3 pages. No tiles give 0 pages,
            // so every page is deleted below.
            int totalPages = (all.Count + perPage - 1) / perPage;

            // Count moves: a tile moved if its destination page differs from its origin page.
            int idx = 0;
            // idx is the tile's position across the whole session, and idx / perPage is its
            // destination page. With pages holding 2 and 3 tiles at perPage 3, the first tile of
            // page 2 (idx 2) moves to page 1, so MovedTiles is 1.
            for (int p = 0; p < perPageTiles.Count; p++)
                for (int t = 0; t < perPageTiles[p].Count; t++, idx++)
                    if (idx / perPage != p) r.MovedTiles++;

            // 3) Re-pack into totalPages pages and refresh each page's item_count.
            for (int pg = 0; pg < totalPages; pg++)
            {
                var page = all.Skip(pg * perPage).Take(perPage).ToList();
                // If the tile sequence is equal, the page file and its sidecar are left as they
                // are. Only the item count below is refreshed.
                bool unchanged = page.Count == perPageTiles[pg].Count &&
                    page.Zip(perPageTiles[pg], (a, b) => a.Label == b.Label && a.Url == b.Url
                                                      && a.Score == b.Score && a.Cls == b.Cls && a.Skin == b.Skin).All(eq => eq);
                if (!unchanged) // unchanged — don't rewrite
                {
                    var newLines = new List<string>(perPage * 2);
                    // A rewritten page always has exactly perPage slots. Unused trailing slots are
                    // written as the empty marker followed by a blank URL line.
                    for (int slot = 0; slot < perPage; slot++)
                    {
                        if (slot < page.Count) { newLines.Add(page[slot].Label); newLines.Add(page[slot].Url); }
                        else { newLines.Add(UrlSheet.EmptyMarker); newLines.Add(""); }
                    }
                    MediaVault.WriteAllLines(paths[pg], newLines, System.Text.Encoding.UTF8);

                    // Rebuild the meta sidecar for this re-packed page: carry each non-empty tile's
                    // band/class/skin to its new cell.
                    var meta = UrlSheetMeta.LoadFor(paths[pg]);
                    // The maps are cleared first so entries from the old cell layout don't stick
                    // to whatever tile now sits in that cell. Blank scores and "000" are not
                    // stored, while class and skin are written for every filled slot.
                    meta.Scores.Clear(); meta.Classes.Clear(); meta.Skins.Clear();
                    for (int slot = 0; slot < page.Count; slot++)
                    {
                        if (!string.IsNullOrWhiteSpace(page[slot].Score) && page[slot].Score != "000") meta.SetScore(slot, page[slot].Score);
                        meta.SetClass(slot, page[slot].Cls);
                        meta.SetSkin(slot, page[slot].Skin);
                    }
                    meta.SaveFor(paths[pg]);

                    r.ChangedPages++;
                }
                // This runs for unchanged pages too, so stored counts match the packed layout even
                // where no file was rewritten. The flag is true once the page holds perPage tiles.
                db.UpdatePageItemCountByPath(paths[pg], page.Count, page.Count >= perPage);
            }

            // 4) Delete pages that are now empty (page index >= totalPages).
            for (int pg = totalPages; pg < pages.Count; pg++)
            {
                try
                {
                    // A failed file or sidecar delete is only logged. The page row is still
                    // removed and counted.
                    File.Delete(paths[pg]);
                    var meta = UrlSheetMeta.SidecarPathFor(paths[pg]);
                    if (File.Exists(meta)) File.Delete(meta);
                }
                catch (Exception ex) { Logger.Log($"[SheetCompactor] URL page file delete: {ex.Message}"); }
                db.DeleteClipById(pages[pg].Id);
                r.RemovedPages++;
                Logger.Log($"[SheetCompactor] URL removed emptied page {Path.GetFileName(paths[pg])}");
            }

            // Page renumbering runs only when at least one page row was deleted.
            if (r.RemovedPages > 0) db.CompactSessionPages(session, "URL");
            Logger.Log($"[SheetCompactor] URL session='{session}' tiles={all.Count} perPage={perPage} " +
                       $"moved={r.MovedTiles} changed={r.ChangedPages} removed={r.RemovedPages}");
            return r;
        }

        // ---------------- WAV ----------------

        private static Result CompactWav(RecallEngineSqlite db, string session, int perPage)
        {
            var r = new Result();
            var pages = db.GetPagesForSession(session, "WAV");
            if (pages.Count == 0) return r;

            // Resolve every page's sheet path first; bail BEFORE any write if one is missing,
            // same as URL above.
            var paths = new List<string>(pages.Count);
            foreach (var p in pages)
            {
                string full = DataRoot.FixPath(p.FullPath ?? "");
                if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
                {
                    r.Error = $"WAV sheet file missing ({Path.GetFileName(p.FullPath ?? "?")}) - re-flow skipped";
                    Logger.Log($"[SheetCompactor] {r.Error}");
                    return r;
                }
                paths.Add(full);
            }

            var perPageTiles = new List<List<AudioTileState>>(pages.Count);
            var sheets = new List<AudioSheet>(pages.Count);
            foreach (var full in paths)
            {
                var sheet = AudioSheet.Load(full);
                sheets.Add(sheet);
                // Tiles with a blank path are dropped, and the rest are taken in Index order,
                // which sets the reading order for packing.
                var tiles = sheet.Tiles.Where(t => !string.IsNullOrWhiteSpace(t.Path)).OrderBy(t => t.Index).ToList();
                perPageTiles.Add(tiles);
            }

            var all = perPageTiles.SelectMany(x => x).ToList();
            int totalPages = (all.Count + perPage - 1) / perPage;

            int idx = 0;
            for (int p = 0; p < perPageTiles.Count; p++)
                for (int t = 0; t < perPageTiles[p].Count; t++, idx++)
                    if (idx / perPage != p) r.MovedTiles++;

            for (int pg = 0; pg < totalPages; pg++)
            {
                var page = all.Skip(pg * perPage).Take(perPage).ToList();
                // The tiles in all are the same objects loaded from the sheets. Reference equality
                // therefore tells whether page pg already holds the same tiles in the same order.
                bool unchanged = page.Count == perPageTiles[pg].Count && page.Zip(perPageTiles[pg], (a, b) => ReferenceEquals(a, b)).All(eq => eq);
                if (!unchanged) // unchanged — don't rewrite
                {
                    // Indexes are renumbered from 1 only on rewritten pages. This changes the
                    // shared tile objects, which does not affect the later comparisons because
                    // they compare references.
                    for (int i = 0; i < page.Count; i++) page[i].Index = i + 1;
                    sheets[pg].Tiles = page;
                    sheets[pg].Save();
                    r.ChangedPages++;
                }
                db.UpdatePageItemCountByPath(paths[pg], page.Count, page.Count >= perPage);
            }

            for (int pg = totalPages; pg < pages.Count; pg++)
            {
                // A WAV sheet has no sidecar, so only the sheet file is deleted.
                try { File.Delete(paths[pg]); }
                catch (Exception ex) { Logger.Log($"[SheetCompactor] WAV sheet file delete: {ex.Message}"); }
                db.DeleteClipById(pages[pg].Id);
                r.RemovedPages++;
                Logger.Log($"[SheetCompactor] WAV removed emptied page {Path.GetFileName(paths[pg])}");
            }

            if (r.RemovedPages > 0) db.CompactSessionPages(session, "WAV");
            Logger.Log($"[SheetCompactor] WAV session='{session}' tiles={all.Count} perPage={perPage} " +
                       $"moved={r.MovedTiles} changed={r.ChangedPages} removed={r.RemovedPages}");
            return r;
        }
    }
}
