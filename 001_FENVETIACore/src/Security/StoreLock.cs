/*
 * Keeps a PBKDF2 passphrase hash and a machine fingerprint in a JSON file under the data root, and
 * treats a record with a non-empty Hash as protection being on. Every member reads the file again
 * through Load, so no state is held in memory between calls. A missing or unreadable file reads as
 * null, which makes protection look off and the binding look valid. EnableProtection writes a
 * fresh record over any earlier one, and RebindToThisMachine replaces only the machine fields and
 * keeps the passphrase hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Security;

/// <summary>
/// Store protection: a PBKDF2-SHA256 passphrase hash plus a binding to the machine the
/// store was set up on, kept in store_lock.json.
/// </summary>
public static class StoreLock
{
    private static string FilePath => Path.Combine(DataRoot.Path, "store_lock.json");

    /// <summary>
    /// Only a SHA-256 digest of the prefixed equipment pass is stored. A null pass becomes an empty
    /// string, so the prefix alone is hashed.
    /// </summary>
    private static string CurrentMachineHash()
    {
        string equipment = DeviceIdentity.GenerateEquipmentPass() ?? "";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("FENVETIA.StoreLock|" + equipment)));
    }

    /// <summary>
    /// Read and parse errors are logged and return null, the same result as a missing file.
    /// </summary>
    private static LockRecord? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<LockRecord>(File.ReadAllText(FilePath)) : null; }
        catch (Exception ex) { Utils.Logger.Log("[StoreLock] load failed: " + ex.Message); return null; }
    }

    private static void Save(LockRecord rec)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(rec, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A null passphrase is derived as an empty string. The output is always 32 bytes.
    /// </summary>
    private static byte[] Derive(string passphrase, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase ?? ""), salt, iterations, HashAlgorithmName.SHA256, 32);

    public static bool IsProtectionEnabled
    {
        get
        {
            LockRecord? rec = Load();
            return rec != null && rec.Hash.Length > 0;
        }
    }

    /// <summary>True when protection is off, or the store is bound to this machine.</summary>
    public static bool IsBoundToThisMachine
    {
        get
        {
            LockRecord? rec = Load();
            // With no record or an empty hash, the store counts as bound, so unprotected stores
            // are never reported as foreign.
            if (rec is null || rec.Hash.Length == 0) { return true; }
            // Compares the bytes of the base64 text. Inputs of different lengths return false.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(rec.MachineHash),
                Encoding.UTF8.GetBytes(CurrentMachineHash()));
        }
    }

    public static string BoundMachineName => Load()?.MachineName ?? "";

    public static void EnableProtection(string passphrase)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        var rec = new LockRecord
        {
            Salt = Convert.ToBase64String(salt),
            Iterations = 200_000,
            Hash = Convert.ToBase64String(Derive(passphrase, salt, 200_000)),
            MachineHash = CurrentMachineHash(),
            MachineName = Environment.MachineName,
            BoundAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        };
        Save(rec);
        Utils.Logger.Log("[StoreLock] protection ENABLED, bound to '" + rec.MachineName + "'");
    }

    public static bool VerifyPassphrase(string passphrase)
    {
        LockRecord? rec = Load();
        // Returns false while protection is off, so verification cannot pass without a stored
        // hash.
        if (rec is null || rec.Hash.Length == 0) { return false; }
        try
        {
            byte[] salt = Convert.FromBase64String(rec.Salt);
            byte[] expected = Convert.FromBase64String(rec.Hash);
            // A zero or negative stored count falls back to 200000, the count EnableProtection
            // writes.
            byte[] actual = Derive(passphrase, salt, rec.Iterations <= 0 ? 200_000 : rec.Iterations);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    public static void RebindToThisMachine()
    {
        LockRecord? rec = Load();
        // Does nothing without a record, so rebinding never turns protection on.
        if (rec is null) { return; }
        rec.MachineHash = CurrentMachineHash();
        rec.MachineName = Environment.MachineName;
        rec.BoundAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Save(rec);
        Utils.Logger.Log("[StoreLock] store RE-BOUND to '" + rec.MachineName + "'");
    }

    public static void DisableProtection()
    {
        try
        {
            // Once the file is gone, IsProtectionEnabled is false and IsBoundToThisMachine is
            // true.
            if (File.Exists(FilePath)) { File.Delete(FilePath); }
            Utils.Logger.Log("[StoreLock] protection DISABLED");
        }
        catch (Exception ex) { Utils.Logger.Log("[StoreLock] disable failed: " + ex.Message); }
    }

    private sealed class LockRecord
    {
        public string MachineHash { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        /// <summary>
        /// This default applies when the JSON omits the field and matches the count
        /// EnableProtection uses.
        /// </summary>
        public int Iterations { get; set; } = 200_000;
        public string BoundAt { get; set; } = "";
    }
}
