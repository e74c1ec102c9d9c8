/*
 * Keeps named AudioTileSettings presets in a single JSON store file that each operation reads and
 * rewrites whole. LoadAll, Save and Delete take one static lock, and the ...Locked helpers expect
 * the caller to hold it already. Reads for display swallow errors and return empty results, while
 * Save and Delete report failure as false. Writes go through a temp file that is then swapped in
 * for the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using Newtonsoft.Json;

namespace FENVETIA.Core.Services;

/// <summary>
/// Named studio presets, stored as JSON under AppData\CIMAdb\presets.json.
/// Presets hold only AudioTileSettings.
/// </summary>
public static class AudioStudioPresets
{
    /// <summary>
    /// Serialises store access across threads in this process only; it has no effect on other
    /// processes using the same file.
    /// </summary>
    private static readonly object _gate = new();

    public sealed class Preset
    {
        public string Name { get; set; } = "";
        public string Note { get; set; } = "";
        public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
        public AudioTileSettings Settings { get; set; } = new AudioTileSettings();
    }

    private sealed class Store
    {
        public int Version { get; set; } = 1;
        public List<Preset> Presets { get; set; } = new();
    }

    public static string StorePath => System.IO.Path.Combine(AppPaths.AppData, "CIMAdb", "presets.json");

    public static List<Preset> LoadAll()
    {
        lock (_gate)
        {
            try
            {
                if (!System.IO.File.Exists(StorePath)) return new List<Preset>();
                var st = JsonConvert.DeserializeObject<Store>(System.IO.File.ReadAllText(StorePath)) ?? new Store();
                // Entries with a blank name or null settings are dropped, and the rest are sorted
                // by name ignoring case; any read or parse failure gives an empty list.
                return st.Presets
                    .Where(p => !string.IsNullOrWhiteSpace(p.Name) && p.Settings != null)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { return new List<Preset>(); }
        }
    }

    /// <summary>
    /// Each call re-reads the file, so Names and Get never return cached data.
    /// </summary>
    public static List<string> Names() => LoadAll().Select(p => p.Name).ToList();

    public static Preset Get(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return LoadAll().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool Save(string name, AudioTileSettings settings, string note = "")
    {
        if (string.IsNullOrWhiteSpace(name) || settings == null) return false;
        lock (_gate)
        {
            try
            {
                var st = ReadStoreLocked();
                // Saving under an existing name in any casing replaces that preset; the new entry
                // takes the trimmed name and a Clone of the settings.
                st.Presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                st.Presets.Add(new Preset
                {
                    Name = name.Trim(),
                    Note = note ?? "",
                    SavedUtc = DateTime.UtcNow,
                    Settings = settings.Clone()
                });
                return WriteStoreLocked(st);
            }
            catch { return false; }
        }
    }

    public static bool Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        lock (_gate)
        {
            try
            {
                var st = ReadStoreLocked();
                // When no preset has that name, this returns false without rewriting the file.
                if (st.Presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
                    return false;
                return WriteStoreLocked(st);
            }
            catch { return false; }
        }
    }

    private static Store ReadStoreLocked()
    {
        // Because this throws on a malformed file, Save and Delete return false rather than
        // overwriting a store they could not parse.
        if (!System.IO.File.Exists(StorePath)) return new Store();
        // A missing file reads as an empty store; an unreadable or malformed file throws.
        return JsonConvert.DeserializeObject<Store>(System.IO.File.ReadAllText(StorePath)) ?? new Store();
    }

    private static bool WriteStoreLocked(Store store)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(StorePath);
            System.IO.Directory.CreateDirectory(dir);
            var json = JsonConvert.SerializeObject(store, Formatting.Indented);
            // Write to a temp file beside the store, then replace it in one step.
            var tmp = StorePath + ".tmp";
            System.IO.File.WriteAllText(tmp, json);
            // File.Replace needs an existing destination, so the first write moves the temp file
            // into place instead.
            if (System.IO.File.Exists(StorePath)) System.IO.File.Replace(tmp, StorePath, null);
            else System.IO.File.Move(tmp, StorePath);
            return true;
        }
        catch
        {
            // Deleting the leftover temp file is best effort; if it fails, that error is ignored
            // and the method still returns false.
            try { var tmp = StorePath + ".tmp"; if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
            return false;
        }
    }
}
