/*
 * Recalls stored clipboard items by format and position, and remembers tile selections between
 * sessions. RecallEngine keeps a per-format list of ClipRecord values with the newest first,
 * capped at FenvetiaLimits.WarmCacheLimit, and falls back to the database's recent rows when that
 * list is too short. Once a record is chosen, it resolves the file from its stored FullPath or by
 * a recursive filename search whose result is cached for 60 seconds. It then reads the bytes
 * through MediaVault and may put them on the OS clipboard in a format-specific way.
 * SequentialPointer holds the per-format position that RecallAbsolute sets and StepAndRecall
 * moves. TileSelectionStore is a static, lazily loaded set of selections persisted as JSON, and
 * callers must call Save after changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Recall
{
    /// <summary>
    /// Recalls stored clipboard items by format and index, from the in-memory LIFO mirror
    /// or, when that holds too few items, from the database.
    /// </summary>
    public sealed class RecallEngine
    {
        /// <summary>
        /// Per-format position shared with callers: RecallAbsolute sets it only on success,
        /// StepAndRecall moves it by a delta, and Clear resets it.
        /// </summary>
        public readonly SequentialPointer Pointer = new();

        /// <summary>
        /// Used for path lookups and title updates in AddClip, and for the GetRecent fallback when
        /// the in-memory list holds too few items.
        /// </summary>
        private readonly RecallEngineSqlite _db;

        /// <summary>
        /// Keys are upper-cased format codes. Index 0 is the newest entry because every insert goes
        /// to the front, and trimming drops entries from the end.
        /// </summary>
        private readonly Dictionary<string, List<ClipRecord>> _live = new();   // LIFO mirror

        public RecallEngine(RecallEngineSqlite db)
        {
            _db = db;
        }

        /// <summary>Clears the in-memory LIFO mirror and resets the sequential pointer.</summary>
        public void Clear()
        {
            _live.Clear();
            Pointer.ResetAll();
            // intentionally does NOT touch the database
        }

        /// <summary>Inserts a clip into the hot cache; an existing record with a changed title is updated in the DB instead.</summary>
        /// <param name="fmt">Category code (e.g. "TXT", "PNG").</param>
        /// <param name="fullPath">Absolute path to the stored artefact.</param>
        /// <param name="title">Display title captured from the preview buffer.</param>
        public void AddClip(string fmt, string fullPath, string title)
        {
            Logger.Log($"RecallEngine.AddClip: Format={fmt}, Path={fullPath}, Title={title}");

            // Upper-casing lets "txt" and "TXT" share one bucket; a null format becomes empty and
            // is rejected on the next line.
            fmt = (fmt ?? string.Empty).ToUpperInvariant();
            // Empty format or path returns silently: nothing is cached, logged as added, or
            // written to the database.
            if (string.IsNullOrWhiteSpace(fmt) || string.IsNullOrWhiteSpace(fullPath)) return;

            // Check if this clip already exists in DB before adding to cache
            var existingClip = _db.GetClipByFullPath(fullPath);
            // A path already known to the database never gets a second record; this branch always
            // ends at the return below.
            if (existingClip != null)
            {
                Logger.Log($"RecallEngine.AddClip: FOUND EXISTING ClipId={existingClip.Id}");
                
                // Update title in DB if provided and different
                if (!string.IsNullOrWhiteSpace(title) && !string.Equals(existingClip.Title, title, System.StringComparison.Ordinal))
                {
                    Logger.Log($"RecallEngine.AddClip: Updating title: '{existingClip.Title}' → '{title}'");
                    // The row is rewritten by path with session, category and summary carried
                    // over, so only the title changes; null fields are written as empty strings.
                    _db.UpdateClipByPath(fullPath, 
                        existingClip.Session ?? string.Empty, 
                        existingClip.Category ?? string.Empty, 
                        title ?? string.Empty, 
                        existingClip.Summary ?? string.Empty);
                    
                    // Clear cache so next recall loads the updated record from DB
                    if (_live.ContainsKey(fmt))
                    {
                        // The whole format bucket is dropped instead of patching one entry, so the
                        // next recall for this format misses the mirror and reads from GetRecent,
                        // which returns the new title.
                        _live.Remove(fmt);
                        Logger.Log($"RecallEngine.AddClip: Cleared cache to reload updated title");
                    }
                }
                else
                {
                    Logger.Log($"RecallEngine.AddClip: Title unchanged, adding to cache only");
                    if (!_live.TryGetValue(fmt, out var existingBucket))
                    {
                        // The capacity of 128 is only an initial size; the real bound is
                        // WarmCacheLimit applied after each insert.
                        existingBucket = _live[fmt] = new List<ClipRecord>(128);
                    }
                    // Only add if not already in cache
                    if (!existingBucket.Any(c => string.Equals(c.FullPath, fullPath, System.StringComparison.OrdinalIgnoreCase)))
                    {
                        // The duplicate check above compares paths case-insensitively, so an entry
                        // that is already cached keeps its position and is not moved to the front.
                        existingBucket.Insert(0, existingClip);
                        int lim1 = FenvetiaLimits.WarmCacheLimit;
                        // A negative limit is clamped to zero, which empties the bucket: with a
                        // limit of -1, RemoveRange(0, Count) removes every entry.
                        if (lim1 < 0) lim1 = 0;
                        // Example: with a limit of 50 and 51 entries, RemoveRange(50, 1) drops the
                        // single oldest entry.
                        if (existingBucket.Count > lim1) existingBucket.RemoveRange(lim1, existingBucket.Count - lim1);
                        Logger.Log($"RecallEngine.AddClip: Added existing record to cache");
                    }
                    else
                    {
                        Logger.Log($"RecallEngine.AddClip: Record already in cache");
                    }
                }
                return;
            }

            // Only create new record if it doesn't exist
            if (!_live.TryGetValue(fmt, out var bucket)) bucket = _live[fmt] = new List<ClipRecord>(128);

            // Only the bare filename is kept in Path; the recall methods use it as the search
            // pattern when FullPath no longer exists.
            var filename = System.IO.Path.GetFileName(fullPath);
            // This record lives only in memory and has no database Id; this branch writes nothing
            // to the database.
            bucket.Insert(0, new ClipRecord
            {
                Format = fmt,
                Path = filename,
                FullPath = fullPath,
                Title = title ?? string.Empty,
                CreatedAt = System.DateTime.UtcNow
            });
            // Same clamp and trim as in the existing-record branch.
            int lim2 = FenvetiaLimits.WarmCacheLimit;
            if (lim2 < 0) lim2 = 0;
            if (bucket.Count > lim2) bucket.RemoveRange(lim2, bucket.Count - lim2);
            
            Logger.Log($"RecallEngine.AddClip: NEW record added to cache");
        }

        // Process-local cache for file system search, so repeated recalls of the
        // same filename pattern don't enumerate the store again.
        // Entries expire after 60 seconds; misses (null) are cached too.
        // Thread-safe via lock on _searchLock.
        private static readonly object _searchLock = new object();
        /// <summary>
        /// The cache is static, so every RecallEngine instance shares it; each value is the found
        /// path, or null for a miss, plus the UTC time it was stored.
        /// </summary>
        private static readonly Dictionary<string, (string path, System.DateTime timestamp)> _searchCache =
            new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the first match or null. The search runs between two separate lock sections, so
        /// a slow enumeration does not block other callers. Two threads can search the same pattern
        /// at once, and the later write wins.
        /// </summary>
        private static string SearchStoreCached(string storeRoot, string pattern, string tag)
        {
            // Cache keyed by pattern (filename) alone.
            lock (_searchLock)
            {
                // Because storeRoot is not part of the key, a lookup for the same filename under a
                // different root returns the entry stored for the first root.
                if (_searchCache.TryGetValue(pattern, out var cached))
                {
                    var age = System.DateTime.UtcNow - cached.timestamp;
                    // Example: an entry stored at 10:00:00 answers until just before 10:01:00;
                    // from 60 seconds on, a fresh search runs and overwrites it.
                    if (age.TotalSeconds < 60) // 60-second cache
                    {
                        // A cached null is logged as MISS but still returned, so a file that
                        // appears within 60 seconds of a failed search stays unfound until the
                        // entry expires.
                        Logger.Log($"{tag}: search cache {(cached.path == null ? "MISS" : "HIT")} for \"{pattern}\"");
                        return cached.path;
                    }
                }
            }

            string found = null;
            try
            {
                // The search is recursive and takes the first element; the order of
                // Directory.GetFiles results is not specified, so with several matches any one may
                // be returned.
                var files = System.IO.Directory.GetFiles(storeRoot, pattern, System.IO.SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    found = files[0];
                    Logger.Log($"{tag}: Found via search => {found}");
                }
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException ||
                ex is System.ArgumentException ||
                ex is System.NotSupportedException ||
                ex is System.IO.PathTooLongException)
            {
                // Only these exception types are swallowed, and the null result is then cached
                // like a normal miss; any other exception type propagates to the caller and
                // nothing is cached.
                Logger.Log($"{tag}: search failed for \"{pattern}\"  ({ex.Message})");
            }

            lock (_searchLock)
            {
                // Cache the result to avoid repeated searches
                _searchCache[pattern] = (found, System.DateTime.UtcNow);
            }

            return found;
        }

        /// <summary>Recalls the item at the given logical index (0 = newest), including its title and summary.</summary>
        public bool RecallAbsolute(string fmt, int logicalIndex, out string error, out ClipboardPayload payload, bool copyToClipboard = false)
        {
            Logger.Log($"RecallEngine: RECALL REQUEST - Format={fmt}, LogicalIndex={logicalIndex}");
            
            // Unlike AddClip, fmt must not be null here, because ToUpperInvariant is called on it
            // directly.
            fmt = fmt.ToUpperInvariant();
            error = null; payload = null;

            // fast hot-cache
            if (!_live.TryGetValue(fmt, out var bucket) || bucket.Count <= logicalIndex)
            {
                // Not enough items in the hot cache; fetch from DB by index.
                bucket = _db.GetRecent(fmt, logicalIndex + 1);
                // The database is asked for logicalIndex + 1 rows, so index 3 needs at least 4;
                // the mirror is used only when it already holds more than logicalIndex entries.
                if (bucket.Count <= logicalIndex)
                {
                    Logger.Log($"RecallEngine: RECALL FAILED - Not enough items. Requested index {logicalIndex}, available {bucket.Count}");
                    error = "No such item."; return false;
                }
            }

            var rec = bucket[logicalIndex];
            Logger.Log($"RecallEngine: RECALL SUCCESS - Found ClipId={rec.Id}, Format={rec.Format}, Extension={rec.Ext}");
            
            Logger.Log($"RecallAbsolute: Retrieved metadata - Path={rec.Path}, FullPath={rec.FullPath}");
            // Strategy 1: Try direct FullPath first (most reliable)
            string realPath = null;
            // The stored FullPath is tried first; the filename search below runs only when it is
            // blank or no longer on disk.
            if (!string.IsNullOrWhiteSpace(rec.FullPath) && System.IO.File.Exists(rec.FullPath))
            {
                realPath = rec.FullPath;
                Logger.Log($"RecallAbsolute: Using valid FullPath => {realPath}");
            }
            else
            {
                // Strategy 2: Search by filename pattern
                var storeRoot = System.IO.Path.Combine(
                    DataRoot.Path,
                    "ClipboardStore");
                // GetFileName strips any directory part, and a null Path becomes an empty pattern.
                string filename = System.IO.Path.GetFileName(rec.Path ?? string.Empty);
                // Reject filenames with Windows-illegal path chars to prevent ArgumentException in GetFiles.
                if (filename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    // Skipping the search leaves realPath null, so the missing-file error below is
                    // returned.
                    Logger.Log($"RecallAbsolute: invalid pattern \"{rec.Path}\" – skipped search");
                }
                else
                {
                    var foundPath = SearchStoreCached(storeRoot, filename, "RecallAbsolute");
                    if (foundPath != null) realPath = foundPath;
                }
            }

            // Existence is checked again because a search result can come from the 60-second cache
            // and may no longer exist on disk.
            if (string.IsNullOrEmpty(realPath) || !System.IO.File.Exists(realPath))
            {
                error = $"File missing. Tried FullPath='{rec.FullPath}' and searched for '{rec.Path}'."; Logger.Log(error); return false;
            }

            // Bytes are read through MediaVault rather than File, the same as StepAndRecall.
            var loaded = MediaVault.ReadAllBytes(realPath);

            // copyToClipboard = false (default): file is loaded for display only.
            // copyToClipboard = true: write to OS clipboard.
            if (copyToClipboard)
            {
                CopyToClipboard(fmt, loaded, realPath);
            }
            else
            {
                Logger.Log($"RecallAbsolute: {fmt} index {logicalIndex} loaded for display - clipboard left untouched");
            }

            // This payload carries the title, summary and resolved path; StepAndRecall builds one
            // with only bytes, extension and format.
            payload = new ClipboardPayload(loaded, 
                                           System.IO.Path.GetExtension(realPath).TrimStart('.'), 
                                           fmt,
                                           rec.Title ?? string.Empty,
                                           rec.Summary ?? string.Empty,
                                           realPath);                                    // resolved path as staged source

            // Example: RecallAbsolute("png", 2) followed by StepAndRecall("png", 1) reads index 3.
            Pointer.Set(fmt, logicalIndex);
            Logger.Log($"Recalled {fmt} index {logicalIndex} from {realPath}");
            Logger.Log("Recall OK " + realPath);
            return true;
        }

        public bool StepAndRecall(string fmt, int delta, out string error, out ClipboardPayload payload)
        {
            fmt = fmt.ToUpperInvariant();

            error = null; payload = null;
            // The pointer moves before the range check and is not rolled back. Example: with 5
            // items and the pointer at 4, delta +1 gives 5 and "Out of range", and a later delta
            // -1 then lands on index 4.
            int idx = Pointer.Step(fmt, delta);
            // Same choice between mirror and database as in RecallAbsolute, with idx + 1 rows
            // requested.
            if (!_live.TryGetValue(fmt, out var bucket) || bucket.Count <= idx)
                bucket = _db.GetRecent(fmt, idx + 1);

            if (bucket.Count <= idx) { error = "Out of range."; return false; }
            var rec = bucket[idx];

            // Same FullPath-first, then filename-search resolution as RecallAbsolute, with its own
            // log tag.
            string realPath = null;
            if (!string.IsNullOrWhiteSpace(rec.FullPath) && System.IO.File.Exists(rec.FullPath))
            {
                realPath = rec.FullPath;
                Logger.Log("StepAndRecall: Using valid FullPath => " + realPath);
            }
            else
            {
                var storeRoot = System.IO.Path.Combine(
                    DataRoot.Path,
                    "ClipboardStore");
                string filename = System.IO.Path.GetFileName(rec.Path ?? string.Empty);
                // Reject filenames with Windows-illegal path chars to prevent ArgumentException in GetFiles.
                if (filename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    Logger.Log($"StepAndRecall: invalid pattern \"{rec.Path}\" – skipped search");
                }
                else
                {
                    var foundPath = SearchStoreCached(storeRoot, filename, "StepAndRecall");
                    if (foundPath != null) realPath = foundPath;
                }
            }

            if (string.IsNullOrEmpty(realPath) || !System.IO.File.Exists(realPath))
            {
                error = $"File missing. Tried FullPath='{rec.FullPath}' and searched for '{rec.Path}'."; Logger.Log(error); return false;
            }

            var loaded = MediaVault.ReadAllBytes(realPath);

            // Unlike RecallAbsolute, stepping always writes to the OS clipboard.
            CopyToClipboard(fmt, loaded, realPath);
            payload = new ClipboardPayload(loaded, System.IO.Path.GetExtension(realPath).TrimStart('.'), fmt);
            Logger.Log($"Recalled {fmt} index {idx} from {realPath}");
            return true;
        }

        // CLIPBOARD / FILE-COPY OPERATIONS

        private static void CopyToClipboard(string fmt, byte[] bytes, string sourcePath = null)
        {
            // Case labels are upper-case codes, which both callers supply after upper-casing; any
            // unlisted code reaches the default case and is stored under its own name as a raw
            // byte array.
            switch (fmt)
            {
                case "TXT":
                    // Text-like formats (TXT, HTML, RTF, SVG) decode the stored bytes as UTF-8
                    // before placing them.
                    System.Windows.Clipboard.SetText(System.Text.Encoding.UTF8.GetString(bytes));
                    break;
                case "HTML":
                    System.Windows.Clipboard.SetText(System.Text.Encoding.UTF8.GetString(bytes),
                                                     System.Windows.TextDataFormat.Html);
                    break;
                case "RTF":
                    System.Windows.Clipboard.SetText(System.Text.Encoding.UTF8.GetString(bytes),
                                                     System.Windows.TextDataFormat.Rtf);
                    break;
                case "PNG":
                case "BMP":
                case "GIF":
                case "JPEG":
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        // OnLoad decodes the pixels immediately, so the first frame stays usable
                        // after the stream is disposed at the end of the using block.
                        var img = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            ms, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                        System.Windows.Clipboard.SetImage(img);
                    }
                    break;
                case "PDF":
                    // PDF is placed as a read-only MemoryStream under the format name "Portable
                    // Document Format".
                    System.Windows.Clipboard.SetData("Portable Document Format",
                                                     new System.IO.MemoryStream(bytes, false));
                    break;
                case "SVG":
                    System.Windows.Clipboard.SetText(System.Text.Encoding.UTF8.GetString(bytes));
                    break;
                case "MIDI":
                    // Clipboard needs an on-disk file, not a packed blob.
                    try
                    {
                        string clipPath;
                        string srcPath = sourcePath ?? System.String.Empty;
                        if (!string.IsNullOrWhiteSpace(srcPath) && System.IO.File.Exists(srcPath))
                        {
                            // Example: a display name "a:b" becomes "a_b" after the replacement
                            // loop below, so it can be used as a filename.
                            string niceName = FENVETIA.Core.Services.DisplayNameMap.Get(srcPath)
                                              ?? System.IO.Path.GetFileNameWithoutExtension(srcPath);
                            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) niceName = niceName.Replace(c, '_');
                            // staged plain copy lands in Temp\FENVETIA_Clipboard
                            string dir = FENVETIA.Core.Security.MediaVault.WorkDir(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FENVETIA_Clipboard"), "FENVETIA_Clipboard");
                            System.IO.Directory.CreateDirectory(dir);
                            // The staged file is named after the display name, so two sources with
                            // the same display name map to the same staged path.
                            clipPath = System.IO.Path.Combine(dir, niceName + ".mid");
                            FENVETIA.Core.Security.MediaVault.CopyOut(srcPath, clipPath, true);
                        }
                        else
                        {
                            // Fallback: no source path known — write raw bytes to PreviewCache
                            string cacheDir = FENVETIA.Core.Security.MediaVault.WorkDir(System.IO.Path.Combine(DataRoot.Path, "PreviewCache"), "PreviewCache");
                            System.IO.Directory.CreateDirectory(cacheDir);
                            // The millisecond local-time stamp gives each fallback write its own
                            // file name.
                            string stamp = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            clipPath = System.IO.Path.Combine(cacheDir, $"recall_{stamp}.mid");
                            System.IO.File.WriteAllBytes(clipPath, bytes);
                        }
                        var dataObj = new System.Windows.DataObject();
                        // With true as the second argument, SetDataObject keeps the single-file
                        // drop list on the clipboard after the application exits.
                        dataObj.SetFileDropList(new System.Collections.Specialized.StringCollection { clipPath });
                        System.Windows.Clipboard.SetDataObject(dataObj, true);
                    }
                    catch (System.Exception ex)
                    {
                        // Failures are only logged, not rethrown, so the calling recall method
                        // still returns true.
                        FENVETIA.Core.Utils.Logger.Log("RecallEngine.CopyToClipboard: MIDI restore failed - " + ex.Message);
                    }
                    break;
                // Multi-select FILECOLLECTION recall: deserialise the pack and
                // put EVERY file on the clipboard as a single multi-file drop list.
                case "FILECOLLECTION":
                    try
                    {
                        // The stored bytes are a UTF-8 JSON array of paths; a JSON null becomes an
                        // empty array.
                        string[] paths = System.Text.Json.JsonSerializer.Deserialize<string[]>(
                                             System.Text.Encoding.UTF8.GetString(bytes)) ?? System.Array.Empty<string>();
                        var sc = new System.Collections.Specialized.StringCollection();
                        // Blank entries are skipped and each path is mapped through PlainPath; if
                        // none remain, the clipboard is left as it was.
                        foreach (string fp in paths) if (!string.IsNullOrWhiteSpace(fp)) sc.Add(FENVETIA.Core.Security.MediaVault.PlainPath(fp));
                        if (sc.Count > 0)
                        {
                            var dataObj = new System.Windows.DataObject();
                            dataObj.SetFileDropList(sc);
                            System.Windows.Clipboard.SetDataObject(dataObj, true);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        FENVETIA.Core.Utils.Logger.Log("RecallEngine.CopyToClipboard: FILECOLLECTION restore failed - " + ex.Message);
                    }
                    break;
                default:
                    System.Windows.Clipboard.SetData(fmt, bytes);
                    break;
            }
        }
    }

    /// <summary>Magazine-sequential index per format.</summary>
    public sealed class SequentialPointer
    {
        /// <summary>
        /// Keys are upper-cased by every method, and a missing key reads as 0.
        /// </summary>
        private readonly Dictionary<string, int> _map = new();

        public int Get(string fmt)
        {
            fmt = fmt.ToUpperInvariant();
            return _map.TryGetValue(fmt, out int v) ? v : 0;
        }

        public void Set(string fmt, int value)
        {
            fmt = fmt.ToUpperInvariant();
            // Negative values clamp to zero: Set("txt", -3) stores 0 under "TXT".
            _map[fmt] = value < 0 ? 0 : value;
        }

        public void Reset(string fmt)
        {
            fmt = fmt.ToUpperInvariant();
            // Storing an explicit 0 has the same effect for Get as having no entry.
            _map[fmt] = 0;
        }

        public void ResetAll()
        {
            _map.Clear();
        }

        /// <summary>
        /// Example: a pointer at 2 stepped by -5 becomes -3 and is clamped to 0, which is returned.
        /// </summary>
        public int Step(string fmt, int delta)
        {
            fmt = fmt.ToUpperInvariant();
            if (!_map.ContainsKey(fmt)) _map[fmt] = 0;
            _map[fmt] += delta;
            if (_map[fmt] < 0) _map[fmt] = 0;
            return _map[fmt];
        }
    }

    //
    // Purpose  : persist / restore tile-selection state so that selecting tiles
    //            in the Audio Lab survives app restarts.
    // Storage  : JSON file at  <DataRoot>\_state\tile_selection.json
    // Format   : { "Midi": [hashLong, ...], "Wav": ["path", ...], "Url": { "key": "label", ... } }
    // Usage    : the collections load lazily on first access,
    //            call TileSelectionStore.Save() after each change.
    //
    /// <summary>Static store that persists tile selection state between sessions.</summary>
    public static class TileSelectionStore
    {
        /// <summary>
        /// The gate guards loading, Save and ClearAll. The properties return the live collections,
        /// so callers' own changes happen outside this lock.
        /// </summary>
        private static readonly object _gate = new();
        private static readonly HashSet<long> _midi = new();
        // WAV selection normalised via DataRoot.FixPath so mixed-form keys collapse via OrdinalIgnoreCase
        private static readonly HashSet<string> _wav = new(StringComparer.OrdinalIgnoreCase);
        // raw WAV key -> lab-displayed URL label pairing; keyed by the same normalised raw key as _wav
        private static readonly Dictionary<string, string> _url = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checked once without the lock and again inside it. It is set even when loading fails, so
        /// a failed read is not retried and the sets start empty.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Each accessor loads the file on first use before returning the set.
        /// </summary>
        public static HashSet<long> Midi
        {
            get { EnsureLoaded(); return _midi; }
        }

        public static HashSet<string> Wav
        {
            get { EnsureLoaded(); return _wav; }
        }

        // raw-key -> URL-label map surfaced to the Lab select screen for hydration
        public static Dictionary<string, string> Url
        {
            get { EnsureLoaded(); return _url; }
        }

        // ---- persistence helpers ------------------------------------------------

        private static string StatePath()
        {
            // tile_selection.json lives in the data folder (DataRoot)
            string dir = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "_state");
            // The _state folder is created on every call, for both reads and writes.
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "tile_selection.json");
        }

        /// <summary>
        /// With default serializer options the JSON keys are "Midi", "Wav" and "Url", matching the
        /// format shown above.
        /// </summary>
        private sealed class Dto
        {
            public List<long>   Midi { get; set; } = new();
            public List<string> Wav  { get; set; } = new();
            public Dictionary<string, string> Url { get; set; } = new();
        }

        // ---- load / save --------------------------------------------------------

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_gate)
            {
                if (_loaded) return;
                try
                {
                    string path = StatePath();
                    if (System.IO.File.Exists(path))
                    {
                        string json = System.IO.File.ReadAllText(path);
                        // A file holding JSON null yields a fresh Dto, which leaves all three
                        // collections empty.
                        Dto dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(json) ?? new Dto();
                        _midi.Clear();
                        foreach (var h in dto.Midi) _midi.Add(h);
                        // normalise each key via DataRoot.FixPath; falls back to the raw string on any exception
                        _wav.Clear();
                        // srcCount counts non-blank inputs. Example: "C:\A.wav" and "c:\a.wav"
                        // give a srcCount of 2 but one set entry, and the difference is logged.
                        int srcCount = 0;
                        foreach (var p in dto.Wav)
                        {
                            if (string.IsNullOrWhiteSpace(p)) continue;
                            srcCount++;
                            string normalised;
                            try { normalised = FENVETIA.Core.Config.DataRoot.FixPath(p); }
                            catch { normalised = p; }
                            // A blank normalised value is dropped after counting, which also
                            // lowers the set size compared with srcCount.
                            if (string.IsNullOrWhiteSpace(normalised)) continue;
                            _wav.Add(normalised);
                        }
                        if (srcCount != _wav.Count)
                            FENVETIA.Core.Utils.Logger.Log($"[TileSelectionStore] WAV keys normalised: {srcCount} -> {_wav.Count} (mixed-key duplicates collapsed).");
                        // URL keys are not passed through FixPath; blank keys are dropped and null
                        // labels are stored as "".
                        _url.Clear();
                        foreach (var kv in dto.Url)
                        {
                            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                            _url[kv.Key] = kv.Value ?? "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.Log("[TileSelectionStore] load failed: " + ex.Message);
                }
                // Set outside the try, so both successful and failed loads mark the store as
                // loaded.
                _loaded = true;
            }
        }

        public static void Save()
        {
            // Loading first keeps a Save that runs before any property access from overwriting the
            // file with empty sets.
            EnsureLoaded();
            lock (_gate)
            {
                try
                {
                    // Copies are taken under the gate, so the written file is a consistent
                    // snapshot of all three collections.
                    var dto = new Dto
                    {
                        Midi = new List<long>(_midi),
                        Wav  = new List<string>(_wav),
                        Url  = new Dictionary<string, string>(_url, StringComparer.OrdinalIgnoreCase)
                    };
                    string path = StatePath();
                    string json = System.Text.Json.JsonSerializer.Serialize(dto,
                                      new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    // The whole file is overwritten; on failure only a log line is written and the
                    // in-memory sets are kept.
                    System.IO.File.WriteAllText(path, json);
                }
                catch (Exception ex)
                {
                    Utils.Logger.Log("[TileSelectionStore] save failed: " + ex.Message);
                }
            }
        }

        public static void ClearAll()
        {
            EnsureLoaded();
            lock (_gate)
            {
                _midi.Clear();
                _wav.Clear();
                _url.Clear();
            }
            // Save takes the gate again on its own after this lock has been released.
            Save();
        }
    }
}
