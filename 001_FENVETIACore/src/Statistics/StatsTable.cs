using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FENVETIA.Core.Statistics;

/// <summary>A small one-column or many-column table of numbers, guessed out of whatever was typed or pasted.</summary>
public sealed class StatsTable
{
    /// <summary>The first non-empty row is taken as the titles.</summary>
    public bool HasHeader;
    /// <summary>Rows that actually carry a value (header excluded).</summary>
    public int Rows;
    /// <summary>Which delimiter was guessed - "Spaces" is accepted too, as people copy out of tables.</summary>
    public string Delimiter = "";
    public List<StatsColumn> Columns = new();

    public IEnumerable<StatsColumn> NumericColumns => Columns.Where(c => c.IsNumeric);

    /// <summary>Parses pasted or imported text. Guesses tab, semicolon, comma or multiple-spaces, and knows about
    /// quoted cells ("A, B") and £ / $ / € / % on the way.</summary>
    public static StatsTable Parse(string text)
    {
        var t = new StatsTable();
        // Any line-ending style splits the same way. Blank lines are dropped, so a gap between
        // rows never becomes an empty row.
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return t;

        List<List<string>> grid;
        // One tab anywhere wins with no consistency check. The order matters: semicolon is tried
        // before comma, so lines consistent on both are split on semicolons.
        if (lines.Any(l => l.Contains('\t')))
        {
            grid = lines.Select(l => l.Split('\t').Select(c => c.Trim()).ToList()).ToList();
            t.Delimiter = "Tab";
        }
        else if (Consistent(lines, ';'))
        {
            grid = lines.Select(l => SplitQuoted(l, ';')).ToList();
            t.Delimiter = "Semicolon";
        }
        else if (Consistent(lines, ','))
        {
            grid = lines.Select(l => SplitQuoted(l, ',')).ToList();
            t.Delimiter = "Comma";
        }
        else if (SpacesLookLikeColumns(lines))
        {
            grid = lines.Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList()).ToList();
            t.Delimiter = "Spaces";
        }
        else
        {
            grid = lines.Select(l => new List<string> { l.Trim() }).ToList();
            t.Delimiter = "One per line";
        }

        // a single row of several numbers is the odd way round from how people paste a list - turn it long
        if (grid.Count == 1 && grid[0].Count > 1)
        {
            int numCount = grid[0].Count(c => TryNumber(c, out _));
            // Turned long only if all cells but one are numbers, and at least two: "Sales 10 20
            // 30" has 3 of 4 and is turned; "A 5" has only 1 and stays a single row.
            if (numCount >= Math.Max(2, grid[0].Count - 1))
            {
                grid = grid[0].Select(c => new List<string> { c }).ToList();
                if (t.Delimiter != "Tab") t.Delimiter += " (one line)";
            }
        }

        int width = grid.Max(r => r.Count);
        // Short rows are padded with empty cells so row[c] is valid for every column below.
        foreach (var r in grid) while (r.Count < width) r.Add("");
        t.HasHeader = LooksLikeHeader(grid, width);

        var body = t.HasHeader ? grid.Skip(1).ToList() : grid;
        t.Rows = body.Count;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < width; c++)
        {
            string name;
            if (t.HasHeader && grid[0][c].Trim().Length > 0) name = grid[0][c].Trim();
            else name = width == 1 ? "Values" : $"Column {c + 1}";
            string baseName = name; int n = 2;
            while (!seen.Add(name)) name = $"{baseName} ({n++})";

            var col = new StatsColumn { Name = name };
            foreach (var row in body)
            {
                string raw = row[c].Trim();
                col.Raw.Add(raw);
                // Numbers gets exactly one entry per body row (null for empty or non-number
                // cells), so it stays index-aligned with Raw and with the same row in every other
                // column.
                if (raw.Length == 0) { col.Numbers.Add(null); col.Empty++; continue; }
                if (TryNumber(raw, out double v)) col.Numbers.Add(v);
                else { col.Numbers.Add(null); col.NotNumbers++; }
            }
            int filled = col.Raw.Count - col.Empty;
            // A column counts as numeric when at least 80% of its non-empty cells parse; with 10
            // filled cells 8 must be numbers, with 3 filled all 3 must be. An all-empty column is
            // never numeric.
            col.IsNumeric = filled > 0 && col.NumberCount >= Math.Ceiling(0.8 * filled);
            t.Columns.Add(col);
        }
        return t;
    }

    // "£12", "$9.99", "12%" all turn into the plain number underneath
    public static bool TryNumber(string s, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string x = s.Trim().Trim('"').Trim();
        if (x.Length > 0 && (x[0] == '£' || x[0] == '$' || x[0] == '€')) x = x.Substring(1);
        else if (x.Length > 1 && (x[0] == '-' || x[0] == '+') && (x[1] == '£' || x[1] == '$' || x[1] == '€')) x = x[0] + x.Substring(2);
        bool pct = x.EndsWith("%");
        if (pct) x = x.Substring(0, x.Length - 1);
        if (x.Length == 0) return false;
        // The invariant culture makes "." the decimal point. Without thousands styles "1,234"
        // fails, and the IsFinite check turns away "Infinity", "NaN" and values too large for a
        // double.
        return double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    }

    private static bool Consistent(List<string> lines, char sep)
    {
        var counts = lines.Select(l => SplitQuoted(l, sep).Count - 1).ToList();
        if (counts.All(n => n == 0)) return false;
        if (lines.Count == 1) return true;                 // a single line with the separator in it
        int mode = counts.GroupBy(n => n).OrderByDescending(g => g.Count()).First().Key;
        return mode > 0 && counts.Count(n => n == mode) >= Math.Ceiling(0.8 * counts.Count);
    }

    private static bool SpacesLookLikeColumns(List<string> lines)
    {
        var splits = lines.Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToList();
        if (splits.All(p => p.Length <= 1)) return false;   // one word per line is a single column
        int mode = splits.GroupBy(p => p.Length).OrderByDescending(g => g.Count()).First().Key;
        if (mode < 2 || splits.Count(p => p.Length == mode) < Math.Ceiling(0.8 * splits.Count)) return false;
        // a real "two column" paste has numbers in there, not just any sentence that happens to have two words
        var cells = splits.Skip(splits.Count > 1 ? 1 : 0).SelectMany(p => p).ToList();  // the header is allowed to be words
        // The first line is not counted, as it may be a header. In "Name Age / Bob 31 / Ann 29", 2
        // of the 4 remaining cells are numbers, which meets the half needed.
        if (cells.Count > 0) return cells.Count(c => TryNumber(c, out _)) >= Math.Ceiling(0.5 * cells.Count);
        return false;
    }

    /// <summary>Quote-aware split, so "1,234" or "A, B" stay one cell.</summary>
    public static List<string> SplitQuoted(string line, char sep)
    {
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes a doubled quote is one literal quote. The quote marks themselves
                // are never kept, and an unclosed quote keeps the rest of the line in one cell.
                if (q && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else q = !q;
            }
            else if (ch == sep && !q) { list.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The last cell is always added: n separators always give n + 1 cells, and a trailing
        // separator gives an empty final cell.
        list.Add(cur.ToString().Trim());
        return list;
    }

    /// <summary>Decides whether the top row is a set of column TITLES rather than data.
    /// A text title over a column of mostly numbers counts as a header, and so do top-row labels
    /// (several columns, three or more rows) that never turn up again further down.</summary>
    private static bool LooksLikeHeader(List<List<string>> rows, int width)
    {
        if (rows.Count < 2) return false;
        var first = rows[0];
        // something in the top row must be text to be a title
        if (!first.Any(c => c.Trim().Length > 0 && !TryNumber(c, out _))) return false;
        // a text title over a column whose filled cells are mostly numbers
        for (int c = 0; c < width; c++)
        {
            if (first[c].Trim().Length == 0) continue;
            if (TryNumber(first[c], out _)) continue;     // a number could be a value, not a title
            var rest = rows.Skip(1).Select(r => r[c]).Where(s => s.Trim().Length > 0).ToList();
            if (rest.Count > 0 && rest.Count(s => TryNumber(s, out _)) >= Math.Ceiling(0.8 * rest.Count)) return true;
        }
        if (width > 1)
        {
            // no top-row cell is a number, and no top-row label is repeated in its own column below
            bool allText = true;
            for (int c = 0; c < width && allText; c++)
                if (TryNumber(first[c], out _) || rows.Skip(1).Any(r => string.Equals(r[c].Trim(), first[c].Trim(), StringComparison.OrdinalIgnoreCase))) allText = false;
            // This second test needs at least three rows.
            if (allText && rows.Count > 2) return true;
        }
        return false;
    }
}
