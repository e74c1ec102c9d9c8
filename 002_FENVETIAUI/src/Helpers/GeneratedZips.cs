using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Specialized;
using System.Windows;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Helpers;

/// <summary>
/// Zips a generated PDF / RTF / TXT export into its own Generated_* folder and
/// puts the zip on the clipboard as a FILE, so it pastes straight into e-mail as
/// an attachment. The zip is named after the classification (&lt;Classification&gt;.zip).
/// </summary>
public static class GeneratedZips
{
    /// <summary>The folder one format's zips live in, e.g. "Generated_PDF".</summary>
    public static string FolderFor(string format)
    {
        // With MediaVault active, the zips go to its work folder instead of Data\.
        if (!FENVETIA.Core.Security.MediaVault.Active)
            return Path.Combine(DataRoot.Path, "Generated_" + format.ToUpperInvariant());
        return FENVETIA.Core.Security.MediaVault.WorkDir(
            Path.Combine(DataRoot.Path, "Generated_" + format.ToUpperInvariant()),
            "Generated_" + format.ToUpperInvariant());
    }

    /// <summary>Strip characters Windows will not allow in a file name.</summary>
    private static string CleanName(string classification)
    {
        // Splitting on invalid characters and joining the pieces removes those characters, e.g.
        // "A/B:C" becomes "ABC". Blank or all-invalid names become "UNNAMED". Names that differ
        // only in stripped characters share one zip and overwrite each other.
        string clean = string.Concat((classification ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
        return string.IsNullOrEmpty(clean) ? "UNNAMED" : clean;
    }

    /// <summary>
    /// Zip the generated file/folder as &lt;Classification&gt;.zip in the format's
    /// own folder (overwriting a previous batch of the same name). Returns the
    /// full path of the zip, or null if there was nothing to zip / it failed.
    /// </summary>
    public static string? ZipExport(string format, string classification, string sourcePath)
    {
        try
        {
            string dir = FolderFor(format);
            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, CleanName(classification) + ".zip");
            // Both ZipFile.CreateFromDirectory and ZipFile.Open in Create mode refuse an existing
            // file, so the previous zip of the same name is deleted first.
            if (File.Exists(zip)) File.Delete(zip);

            // A directory source is checked first. Its contents become entries relative to it,
            // without the folder itself as a top-level entry.
            if (Directory.Exists(sourcePath))
            {
                ZipFile.CreateFromDirectory(sourcePath, zip);
            }
            else if (File.Exists(sourcePath))
            {
                // MediaVault: the entry is read from the source's plain path and
                // named after the source file.
                using var za = ZipFile.Open(zip, ZipArchiveMode.Create);
                za.CreateEntryFromFile(FENVETIA.Core.Security.MediaVault.PlainPath(sourcePath), Path.GetFileName(sourcePath), CompressionLevel.Optimal);
            }
            else
            {
                // The source is neither a folder nor a file, so no zip is created and null is
                // returned. Any previous zip of this name has already been deleted by this point.
                Logger.Log("[GeneratedZips] source missing: " + sourcePath);
                return null;
            }

            Logger.Log($"[PAGESYNC] GEN-ZIP: {format} '{classification}' → {zip}");
            return zip;
        }
        catch (Exception ex)
        {
            Logger.Log("[GeneratedZips] zip failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Zip file names in a format's folder, newest first.</summary>
    public static List<string> List(string format)
    {
        try
        {
            string dir = FolderFor(format);
            if (!Directory.Exists(dir)) return new List<string>();
            // Returns names only, newest write first. Callers pass a name back to CopyToClipboard,
            // which rejoins it with the same folder.
            return Directory.GetFiles(dir, "*.zip")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(Path.GetFileName)
                .Where(n => n != null)
                .Select(n => n!)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Put the zip on the Windows clipboard as a FILE (CF_HDROP). Paste
    /// destinations that accept a file drop (mail clients, word processors,
    /// Explorer) then get the .zip itself as an attachment.
    /// </summary>
    public static string CopyToClipboard(string format, string zipFileName)
    {
        try
        {
            string path = Path.Combine(FolderFor(format), zipFileName);
            // The listed zip may have been replaced or removed since it was listed. Every outcome
            // comes back as a user-facing message rather than an exception.
            if (!File.Exists(path)) return "zip no longer exists - regenerate the page";
            // Going through ClipboardSafe gives the busy-clipboard retry and records the copy as
            // our own.
            if (!Helpers.ClipboardSafe.TrySetFileDropList(new StringCollection { path }))
                return "clipboard busy (held by another app) - try again";
            Logger.Log("[PAGESYNC] GEN-ZIP: copied '" + zipFileName + "' to clipboard as a file");
            return "copied " + zipFileName + " - paste it as an e-mail attachment";
        }
        catch (Exception ex)
        {
            Logger.Log("[GeneratedZips] copy failed: " + ex.Message);
            return "copy failed - see log";
        }
    }
}
