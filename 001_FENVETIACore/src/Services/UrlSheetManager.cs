/*
 * Adds label and URL pairs to sheet files. It picks a recent URL sheet that still has room, or
 * creates a new sheet. The other methods change one sheet by index: each reads every pair, changes
 * the list in memory and writes the whole list back. An out-of-range index returns without
 * writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    public sealed class UrlSheetManager
    {
        private readonly string _storeRoot;
        /// <summary>
        /// Used only to list recent URL sheets when a sheet is chosen for a new pair.
        /// </summary>
        private readonly RecallEngineSqlite _db;

        public UrlSheetManager(string storeRoot, RecallEngineSqlite db)
        {
            _storeRoot = storeRoot;
            _db = db;
        }

        public UrlSheet SaveUrl(string label, string url, string summary, string title, bool allowDuplicates = false, string session = null)
        {
            Logger.Log($"UrlSheetManager.SaveUrl: label={label}, url={url}, allowDuplicates={allowDuplicates}");
            // Only the ten most recent URL entries are searched, so an older sheet with room is
            // not found and a new sheet may be created.
            var existingSheets = _db.GetRecent("URL", 10);
            UrlSheet? currentSheet = null;
            foreach (var sheet in existingSheets)
            {
                // Given a session, only that session's sheets are looked at.
                if (session != null && sheet.Session != session) continue;
                string? path = null;
                // FullPath is used when that file exists. Otherwise Path is tried in the store
                // root (the txt folder the caller passes), and an entry with neither file is skipped.
                if (!string.IsNullOrEmpty(sheet.FullPath) && File.Exists(sheet.FullPath))
                    path = sheet.FullPath;
                else if (!string.IsNullOrEmpty(sheet.Path))
                {
                    // If sheet.Path is absolute, Path.Combine returns it unchanged and the store
                    // root is ignored.
                    var full = Path.Combine(_storeRoot, sheet.Path);
                    if (File.Exists(full)) path = full;
                }
                if (!string.IsNullOrEmpty(path))
                {
                    var candidate = UrlSheet.FromFile(path);
                    var pairs = candidate.ReadPairs().ToList();
                    // A sheet has room when it holds fewer than MaxPairs pairs, or when any pair
                    // has a blank URL or the EmptyMarker label. The first such sheet, in GetRecent
                    // order, is chosen.
                    if (pairs.Count < UrlSheet.MaxPairs || pairs.Any(p => string.IsNullOrWhiteSpace(p.Url) || string.Equals(p.Label, UrlSheet.EmptyMarker, StringComparison.Ordinal)))
                    {
                        currentSheet = candidate;
                        break;
                    }
                }
            }
            if (currentSheet == null)
            {
                currentSheet = UrlSheet.CreateNew(_storeRoot);
                Logger.Log($"UrlSheetManager: Created new sheet {currentSheet.FileName}");
            }

            // Blank and EmptyMarker pairs are dropped here, and the write below stores only this
            // filtered list. A sheet with 3 real pairs and 2 empty slots is therefore rewritten
            // with 4 real pairs.
            var currentPairs = currentSheet.ReadPairs().Where(p => !string.IsNullOrWhiteSpace(p.Url) && !string.Equals(p.Label, UrlSheet.EmptyMarker, StringComparison.Ordinal)).ToList();
            Logger.Log($"UrlSheetManager: Current sheet has {currentPairs.Count} non-empty pairs");
            // Duplicates are checked only within the chosen sheet, comparing URLs without regard
            // to case; other sheets may already hold the URL.
            var isDuplicate = currentPairs.Any(p => string.Equals(p.Url, url, StringComparison.OrdinalIgnoreCase));
            if (isDuplicate && !allowDuplicates)
            {
                Logger.Log($"UrlSheetManager: Duplicate URL rejected - {url}");
                // Thrown before anything is written, so the sheet stays unchanged.
                throw new InvalidOperationException($"Duplicate URL not allowed: {url}");
            }
            Logger.Log($"UrlSheetManager: Duplicate check - isDuplicate={isDuplicate}, allowDuplicates={allowDuplicates}");

            if (currentPairs.Count < UrlSheet.MaxPairs)
            {
                currentPairs.Add((label, url));
                Logger.Log($"UrlSheetManager: Added URL at position {currentPairs.Count - 1}");
            }
            else
            {
                // When the filtered list already holds MaxPairs or more, the pair goes alone onto
                // a new sheet, and the chosen sheet is left as it was.
                Logger.Log($"UrlSheetManager: Current sheet full ({currentPairs.Count}/{UrlSheet.MaxPairs}), creating new sheet");
                currentSheet = UrlSheet.CreateNew(_storeRoot);
                currentPairs = new List<(string, string)> { (label, url) };
                Logger.Log($"UrlSheetManager: Created new sheet {currentSheet.FileName}");
            }

            // The returned sheet is the one written, which may be the new sheet rather than the
            // one chosen above.
            currentSheet.WritePairs(currentPairs);
            Logger.Log($"UrlSheetManager: Updated {currentSheet.FileName}, now has {currentPairs.Count} pairs");
            return currentSheet;
        }

        public void MovePair(UrlSheet sheet, int fromIdx, int toIdx)
        {
            var pairs = sheet.ReadPairs().ToList();
            // The pair is removed first, and toIdx then applies to the shorter list: A,B,C,D moved
            // from 0 to 2 gives B,C,A,D.
            if (fromIdx < 0 || fromIdx >= pairs.Count || toIdx < 0 || toIdx >= pairs.Count) return;
            var item = pairs[fromIdx];
            pairs.RemoveAt(fromIdx);
            pairs.Insert(toIdx, item);
            sheet.WritePairs(pairs);
        }

        public void DeletePair(UrlSheet sheet, int idx)
        {
            var pairs = sheet.ReadPairs().ToList();
            if (idx < 0 || idx >= pairs.Count) return;
            // Later pairs shift down by one index, so indices the caller held for them become
            // stale.
            pairs.RemoveAt(idx);
            sheet.WritePairs(pairs);
        }

        public void SwapPairs(UrlSheet sheet, int idxA, int idxB)
        {
            var pairs = sheet.ReadPairs().ToList();
            // Equal indices pass the check and leave the order unchanged, though the sheet is
            // still rewritten.
            if (idxA < 0 || idxA >= pairs.Count || idxB < 0 || idxB >= pairs.Count) return;
            var itemB = pairs[idxB];
            var itemA = pairs[idxA];
            pairs[idxA] = itemB;
            pairs[idxB] = itemA;
            sheet.WritePairs(pairs);
        }

        public void UpdatePair(UrlSheet sheet, int idx, string newLabel, string newUrl)
        {
            var pairs = sheet.ReadPairs().ToList();
            if (idx < 0 || idx >= pairs.Count) return;
            // No duplicate check is made here, unlike in SaveUrl.
            pairs[idx] = (newLabel, newUrl);
            sheet.WritePairs(pairs);
        }
    }
}
