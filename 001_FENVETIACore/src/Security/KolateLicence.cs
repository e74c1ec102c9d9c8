namespace FENVETIA.Core.Security;

using FENVETIA.Core.Security;
using System;
using System.IO;

/// <summary>KOLATE 2 licence checks for the running program — the public key
/// is carried as an embedded resource.</summary>
public static class KolateLicence
{
    /// <summary>Embedded resource carrying the public half of the licence key.</summary>
    public const string ResourceName = "Kolate.LicencePublicKey.xml";

    /// <summary>
    /// The first read is cached, including an empty result, so a missing resource is looked up only
    /// once.
    /// </summary>
    private static string? _publicKeyXml;

    /// <summary>The public key, or "" when this build has none built in.</summary>
    public static string PublicKeyXml
    {
        get
        {
            if (_publicKeyXml != null) return _publicKeyXml;
            string x = "";
            try
            {
                using var s = typeof(KolateLicence).Assembly.GetManifestResourceStream(ResourceName);
                if (s != null) { using var r = new StreamReader(s); x = r.ReadToEnd().Trim(); }
            }
            catch { x = ""; }
            _publicKeyXml = x;
            return x;
        }
    }

    /// <summary>True when this build has a licence key built in.</summary>
    public static bool HasPublicKey => PublicKeyXml.Length > 0;

    /// <summary>The machine string a licence must carry for this computer: the
    /// mask followed by the pattern, trimmed and upper-cased.</summary>
    public static string MachineFor(string mask, string pattern)
        => (mask + pattern).Trim().ToUpperInvariant();

    /// <summary>This computer's machine identity, derived after loading the
    /// pattern file. May throw when it cannot be derived.</summary>
    public static string ThisMachine()
    {
        try
        {
            // A failed pattern load is ignored here; the call below decides whether an exception
            // escapes.
            OnlineGatingCodec.LoadPatternFile(null);
        }
        catch { }
        var (mask, pattern) = OnlineGatingCodec.DeriveMaskAndPatternsFromUuid(null, 'J');
        return MachineFor(mask, pattern);
    }

    /// <summary>Checks a pasted code against this computer and the given user id.</summary>
    public static bool CheckForThisComputer(string? text, string? userId, out LicenceInfo? info, out string reason)
    {
        string machine;
        try
        {
            // A failure to derive the identity comes back as a false result with a reason, not as
            // an exception.
            machine = ThisMachine();
        }
        catch (Exception ex)
        {
            info = null;
            reason = "This computer's identity could not be read: " + ex.Message;
            return false;
        }
        return Check(text, PublicKeyXml, userId, machine, out info, out reason);
    }

    /// <summary>Full check of a licence: the signature
    /// (<see cref="LicenceCodec.Verify" />), plus that the licence was issued
    /// for this User Id and this machine.</summary>
    public static bool Check(string? text, string publicKeyXml, string? userId, string machine,
        out LicenceInfo? info, out string reason)
    {
        info = null;
        // The signature is checked first, so the user and machine fields are compared only after
        // they are known to be signed.
        if (!LicenceCodec.Verify(text, publicKeyXml, out info, out reason)) return false;
        // Both fields are compared trimmed, upper-cased and ordinal, so case and surrounding
        // spaces never cause a mismatch. A null user id matches only an empty one.
        string u = (userId ?? "").Trim().ToUpperInvariant();
        if (!string.Equals(info!.UserId.Trim().ToUpperInvariant(), u, StringComparison.Ordinal))
        { reason = "This licence was issued for another User Id (" + info.UserId + ")."; return false; }
        if (!string.Equals(info.Machine.Trim().ToUpperInvariant(), (machine ?? "").Trim().ToUpperInvariant(), StringComparison.Ordinal))
        { reason = "This licence was issued for another computer."; return false; }
        reason = "";
        return true;
    }
}
