/*
 * Turns an MI70 log into a time-sorted LabSeries plus summary lines in one pass over its lines.
 * "#MI70" command lines switch notes mode on and off or add the title and interval to the summary,
 * and lines between the notes markers also go to the summary. The first other row with an empty
 * first cell names the channels and the next one gives units. Rows whose first cell parses as a
 * timestamp add one value per channel. Afterwards rows are ordered by time and each column becomes
 * a channel with a unique name.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace FENVETIA.Core.DataCollation;

// Reads a Vaisala MI70 indicator log into a LabSeries. Rows are tab-separated; lines starting
// with "#MI70" carry commands such as the title, the logging interval and the notes block.

public static class Mi70Reader
{
    /// <summary>True when the file starts with the MI70 magic line "#MI70".</summary>
    public static bool LooksLikeMi70(string path)
    {
        // Any failure to open or read the file yields false instead of an exception.
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[16];
            // Files shorter than five bytes fail the check.
            var n = fs.Read(head, 0, head.Length);
            return n >= 5 && Encoding.ASCII.GetString(head, 0, 5) == "#MI70";
        }
        catch { return false; }
    }

    public static (LabSeries Series, List<string> Summary) Read(string path)
        => Parse(File.ReadAllBytes(path), path);

    public static (LabSeries Series, List<string> Summary) Parse(byte[] raw, string source)
    {
        // Latin-1 gives one char per byte, so decoding cannot fail, and CRLF and lone CR both
        // become LF before splitting.
        var text = Encoding.Latin1.GetString(raw).Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        var summary = new List<string>();

        string[]? names = null, units = null;
        var times = new List<DateTime>();
        var cols = new List<List<double>>();

        bool inNotes = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("#MI70", StringComparison.Ordinal))
            {
                var f = line.Split('\t');
                var cmd = f.Length > 1 ? f[1].Trim() : "";
                if (cmd == "BeginNotes") inNotes = true;
                else if (cmd == "EndNotes") inNotes = false;
                else if (cmd == "Title" && f.Length > 2 && f[2].Trim().Length > 0)
                    summary.Add("Title: " + f[2].Trim());
                else if (cmd == "Interval" && f.Length > 2)
                {
                    var iv = IntervalText(f[2].Trim());
                    if (iv.Length > 0) summary.Add("Logging interval: " + iv);
                }
                // Command lines never reach the notes or data handling, even inside a notes block.
                continue;
            }
            if (inNotes)
            {
                if (line.Trim().Length > 0) summary.Add(Clean(line));
                continue;
            }
            if (line.Trim().Length == 0) continue;

            var c = line.Split('\t');
            if (names == null)
            {
                // Lines before the names row are ignored, including timestamped ones.
                if (c.Length >= 2 && c[0].Trim().Length == 0)
                    names = c.Skip(1).Select(CleanName).ToArray();
            }
            else if (units == null && c.Length >= 2 && c[0].Trim().Length == 0)
                units = c.Skip(1).Select(u => Clean(u).Trim()).ToArray();
            else if (DateTime.TryParseExact(c[0].Trim(),
                new[] { "yy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yy-MM-dd HH:mm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            {
                times.Add(t);
                for (int k = 0; k < names.Length; k++)
                {
                    // The first data row creates every column, so each column stays the same
                    // length as times.
                    if (cols.Count <= k) cols.Add(new List<double>());
                    double v = double.NaN;
                    // Missing cells, unparsable text, NaN and infinities become NaN; with two
                    // channels, "21-03-04 10:00:00\t23.5\t" gives 23.5 and NaN.
                    if (k + 1 < c.Length &&
                        double.TryParse(c[k + 1].Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed))
                        v = parsed;
                    cols[k].Add(v);
                }
            }
        }

        if (names == null || times.Count < 10)
            throw new InvalidDataException("This MI70 file holds no data rows (or fewer than 10).");

        // OrderBy is stable, so rows with equal timestamps keep file order and are not merged.
        var order = Enumerable.Range(0, times.Count).OrderBy(i => times[i]).ToArray();
        double[] SortedColumn(int k) => order.Select(i => k < cols.Count ? cols[k][i] : double.NaN).ToArray();

        var series = new LabSeries
        {
            Source = Path.GetFileName(source),
            T = order.Select(i => times[i]).ToArray(),
        };
        var seen = new HashSet<string>();
        for (int k = 0; k < names.Length; k++)
        {
            // Names "T", "", "T" become "T", "Channel 2" and "T 2".
            var baseName = names[k].Length > 0 ? names[k] : $"Channel {k + 1}";
            var name = baseName;
            int suffix = 2;
            while (!seen.Add(name)) name = $"{baseName} {suffix++}";

            // With no units row, or one shorter than the names, the unit is empty.
            var unit = units != null && k < units.Length ? units[k] : "";
            var v = SortedColumn(k);
            series.Channels.Add(new LabChannel
            {
                Name = name,
                Unit = unit,
                V = v,
                Quantity = LabQuantity.Guess(name, unit, v),
            });
        }

        // Inserted first so it precedes the title, interval and notes lines.
        summary.Insert(0, "Vaisala MI70 indicator log");
        return (series, summary);
    }

    /// <summary>Channel text without control characters (below 32 and 127–159), trimmed.</summary>
    public static string CleanName(string raw)
    {
        var sb = new StringBuilder();
        foreach (var ch in raw)
        {
            // Drops C0 controls including tab, DEL and the C1 range.
            if (ch < 32 || ch is >= (char)127 and <= (char)159) continue;
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    private static string Clean(string raw) => CleanName(raw);

    private static string IntervalText(string code)
    {
        // A code is two digits of kind then two of value, so "0415" gives "15 min"; other lengths
        // or kinds give "", which the caller skips.
        if (code.Length != 4 || !int.TryParse(code[..2], out var kind) ||
            !int.TryParse(code[2..], out var value)) return "";
        return kind switch
        {
            2 => $"{value} s",
            4 => $"{value} min",
            6 => $"{value} h",
            _ => "",
        };
    }
}
