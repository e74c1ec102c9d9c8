using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Security;

/// <summary>
/// DB encryption-at-rest, key wrapping.
///
/// Data Encryption Key (DEK): AES-256, a single 32-byte secret. It NEVER touches disk in
/// the clear — only ever the encrypted "wraps" in store_vault.json.
///
/// Unlock: the passphrase is stretched with PBKDF2-SHA256 into a KEK, which unwraps the DEK.
/// Recovery: a one-time recovery key is generated at enable and stored only as a wrapped copy,
/// so it CAN be regenerated and wrong passphrase ≠ data loss.
///
/// Threat model: this protects against theft of the stored files. It does NOT protect against
/// someone with OS access while the store is unlocked — the DEK is held in RAM then.
/// </summary>
public static class StoreCrypto
{
    /// <summary>
    /// Lengths are in bytes. DekLen is also the PBKDF2 output length, so every KEK is an AES-256
    /// key, and the unlock paths reject any unwrapped key whose length differs from it.
    /// </summary>
    private const int DekLen = 32, SaltLen = 16, NonceLen = 12, TagLen = 16;
    /// <summary>
    /// This count is written into each vault, and unlock reads the stored value, so raising it only
    /// affects wraps sealed afterwards.
    /// </summary>
    private const int Iters = 200_000; // OWASP-order PBKDF2-SHA256 work factor

    private static byte[]? _dek;      // plaintext DEK — null while locked
    private static bool? _dbEncCache; // cached vault flag, see IsDbEncrypted

    // ── Vault file format ─────────────────────────────────────────────────
    private sealed class Wrap
    {
        public string Nonce { get; set; } = ""; // b64
        public string Ct { get; set; } = ""; // b64
        public string Tag { get; set; } = ""; // b64
    }

    private sealed class Vault
    {
        public string StoreId { get; set; } = "";
        public string Kdf { get; set; } = "PBKDF2-SHA256";
        public string Salt { get; set; } = ""; // b64
        /// <summary>
        /// The initializer also covers a vault JSON that lacks this field, which then derives with
        /// the current Iters.
        /// </summary>
        public int Iterations { get; set; } = Iters;
        public Wrap PassWrap { get; set; } = new();
        public string RecoverySalt { get; set; } = "";
        public Wrap RecoveryWrap { get; set; } = new();
        public bool DbEncrypted { get; set; }
        // True while an encryption-off request is outstanding (RequestDisable / CancelDisable).
        public bool PendingDisable { get; set; }
        // True once the media files have been encrypted under the media key.
        public bool MediaEncrypted { get; set; }
        public string CreatedUtc { get; set; } = "";
    }

    private static string VaultPath => Path.Combine(DataRoot.Path, "store_vault.json");

    // Per-machine unlock cache: one DPAPI-protected DEK file per store id.
    private static string CacheDir => Path.Combine(AppPaths.LocalAppData, "FENVETIA", "keycache");

    private static string CacheFile(string storeId) => Path.Combine(CacheDir, storeId + ".bin");

    public static bool IsUnlocked => _dek != null;

    /// <summary>True when encryption is on (vault present).</summary>
    public static bool IsEncryptionEnabled => File.Exists(VaultPath);

    /// <summary>
    /// The 32-byte DEK gives 64 lowercase hex characters. The result is empty while locked.
    /// </summary>
    public static string DekHex => _dek is null ? "" : Convert.ToHexString(_dek).ToLowerInvariant();

    /// <summary>True when the main database file itself is encrypted at rest.
    /// Read once, then cached.</summary>
    public static bool IsDbEncrypted
    {
        get
        {
            // Only the first read hits disk, and a missing or unreadable vault caches false.
            // EnableEncryption, MarkDbEncrypted and DisableEncryption are the only places that
            // update the cache, so other edits to the vault file are not seen.
            _dbEncCache ??= LoadVault() is { DbEncrypted: true };
            return _dbEncCache.Value;
        }
    }

    /// <summary>True after encryption-off was requested and not yet completed or cancelled.</summary>
    public static bool PendingDisable
    {
        get
        {
            Vault? v = LoadVault();
            return v is { PendingDisable: true };
        }
    }

    // ── Media vault ──────────────────────────────────────────────────────
    public static bool IsMediaEncrypted
    {
        get { Vault? v = LoadVault(); return v is { MediaEncrypted: true }; }
    }

    public static void MarkMediaEncrypted(bool on)
    {
        Vault? v = LoadVault();
        if (v is null) { return; }
        v.MediaEncrypted = on;
        SaveVault(v);
    }

    /// <summary>
    /// DPAPI needs the same entropy at Unprotect as at Protect. Changing this string makes every
    /// existing cache file unreadable and forces a passphrase or recovery unlock.
    /// </summary>
    private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("FENVETIA.StoreCrypto.v1");

    /// <summary>
    /// HKDF with a fixed info label turns the DEK into a separate key that can be derived again on
    /// every unlock. Changing the label or DekLen gives a different media key. The result is null
    /// while locked.
    /// </summary>
    internal static byte[]? MediaKey()
        => _dek is null ? null : HKDF.DeriveKey(HashAlgorithmName.SHA256, _dek, DekLen, info: Encoding.UTF8.GetBytes("Dratano.MediaVault.v1"));

    // ── Low-level JSON/AEAD helpers ───────────────────────────────────────
    private static Vault? LoadVault()
    {
        // A missing vault and a corrupt or unreadable one both come back as null, so callers
        // return as if no vault existed.
        try { return File.Exists(VaultPath) ? JsonSerializer.Deserialize<Vault>(File.ReadAllText(VaultPath)) : null; }
        catch (Exception ex) { Utils.Logger.Log("[StoreCrypto] vault load failed: " + ex.Message); return null; }
    }

    private static void SaveVault(Vault v)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(VaultPath)!);
        string json = JsonSerializer.Serialize(v, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(VaultPath, json);
    }

    // ── Crypto core ───────────────────────────────────────────────────────
    private static byte[] Kek(string secret, byte[] salt, int iters)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(secret ?? ""),
            salt,
            iters,
            HashAlgorithmName.SHA256,
            DekLen);

    private static Wrap Seal(byte[] key, byte[] plain)
    {
        // A fresh random nonce is drawn for every seal, because AES-GCM must never see the same
        // nonce twice under one key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        // GCM ciphertext is as long as the plaintext. A 32-byte DEK gives a 32-byte Ct plus a
        // separate 16-byte Tag.
        var ct = new byte[plain.Length];
        var tag = new byte[TagLen];
        using var g = new AesGcm(key);
        g.Encrypt(nonce, plain, ct, tag);
        return new Wrap { Nonce = Convert.ToBase64String(nonce), Ct = Convert.ToBase64String(ct), Tag = Convert.ToBase64String(tag) };
    }

    /// <summary>
    /// Bad base64, a wrong key and tampered data all end in null, so a wrong passphrase and a
    /// damaged wrap look the same to callers.
    /// </summary>
    private static byte[]? Unseal(byte[] key, Wrap w)
    {
        try
        {
            byte[] nonce = Convert.FromBase64String(w.Nonce), ct = Convert.FromBase64String(w.Ct), tag = Convert.FromBase64String(w.Tag);
            var plain = new byte[ct.Length];
            using var g = new AesGcm(key);
            g.Decrypt(nonce, ct, tag, plain);
            return plain;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unpadded base32 packs 5 bits per character. 20 bytes are 160 bits, which is exactly 32
    /// characters.
    /// </summary>
    private static string Base32(byte[] data)
    {
        const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            // The shift pushes old bits out of the int's high end. Only the low `bits` bits are
            // read, and there are never more than 12, so the loss is harmless.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(alpha[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // The 1 to 4 leftover bits are zero-filled on the right to form a final character. This
        // never happens for the 20-byte recovery input.
        if (bits > 0) { sb.Append(alpha[(buffer << (5 - bits)) & 31]); }
        return sb.ToString();
    }

    private static string NewRecoveryKey(out string normalized)
    {
        normalized = Base32(RandomNumberGenerator.GetBytes(20)); // 32 chars
        var sb = new StringBuilder();
        for (int i = 0; i < normalized.Length; i++)
        {
            // A dash goes before every 5th character, so 32 characters become 6 groups of 5 plus
            // one group of 2, 38 characters in all.
            if (i > 0 && i % 5 == 0) { sb.Append('-'); }
            sb.Append(normalized[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// This must reproduce exactly the `normalized` string that was fed to Kek at wrap time.
    /// Uppercasing and stripping dashes and whitespace restore it from the displayed form, and null
    /// input becomes empty.
    /// </summary>
    public static string NormalizeRecovery(string entered)
        => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((entered ?? "").ToUpperInvariant(), c => c != '-' && !char.IsWhiteSpace(c))));

    // ── Per-machine unlock cache ──────────────────────────────────────────
    /// <summary>
    /// Stores the DEK for THIS store_id bound to this machine+user via DPAPI.
    /// Presence of a valid cache entry == "this machine is trusted for the store",
    /// so the console unlocks here with zero prompt.
    /// </summary>
    public static void CacheOnThisMachine()
    {
        Vault? v = LoadVault();
        if (v is null || _dek is null) { return; }
        try
        {
            string dir = CacheDir;
            Directory.CreateDirectory(dir);
            // CurrentUser scope means only this Windows user on this machine can unprotect the
            // file. The file name carries StoreId, so a different vault never picks it up.
            byte[] protectedKey = ProtectedData.Protect(_dek, CacheEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(CacheFile(v.StoreId), protectedKey);
            Utils.Logger.Log("[StoreCrypto] key cached for this machine (DPAPI)");
        }
        catch (Exception ex) { Utils.Logger.Log("[StoreCrypto] cache failed: " + ex.Message); }
    }

    /// <summary>Try to unlock silently using the machine cache. True on success.</summary>
    public static bool TryUnlockFromMachineCache()
    {
        Vault? v = LoadVault();
        if (v is null) { return false; }
        try
        {
            string file = CacheFile(v.StoreId);
            if (!File.Exists(file)) { return false; }
            // A file written by another user or machine, or a corrupt file, throws here and ends
            // in false.
            byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(file), CacheEntropy, DataProtectionScope.CurrentUser);
            // A blob of the wrong length is never installed as the DEK.
            if (key.Length != DekLen) { return false; }
            _dek = key;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Remove this machine's cache (e.g. before a full DB folder move).</summary>
    public static void ClearMachineCache()
    {
        Vault? v = LoadVault();
        if (v is null) { return; }
        try
        {
            string file = CacheFile(v.StoreId);
            if (File.Exists(file)) { File.Delete(file); }
        }
        catch { }
    }

    // ── Public operations ─────────────────────────────────────────────────
    /// <summary>First-time enable: generate DEK, wrap under passphrase + a fresh recovery key.
    /// Returns the plaintext recovery key — SHOW IT ONCE to the operator, never store it.</summary>
    public static string EnableEncryption(string passphrase)
    {
        byte[] dek = RandomNumberGenerator.GetBytes(DekLen);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        byte[] rsalt = RandomNumberGenerator.GetBytes(SaltLen);
        string recoveryFormatted = NewRecoveryKey(out string normalized);

        var v = new Vault
        {
            StoreId = Guid.NewGuid().ToString("N"),
            Salt = Convert.ToBase64String(salt),
            Iterations = Iters,
            PassWrap = Seal(Kek(passphrase, salt, Iters), dek),
            RecoverySalt = Convert.ToBase64String(rsalt),
            RecoveryWrap = Seal(Kek(normalized, rsalt, Iters), dek),
            DbEncrypted = false, // flipped true only after the DB is actually re-encrypted
            CreatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"),
        };
        // The vault is saved before the DEK is kept in memory. If saving throws, the store stays
        // locked.
        SaveVault(v);
        _dek = dek;
        // This overrides any value cached from an earlier vault.
        _dbEncCache = false;
        Utils.Logger.Log("[StoreCrypto] vault created (encryption enabled)");
        return recoveryFormatted;
    }

    /// <summary>Unlock with the passphrase. True when the DEK was unwrapped.</summary>
    public static bool UnlockWithPassphrase(string passphrase)
    {
        Vault? v = LoadVault();
        if (v is null) { return false; }
        // A stored count of zero or less falls back to Iters.
        int iters = v.Iterations <= 0 ? Iters : v.Iterations;
        byte[]? dek = Unseal(Kek(passphrase, Convert.FromBase64String(v.Salt), iters), v.PassWrap);
        // On failure _dek is left as it was, so an already unlocked store stays unlocked.
        if (dek is null || dek.Length != DekLen) { return false; }
        _dek = dek;
        return true;
    }

    /// <summary>Unlock with the recovery key (dashes and whitespace ignored, case-insensitive).</summary>
    public static bool UnlockWithRecovery(string recoveryEntered)
    {
        Vault? v = LoadVault();
        // An empty RecoverySalt means there is no recovery wrap to try.
        if (v is null || string.IsNullOrEmpty(v.RecoverySalt)) { return false; }
        int iters = v.Iterations <= 0 ? Iters : v.Iterations;
        byte[]? dek = Unseal(Kek(NormalizeRecovery(recoveryEntered), Convert.FromBase64String(v.RecoverySalt), iters), v.RecoveryWrap);
        if (dek is null || dek.Length != DekLen) { return false; }
        _dek = dek;
        return true;
    }

    /// <summary>Re-wraps the unlocked DEK under a new passphrase. Requires the store to be unlocked.</summary>
    public static bool ChangePassphrase(string newPassphrase)
    {
        Vault? v = LoadVault();
        if (v is null || _dek is null) { return false; }
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        v.Salt = Convert.ToBase64String(salt);
        // Iterations is shared by both wraps. Enable also seals with Iters and regenerate seals
        // with the stored count, so resetting it here keeps a recovery wrap sealed with Iters
        // readable. Changing Iters therefore means sealing the recovery wrap again too.
        v.Iterations = Iters;
        v.PassWrap = Seal(Kek(newPassphrase, salt, Iters), _dek);
        // From here the old passphrase stops working. The recovery wrap is untouched, so the
        // recovery key still works.
        SaveVault(v);
        Utils.Logger.Log("[StoreCrypto] passphrase re-wrapped");
        return true;
    }

    /// <summary>Issues a new recovery key (the old one stops working). Returns null when locked.</summary>
    public static string? RegenerateRecoveryKey()
    {
        Vault? v = LoadVault();
        if (v is null || _dek is null) { return null; }
        byte[] rsalt = RandomNumberGenerator.GetBytes(SaltLen);
        string recoveryFormatted = NewRecoveryKey(out string normalized);
        v.RecoverySalt = Convert.ToBase64String(rsalt);
        v.RecoveryWrap = Seal(Kek(normalized, rsalt, v.Iterations <= 0 ? Iters : v.Iterations), _dek);
        // Once this is saved, the previous recovery key no longer unwraps the DEK.
        SaveVault(v);
        return recoveryFormatted;
    }

    /// <summary>Records whether the main database file is now encrypted at rest.</summary>
    public static void MarkDbEncrypted(bool on)
    {
        Vault? v = LoadVault();
        if (v is null) { return; }
        v.DbEncrypted = on;
        SaveVault(v);
        _dbEncCache = on;
    }

    public static void RequestDisable()
    {
        Vault? v = LoadVault();
        if (v is null) { return; }
        // This only records the request. Nothing here decrypts or deletes data.
        v.PendingDisable = true;
        SaveVault(v);
    }

    public static void CancelDisable()
    {
        Vault? v = LoadVault();
        if (v is null) { return; }
        v.PendingDisable = false;
        SaveVault(v);
    }

    /// <summary>Removes the machine cache and the vault, then locks.</summary>
    public static void DisableEncryption()
    {
        // This must run before the vault is deleted, because the cache file name comes from the
        // vault's StoreId.
        ClearMachineCache();
        try
        {
            if (File.Exists(VaultPath)) { File.Delete(VaultPath); }
        }
        catch (Exception ex) { Utils.Logger.Log("[StoreCrypto] disable failed: " + ex.Message); }

        Lock();
        // Resetting the cache makes the next IsDbEncrypted read see the missing vault and report
        // false.
        _dbEncCache = null;
        Utils.Logger.Log("[StoreCrypto] encryption disabled");
    }

    /// <summary>Wipes the DEK from memory.</summary>
    public static void Lock()
    {
        if (_dek != null)
        {
            // Only this array is zeroed. The DekHex string and the keys returned by MediaKey are
            // separate objects and stay as they are.
            Array.Clear(_dek, 0, _dek.Length);
            _dek = null;
        }
    }
}
