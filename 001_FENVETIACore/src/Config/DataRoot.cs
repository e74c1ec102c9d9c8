using System.IO;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Single source of truth for where journal DATA lives (the datastore root).
    /// Resolves: pointer file (%AppData%\CIMAdb\dataroot.txt) if present and valid,
    /// otherwise default %AppData%\CIMAdb.
    /// </summary>
    public static class DataRoot
    {
        /// <summary>
        /// The static constructor runs before any DataRoot member is used, so the legacy folder is
        /// renamed before Path is first resolved.
        /// </summary>
        static DataRoot()
        {
            MigrateLegacyFolder();
        }

        /// <summary>
        /// Renames the legacy %AppData%\FENVETIA data root to %AppData%\CIMAdb once, so existing
        /// data is preserved. Idempotent: no-ops unless the legacy folder exists and the new
        /// one does not. Moving the folder also carries its pointer file along.
        /// Best-effort only: a file locked mid-move must never break startup.
        /// </summary>
        public static void MigrateLegacyFolder()
        {
            try
            {
                string roaming = AppPaths.AppData;
                string legacy = System.IO.Path.Combine(roaming, "FENVETIA");
                string current = System.IO.Path.Combine(roaming, "CIMAdb");
                // Moves only when the new folder is absent; if both exist, neither is touched.
                if (Directory.Exists(legacy) && !Directory.Exists(current))
                    Directory.Move(legacy, current);
            }
            catch { /* best-effort; never prevent startup */ }
        }

        /// <summary>
        /// Remap a stored journal path that no longer resolves after a path change
        /// (e.g. the legacy %AppData%\FENVETIA datastore root moved to CIMAdb).
        /// Works for files or folders: if <paramref name="path"/> exists, return it
        /// unchanged; otherwise, if it begins under the legacy root '&lt;AppData>\FENVETIA' (not
        /// CIMAdb), translate it to the same relative location under <see cref="Path"/>
        /// when that target exists. Never throws; returns the input untouched if nothing matches.
        /// </summary>
        public static string FixPath(string path)
        {
            // Null becomes ""; whitespace-only input is returned as is.
            if (string.IsNullOrWhiteSpace(path)) return path ?? "";
            try
            {
                if (File.Exists(path) || Directory.Exists(path)) return path; // already valid

                // The trailing separator keeps "<AppData>\CIMAdb\…" from matching the
                // "<AppData>\FENVETIA" prefix.
                string oldRoot = System.IO.Path.Combine(AppPaths.AppData, "FENVETIA") + System.IO.Path.DirectorySeparatorChar; // legacy root
                if (path.StartsWith(oldRoot, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "<AppData>\FENVETIA\ClipboardStore\a.mid" becomes
                    // "<Path>\ClipboardStore\a.mid", returned only if that target exists.
                    string candidate = System.IO.Path.Combine(Path, path.Substring(oldRoot.Length));
                    if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
                }

                // Fallback: re-anchor anything below a ClipboardStore folder under
                // the current Path.
                int marker = path.IndexOf("\\ClipboardStore\\", System.StringComparison.OrdinalIgnoreCase);
                // The marker uses backslashes only, so a path written with forward slashes does
                // not match here.
                if (marker >= 0)
                {
                    string relative = path.Substring(marker + "\\ClipboardStore\\".Length);
                    string candidate2 = System.IO.Path.Combine(Path, "ClipboardStore", relative);
                    if (File.Exists(candidate2) || Directory.Exists(candidate2)) return candidate2;
                }
            }
            catch { /* fall through and return the original */ }
            return path;
        }

        /// <summary>
        /// Where the pointer file lives: always under the default %AppData%\CIMAdb folder.
        /// </summary>
        public static string PointerFile =>
            System.IO.Path.Combine(AppPaths.AppData, "CIMAdb", "dataroot.txt");
        public static string DefaultPath =>
            System.IO.Path.Combine(AppPaths.AppData, "CIMAdb");

        static string? _cached;
        public static string Path
        {
            get
            {
                // Resolved once per process. SetPointer only rewrites the file, so the cached root
                // stays the same until restart.
                if (_cached != null) return _cached;
                try
                {
                    if (File.Exists(PointerFile))
                    {
                        // The pointer's contents are trimmed. If creating that folder throws,
                        // resolution falls through to the default root.
                        var p = File.ReadAllText(PointerFile).Trim();
                        if (!string.IsNullOrWhiteSpace(p))
                        {
                            Directory.CreateDirectory(p);
                            _cached = p;
                            return _cached;
                        }
                    }
                }
                catch { }
                _cached = DefaultPath;
                try { Directory.CreateDirectory(_cached); } catch { }
                return _cached;
            }
        }

        // Points every Path user in this process (including the running test child)
        // at a throwaway directory, so suites never touch the live datastore. In-memory
        // only: this process's pointer file is never written, and later processes
        // resolve the datastore from scratch and are unaffected.
        internal static void UseTestRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new System.ArgumentException("path required", nameof(path));
            Directory.CreateDirectory(path);
            _cached = path;
        }

        /// <summary>Sets the active root: null/empty → back to default; else points pointer at path (created if missing).</summary>
        public static void SetPointer(string? newRoot)
        {
            // The pointer always lives in the default folder, which is created even when the root
            // points elsewhere.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PointerFile)!);
            if (string.IsNullOrWhiteSpace(newRoot)) { if (File.Exists(PointerFile)) File.Delete(PointerFile); }
            else { Directory.CreateDirectory(newRoot); File.WriteAllText(PointerFile, newRoot.Trim()); }
        }
    }
}
