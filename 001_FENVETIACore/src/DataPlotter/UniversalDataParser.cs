/*
 * Turns a text export of logged readings into a ParsedData result, either from bytes read off disk
 * or from text already in memory. The bytes are decoded by BOM and zero-byte checks and the text
 * is split into lines. The delimiter is chosen by how many lines yield a timestamp plus numbers,
 * and the header and unit rows are found above the first data row. Each column becomes nullable
 * doubles, rows are sorted by time, unsuitable columns are kept off the default plot, and warnings
 * are collected. Text with no timestamped rows goes to ParseNumericTable instead, which encodes an
 * X column or the row number as synthetic DateTime offsets from ParsedData.XEpoch. All shared
 * state is static readonly lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.DataPlotter;

public static class UniversalDataParser
{
    /// <summary>
    /// The null entry means whitespace splitting in SplitLine. Order matters: both delimiter
    /// pickers keep the earlier candidate on a full tie, so tab beats comma and whitespace comes
    /// last.
    /// </summary>
    private static readonly string[] DelimiterCandidates = { "\t", ",", ";", "|", null };

    /// <summary>
    /// ParseNumber lowercases text before the lookup and compares ordinally, so entries must stay
    /// lowercase. Infinity spellings sit here so they come back as missing rather than as infinite
    /// values.
    /// </summary>
    private static readonly HashSet<string> MissingTokens = new(StringComparer.Ordinal)
    { "", "na", "n/a", "nan", "null", "none", "missing", "--", "---", "***",
      "inf", "+inf", "-inf", "infinity", "+infinity", "-infinity" };

    /// <summary>
    /// Accepts year-first or year-last dates with '-', '/' or '.' separators. LooksLikeDateTime
    /// pairs it with TimeRe, and DecodeText uses it alone to confirm a UTF-16 guess.
    /// </summary>
    private static readonly Regex DateRe = new(
        @"(?:\b\d{4}[-/.]\d{1,2}[-/.]\d{1,2}\b|\b\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4}\b)",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches H:mm or HH:mm with optional seconds and an optional fraction written after a point
    /// or a comma.
    /// </summary>
    private static readonly Regex TimeRe = new(
        @"\b\d{1,2}:\d{2}(?::\d{2}(?:[.,]\d+)?)?\b", RegexOptions.Compiled);
    /// <summary>
    /// This is the final gate before double.TryParse. It allows only sign, digits, one point and an
    /// exponent, so a token with an attached unit such as "12.5C" is rejected.
    /// </summary>
    private static readonly Regex NumberRe = new(
        @"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a single comma between digit runs, as in "12,5", which ParseNumber turns into 12.5
    /// when the delimiter is not a comma.
    /// </summary>
    private static readonly Regex DecimalCommaRe = new(
        @"^[+-]?\d+,\d+(?:[eE][+-]?\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Matches comma grouping in threes, as in "1,234,567.8", whose commas ParseNumber removes.
    /// </summary>
    private static readonly Regex ThousandsRe = new(
        @"^[+-]?\d{1,3}(?:,\d{3})+(?:\.\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Rewrites "12:00:00,250" as "12:00:00.250" so the FFFFFF patterns in DtFormats can match it.
    /// </summary>
    private static readonly Regex FracSecCommaRe = new(
        @"(\d{2}:\d{2}:\d{2}),(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// A row above the data counts as a header candidate if any cell holds a letter, percent,
    /// degree or micro sign. A row of only numbers never qualifies.
    /// </summary>
    private static readonly Regex HeaderCharRe = new(
        @"[A-Za-z%°µμ]", RegexOptions.Compiled);
    /// <summary>
    /// Compared against CompactName output, so "Record No." becomes "recordno" and matches.
    /// </summary>
    private static readonly HashSet<string> IndexNameWords = new(StringComparer.Ordinal)
    { "index", "idx", "row", "record", "recordno", "recordnumber", "sample", "sampleno",
      "samplenumber", "sequence", "seq", "counter", "countno" };
    /// <summary>
    /// Matched exactly here. ParseTextContent and ParseNumericTable also test a few of these as
    /// substrings of the compact name.
    /// </summary>
    private static readonly HashSet<string> IdNameWords = new(StringComparer.Ordinal)
    { "serial", "serialnumber", "serialno", "id", "identifier", "uuid", "guid" };
    /// <summary>
    /// Each pattern is anchored and case-insensitive and is tested against IsUnitToken's normalized
    /// text, so "µg/m³" becomes "ug/m3" and matches ^ug/?m3$. Single letters such as "s", "h", "v"
    /// and "a" count as units too.
    /// </summary>
    private static readonly Regex[] UnitPatterns = new[]
    { @"^%$", @"^%rh$", @"^°?[cfk]$", @"^ppm$", @"^ppb$", @"^ppt$", @"^pa$", @"^hpa$",
      @"^kpa$", @"^mpa$", @"^bar$", @"^mbar$", @"^v$", @"^mv$", @"^a$", @"^ma$", @"^ua$",
      @"^w$", @"^kw$", @"^hz$", @"^khz$", @"^rpm$", @"^lux$", @"^db$", @"^ph$",
      @"^mg/?m3$", @"^ug/?m3$", @"^g/?m3$", @"^m/s$", @"^l/min$", @"^ml/min$", @"^s$",
      @"^ms$", @"^min$", @"^h$", @"^hours?$" }
        .Select(p => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Compiled)).ToArray();

    /// <summary>
    /// Keys are CompactName forms, so "Temp." and "TEMP" both reduce to "temp" and display as
    /// "Temperature".
    /// </summary>
    private static readonly Dictionary<string, string> CommonNameMap = new(StringComparer.Ordinal)
    { ["rh"] = "Relative Humidity (RH)", ["relativehumidity"] = "Relative Humidity (RH)",
      ["t"] = "Temperature", ["temp"] = "Temperature", ["temperature"] = "Temperature",
      ["co2"] = "CO₂", ["carbondioxide"] = "CO₂", ["o2"] = "O₂", ["oxygen"] = "O₂" };

    /// <summary>
    /// Used only by the exact-format pass in ParseDateTimeText. The TryParse fallback uses the
    /// plain invariant culture instead.
    /// </summary>
    private static readonly DateTimeFormatInfo DtInfo = MakeDtInfo();
    private static DateTimeFormatInfo MakeDtInfo()
    {
        // The invariant DateTimeFormat is read-only, so it is cloned before its Calendar is
        // replaced. With TwoDigitYearMax 2068, two-digit years 00–68 fall in the 2000s and 69–99
        // in the 1900s.
        var info = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
        info.Calendar = new GregorianCalendar { TwoDigitYearMax = 2068 };
        return info;
    }

    /// <summary>
    /// TryParseExact returns the first format that fits, so day-first beats month-first.
    /// "03/04/yyyy" is read as 3 April, and MM/dd applies only when the first number is above 12.
    /// FFFFFF accepts zero to six fractional digits.
    /// </summary>
    private static readonly string[] DtFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFF","yyyy-MM-dd HH:mm:ss","yyyy-MM-dd HH:mm",
        "yy-MM-dd HH:mm:ss.FFFFFF","yy-MM-dd HH:mm:ss","yy-MM-dd HH:mm",
        "yyyy/MM/dd HH:mm:ss.FFFFFF","yyyy/MM/dd HH:mm:ss","yyyy/MM/dd HH:mm",
        "dd/MM/yyyy HH:mm:ss.FFFFFF","dd/MM/yyyy HH:mm:ss","dd/MM/yyyy HH:mm",
        "dd/MM/yy HH:mm:ss.FFFFFF","dd/MM/yy HH:mm:ss","dd/MM/yy HH:mm",
        "MM/dd/yyyy HH:mm:ss.FFFFFF","MM/dd/yyyy HH:mm:ss","MM/dd/yyyy HH:mm",
        "yyyy.MM.dd HH:mm:ss","dd.MM.yyyy HH:mm:ss",
    };

    /// <summary>
    /// Indexed by byte − 0x80 for the 32 bytes 0x80–0x9F. A null entry marks a byte with no
    /// character, which makes DecodeCp1252 throw.
    /// </summary>
    private static readonly char?[] Cp1252High =
    {
        '\u20AC', null, '\u201A', '\u0192', '\u201E', '\u2026', '\u2020', '\u2021',
        '\u02C6', '\u2030', '\u0160', '\u2039', '\u0152', null, '\u017D', null,
        null, '\u2018', '\u2019', '\u201C', '\u201D', '\u2022', '\u2013', '\u2014',
        '\u02DC', '\u2122', '\u0161', '\u203A', '\u0153', null, '\u017E', '\u0178'
    };

    // ---------------------------------------------------------- encoding / text

    public static (string text, string encoding) DecodeText(byte[] raw)
    {
        // A UTF-16 BOM decides the encoding outright. GetString keeps the BOM as a leading U+FEFF,
        // which CleanText later strips.
        if (raw.Length >= 2)
        {
            // && binds tighter than ||, so this tests FF FE or FE FF, and big-endian is chosen
            // only for FE FF.
            if (raw[0] == 0xFF && raw[1] == 0xFE || raw[0] == 0xFE && raw[1] == 0xFF)
                return (new UnicodeEncoding(raw[0] == 0xFE, true).GetString(raw), "UTF-16");
        }
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return (new UTF8Encoding(false).GetString(raw, 3, raw.Length - 3), "UTF-8 BOM");

        // Without a BOM, UTF-16 is suspected when zeros in the first 4096 bytes exceed max(4,
        // sample/20). A full 4096-byte sample needs over 204 zeros, and a 60-byte file needs 5.
        // ASCII text stored as UTF-16 is about half zeros.
        int sample = Math.Min(raw.Length, 4096), zeroCount = 0;
        for (int i = 0; i < sample; i++) if (raw[i] == 0) zeroCount++;
        if (raw.Length != 0 && zeroCount > Math.Max(4, sample / 20))
        {
            // Little-endian is tried first. Invalid sequences throw and are swallowed. A wrong
            // byte order can still decode without error, so the date match is what confirms the
            // guess, and if neither order shows a date the UTF-8 attempts follow.
            foreach (var (bigEndian, label) in new[] { (false, "UTF-16 LE"), (true, "UTF-16 BE") })
            {
                try
                {
                    string t = new UnicodeEncoding(bigEndian, false, true).GetString(raw);
                    if (DateRe.IsMatch(t)) return (t, label);
                }
                catch { }
            }
        }
        // Strict UTF-8 throws on invalid bytes. Windows-1252 then fails only on its undefined
        // bytes, and Latin-1 maps every byte, so the last line always returns.
        try { return (new UTF8Encoding(false, true).GetString(raw), "UTF-8"); } catch { }
        try { return (DecodeCp1252(raw), "Windows-1252"); } catch { }
        return (Encoding.Latin1.GetString(raw), "Latin-1");
    }

    /// <summary>
    /// Bytes below 0x80 and from 0xA0 up map to the same code point. The 0x80–0x9F range goes
    /// through Cp1252High, and an undefined byte raises FormatException for DecodeText to catch.
    /// </summary>
    private static string DecodeCp1252(byte[] raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (byte b in raw)
        {
            if (b < 0x80 || b >= 0xA0) sb.Append((char)b);
            else sb.Append(Cp1252High[b - 0x80]?.ToString() ?? throw new FormatException("undefined cp1252 byte"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Strips BOMs, drops control, format, surrogate, private-use and unassigned characters, trims
    /// whitespace and then every leading or trailing quote mark, and collapses inner whitespace to
    /// single spaces. A tab is a control character, so it is removed rather than becoming a space.
    /// For example, "\"  Temp   (°C) \"" becomes "Temp (°C)".
    /// </summary>
    public static string CleanText(string value)
    {
        value = value.Replace("\uFEFF", "");
        var sb = new StringBuilder(value.Length);
        foreach (Rune r in value.EnumerateRunes())
        {
            var cat = Rune.GetUnicodeCategory(r);
            bool drop = cat is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate
                          or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned;
            if (!drop) sb.Append(r.ToString());
        }
        string[] parts = sb.ToString().Trim().Trim('"', '\'')
                           .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Non-ASCII letters vanish along with punctuation, so "Serial No." gives "serialno" and "°C"
    /// gives "c". Every name-word lookup in this class uses this form.
    /// </summary>
    public static string CompactName(string value)
        => Regex.Replace(CleanText(value).ToLowerInvariant(), @"[^a-z0-9]+", "");

    /// <summary>
    /// Returns the canonical label when the compact form is known, otherwise the cleaned text.
    /// "Unnamed channel" appears only when cleaning leaves nothing.
    /// </summary>
    public static string PrettyName(string value)
    {
        string text = CleanText(value);
        string key = CompactName(text);
        if (CommonNameMap.TryGetValue(key, out var mapped)) return mapped;
        return text.Length != 0 ? text : "Unnamed channel";
    }

    /// <summary>"Temperature (°C)", or "Temperature [°C]" as ColumnInfo.DisplayLabel writes it
    /// -> ("Temperature", "°C")</summary>
    public static (string name, string unit) SplitEmbeddedUnit(string name)
    {
        name = CleanText(name);
        // Only a final bracketed group without nested brackets is taken. "Pressure (abs)
        // (kPa)" gives ("Pressure (abs)", "kPa"). Units longer than 20 characters are left in the
        // name.
        var m = Regex.Match(name, @"^(.*?)\s*(?:\(([^()]*)\)|\[([^\[\]]*)\])\s*$");
        if (m.Success)
        {
            // Group 2 holds a parenthesized unit and group 3 a bracketed one. Both parts must be
            // non-empty, so a name that is only "(kPa)" stays whole.
            string bare = CleanText(m.Groups[1].Value), unit = CleanText(m.Groups[m.Groups[2].Success ? 2 : 3].Value);
            if (bare.Length > 0 && unit.Length > 0 && unit.Length <= 20) return (bare, unit);
        }
        return (name, "");
    }

    // ------------------------------------------------------------------ lines

    public static List<string> SplitLine(string line, string delimiter)
    {
        // Whitespace mode splits on every run of spaces, so empty fields cannot occur and "date
        // time" becomes two fields, which FindDateTimeInFields rejoins. Other delimiters use the
        // quote-aware splitter, and only the delimiter's first character is used.
        if (delimiter is null)
            return Regex.Split(line.Trim(), @"\s+").Where(x => x.Trim().Length > 0).Select(CleanText).ToList();
        return ParseCsvLine(line, delimiter[0]).Select(CleanText).ToList();
    }

    /// <summary>
    /// A quote opens quoting anywhere in a field, a doubled quote inside quotes is a literal quote,
    /// and delimiters inside quotes are kept. An unclosed quote absorbs the rest of the line. For
    /// example, a,"b,""c""", gives ["a", b,"c", ""].
    /// </summary>
    private static List<string> ParseCsvLine(string line, char delim)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuotes = false;
                }
                else current.Append(ch);
            }
            else if (ch == '"') inQuotes = true;
            else if (ch == delim) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        // The last field is always added, so the result has at least one entry and a trailing
        // delimiter yields an empty final field.
        fields.Add(current.ToString());
        return fields;
    }

    // --------------------------------------------------------- timestamps etc.

    public static bool LooksLikeDateTime(string text)
    {
        // Both a date and a time must appear somewhere in the text, so a bare date or a bare clock
        // time is never taken as a timestamp.
        text = CleanText(text);
        return DateRe.IsMatch(text) && TimeRe.IsMatch(text);
    }

    public static DateTime? ParseDateTimeText(string text)
    {
        // Every uppercase T becomes a space, which turns the ISO "yyyy-MM-ddTHH:mm:ss" form into
        // one of the DtFormats layouts.
        text = CleanText(text).Replace("T", " ");
        if (!LooksLikeDateTime(text)) return null;
        text = FracSecCommaRe.Replace(text, "$1.$2");
        // Exact formats run first so the day-first order and the two-digit year window apply. The
        // general invariant parse then catches other layouts that passed the date-and-time gate.
        if (DateTime.TryParseExact(text, DtFormats, DtInfo, DateTimeStyles.None, out var dt)) return dt;
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
        return null;
    }

    /// <summary>Zero-based (start, end, value); combined date+time when two adjacent fields form the timestamp.</summary>
    public static (int start, int end, DateTime value)? FindDateTimeInFields(IReadOnlyList<string> fields)
    {
        // Single fields are scanned across the whole row before any pair is tried, so a complete
        // timestamp anywhere wins over a date/time split earlier in the row. A row such as
        // [yyyy-MM-dd, HH:mm:ss, 21.5] finds no single match and returns (0, 1).
        for (int i = 0; i < fields.Count; i++)
        {
            var dt = ParseDateTimeText(fields[i]);
            if (dt.HasValue) return (i, i, dt.Value);
        }
        for (int i = 0; i < fields.Count - 1; i++)
        {
            var dt = ParseDateTimeText(fields[i] + " " + fields[i + 1]);
            if (dt.HasValue) return (i, i + 1, dt.Value);
        }
        return null;
    }

    /// <summary>
    /// Empty and missing tokens return null. A decimal comma is accepted only when the delimiter is
    /// not a comma, so with ';' the text "1,234" reads as 1.234. Otherwise spaces are removed and
    /// thousands commas dropped, so "1 234" and a quoted "1,234" both read as 1234. Overflow such
    /// as "1e999" fails the IsFinite check and returns null.
    /// </summary>
    public static double? ParseNumber(string text, string delimiter)
    {
        text = CleanText(text);
        if (MissingTokens.Contains(text.ToLowerInvariant())) return null;
        if (delimiter != "," && DecimalCommaRe.IsMatch(text)) text = text.Replace(",", ".");
        else
        {
            text = text.Replace(" ", "");
            if (ThousandsRe.IsMatch(text)) text = text.Replace(",", "");
        }
        if (!NumberRe.IsMatch(text)) return null;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v))
            return v;
        return null;
    }

    /// <summary>
    /// Micro signs become 'u', superscript three becomes '3' and spaces are removed before
    /// matching, so "µg / m³" is tested as "ug/m3".
    /// </summary>
    public static bool IsUnitToken(string text)
    {
        text = CleanText(text).Replace("µ", "u").Replace("μ", "u");
        string normalized = text.Replace("³", "3").Replace(" ", "");
        return UnitPatterns.Any(p => p.IsMatch(normalized));
    }

    /// <summary>
    /// Timestamp columns and empty cells are ignored. The row counts as units when at least
    /// ceil(60%) of the remaining cells are unit tokens. Five cells need three, one cell needs one,
    /// and a row with no cells is never a units row.
    /// </summary>
    public static bool IsUnitsRow(IReadOnlyList<string> fields, (int, int)? tsIdx)
    {
        var others = new List<string>();
        for (int i = 0; i < fields.Count; i++)
        {
            if (tsIdx.HasValue && tsIdx.Value.Item1 <= i && i <= tsIdx.Value.Item2) continue;
            string cell = CleanText(fields[i]);
            if (cell.Length > 0) others.Add(cell);
        }
        if (others.Count == 0) return false;
        int unitCount = others.Count(IsUnitToken);
        return unitCount >= Math.Max(1, (int)Math.Ceiling(others.Count * 0.6));
    }

    /// <summary>
    /// Pads with empty strings or truncates to width. A row already at width is returned as the
    /// same list instance, so changes to the result also change the input.
    /// </summary>
    public static List<string> NormalizeRow(List<string> fields, int width)
    {
        if (fields.Count < width)
        {
            var padded = new List<string>(fields);
            while (padded.Count < width) padded.Add("");
            return padded;
        }
        if (fields.Count > width) return fields.GetRange(0, width);
        return fields;
    }

    // ---------------------------------------------------------------- scoring

    public static (int sequences, int support) ScoreDelimiter(IReadOnlyList<string> lines, string delimiter)
    {
        // Looks at no more than the first 12000 lines. A line counts only with at least two
        // fields, because under a wrong delimiter the whole line is one field that may still parse
        // as a timestamp. Support is the count of numeric non-timestamp fields on counted lines.
        int sequences = 0, support = 0;
        int limit = Math.Min(lines.Count, 12000);
        for (int i = 0; i < limit; i++)
        {
            string line = lines[i];
            if (line.Trim().Length == 0) continue;
            var fields = SplitLine(line, delimiter);
            if (fields.Count < 2) continue;
            var tsInfo = FindDateTimeInFields(fields);
            if (tsInfo == null) continue;
            sequences++;
            var (tsStart, tsEnd, _) = tsInfo.Value;
            for (int j = 0; j < fields.Count; j++)
            {
                if (tsStart <= j && j <= tsEnd) continue;
                if (ParseNumber(fields[j], delimiter) != null) support++;
            }
        }
        return (sequences, support);
    }

    /// <summary>
    /// Ranks candidates by timestamped lines, then by numeric support. The ordering is stable, so
    /// ties keep DelimiterCandidates order. The exception is what ParseTextContent catches to
    /// switch to plain numeric parsing.
    /// </summary>
    public static string DetectDelimiter(IReadOnlyList<string> lines)
    {
        var scored = DelimiterCandidates.Select(d => (score: ScoreDelimiter(lines, d), delimiter: d)).ToList();
        var best = scored.OrderByDescending(x => x.score.sequences)
                         .ThenByDescending(x => x.score.support).First();
        if (best.score.sequences == 0)
            throw new InvalidOperationException("No timestamped data rows could be detected in this text file.");
        return best.delimiter;
    }

    /// <summary>
    /// Examines up to 40 lines above the first data line, skipping blank and '#' lines. Rows
    /// holding any header character become candidates. The units row nearest the data supplies
    /// units and the candidate just above it supplies names; without a units row the last candidate
    /// supplies names. Metadata is every non-empty line above the data, header lines included.
    /// </summary>
    public static (List<string> header, List<string> units, List<string> metadata) DetectHeader(
        IReadOnlyList<string> lines, string delimiter, int firstDataLine, int width, (int, int) tsIdx)
    {
        int pre = Math.Max(0, firstDataLine - 40);
        var headerCandidates = new List<List<string>>();
        for (int rawIdx = pre; rawIdx < firstDataLine; rawIdx++)
        {
            var r = SplitLine(lines[rawIdx], delimiter);
            // Normalizing before the checks keeps header cells aligned with data column positions
            // and drops cells beyond width.
            r = NormalizeRow(r, width);
            string trimmed = lines[rawIdx].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
            var nonEmpty = r.Where(f => CleanText(f).Length > 0).ToList();
            if (nonEmpty.Count == 0) continue;
            bool hasText = nonEmpty.Any(f => HeaderCharRe.IsMatch(f));
            if (hasText) headerCandidates.Add(r);
        }

        var names = Enumerable.Range(0, width).Select(i => $"Column {i + 1}").ToList();
        var units = Enumerable.Repeat("", width).ToList();

        if (headerCandidates.Count > 0)
        {
            int unitsRow = -1;
            // Searching from the bottom picks the units row closest to the data when several
            // qualify.
            for (int i = headerCandidates.Count - 1; i >= 0; i--)
            {
                if (IsUnitsRow(headerCandidates[i], tsIdx)) { unitsRow = i; break; }
            }
            if (unitsRow >= 0)
            {
                units = headerCandidates[unitsRow].Select(CleanText).ToList();
                // A units row that is the first candidate has no name row above it in the window,
                // so placeholder names are kept.
                names = unitsRow > 0
                    ? headerCandidates[unitsRow - 1].Select(CleanText).ToList()
                    : Enumerable.Range(0, width).Select(i => $"Column {i + 1}").ToList();
            }
            else names = headerCandidates[^1].Select(CleanText).ToList();
        }

        names = NormalizeRow(names, width);
        units = NormalizeRow(units, width);

        // Only empty or placeholder names are replaced. A single timestamp field is named "Time",
        // and a split pair becomes "Date" and "Time".
        for (int i = tsIdx.Item1; i <= tsIdx.Item2; i++)
            if (names[i].Length == 0 || names[i].StartsWith("Column "))
                names[i] = tsIdx.Item1 == tsIdx.Item2 ? "Time"
                           : i == tsIdx.Item1 ? "Date" : "Time";

        // A unit embedded in a name is moved out only where the units row left that column empty.
        // For example, "Temperature (°C)" becomes "Temperature" with "°C".
        for (int i = 0; i < width; i++)
        {
            var (bare, embedded) = SplitEmbeddedUnit(names[i]);
            if (embedded.Length > 0 && units[i].Length == 0)
            {
                units[i] = embedded;
                names[i] = bare;
            }
        }

        var metadata = lines.Take(firstDataLine).Select(CleanText).Where(x => x.Length > 0).ToList();
        return (names, units, metadata);
    }

    // ---------------------------------------------------------- column health

    public static bool IsSequenceLike(IReadOnlyList<double?> values)
    {
        // Needs at least 10 values with at least 90% non-null. Over 98% of steps must be exactly
        // +1 or −1 and over 95% of values distinct. One break in a 100-reading counter still
        // passes, since 98 of 99 steps equal 0.99.
        var clean = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (clean.Count < 10 || clean.Count < values.Count * 0.9) return false;
        var deltas = new List<double>();
        for (int i = 1; i < clean.Count; i++) deltas.Add(clean[i] - clean[i - 1]);
        if (deltas.Count == 0) return false;
        double posShare = deltas.Count(d => Math.Abs(d - 1) < 1e-9) / (double)deltas.Count;
        double negShare = deltas.Count(d => Math.Abs(d + 1) < 1e-9) / (double)deltas.Count;
        double uniqueness = clean.Distinct().Count() / (double)clean.Count;
        return uniqueness > 0.95 && Math.Max(posShare, negShare) > 0.98;
    }

    /// <summary>
    /// Flags a repeated value far from the rest, such as a fill value or clipped reading, without
    /// changing any data. It needs 30 finite values, a most frequent value holding 8%–99.5% of
    /// them, and at least 10 other values. The threshold is max(8 × 1.4826 × MAD, max(1, 10% of
    /// |median|)), taken from the other values. With median 20 and MAD 0.5 the threshold is 5.93,
    /// so a mode of −9999 is reported.
    /// </summary>
    public static string RobustSuspiciousPlateau(IReadOnlyList<double?> values)
    {
        var clean = values.Where(v => v.HasValue && double.IsFinite(v.Value)).Select(v => v!.Value).ToList();
        if (clean.Count < 30) return "";
        // Grouping keeps first-appearance order and the sort is stable, so the earliest-seen value
        // wins a tie for most frequent.
        var counts = clean.GroupBy(v => v).Select(g => (value: g.Key, count: g.Count())).OrderByDescending(x => x.count).ToList();
        var (mode, modeCount) = counts[0];
        double share = modeCount / (double)clean.Count;
        if (share < 0.08 || share > 0.995) return "";

        var others = clean.Where(v => v != mode).ToList();
        if (others.Count < 10) return "";
        double med = Median(others);
        var deviations = others.Select(v => Math.Abs(v - med)).ToList();
        double mad = deviations.Count > 0 ? Median(deviations) : 0;
        double robustSigma = 1.4826 * mad;
        double scale = Math.Max(1.0, Math.Abs(med) * 0.1);
        double threshold = Math.Max(8.0 * robustSigma, scale);
        if (Math.Abs(mode - med) > threshold)
            return $"Possible sentinel/limit value {ToSig(mode, 6)}: appears in {modeCount}/{clean.Count} readings ({share:P1}). Plotted unchanged.";
        return "";
    }

    // ------------------------------------------------------------------ main

    public static ParsedData ParseTextContent(string text, string sourcePath = "Clipboard Data", string encoding = "Clipboard text")
    {
        // A trailing newline leaves an empty final line, which the blank-line checks skip but
        // SkippedLines counts.
        var lines = SplitLines(text);
        if (lines.Count == 0) throw new InvalidOperationException("The file is empty.");

        string delimiter;
        // DetectDelimiter's exception means no timestamped rows exist, so the same lines go to the
        // plain numeric parser instead.
        try { delimiter = DetectDelimiter(lines); }
        catch (InvalidOperationException) { return ParseNumericTable(lines, sourcePath, encoding); }

        // gather all timestamped data rows
        var dataRows = new List<(int rawIdx, List<string> fields, int tsStart, int tsEnd, DateTime ts)>();
        // pairOrder keeps first-seen order so that, with the strict > below, a tie between
        // timestamp positions goes to the position seen first.
        var pairCounts = new Dictionary<(int, int), int>();
        var pairOrder = new List<(int, int)>();
        int maxWidth = 0;
        for (int idx = 0; idx < lines.Count; idx++)
        {
            string line = lines[idx];
            if (line.Trim().Length == 0) continue;
            var fields = SplitLine(line, delimiter);
            var tsInfo = FindDateTimeInFields(fields);
            if (tsInfo == null) continue;
            var (tsStart, tsEnd, ts) = tsInfo.Value;
            int support = 0;
            for (int j = 0; j < fields.Count; j++)
                if ((j < tsStart || j > tsEnd) && ParseNumber(fields[j], delimiter) != null) support++;
            // A timestamped line with no numeric field besides the timestamp, such as a "started
            // at" note, is not a data row.
            if (support < 1) continue;
            dataRows.Add((idx, fields, tsStart, tsEnd, ts));
            var key = (tsStart, tsEnd);
            if (!pairCounts.ContainsKey(key)) { pairCounts[key] = 0; pairOrder.Add(key); }
            pairCounts[key]++;
            maxWidth = Math.Max(maxWidth, fields.Count);
        }

        if (dataRows.Count == 0)
            throw new InvalidOperationException("No rows containing both a timestamp and numerical measurements were found.");

        var tsIdx = pairOrder[0];
        int best = pairCounts[tsIdx];
        foreach (var pair in pairOrder) if (pairCounts[pair] > best) { best = pairCounts[pair]; tsIdx = pair; }
        // Rows whose timestamp sits at a different position than the most common one are dropped,
        // so every kept row shares one timestamp layout.
        dataRows = dataRows.Where(r => r.tsStart == tsIdx.Item1 && r.tsEnd == tsIdx.Item2).ToList();
        // dataRows is still in file order here, so header detection looks above the first kept
        // row.
        int firstDataLine = dataRows[0].rawIdx;
        // Width comes from all timestamped rows, including those just dropped, and shorter rows
        // are padded to it.
        int width = maxWidth;

        var (headerFields, unitFields, metadataLines) = DetectHeader(lines, delimiter, firstDataLine, width, tsIdx);
        var headerNormalized = NormalizeRow(headerFields, width);
        var unitNormalized = NormalizeRow(unitFields, width);

        var timestamps = new List<DateTime>();
        var normalizedRows = new List<string[]>();
        var valuesByColumn = new List<List<double?>>();
        for (int i = 0; i < width; i++) valuesByColumn.Add(new List<double?>());

        foreach (var row in dataRows)
        {
            var fields = NormalizeRow(row.fields, width);
            timestamps.Add(row.ts);
            normalizedRows.Add(fields.ToArray());
            for (int c = 0; c < width; c++)
            {
                // Timestamp columns store null so that the value lists stay the same length as the
                // rows.
                double? v = (row.tsStart <= c && c <= row.tsEnd) ? null : ParseNumber(fields[c], delimiter);
                valuesByColumn[c].Add(v);
            }
        }

        // Sorting by time and then by original index keeps equal timestamps in file order. The
        // rebuild runs only when some row actually moved.
        var orderIdx = Enumerable.Range(0, timestamps.Count).OrderBy(i => timestamps[i]).ThenBy(i => i).ToList();
        bool needsSort = orderIdx.Where((v, i) => v != i).Any();
        if (needsSort)
        {
            timestamps = orderIdx.Select(i => timestamps[i]).ToList();
            normalizedRows = orderIdx.Select(i => normalizedRows[i]).ToList();
            for (int c = 0; c < width; c++)
            {
                var col = valuesByColumn[c];
                valuesByColumn[c] = orderIdx.Select(i => col[i]).ToList();
            }
        }

        // Counted after sorting so equal times are adjacent. Three identical timestamps count as
        // two duplicates.
        int duplicateTimestamps = 0;
        for (int i = 1; i < timestamps.Count; i++) if (timestamps[i] == timestamps[i - 1]) duplicateTimestamps++;

        var columns = new List<ColumnInfo>();
        int n = timestamps.Count;
        for (int colIdx = 0; colIdx < width; colIdx++)
        {
            // Timestamp columns get no ColumnInfo, so Index keeps the original column position and
            // the list has gaps.
            if (tsIdx.Item1 <= colIdx && colIdx <= tsIdx.Item2) continue;
            string rawName = CleanText(headerNormalized[colIdx]);
            if (rawName.Length == 0) rawName = $"Column {colIdx + 1}";
            string name = PrettyName(rawName);
            string unit = CleanText(unitNormalized[colIdx]);
            var values = valuesByColumn[colIdx];
            int numericCount = values.Count(v => v.HasValue);
            double numericRatio = n > 0 ? numericCount / (double)n : 0;
            var col = new ColumnInfo { Index = colIdx, RawName = rawName, Name = name, Unit = unit, Values = values };
            string compact = CompactName(rawName);
            // Checks run in order: identifier names first, so a numeric "Serial Number" column is
            // still excluded, then columns under 20% numeric, then index names or counter-like
            // values. Only the remaining columns are plotted by default and get a plateau check.
            if (IdNameWords.Contains(compact) || compact.Contains("serialnumber") || compact.Contains("serialno") || compact.Contains("identifier"))
            {
                col.PlottedDefault = false; col.ExcludedReason = "identifier/metadata column";
            }
            else if (numericRatio < 0.2)
            {
                col.PlottedDefault = false; col.ExcludedReason = $"only {numericRatio:P1} of rows are numeric";
            }
            else if (IndexNameWords.Contains(compact) || IsSequenceLike(values))
            {
                col.PlottedDefault = false; col.ExcludedReason = "sequence/index-like column";
            }
            else
            {
                col.PlottedDefault = true;
                col.Warning = RobustSuspiciousPlateau(values);
            }
            columns.Add(col);
        }

        // If every column was excluded, the one with the most ValidValues is plotted anyway. The
        // sort is stable, so the leftmost wins a tie.
        if (!columns.Any(c => c.PlottedDefault))
        {
            var pool = columns.Where(c => c.ValidValues.Count > 0).ToList();
            if (pool.Count > 0)
            {
                var forced = pool.OrderByDescending(c => c.ValidValues.Count).First();
                forced.PlottedDefault = true;
                forced.ExcludedReason = "";
            }
        }

        var warnings = new List<string>();
        if (duplicateTimestamps > 0) warnings.Add($"{duplicateTimestamps} duplicate timestamp(s) detected.");
        // Intervals use only strictly increasing steps so duplicates cannot pull the median to
        // zero. With 60 s sampling, one 300 s step exceeds 90 s and is counted as a gap.
        if (timestamps.Count >= 3)
        {
            var deltas = new List<double>();
            for (int i = 1; i < timestamps.Count; i++)
                if (timestamps[i] > timestamps[i - 1]) deltas.Add((timestamps[i] - timestamps[i - 1]).TotalSeconds);
            if (deltas.Count > 0)
            {
                double medianInterval = Median(deltas);
                int gaps = deltas.Count(d => medianInterval > 0 && d > medianInterval * 1.5);
                if (gaps > 0) warnings.Add($"{gaps} sampling gap(s) exceed 1.5 × the median interval ({FormatSeconds(medianInterval)}).");
            }
        }
        foreach (var col in columns)
            if (col.Warning.Length > 0) warnings.Add(col.DisplayLabel + ": " + col.Warning);

        int skipped = Math.Max(0, lines.Count - dataRows.Count - firstDataLine);
        return new ParsedData
        {
            Path = sourcePath, Encoding = encoding, Delimiter = delimiter,
            Timestamps = timestamps, Columns = columns, DataRows = normalizedRows,
            HeaderFields = headerNormalized, TimestampIndices = tsIdx,
            SkippedLines = skipped, DuplicateTimestamps = duplicateTimestamps,
            Warnings = warnings, MetadataLines = metadataLines
        };
    }

    // --------------------------------------------------------- plain numeric

    public static string DetectNumericDelimiter(IReadOnlyList<string> lines)
    {
        // The first candidate always replaces the −1 start values. A null result is the whitespace
        // candidate, not a failure.
        string best = null!;
        int bestRows = -1, bestNums = -1, bestRowsWithNum = -1;
        int limit = Math.Min(lines.Count, 12000);
        foreach (string delimiter in DelimiterCandidates)
        {
            int rowsWithNum = 0, rowsWithPair = 0, numCount = 0;
            for (int i = 0; i < limit; i++)
            {
                string line = lines[i];
                if (line.Trim().Length == 0) continue;
                var fields = SplitLine(line, delimiter);
                if (fields.Count < 1) continue;
                int nums = 0;
                foreach (var f in fields) if (ParseNumber(f, delimiter) != null) nums++;
                if (nums >= 1) rowsWithNum++;
                if (nums >= 2) rowsWithPair++;
                numCount += nums;
            }
            // Candidates are ranked by rows with two or more numbers, then total numbers, then
            // rows with any number. Strict comparisons keep the earlier candidate on a full tie.
            if (rowsWithPair > bestRows ||
                (rowsWithPair == bestRows && numCount > bestNums) ||
                (rowsWithPair == bestRows && numCount == bestNums && rowsWithNum > bestRowsWithNum))
            { bestRows = rowsWithPair; bestNums = numCount; bestRowsWithNum = rowsWithNum; best = delimiter; }
        }
        return best;
    }

    /// <summary>
    /// Handles text without timestamps. Any line with a number is a data row, width is the most
    /// common field count, and headers come from DetectNumericHeader. X values are mapped onto
    /// synthetic timestamps so the time-based plotting can be reused, and XEncodeMin and
    /// XEncodeScale are returned so callers can map them back.
    /// </summary>
    public static ParsedData ParseNumericTable(IReadOnlyList<string> lines, string sourcePath, string encoding)
    {
        string delimiter = DetectNumericDelimiter(lines);
        var dataRowIdxs = new List<int>();
        var parsedRows = new List<List<string>>();
        var widthCounts = new Dictionary<int, int>();
        for (int idx = 0; idx < lines.Count; idx++)
        {
            string line = lines[idx];
            if (line.Trim().Length == 0) continue;
            var fields = SplitLine(line, delimiter);
            if (fields.Count < 1) continue;
            int nums = 0;
            foreach (var f in fields) if (ParseNumber(f, delimiter) != null) nums++;
            if (nums < 1) continue;
            dataRowIdxs.Add(idx);
            parsedRows.Add(fields);
            widthCounts[fields.Count] = widthCounts.GetValueOrDefault(fields.Count) + 1;
        }
        if (dataRowIdxs.Count == 0)
            throw new InvalidOperationException("No numeric data rows could be detected in this text file.");

        // Ties between equally common widths go to the wider row, so occasional extra fields are
        // not lost.
        int width = widthCounts.OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key).First().Key;
        if (width < 1) width = 1;
        int firstDataLine = dataRowIdxs[0];

        var (headerFields, unitFields) = DetectNumericHeader(lines, delimiter, firstDataLine, width);
        var headerNormalized = NormalizeRow(headerFields, width);
        var unitNormalized = NormalizeRow(unitFields, width);

        int totalDataRows = parsedRows.Count;
        var valuesByColumn = new List<List<double?>>();
        for (int i = 0; i < width; i++) valuesByColumn.Add(new List<double?>());
        var normalizedRows = new List<string[]>();
        foreach (var fields in parsedRows)
        {
            var nr = NormalizeRow(fields, width);
            normalizedRows.Add(nr.ToArray());
            for (int c = 0; c < width; c++)
                valuesByColumn[c].Add(ParseNumber(nr[c], delimiter));
        }

        double ColNumericRatio(int c)
            => totalDataRows > 0 ? valuesByColumn[c].Count(v => v.HasValue) / (double)totalDataRows : 0;

        // Columns at least 90% numeric can serve as X. A lone such column is treated as data,
        // since X is taken only when at least two exist.
        var strongX = Enumerable.Range(0, width).Where(c => ColNumericRatio(c) >= 0.9).ToList();
        int xIdx;
        List<int> dataCols;
        if (strongX.Count >= 2)
        {
            // The leftmost strong column becomes X. Data columns are any others at least 20%
            // numeric.
            xIdx = strongX[0];
            dataCols = Enumerable.Range(0, width).Where(c => c != xIdx && ColNumericRatio(c) >= 0.2).ToList();
            if (dataCols.Count == 0) { xIdx = -1; dataCols = new List<int>(strongX); }
        }
        else
        {
            // Without a usable X column, each row's position among the data rows (0, 1, 2…)
            // becomes X.
            xIdx = -1;
            dataCols = Enumerable.Range(0, width).Where(c => ColNumericRatio(c) >= 0.2).ToList();
        }

        if (dataCols.Count == 0)
            throw new InvalidOperationException("No numeric measurement columns could be detected in this text file.");

        var rowX = new List<double?>(totalDataRows);
        for (int r = 0; r < totalDataRows; r++)
            rowX.Add(xIdx >= 0 ? valuesByColumn[xIdx][r] : r);

        // Rows with a null or non-finite X are dropped from all output. The rest are sorted by X,
        // with ties kept in file order.
        var orderIdx = Enumerable.Range(0, totalDataRows)
            .Where(r => rowX[r] is double v && double.IsFinite(v)).ToList();
        if (orderIdx.Count == 0)
            throw new InvalidOperationException("The X-axis column contains no finite numeric values.");
        orderIdx = orderIdx.OrderBy(r => rowX[r]!.Value).ThenBy(r => r).ToList();
        double rawMinAll = orderIdx.Min(r => rowX[r]!.Value);
        double rawSpan = orderIdx.Max(r => rowX[r]!.Value) - rawMinAll;
        // A single distinct X value gives zero span, so span falls back to 1 and the encoding
        // still divides safely.
        if (!(rawSpan > 0)) rawSpan = 1.0;
        // The X range is stretched to 1e6 seconds. For X from 0 to 50 the scale is 20000, so x =
        // 25 lands at XEpoch + 500000 s.
        double scale = 1e6 / rawSpan;

        var xEpoch = ParsedData.XEpoch;
        var timestamps = new List<DateTime>(orderIdx.Count);
        var rowsSorted = new List<string[]>(orderIdx.Count);
        var dataByCol = new Dictionary<int, List<double?>>();
        foreach (int c in dataCols) dataByCol[c] = new List<double?>(orderIdx.Count);
        foreach (int srcIdx in orderIdx)
        {
            double xv = rowX[srcIdx]!.Value;
            timestamps.Add(xEpoch.AddSeconds((xv - rawMinAll) * scale));
            rowsSorted.Add(normalizedRows[srcIdx]);
            foreach (int c in dataCols) dataByCol[c].Add(valuesByColumn[c][srcIdx]);
        }

        var columns = new List<ColumnInfo>();
        int n = timestamps.Count;
        foreach (int colIdx in dataCols)
        {
            string rawName = CleanText(headerNormalized[colIdx]);
            if (rawName.Length == 0) rawName = $"Column {colIdx + 1}";
            string name = PrettyName(rawName);
            string unit = CleanText(unitNormalized[colIdx]);
            var (bare, embedded) = SplitEmbeddedUnit(rawName);
            // A unit written in the header name fills an empty unit cell, and the display name is
            // rebuilt from the bare part.
            if (embedded.Length > 0 && unit.Length == 0) { unit = embedded; name = PrettyName(bare); }
            var values = dataByCol[colIdx];
            int numericCount = values.Count(v => v.HasValue);
            double numericRatio = n > 0 ? numericCount / (double)n : 0;
            var col = new ColumnInfo { Index = colIdx, RawName = rawName, Name = name, Unit = unit, Values = values };
            string compact = CompactName(rawName);
            // Same exclusion order as the timestamped path, minus the index and sequence test.
            if (IdNameWords.Contains(compact) || compact.Contains("serialnumber") || compact.Contains("serialno") || compact.Contains("identifier"))
            {
                col.PlottedDefault = false; col.ExcludedReason = "identifier/metadata column";
            }
            else if (numericRatio < 0.2)
            {
                col.PlottedDefault = false; col.ExcludedReason = $"only {numericRatio:P1} of rows are numeric";
            }
            else
            {
                col.PlottedDefault = true;
                col.Warning = RobustSuspiciousPlateau(values);
            }
            columns.Add(col);
        }

        // As in the timestamped path, the column with the most ValidValues is forced on when
        // nothing else is plotted.
        if (!columns.Any(c => c.PlottedDefault))
        {
            var best = columns.Where(c => c.ValidValues.Count > 0).OrderByDescending(c => c.ValidValues.Count).FirstOrDefault();
            if (best != null) { best.PlottedDefault = true; best.ExcludedReason = ""; }
        }

        string xName, xUnit;
        if (xIdx >= 0)
        {
            // The X axis label gets the same name cleanup and embedded-unit handling as the data
            // columns. Row-number mode uses "Row" with no unit.
            string rawX = CleanText(headerNormalized[xIdx]);
            if (rawX.Length == 0) rawX = $"Column {xIdx + 1}";
            var (bare, embedded) = SplitEmbeddedUnit(rawX);
            xUnit = CleanText(unitNormalized[xIdx]);
            if (embedded.Length > 0 && xUnit.Length == 0) { xUnit = embedded; xName = PrettyName(bare); }
            else xName = PrettyName(rawX);
        }
        else { xName = "Row"; xUnit = ""; }

        var warnings = new List<string>();
        foreach (var col in columns) if (col.Warning.Length > 0) warnings.Add(col.DisplayLabel + ": " + col.Warning);
        // Rows dropped for a non-finite X are included in this count because orderIdx excludes
        // them.
        int skipped = Math.Max(0, lines.Count - orderIdx.Count - firstDataLine);
        var metadataLines = lines.Take(firstDataLine).Select(CleanText).Where(x => x.Length > 0).ToList();

        return new ParsedData
        {
            Path = sourcePath, Encoding = encoding, Delimiter = delimiter,
            Timestamps = timestamps, Columns = columns, DataRows = rowsSorted,
            HeaderFields = headerNormalized,
            TimestampIndices = (xIdx, xIdx), SkippedLines = skipped,
            DuplicateTimestamps = 0, Warnings = warnings, MetadataLines = metadataLines,
            IsTimeSeries = false, XName = xName, XUnit = xUnit,
            XEncodeMin = rawMinAll, XEncodeScale = scale
        };
    }

    /// <summary>
    /// Uses the same candidate and units-row rules as DetectHeader, but no columns are excluded
    /// from the units test and no names are assigned automatically. Embedded units and metadata are
    /// left to ParseNumericTable.
    /// </summary>
    private static (List<string> names, List<string> units) DetectNumericHeader(
        IReadOnlyList<string> lines, string delimiter, int firstDataLine, int width)
    {
        int pre = Math.Max(0, firstDataLine - 40);
        var headerCandidates = new List<List<string>>();
        for (int rawIdx = pre; rawIdx < firstDataLine; rawIdx++)
        {
            var r = SplitLine(lines[rawIdx], delimiter);
            r = NormalizeRow(r, width);
            string trimmed = lines[rawIdx].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
            var nonEmpty = r.Where(f => CleanText(f).Length > 0).ToList();
            if (nonEmpty.Count == 0) continue;
            if (nonEmpty.Any(f => HeaderCharRe.IsMatch(f))) headerCandidates.Add(r);
        }

        var names = Enumerable.Range(0, width).Select(i => $"Column {i + 1}").ToList();
        var units = Enumerable.Repeat("", width).ToList();
        if (headerCandidates.Count > 0)
        {
            int unitsRow = -1;
            for (int i = headerCandidates.Count - 1; i >= 0; i--)
                if (IsUnitsRow(headerCandidates[i], null)) { unitsRow = i; break; }
            if (unitsRow >= 0)
            {
                units = headerCandidates[unitsRow].Select(CleanText).ToList();
                if (unitsRow > 0) names = headerCandidates[unitsRow - 1].Select(CleanText).ToList();
                else names = Enumerable.Range(0, width).Select(i => $"Column {i + 1}").ToList();
            }
            else names = headerCandidates[^1].Select(CleanText).ToList();
        }
        return (NormalizeRow(names, width), NormalizeRow(units, width));
    }

    // ------------------------------------------------------------ entry points

    public static ParsedData ParseFile(string path)
    {
        // The full path is resolved once and used both for the existence check and as
        // ParsedData.Path. The raw bytes from MediaVault then go through encoding detection before
        // parsing.
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("File not found: " + fullPath);
        var raw = MediaVault.ReadAllBytes(fullPath);
        var (text, encoding) = DecodeText(raw);
        return ParseTextContent(text, fullPath, encoding);
    }

    /// <summary>
    /// CRLF is replaced before lone CR so that each Windows line ending becomes a single break
    /// instead of two.
    /// </summary>
    private static List<string> SplitLines(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

    // ------------------------------------------------------------- statistics

    public static double Median(IList<double> values)
    {
        // Returns 0 for an empty list. The input is not reordered, and an even count averages the
        // middle pair, so [1, 3, 10, 20] gives 6.5.
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        int n = sorted.Count;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    /// <summary>
    /// Chooses the largest unit the value reaches, with three significant digits: 90 gives "1.5
    /// min" and 7200 gives "2 h".
    /// </summary>
    public static string FormatSeconds(double seconds)
    {
        if (seconds < 60) return ToSig(seconds, 3) + " s";
        if (seconds < 3600) return ToSig(seconds / 60, 3) + " min";
        if (seconds < 86400) return ToSig(seconds / 3600, 3) + " h";
        return ToSig(seconds / 86400, 3) + " d";
    }

    /// <summary>
    /// Rounds to sig significant decimal places but never drops integer digits, so 12345.678 at 6
    /// gives "12345.7" and 1234567 at 3 stays "1234567". Decimals are capped at 15, the most
    /// Math.Round accepts, so tiny values can round to "0". Zero and non-finite input return "0".
    /// </summary>
    public static string ToSig(double v, int sig)
    {
        if (v == 0 || !double.IsFinite(v)) return "0";
        int exp = (int)Math.Floor(Math.Log10(Math.Abs(v)));
        int decimals = Math.Max(0, sig - 1 - exp);
        double rounded = Math.Round(v, Math.Min(15, decimals));
        return rounded.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Nonzero magnitudes of 1e6 and above or below 1e-3 use four significant digits. Values from
    /// 1000 upward get comma grouping and up to three decimals, so 12345.6789 gives "12,345.679".
    /// Smaller ones get up to four decimals, so 3.14159 gives "3.1416".
    /// </summary>
    public static string SmartNumber(double? v)
    {
        if (v == null) return "";
        double mag = Math.Abs(v.Value);
        if (mag != 0 && (mag >= 1e6 || mag < 1e-3)) return ToSig(v.Value, 4);
        return v.Value.ToString(mag >= 1000 ? "#,##0.###" : "0.####", CultureInfo.InvariantCulture);
    }
}
