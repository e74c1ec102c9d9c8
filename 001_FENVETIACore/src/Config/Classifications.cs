using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Named, format-keyed classification registry ("Other…" / "＋ Add…" everywhere).
    /// One JSON array per format at &lt;datastore&gt;/classifications_{FMT}.json ({FMT} ∈
    /// IMG,PDF,DOC,URL,MIDI,WAV,DATA,TXT,DXF). Each list starts with the constant NONE row,
    /// followed by whatever was stored on disk; nothing is written until a change is made.
    /// </summary>
    public static class Classifications
    {
        /// <summary>
        /// Reserved row shown first in every list. It is stripped on both load and save, so it
        /// never reaches the JSON file.
        /// </summary>
        public const string None = "NONE";
        private static readonly object _gate = new();
        // Formats whose stored file could not be read; their file is left untouched on save.
        private static readonly HashSet<string> _loadFailed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys ignore case, so "img" and "IMG" share one collection. StorePath upper-cases, so
        /// they also share one file.
        /// </summary>
        private static readonly Dictionary<string, ObservableCollection<string>> _byFormat =
            new(StringComparer.OrdinalIgnoreCase);

        private static string StorePath(string fmt) =>
            Path.Combine(DataRoot.Path, $"classifications_{fmt.ToUpperInvariant()}.json");

        public static ObservableCollection<string> For(string fmt)
        {
            lock (_gate)
            {
                // The first call for a format loads from disk. Later calls return the same
                // collection instance, so bound views see Add, Move and Remove directly.
                if (!_byFormat.TryGetValue(fmt, out var c))
                {
                    c = new ObservableCollection<string>(LoadFromDisk(fmt));
                    // LoadFromDisk has already filtered out NONE, so it appears exactly once, at
                    // index 0.
                    c.Insert(0, None); // constant; never persisted
                    _byFormat[fmt] = c;
                }
                return c;
            }
        }

        public static bool Contains(string fmt, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // C# locks are re-entrant, so calling For while holding _gate does not deadlock.
            lock (_gate)
                return For(fmt).Any(x => string.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds (case-insensitive de-dup) and persists. Returns the canonical name.</summary>
        public static string Add(string fmt, string name)
        {
            name = (name ?? "").Trim();
            // Blank input and any casing of NONE return None without touching the list or the
            // file.
            if (name.Length == 0 || string.Equals(name, None, StringComparison.OrdinalIgnoreCase)) return None;
            lock (_gate)
            {
                var c = For(fmt);
                var hit = c.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                // An existing row wins, with its stored casing: adding "photos" when "Photos"
                // exists returns "Photos" and writes nothing.
                if (hit != null) return hit;
                c.Add(name);
                SaveToDisk(fmt, c);
                return name;
            }
        }

        /// <summary>
        /// Moves a custom row up/down within its format's list and persists
        /// (the registry is re-orderable, not alphabetical). The constant NONE row is pinned at
        /// index 0 and can neither be moved nor crossed; unknown names change
        /// nothing. Returns whether the order actually changed.
        /// </summary>
        public static bool Move(string fmt, string name, int delta)
        {
            if (string.IsNullOrWhiteSpace(name) || delta == 0 || string.Equals(name, None, StringComparison.OrdinalIgnoreCase))
                return false;
            lock (_gate)
            {
                var c = For(fmt);
                int idx = -1;
                // The search starts at 1, so the pinned NONE row can never be the one moved.
                for (int i = 1; i < c.Count; i++)
                    if (string.Equals(c[i], name.Trim(), StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
                if (idx < 0) return false;
                // Clamps to [1, Count-1]. With [NONE, A, B, C], moving C by -5 gives max(3-5, 1) =
                // 1, producing [NONE, C, A, B]. Moving A by -1 clamps to 1 == idx, so it returns
                // false.
                int target = Math.Min(Math.Max(idx + delta, 1), c.Count - 1);
                if (target == idx) return false;
                c.Move(idx, target);
                SaveToDisk(fmt, c);
                return true;
            }
        }

        /// <summary>
        /// Removes a custom row from its format's list and persists.
        /// The constant NONE row cannot be removed. Returns whether anything was
        /// removed. Tags already using this classification are not changed here.
        /// </summary>
        public static bool Remove(string fmt, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, None, StringComparison.OrdinalIgnoreCase))
                return false;
            lock (_gate)
            {
                var c = For(fmt);
                var hit = c.FirstOrDefault(x => string.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (hit == null) return false;
                // Removes the stored instance found above, so the input's casing does not matter.
                c.Remove(hit);
                SaveToDisk(fmt, c);
                return true;
            }
        }

        private static List<string> LoadFromDisk(string fmt)
        {
            try
            {
                string p = StorePath(fmt);
                // Fall back to the legacy URL classification file while the
                // per-format file does not exist yet.
                if (!File.Exists(p) && string.Equals(fmt, "URL", StringComparison.OrdinalIgnoreCase))
                {
                    string legacy = Path.Combine(DataRoot.Path, "url_classifications.json");
                    if (File.Exists(legacy)) p = legacy;
                }
                if (!File.Exists(p)) return new();
                // Drops blank entries, any stored NONE, and case-insensitive duplicates; the first
                // occurrence keeps its order.
                return (JsonSerializer.Deserialize<List<string>>(MediaVault.ReadAllText(p)) ?? new())
                    .Where(x => !string.IsNullOrWhiteSpace(x) && !string.Equals(x, None, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { _loadFailed.Add(fmt); return new(); } // never break the shell
        }

        private static void SaveToDisk(string fmt, IEnumerable<string> items)
        {
            if (_loadFailed.Contains(fmt)) return;
            try
            {
                Directory.CreateDirectory(DataRoot.Path);
                // The file holds only custom rows, in their current order.
                var list = items.Where(x => !string.Equals(x, None, StringComparison.OrdinalIgnoreCase)).ToList();
                MediaVault.WriteAllText(StorePath(fmt),
                    JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* best-effort */ }
        }
    }
}
