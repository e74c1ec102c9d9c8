using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Stores and retrieves friendly display names for saved clips (videos/images/gifs/etc).
    /// This version stores data directly inside the current ClipboardStore directory.
    /// </summary>
    public static class DisplayNameMap
    {
        private static readonly object _gate = new();
        /// <summary>
        /// Keys ignore case and are either full saved paths or bare file names left from older
        /// entries.
        /// </summary>
        private static Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded = false;
        private static string? _loadedPath;

        /// <summary>
        /// Always reflect the latest ClipboardStore path dynamically
        /// </summary>
        private static string RootDir
        {
            get
            {
                _ = AppPaths.AppData; // ensure migration logic is run
                // The root is recomputed on every access. The map is read again whenever the
                // root changes, so entries always match the store that Save writes to.
                return Path.Combine(DataRoot.Path, "ClipboardStore");
            }
        }

        private static string MapPath => Path.Combine(RootDir, "display_name_map.json");

        private static void EnsureLoaded()
        {
            // This check runs without the lock for speed, and it is repeated inside the lock
            // before loading.
            if (_loaded && string.Equals(_loadedPath, MapPath, StringComparison.OrdinalIgnoreCase))
                return;

            lock (_gate)
            {
                var path = MapPath;
                if (_loaded && string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
                    return;

                try
                {
                    _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Always use the current ClipboardStore path
                    Directory.CreateDirectory(RootDir);
                    if (File.Exists(path))
                    {
                        var json = FENVETIA.Core.Security.MediaVault.ReadAllText(path);
                        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        _map = dict != null
                            ? new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase)
                            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    // An unreadable or malformed file gives an empty map that is not marked
                    // loaded, so it is read again later and Save does not write over the file.
                    _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _loaded = false;
                    return;
                }

                _loadedPath = path;
                _loaded = true;
            }
        }

        private static void Save()
        {
            // Callers already hold _gate, so this re-entry is allowed by Monitor's re-entrancy.
            lock (_gate)
            {
                if (!_loaded)
                    return;

                try
                {
                    Directory.CreateDirectory(RootDir);
                    var json = JsonSerializer.Serialize(_map, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                    FENVETIA.Core.Security.MediaVault.WriteAllText(MapPath, json);
                }
                catch
                {
                    // swallow errors silently — non-fatal
                }
            }
        }

        /// <summary>
        /// Retrieve the stored display name for a saved clip.
        /// </summary>
        public static string? Get(string savedFullPath)
        {
            if (string.IsNullOrWhiteSpace(savedFullPath))
                return null;

            EnsureLoaded();

            lock (_gate)
            {
                // Try exact path first
                if (_map.TryGetValue(savedFullPath, out var name))
                    return name;

                // Fallback for migration if file was moved between ClipboardStores
                try
                {
                    // A name stored under the bare file name moves to the full-path key and is
                    // saved at once, so each entry migrates only once.
                    var fileName = Path.GetFileName(savedFullPath);
                    if (!string.IsNullOrWhiteSpace(fileName) && _map.TryGetValue(fileName, out var fallback))
                    {
                        FENVETIA.Core.Utils.Logger.Log($"DisplayNameMap: Migrating old entry from '{fileName}' to '{savedFullPath}'");
                        _map[savedFullPath] = fallback;
                        _map.Remove(fileName);
                        Save();
                        return fallback;
                    }
                }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// Set a display name for a saved clip.
        /// </summary>
        public static void Set(string savedFullPath, string friendlyName)
        {
            // Blank paths or names are ignored, so Set cannot clear an entry.
            if (string.IsNullOrWhiteSpace(savedFullPath) || string.IsNullOrWhiteSpace(friendlyName))
                return;

            EnsureLoaded();

            lock (_gate)
            {
                // This overwrites any earlier name, and every Set rewrites the whole file.
                _map[savedFullPath] = friendlyName;
                Save();
            }
        }
    }
}
