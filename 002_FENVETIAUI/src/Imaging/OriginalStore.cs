using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;

namespace FENVETIA.UI.Imaging
{
    /// <summary>
    /// The first, pre-edit copy of a stored picture (PNG, BMP, JPEG, GIF or SVG), kept when an edit
    /// overwrites the entry so Restore original can bring it back. The copy sits in
    /// DataRoot/Originals, named after the stored file's full path, byte for byte as the file stood
    /// on disk (a sealed file stays sealed).
    /// </summary>
    public static class OriginalStore
    {
        private static string OriginalPath(string file)
        {
            string full = Path.GetFullPath(file);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant())))[..16];
            return Path.Combine(DataRoot.Path, "Originals", hash + Path.GetExtension(full));
        }

        public static bool HasOriginal(string file) => File.Exists(OriginalPath(file));

        /// <summary>Keeps the file as it stands now, unless an original is kept already: the very
        /// first copy is never replaced.</summary>
        public static void KeepOriginal(string file)
        {
            string keep = OriginalPath(file);
            if (File.Exists(keep)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(keep));
            File.Copy(file, keep);
        }

        /// <summary>The kept original's plain bytes, or null when none is kept.</summary>
        public static byte[] ReadOriginal(string file)
        {
            string keep = OriginalPath(file);
            return File.Exists(keep) ? MediaVault.ReadAllBytes(keep) : null;
        }
    }
}
