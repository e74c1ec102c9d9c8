using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Sibling metadata for a .mid file: YOUR pick of name + a CLASSIFICATION token, kept in
    /// a &lt;file&gt;.mid.meta.json beside the file. Nothing is written inside the .mid:
    /// a file not imported through this app simply has no metadata.
    /// Deleting the .meta.json restores exact defaults.
    /// </summary>
    public static class MidiMeta
    {
        /// <summary>
        /// "song.mid" gives "song.mid.meta.json".
        /// </summary>
        public static string MetaPath(string midiPath) => midiPath + ".meta.json";

        private static Dictionary<string, string> Read(string midiPath)
        {
            // Keys ignore case, so a stored "Class" is found as "class".
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string mp = MetaPath(midiPath);
                if (!File.Exists(mp))
                    return d;
                using var doc = JsonDocument.Parse(MediaVault.ReadAllText(mp));
                // Non-string values are skipped. The next Write serializes only this dictionary,
                // so they disappear from the file.
                foreach (var prop in doc.RootElement.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.String)
                        d[prop.Name] = prop.Value.GetString() ?? "";
            }
            catch { /* corrupt meta = treated as none */ }
            return d;
        }

        private static void Write(string midiPath, Dictionary<string, string> d)
        {
            // Any failure is swallowed; the caller cannot tell whether the write succeeded.
            try { MediaVault.WriteAllText(MetaPath(midiPath), JsonSerializer.Serialize(d)); }
            catch { /* meta is best-effort; never break the app */ }
        }

        /// <summary>CLASSIFICATION class (empty = none).</summary>
        public static string GetClass(string midiPath) => Read(midiPath).TryGetValue("class", out var v) ? v : "";
        /// <summary>Your friendly name override (empty = none; UI falls back to file name).</summary>
        public static string GetName(string midiPath) => Read(midiPath).TryGetValue("name", out var v) ? v : "";

        /// <summary>
        /// One shared file, kept in the datastore, holds the titles for all sessions.
        /// </summary>
        private static string CollectionsFile => System.IO.Path.Combine(DataRoot.Path, "ClipboardStore", "midi_collections.json");

        /// <summary>Folder-level title for an import session (key = folder path; value = title).</summary>
        public static string GetCollectionTitle(string session)
        {
            try
            {
                if (!File.Exists(CollectionsFile)) return "";
                using var doc = JsonDocument.Parse(MediaVault.ReadAllText(CollectionsFile));
                // TryGetProperty matches with exact case. A non-string value makes GetString
                // throw, which yields "".
                return doc.RootElement.TryGetProperty(session ?? "", out var e) ? (e.GetString() ?? "") : "";
            }
            catch { return ""; }
        }

        public static void SetCollectionTitle(string session, string title)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(session)) return;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // This is a read-modify-write of the shared file. Keys that differ only in case
                // collapse into one entry, and the later one wins.
                if (File.Exists(CollectionsFile))
                    using (var doc = JsonDocument.Parse(MediaVault.ReadAllText(CollectionsFile)))
                        foreach (var p in doc.RootElement.EnumerateObject())
                            if (p.Value.ValueKind == JsonValueKind.String) d[p.Name] = p.Value.GetString() ?? "";
                d[session] = title ?? "";
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CollectionsFile)!);
                MediaVault.WriteAllText(CollectionsFile, JsonSerializer.Serialize(d));
            }
            catch { /* best-effort */ }
        }

        /// <summary>Reads a generic metadata key ("" if absent).</summary>
        public static string GetValue(string midiPath, string key)
            => Read(midiPath).TryGetValue(key, out var v) ? v : "";

        /// <summary>Sets ONE generic metadata key (e.g. per-story metadata such as pan_story=1).
        /// Unlike Set(), this writes any key and never touches class/name.</summary>
        public static void SetValue(string midiPath, string key, string value)
        {
            // A blank path or key writes nothing; a null value is stored as "".
            if (string.IsNullOrWhiteSpace(midiPath) || string.IsNullOrWhiteSpace(key)) return;
            var d = Read(midiPath);
            d[key] = value ?? "";
            Write(midiPath, d);
        }

        /// <summary>Sets one or both fields (null = leave unchanged; empty class clears it; empty name is ignored).</summary>
        public static void Set(string midiPath, string? cls = null, string? name = null)
        {
            if (string.IsNullOrWhiteSpace(midiPath)) return;
            var d = Read(midiPath);
            // An empty class is stored as "", which GetClass reports as no class.
            if (cls != null) d["class"] = cls;
            if (name != null && name.Length > 0) d["name"] = name;   // name never cleared here
            Write(midiPath, d);
        }
    }
}
