/*
 * Keeps named raw-text datasets under the data root. Each save writes the text to its own
 * timestamped file and adds a tab-separated line (ticks, name, file) to an index file. Load parses
 * that index, newest first, and Read returns one file's text.
 */
using System.IO;
using System.Text;
using FENVETIA.Core.Security;
using FENVETIA.Core.Config;

namespace FENVETIA.UI.DataPlotter;

/// <summary>이름을 붙인 서버 대시보드 배치 저장/목록/읽기.
/// 원본 데이터(raw 토큰 행)를 파일로 보관한다.</summary>
public static class PlotterDataStore
{
    private static string Dir =>
        Path.Combine(DataRoot.Path, "DataPlotter", "Saved");
    private static string IndexFile => Path.Combine(Dir, "index.tsv");

    /// <summary>
    /// Tabs and line breaks would split index fields or lines, so they become spaces; null becomes
    /// empty.
    /// </summary>
    private static string Sanitize(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>배치 이름 + 원본 데이터로 저장. 같은 이름이면 새 항목으로 추가.</summary>
    public static SavedDataset Save(string name, string rawText)
    {
        Directory.CreateDirectory(Dir);
        var now = DateTime.Now;
        // The name carries millisecond precision, so two saves in the same millisecond produce the
        // same file name.
        string file = $"ds_{now:yyyyMMdd_HHmmss_fff}.txt";
        MediaVault.WriteAllText(Path.Combine(Dir, file), rawText ?? "", new UTF8Encoding(true)); // UTF-8 BOM
        var e = new SavedDataset
        {
            Name = Sanitize(name).Length > 0 ? Sanitize(name) : "Unnamed",
            File = file,
            Saved = now
        };
        var list = Load(out bool readOk);
        list.Insert(0, e); // 최신이 위
        // The index is rewritten only if the old one was read without an exception, so a failed
        // read cannot shrink it to just the new entry; the data file is written either way.
        if (readOk) WriteIndex(list);
        return e;
    }

    public static List<SavedDataset> Load() => Load(out _);

    private static List<SavedDataset> Load(out bool readOk)
    {
        readOk = true;
        var list = new List<SavedDataset>();
        try
        {
            if (File.Exists(IndexFile))
            {
                foreach (var ln in MediaVault.ReadAllLines(IndexFile))
                {
                    var p = ln.Split('\t');
                    // Lines with fewer than three fields or non-numeric ticks are skipped, and
                    // extra fields are ignored.
                    if (p.Length >= 3 && long.TryParse(p[0], out long ticks))
                        list.Add(new SavedDataset { Saved = new DateTime(ticks), Name = p[1], File = p[2] });
                }
            }
        }
        catch { readOk = false; /* 손상된 인덱스는 무시 */ }
        return list.OrderByDescending(e => e.Saved).ToList();
    }

    /// <summary>저장된 원본 텍스트.</summary>
    public static string Read(SavedDataset entry)
    {
        // Any failure returns an empty string, which looks the same as a saved empty dataset.
        try { return MediaVault.ReadAllText(Path.Combine(Dir, entry.File)); }
        catch { return ""; }
    }

    private static void WriteIndex(List<SavedDataset> list)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Sorting again here means the insertion order from Save does not matter.
            MediaVault.WriteAllLines(IndexFile,
                list.OrderByDescending(e => e.Saved).Select(e => $"{e.Saved.Ticks}\t{Sanitize(e.Name)}\t{e.File}"));
        }
        catch { }
    }
}
