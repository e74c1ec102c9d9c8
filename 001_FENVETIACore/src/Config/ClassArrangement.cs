/*
 * Stores a user-chosen item order and a set of excluded items for each format and classification,
 * and applies them to lists. Entries live in a map that is loaded on first use from a JSON file
 * and written back through MediaVault. Get and Set share one lock, and Set rewrites the whole file
 * after each change. Apply takes a snapshot through Get, then filters and sorts the caller's list
 * outside the lock.
 */
namespace FENVETIA.Core.Config
{
   using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using FENVETIA.Core.Security;

    public static class ClassArrangement
    {
        private sealed class Entry
        {
            public List<string> Order { get; set; } = new();
            public List<string> Excluded { get; set; } = new();
        }

        private static Dictionary<string, Entry>? _map;

        private static bool _loadFailed;

        private static string FilePath => Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "class_arrangements.json");

        private static string KeyOf(string format, string classification)
        {
            // Format is trimmed and upper-cased, but classification is only trimmed, so (" wav ",
            // "Drums ") gives "WAV|Drums" and the case of the classification still tells keys
            // apart.
            return (format ?? "").Trim().ToUpperInvariant() + "|" + (classification ?? "").Trim();
        }

        private static void EnsureLoaded()
        {
            if (_map != null) return;
            try
            {
                if (File.Exists(FilePath))
                    _map = JsonSerializer.Deserialize<Dictionary<string, Entry>>(MediaVault.ReadAllText(FilePath))
                           ?? new Dictionary<string, Entry>();
                else
                    _map = new Dictionary<string, Entry>();
            }
            catch
            {
                // An unreadable file yields an empty map; the file is then left untouched and
                // changes are kept in memory only.
                _map = new Dictionary<string, Entry>();
                _loadFailed = true;
            }
        }

        private static void Persist()
        {
            if (_loadFailed) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Write errors are swallowed, and the in-memory map keeps the change for the rest
                // of this run.
                MediaVault.WriteAllText(FilePath, JsonSerializer.Serialize(_map, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        private static readonly object _lock = new();

        public static (List<string> Order, HashSet<string> Excluded) Get(string format, string classification)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Returns copies so callers cannot change the cached entry; exclusions match
                // without regard to case.
                if (_map!.TryGetValue(KeyOf(format, classification), out var e))
                    return (new List<string>(e.Order), new HashSet<string>(e.Excluded, StringComparer.OrdinalIgnoreCase));
                return (new List<string>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }
        }

        public static void Set(string format, string classification, IEnumerable<string>? order, IEnumerable<string>? excluded)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Replaces the whole entry; blank keys are dropped, and a null list is stored as
                // an empty one.
                _map![KeyOf(format, classification)] = new Entry
                {
                    Order = order?.Where(k => !string.IsNullOrWhiteSpace(k)).ToList() ?? new List<string>(),
                    Excluded = excluded?.Where(k => !string.IsNullOrWhiteSpace(k)).ToList() ?? new List<string>()
                };
                Persist();
            }
        }

        public static List<T> Apply<T>(string format, string classification, List<T> items, Func<T, string> keyOf)
        {
            var (order, excluded) = Get(format, classification);
            // A null key counts as an empty string, both here and when ranking.
            var filtered = items.Where(i => !excluded.Contains(keyOf(i) ?? "")).ToList();
            if (order.Count == 0) return filtered;

            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < order.Count; i++)
                if (!rank.ContainsKey(order[i])) rank[order[i]] = i;

            // OrderBy is stable, so items sharing a key keep their relative order. With order [b,
            // a] and items [a, c, b] the result is [b, a, c]; unranked items follow in their input
            // order.
            var ordered = filtered.Where(i => rank.ContainsKey(keyOf(i) ?? ""))
                                  .OrderBy(i => rank[keyOf(i) ?? ""])
                                  .ToList();
            var rest = filtered.Where(i => !rank.ContainsKey(keyOf(i) ?? "")).ToList();
            ordered.AddRange(rest);
            return ordered;
        }
    }
}
