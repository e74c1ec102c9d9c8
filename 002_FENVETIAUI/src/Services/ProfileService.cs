using System.IO;
using System.IO.Compression;
using System.Printing;
using System.Text;
using System.Text.Json;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Helpers;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using WinControls = System.Windows.Controls;

namespace FENVETIA.UI.Services;

/// <summary>Lựa chọn cuối cùng của hộp thoại ảnh mới: nền trong suốt hay không, kích thước.</summary>
public sealed class NewPictureChoice
{
    public bool Transparent { get; set; }
    public string Size { get; set; } = "same";
    public int W { get; set; } = 800;
    public int H { get; set; } = 600;
}

/// <summary>
/// Nhớ lại hộp thoại IN của một loại việc — khoá: "print:bitmap", "print:smart", "print:gerber".
/// Khoá gán cố định ở CÁC điểm gọi, KHÔNG suy từ tiêu đề hộp thoại (tiêu đề còn phụ thuộc ngôn ngữ).
/// </summary>
public sealed class PrintMemory
{
    /// <summary>Đường dẫn hàng đợi máy in — để trống là Windows tự chọn máy in mặc định.</summary>
    public string Printer { get; set; } = "";

    /// <summary>PrintTicket.GetXmlStream() nguyên văn (khổ, hướng, chất lượng, nguồn giấy, mặt in...).</summary>
    public string TicketXml { get; set; } = "";

    /// <summary>Lần cuối lưu (UTC).</summary>
    public string SavedUtc { get; set; } = "";
}

/// <summary>
/// Hồ sơ người dùng — MỘT tệp JSON (<see cref="ProfileService"/>): màu đã dùng,
/// lựa chọn ảnh mới, và thiết lập in theo từng loại việc. Sao lưu /
/// chuyển máy = NÉN cả thư mục Kolate_Profile.
/// Phiên bản khai báo để sau này tự nâng cấp thiết lập được.
/// </summary>
public sealed class KolateProfile
{
    public int Version { get; set; } = 1;

    /// <summary>Màu bút CHỮ đã dùng gần nhất (#AARRGGBB).</summary>
    public string LastTextColour { get; set; } = "";

    /// <summary>Màu BÚT DẠ cuối cùng (#AARRGGBB).</summary>
    public string LastHighlight { get; set; } = "";

    /// <summary>Màu nét (#AARRGGBB) — tách khỏi màu chữ.</summary>
    public string LastDrawColour { get; set; } = "";

    /// <summary>Màu nền (#AARRGGBB) — tách khỏi màu chữ.</summary>
    public string LastBackColour { get; set; } = "";

    public NewPictureChoice NewPicture { get; set; } = new();

    /// <summary>Lịch sử màu vừa dùng — tối đa <see cref="ProfileService.MaxRecent"/>, mới nhất trước.</summary>
    public List<string> RecentColours { get; set; } = new();

    /// <summary>Key → thiết lập in ghi nhớ ("print:bitmap", "print:smart", ...).</summary>
    public Dictionary<string, PrintMemory> Print { get; set; } = new();
}

public static class ProfileService
{
    public const int MaxRecent = 12;

    private static readonly object _gate = new();
    private static KolateProfile? _current;
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>Vừa có hồ sơ thay đổi (sau khi nhập hồ sơ) — thành viên nào giữ bản sao tự nạp lại từ file.</summary>
    public static event Action? Changed;

    public static string Folder => Path.Combine(AppPaths.AppData, "Kolate_Profile");
    public static string FilePath => Path.Combine(Folder, "profile.json");

    public static KolateProfile Current
    {
        // The first access reads the disk under the lock; later calls return the cached instance.
        get { lock (_gate) return _current ??= Load(); }
    }

    private static KolateProfile Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var p = JsonSerializer.Deserialize<KolateProfile>(File.ReadAllText(FilePath), _json);
                if (p != null)
                {
                    // JSON cũ/thiếu nhánh: tự bù mặc định để MỌI truy cập sau này không cần canh null.
                    p.RecentColours ??= new();
                    p.Print ??= new();
                    p.NewPicture ??= new();
                    return p;
                }
            }
        }
        catch (Exception ex)
        {
            // Đừng để một tệp hỏng kéo sập cả hộp thoại — giữ lại bản lỗi rồi mới khởi tạo lại.
            Logger.Log("[Profile] profile.json unreadable - starting from defaults: " + ex.Message);
            // The next Update rewrites profile.json from defaults, so this timestamped copy is the
            // only remaining record of the unreadable content. If the copy fails, that failure is
            // ignored.
            try { File.Copy(FilePath, FilePath + $".damaged_{DateTime.Now:yyyyMMdd_HHmmss}", true); } catch { }
        }
        return new KolateProfile();
    }

    /// <summary>
    /// Sửa rồi LƯU NGAY.
    /// Lưu nguyên tử tệp.tmp → Replace.
    /// </summary>
    public static void Update(Action<KolateProfile> change)
    {
        lock (_gate)
        {
            _current ??= Load();
            // If change throws, nothing is written and Changed is not raised. Any partial edit it
            // made stays in memory and is saved by the next successful Update.
            try { change(_current); }
            catch (Exception ex) { Logger.Log("[Profile] change failed: " + ex.Message); return; }
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_current, _json));
                // File.Replace needs an existing destination, so the first save falls back to
                // Move.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex)
            {
                Logger.Log("[Profile] save failed: " + ex.Message);
            }
        }
        // Raised outside the lock, also after a failed disk write. Handler exceptions are
        // swallowed.
        try { Changed?.Invoke(); } catch { }
    }

    // ---------- Màu ----------

    public static string ToText(Media.Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    public static bool TryParse(string s, out Media.Color c)
    {
        c = Media.Colors.Transparent;
        if (string.IsNullOrWhiteSpace(s)) return false;
        try
        {
            object o = Media.ColorConverter.ConvertFromString(s.Trim());
            if (o is Media.Color fromText) { c = fromText; return true; }
        }
        catch { }
        return false;
    }

    /// <summary>Màu bút (chữ hoặc dạ) dùng gần nhất — null nếu chưa có.</summary>
    public static Media.Color? LastColour(bool highlight)
        => TryParse(highlight ? Current.LastHighlight : Current.LastTextColour, out var c) ? c : null;

    public static void SetLastColour(bool highlight, Media.Color c)
    {
        // Alpha 0 means the dialog was cancelled, so a fully transparent colour is never
        // remembered.
        if (c.A == 0) return;                                       // hộp thoại trả về trong suốt = huỷ
        Update(p => { if (highlight) p.LastHighlight = ToText(c); else p.LastTextColour = ToText(c); PushRecent(p, c); });
    }

    /// <summary>Đưa một màu vừa chọn vào lịch sử (mới nhất trước, không trùng, tối đa MaxRecent).</summary>
    public static void AddRecentColour(Media.Color c)
    {
        if (c.A == 0) return;
        Update(p => PushRecent(p, c));
    }

    private static void PushRecent(KolateProfile p, Media.Color c)
    {
        string t = ToText(c);
        // The match ignores case so lowercase hex from a hand-edited file still counts as a
        // duplicate.
        p.RecentColours.RemoveAll(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase));
        p.RecentColours.Insert(0, t);
        // With 13 entries after the insert, the oldest one is cut, leaving 12.
        if (p.RecentColours.Count > MaxRecent) p.RecentColours.RemoveRange(MaxRecent, p.RecentColours.Count - MaxRecent);
    }

    public static IReadOnlyList<Media.Color> RecentColours()
    {
        var list = new List<Media.Color>();
        foreach (string s in Current.RecentColours)
            if (TryParse(s, out var c)) list.Add(c);
        return list;
    }

    /// <summary>Tên có nghĩa của màu: có trùng màu chuẩn .NET thì "cornflower blue", KHÔNG thì #RRGGBB.</summary>
    public static string Describe(Media.Color c)
    {
        // Only opaque colours get a name; anything else falls back to hex, which drops alpha. When
        // two named colours share a value, the one GetProperties yields first is used.
        foreach (var p in typeof(Media.Colors).GetProperties())
            if (p.GetValue(null) is Media.Color named && named == c && named.A == 255)
                return SplitWords(p.Name);
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    /// <summary>
    /// "CornflowerBlue" becomes "Cornflower blue"; the first letter keeps its case.
    /// </summary>
    private static string SplitWords(string s) => string.Concat(s.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + char.ToLower(ch) : ch.ToString()));

    // ---------- Ghi nhớ IN theo từng loại ----------

    /// <summary>Khôi phục máy in + thiết lập lần trước cho hộp thoại. Lỗi/máy in hỏng → giữ Windows mặc định.</summary>
    public static void RestorePrint(WinControls.PrintDialog pd, string key)
    {
        try
        {
            // With nothing remembered for the key, or a blank printer, the dialog is left
            // untouched.
            if (!Current.Print.TryGetValue(key, out var m) || string.IsNullOrWhiteSpace(m.Printer)) return;

            using var server = new LocalPrintServer();
            // Network printers added as connections are searched too; the match is on FullName,
            // ignoring case.
            var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => string.Equals(q.FullName, m.Printer, StringComparison.OrdinalIgnoreCase));
            if (queue == null) { Logger.Log($"[Profile] remembered printer '{m.Printer}' ({key}) is not installed - Windows default used"); return; }

            pd.PrintQueue = queue;                                  // trước ticket: ticket phải xác nhận được TRÊN máy in này
            if (!string.IsNullOrWhiteSpace(m.TicketXml))
            {
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(m.TicketXml));
                var saved = new PrintTicket(ms);
                // Xác nhận lại theo khả năng của chính máy in ĐANG chọn: thiết lập
                // máy in không hỗ trợ ⇒ giữ mặc định thay vì ép vào hồ sơ không dùng được.
                var ok = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, saved);
                pd.PrintTicket = ok.ValidatedPrintTicket;
            }
            Logger.Log($"[Profile] print ({key}): restored printer '{m.Printer}'");
        }
        catch (Exception ex) { Logger.Log($"[Profile] print restore ({key}) skipped: " + ex.Message); }
    }

    /// <summary>Lưu máy in + thiết lập vừa chọn (gọi sau khi người dùng bấm OK, trước khi in).</summary>
    public static void RememberPrint(WinControls.PrintDialog pd, string key)
    {
        try
        {
            string printer = pd.PrintQueue?.FullName ?? "";
            string xml = "";
            if (pd.PrintTicket != null)
            {
                using var s = pd.PrintTicket.GetXmlStream();
                using var r = new StreamReader(s);
                xml = r.ReadToEnd();
            }
            // Replaces any earlier memory for the same key.
            Update(p => p.Print[key] = new PrintMemory { Printer = printer, TicketXml = xml, SavedUtc = DateTime.UtcNow.ToString("o") });
            Logger.Log($"[Profile] print ({key}): remembered printer '{printer}'");
        }
        catch (Exception ex) { Logger.Log($"[Profile] print remember ({key}) skipped: " + ex.Message); }
    }

    // ---------- Sao lưu / chuyển máy ----------

    /// <summary>Nén cả bộ hồ sơ thành .zip. Null = xong, ngược lại trả thông báo lỗi.</summary>
    public static string? Export(string zipPath)
    {
        try
        {
            Update(_ => { });                                       // chốt bản mới nhất ra đĩa trước khi nén
            // CreateFromDirectory throws if the target exists.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // includeBaseDirectory is false, so profile.json sits at the zip root where Import
            // looks for it.
            ZipFile.CreateFromDirectory(Folder, zipPath, CompressionLevel.Optimal, false);
            Logger.Log("[Profile] exported to " + zipPath);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Giải nén một .zip hồ sơ. Xác thực TRƯỚC khi động đến hồ sơ đang có: phải có profile.json đọc được,
    /// rồi mới ĐỔI TÊN thư mục cũ (giữ lại làm bản sao) — không bao giờ xoá cứng. Null = xong.
    /// </summary>
    public static string? Import(string zipPath)
    {
        try
        {
            // The whole zip is checked and closed before the current folder is touched. Bad JSON
            // throws here, and the error is returned with the folder intact.
            using (var za = ZipFile.OpenRead(zipPath))
            {
                var entry = za.GetEntry("profile.json");
                if (entry == null) return "This file is not a Kolate profile (no profile.json inside).";
                using var r = new StreamReader(entry.Open());
                var p = JsonSerializer.Deserialize<KolateProfile>(r.ReadToEnd(), _json);
                if (p == null) return "The profile inside the file is empty or damaged.";
            }
            lock (_gate)
            {
                if (Directory.Exists(Folder))
                {
                    string keep = Folder + "_before_import_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // Two imports within the same second collide on this name; the Move then
                    // throws and the error text is returned.
                    Directory.Move(Folder, keep);
                }
                Directory.CreateDirectory(Folder);
                // Every entry in the zip is extracted, not only profile.json, overwriting files of
                // the same name.
                ZipFile.ExtractToDirectory(zipPath, Folder, true);
                // Reloading through Load backfills any null branches in the imported file.
                _current = Load();
            }
            Logger.Log("[Profile] imported from " + zipPath);
            try { Changed?.Invoke(); } catch { }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
