using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FENVETIA.Core.Security;

/// <summary>
/// The file layer of the store. With store protection off every call passes straight through to
/// the file system. With it on (vault present and unlocked), files written here are sealed with
/// AES-GCM under StoreCrypto.MediaKey(), and reads give back the plain content. Reads recognise a
/// sealed file by its header, so plain and sealed files can sit side by side during a migration.
///
/// Sealed layout: "DRMV1\0" magic, 12-byte nonce, 16-byte tag, then the ciphertext, which is as
/// long as the plaintext.
/// </summary>
public static class MediaVault
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DRMV1\0");
    private const int NonceLen = 12, TagLen = 16;
    private static readonly int HeaderLen = Magic.Length + NonceLen + TagLen;

    private static byte[]? _key;
    private static bool _loaded;
    private static readonly object Gate = new();
    private static FileStream? _sessionLock;

    /// <summary>True while files written through the vault are sealed.</summary>
    public static bool Active { get { EnsureLoaded(); return _key != null; } }

    /// <summary>Reads the protection state and media key again (after unlock, enable or disable).</summary>
    public static void Refresh()
    {
        lock (Gate)
        {
            _key = StoreCrypto.IsEncryptionEnabled ? StoreCrypto.MediaKey() : null;
            _loaded = true;
        }
    }

    private static void EnsureLoaded()
    {
        if (!_loaded) { Refresh(); }
    }

    // ── Session work folders ─────────────────────────────────────────────
    private static string WorkBase => Path.Combine(Path.GetTempPath(), "FENVETIA_Work");

    /// <summary>This process's work folder, for plain copies that outside consumers read.</summary>
    public static string WorkRoot { get; } = Path.Combine(WorkBase, Environment.ProcessId + "_" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// The folder to put plain working files in. Protection off: plainDir itself. On: a folder of
    /// that name in this session's work root, removed when the session ends.
    /// </summary>
    public static string WorkDir(string plainDir, string name)
    {
        string dir = Active ? Path.Combine(EnsureWorkRoot(), name) : plainDir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string EnsureWorkRoot()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(WorkRoot);
            // The open lock file marks the session as live for SweepStaleSessions.
            _sessionLock ??= new FileStream(Path.Combine(WorkRoot, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        return WorkRoot;
    }

    /// <summary>Deletes this session's work folder (normal exit).</summary>
    public static void CleanupSession()
    {
        lock (Gate)
        {
            _sessionLock?.Dispose();
            _sessionLock = null;
        }
        if (Directory.Exists(WorkRoot)) { Directory.Delete(WorkRoot, true); }
    }

    /// <summary>Deletes the work folders of sessions that ended without cleaning up (crash, kill).</summary>
    public static void SweepStaleSessions()
    {
        if (!Directory.Exists(WorkBase)) { return; }
        foreach (string dir in Directory.GetDirectories(WorkBase))
        {
            if (string.Equals(dir, WorkRoot, StringComparison.OrdinalIgnoreCase)) { continue; }
            try
            {
                string lockFile = Path.Combine(dir, "session.lock");
                // A live session holds its lock file open, so opening it here throws and the
                // folder is kept.
                if (File.Exists(lockFile)) { using (new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                Directory.Delete(dir, true);
            }
            catch (Exception ex) { Utils.Logger.Log("[MediaVault] sweep skipped " + dir + ": " + ex.Message); }
        }
    }

    // ── Sealing ──────────────────────────────────────────────────────────
    private static byte[] Seal(byte[] key, byte[] plain)
    {
        var outBuf = new byte[HeaderLen + plain.Length];
        Magic.CopyTo(outBuf, 0);
        var nonce = outBuf.AsSpan(Magic.Length, NonceLen);
        RandomNumberGenerator.Fill(nonce);
        using var g = new AesGcm(key, TagLen);
        g.Encrypt(nonce, plain, outBuf.AsSpan(HeaderLen), outBuf.AsSpan(Magic.Length + NonceLen, TagLen));
        return outBuf;
    }

    private static bool HasMagic(ReadOnlySpan<byte> head) => head.Length >= HeaderLen && head[..Magic.Length].SequenceEqual(Magic);

    private static byte[] Open(string path, byte[] raw)
    {
        if (!HasMagic(raw)) { return raw; }
        EnsureLoaded();
        byte[] key = _key ?? StoreCrypto.MediaKey() ?? throw new IOException("Store is locked: cannot read sealed file " + path);
        var plain = new byte[raw.Length - HeaderLen];
        using var g = new AesGcm(key, TagLen);
        g.Decrypt(raw.AsSpan(Magic.Length, NonceLen), raw.AsSpan(HeaderLen), raw.AsSpan(Magic.Length + NonceLen, TagLen), plain);
        return plain;
    }

    /// <summary>True when the file on disk carries the sealed header.</summary>
    public static bool IsSealedFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[HeaderLen];
        return fs.ReadAtLeast(head, HeaderLen, false) == HeaderLen && HasMagic(head);
    }

    /// <summary>Length of the plain content (a sealed file is HeaderLen bytes longer on disk).</summary>
    public static long PlainLength(string path)
    {
        long len = new FileInfo(path).Length;
        return IsSealedFile(path) ? len - HeaderLen : len;
    }

    /// <summary>Counts the files under root still sealed, or that could not be read.</summary>
    public static int CountSealedOrUnreadable(string root)
    {
        int n = 0;
        foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try { if (IsSealedFile(f)) { n++; } }
            catch { n++; }
        }
        return n;
    }

    // ── File API ─────────────────────────────────────────────────────────
    public static byte[] ReadAllBytes(string path) => Open(path, File.ReadAllBytes(path));

    public static string ReadAllText(string path, Encoding? encoding = null)
    {
        using var r = new StreamReader(new MemoryStream(ReadAllBytes(path)), encoding ?? Encoding.UTF8, true);
        return r.ReadToEnd();
    }

    public static string[] ReadAllLines(string path, Encoding? encoding = null)
    {
        var lines = new List<string>();
        using var r = new StreamReader(new MemoryStream(ReadAllBytes(path)), encoding ?? Encoding.UTF8, true);
        string? line;
        while ((line = r.ReadLine()) != null) { lines.Add(line); }
        return lines.ToArray();
    }

    /// <summary>A read-only, seekable stream over the plain content.</summary>
    public static Stream OpenRead(string path)
        => IsSealedFile(path) ? new MemoryStream(ReadAllBytes(path), false) : File.OpenRead(path);

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        EnsureLoaded();
        byte[]? key = _key;
        File.WriteAllBytes(path, key is null ? bytes : Seal(key, bytes));
    }

    public static void WriteAllText(string path, string text, Encoding? encoding = null)
    {
        // File.WriteAllText writes UTF-8 without a BOM when no encoding is given.
        Encoding enc = encoding ?? new UTF8Encoding(false);
        byte[] body = enc.GetBytes(text ?? "");
        WriteAllBytes(path, [.. enc.GetPreamble(), .. body]);
    }

    public static void WriteAllLines(string path, IEnumerable<string> lines, Encoding? encoding = null)
    {
        var sb = new StringBuilder();
        foreach (string l in lines) { sb.Append(l).Append(Environment.NewLine); }
        WriteAllText(path, sb.ToString(), encoding);
    }

    /// <summary>Copies an outside file into the store (sealed when protection is on).</summary>
    public static void CopyIn(string source, string dest, bool overwrite = false)
    {
        if (!Active) { File.Copy(source, dest, overwrite); return; }
        if (!overwrite && File.Exists(dest)) { throw new IOException("The file '" + dest + "' already exists."); }
        WriteAllBytes(dest, ReadAllBytes(source));
    }

    /// <summary>Copies a stored file out of the store as plain content.</summary>
    public static void CopyOut(string source, string dest, bool overwrite = false)
    {
        if (!IsSealedFile(source)) { File.Copy(source, dest, overwrite); return; }
        if (!overwrite && File.Exists(dest)) { throw new IOException("The file '" + dest + "' already exists."); }
        File.WriteAllBytes(dest, ReadAllBytes(source));
    }

    /// <summary>
    /// A path whose file holds the plain content, for consumers that open files themselves. A plain
    /// file is its own answer; a sealed one is decrypted, under its own name, into the work root.
    /// </summary>
    public static string PlainPath(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || !IsSealedFile(path)) { return path; }
        string full = Path.GetFullPath(path);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant())))[..16];
        string dir = Path.Combine(EnsureWorkRoot(), "plain", hash);
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, Path.GetFileName(full));
        if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(full))
        {
            File.WriteAllBytes(target, ReadAllBytes(full));
        }
        return target;
    }

    public static List<string> PlainPaths(IEnumerable<string> paths) => paths.Select(PlainPath).ToList();
}
