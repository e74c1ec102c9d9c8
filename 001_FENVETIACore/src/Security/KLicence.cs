// KOLATE 2 - licence codes: canonical text, signature and licence file format.
//
// Changing the canonical text invalidates every licence already issued.

using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FENVETIA.Core.Security
{
public sealed class LicenceInfo
{
    public string UserId = "";
    public string Machine = "";
    public string RegistrationId = "";
    public DateTime Issued = DateTime.MinValue;
    public string Email = "";
    // The canonical text a signature is over. Fixed, order-dependant, upper-cased ids.
    public string Canonical()
    {
        // Ids are trimmed and upper-cased and the date carries no time, so signer and verifier
        // build the same bytes. Pipes are removed from Email so it cannot add a field.
        return "KOLATE2|" + UserId.Trim().ToUpperInvariant() + "|" + Machine.Trim().ToUpperInvariant() + "|" +
            RegistrationId.Trim().ToUpperInvariant() + "|" + Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" +
            (Email ?? "").Trim().Replace("|", "");
    }
    // Reads a canonical text back: "KOLATE2|..." (null if malformed).
    public static LicenceInfo Parse(string canonical)
    {
        string[] p = (canonical ?? "").Split('|');
        // Exactly six fields are required, so a pipe inside any field makes parsing fail.
        if (p.Length != 6 || p[0] != "KOLATE2") return null;
        DateTime d;
        // The date must be exact yyyy-MM-dd in the invariant culture, the format Canonical writes.
        if (!DateTime.TryParseExact(p[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
        return new LicenceInfo { UserId = p[1], Machine = p[2], RegistrationId = p[3], Issued = d, Email = p[5] };
    }
}
public static class LicenceCodec
{
    public const string CodePrefix = "KOLATE2-LICENCE:";
    public const string FileBegin = "-----BEGIN KOLATE LICENCE-----";
    public const string FileEnd = "-----END KOLATE LICENCE-----";
    public const string FileExtension = ".kolatelic";
    public const int KeyBits = 3072;
    public const int SignatureChars = 512;
    // Canonical text and its RSA-PSS SHA-256 signature, base64url, after "KOLATE2-LICENCE:".
    public static string MakeCode(LicenceInfo info, string privateKeyXml)
    {
        byte[] canonical = Encoding.UTF8.GetBytes(info.Canonical());
        byte[] signature;
        using (RSA key = NewRsa())
        {
            key.FromXmlString(privateKeyXml);
            // Keys under 2048 bits are refused before anything is signed.
            if (key.KeySize < 2048) throw new CryptographicException("The signing key is too short.");
            // PSS padding is randomised, so signing the same info twice gives two different codes
            // that both verify.
            signature = key.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        // Base64url never contains '.', so the first dot always separates the canonical bytes from
        // the signature.
        return CodePrefix + B64Url(canonical) + "." + B64Url(signature);
    }
    // The licence file the issuer sends: a short note, then the block itself between the two
    // BEGIN/END lines - so it can be pasted (the block parses out), or opened from Kolate's Help
    // menu. 64 characters a line keeps it readable.
    public static string MakeFile(LicenceInfo info, string code)
    {
        StringBuilder s = new StringBuilder();
        s.Append("Kolate licence\r\n");
        s.Append("Open this file from Kolate: Help > Enter Pass Code > Open licence file.\r\n");
        s.Append("\r\n");
        s.Append("User Id:          " + info.UserId + "\r\n");
        s.Append("Registration Id:  " + info.RegistrationId + "\r\n");
        s.Append("Issued:           " + info.Issued.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) + "\r\n");
        if (!string.IsNullOrWhiteSpace(info.Email)) s.Append("Issued to:        " + info.Email + "\r\n");
        s.Append("\r\n");
        s.Append(FileBegin + "\r\n");
        // The code is split into 64-character lines; ExtractCode drops the line breaks again.
        for (int i = 0; i < code.Length; i += 64) s.Append(code.Substring(i, Math.Min(64, code.Length - i)) + "\r\n");
        s.Append(FileEnd + "\r\n");
        return s.ToString();
    }
    // The one licence block inside a piece of text: between the BEGIN/END lines when both are
    // there, otherwise straight from the prefix. Whitespace and line breaks are dropped, so a
    // code wrapped into a paragraph still reads; later text cannot reach the signature.
    public static string ExtractCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string t = text;
        int b = t.IndexOf(FileBegin, StringComparison.Ordinal), e = t.IndexOf(FileEnd, StringComparison.Ordinal);
        // The markers narrow the search only when both are present and END comes after BEGIN;
        // otherwise the whole text is searched.
        if (b >= 0 && e > b) t = t.Substring(b + FileBegin.Length, e - b - FileBegin.Length);
        // The prefix is found ignoring case, but the result always carries CodePrefix as written.
        int p = t.IndexOf(CodePrefix, StringComparison.OrdinalIgnoreCase);
        if (p < 0) return null;
        StringBuilder s = new StringBuilder();
        int afterDot = -1;
        // Reading stops SignatureChars characters after the dot. A 3072-bit signature is 384
        // bytes, which is 512 unpadded base64url characters.
        for (int i = p + CodePrefix.Length; i < t.Length && afterDot < SignatureChars; i++)
        {
            char c = t[i];
            if (char.IsWhiteSpace(c) || c == '>') continue;       // '>' is a quote marker
            // Only the first dot is kept; a second dot fails the character check below and ends
            // the code.
            if (c == '.' && afterDot < 0) { s.Append(c); afterDot = 0; continue; }
            if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') break;
            s.Append(c);
            if (afterDot >= 0) afterDot++;
        }
        string one = s.ToString();
        int dot = one.IndexOf('.');
        // No dot, or a dot at position 0 (an empty canonical part), gives null.
        return dot <= 0 ? null : CodePrefix + one;
    }
    // True when "text" holds a code signed by the key in "publicKeyXml". No key, or no code,
    // returns false.
    public static bool Verify(string codeOrText, string publicKeyXml, out LicenceInfo info, out string reason)
    {
        info = null;
        reason = "";
        if (string.IsNullOrWhiteSpace(publicKeyXml)) { reason = "This Kolate build has no licence key built in."; return false; }
        string code = ExtractCode(codeOrText);
        if (code == null) { reason = "No Kolate licence was found in the text."; return false; }
        string body = code.Substring(CodePrefix.Length);
        int dot = body.IndexOf('.');
        byte[] canonical, sig;
        // Bad base64url, such as a length of 1 mod 4 or a foreign character, is reported as a
        // damaged licence instead of being thrown.
        try { canonical = FromB64Url(body.Substring(0, dot)); sig = FromB64Url(body.Substring(dot + 1)); }
        catch { reason = "The licence is damaged (not complete)."; return false; }
        bool ok;
        try { using (RSA key = NewRsa()) { key.FromXmlString(publicKeyXml); ok = key.VerifyData(canonical, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss); } }
        catch (Exception ex) { reason = "The licence could not be checked: " + ex.Message; return false; }
        if (!ok) { reason = "The licence signature is not valid."; return false; }
        // Parse runs only after the signature holds, so unsigned text never becomes a LicenceInfo.
        info = LicenceInfo.Parse(Encoding.UTF8.GetString(canonical));
        if (info == null) { reason = "The licence content is not in the Kolate 2 format."; return false; }
        return true;
    }
    public static RSA NewRsa() { return new RSACng(); }
    // A new key pair of KeyBits bits, both halves in XML; the key is not kept in the CSP.
    public static void NewKeyPair(out string privateXml, out string publicXml)
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(KeyBits))
        {
            rsa.PersistKeyInCsp = false;
            privateXml = rsa.ToXmlString(true);
            publicXml = rsa.ToXmlString(false);
        }
    }
    // A short code for a public key: the first four bytes of the SHA-256 of its modulus,
    // hyphenated in hex - e.g. 3A4F-71B2 - so two holders can check they hold the SAME key.
    public static string KeyFingerprint(string keyXml)
    {
        try
        {
            Match m = Regex.Match(keyXml ?? "", "<Modulus>([^<]+)</Modulus>");
            if (!m.Success) return "";
            byte[] modulus = Convert.FromBase64String(m.Groups[1].Value.Trim());
            byte[] h;
            using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(modulus);
            return h[0].ToString("X2") + h[1].ToString("X2") + "-" + h[2].ToString("X2") + h[3].ToString("X2");
        }
        catch { return ""; }
    }

    public static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static byte[] FromB64Url(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: remainder 2 needs "==", remainder 3 needs "=", and
        // 0 needs none. Remainder 1 cannot come from whole bytes; for example, 1 byte encodes as 2
        // characters.
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; case 1: throw new FormatException("bad length"); }
        return Convert.FromBase64String(t);
    }
}
}
