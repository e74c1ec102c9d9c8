using System.IO;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Storage;

/// <summary>
/// Opens connections to the store database. When the database file is encrypted at rest
/// (StoreCrypto.IsDbEncrypted), the store key goes in as the connection's password, which
/// Microsoft.Data.Sqlite applies with PRAGMA key as it opens (SQLite3 Multiple Ciphers).
/// </summary>
public static class Db
{
    /// <summary>The store database file, fenvetia.db in the data folder.</summary>
    public static string StoreDbPath => Path.Combine(DataRoot.Path, "fenvetia.db");

    /// <summary>Loads the SQLite provider and creates or updates the store database and its schema.
    /// An encrypted file is left for the first open after the store is unlocked.</summary>
    public static void Init()
    {
        SQLitePCL.Batteries_V2.Init();
        Directory.CreateDirectory(DataRoot.Path);
        if (!StoreCrypto.IsDbEncrypted)
        {
            using (new Sqlite.FenvetiaDb()) { }
        }
    }

    /// <summary>Opens the connection, keyed with the store key when the database is encrypted.
    /// Callers never call Open themselves.</summary>
    public static void OpenKeyed(SqliteConnection conn)
    {
        if (StoreCrypto.IsDbEncrypted && StoreCrypto.IsUnlocked)
        {
            var csb = new SqliteConnectionStringBuilder(conn.ConnectionString);
            if (string.IsNullOrEmpty(csb.Password))
            {
                csb.Password = StoreCrypto.DekHex;
                conn.ConnectionString = csb.ToString();
            }
        }
        conn.Open();
    }

    /// <summary>Encrypts a plaintext database file in place under dekHex. A plaintext copy is kept
    /// as path + ".preencrypt.bak" until the caller has proved the whole pass.</summary>
    public static void EncryptPlaintextInPlace(string path, string dekHex)
    {
        SqliteConnection.ClearAllPools();
        if (File.Exists(path)) { File.Copy(path, path + ".preencrypt.bak", true); }
        Rekey(path, "", dekHex);
    }

    /// <summary>Decrypts a database file encrypted under dekHex back to plaintext, in place.</summary>
    public static void DecryptToPlaintextInPlace(string path, string dekHex)
    {
        SqliteConnection.ClearAllPools();
        Rekey(path, dekHex, "");
    }

    private static void Rekey(string path, string oldKey, string newKey)
    {
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, Password = oldKey };
        using (var conn = new SqliteConnection(csb.ToString()))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The cipher cannot rekey a database in WAL mode: fold the log in and leave WAL first.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT quote($k);";
            cmd.Parameters.AddWithValue("$k", newKey);
            string quoted = (string)cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            cmd.CommandText = "PRAGMA rekey = " + quoted + ";";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();
    }
}
