using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Small UI choices kept between runs as key/value strings in &lt;datastore&gt;\ui_settings.json.
    /// Get returns null for a key never set.
    /// </summary>
    public static class UiSettings
    {
        /// <summary>
        /// One lock covers both the cached map and the file write, so two Set calls cannot
        /// interleave their writes or lose a key.
        /// </summary>
        private static readonly object _gate = new();
        private static Dictionary<string, string>? _values;

        private static string FilePath => Path.Combine(DataRoot.Path, "ui_settings.json");

        public static string? Get(string key)
        {
            lock (_gate)
                return Load().TryGetValue(key, out var v) ? v : null;
        }

        public static void Set(string key, string value)
        {
            lock (_gate)
            {
                var values = Load();
                values[key] = value;
                try
                {
                    Directory.CreateDirectory(DataRoot.Path);
                    // The whole map is rewritten on every Set, not just the changed key.
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { /* best-effort: the value still holds for this run */ }
            }
        }

        private static Dictionary<string, string> Load()
        {
            // The file is read once per run; edits made to it on disk afterwards are not seen
            // until restart.
            if (_values != null) return _values;
            try
            {
                // A missing or unreadable file starts empty.
                _values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch { _values = new(); }
            return _values;
        }
    }
}
