using System;
using System.IO;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Storage
{
    /// <summary>
    /// Writes a captured clip into the store: ClipboardStore/&lt;ext&gt;/&lt;UTC time stamp&gt;.&lt;ext&gt;,
    /// through MediaVault (sealed when store protection is on). The clip's metadata is not put in
    /// the file; the caller records it in the Clips row.
    /// </summary>
    public sealed class FileSaver
    {
        /// <summary>Returns the full path of the stored file.</summary>
        public string Save(byte[] bytes, string ext, string session, string category, string title, string tags, string importance, string comment)
        {
            ext = string.IsNullOrWhiteSpace(ext) ? "bin" : ext.Trim().TrimStart('.').ToLowerInvariant();
            string dir = Path.Combine(DataRoot.Path, "ClipboardStore", ext);
            Directory.CreateDirectory(dir);
            string stem = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            string path = Path.Combine(dir, stem + "." + ext);
            // Two saves in the same millisecond get _1, _2 ... rather than overwrite each other.
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(dir, $"{stem}_{n}.{ext}");
            MediaVault.WriteAllBytes(path, bytes ?? Array.Empty<byte>());
            return path;
        }
    }
}
