using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Helpers;

namespace FENVETIA.UI.Services;

/// <summary>
/// Trung tâm thông báo TẬP TRUNG của cửa sổ chính: mọi lỗi / cảnh báo / xác nhận / thông tin đều
/// DỒN vào đây — toast + lưu lịch sử qua chuông 🔔.
/// <para/>Luồng: <see cref="Post"/> (từ mọi luồng) → lưu lịch sử (tối đa <see cref="MaxHistory"/>
/// lượt gần nhất) → ghi log → hiện toast (<see cref="ToastService"/>).
/// </summary>
public static class NotificationCenter
{
    /// <summary>Tối đa lượt lưu trong lịch sử (lượt cũ nhất bị cắt).</summary>
    public const int MaxHistory = 200;

    /// <summary>Thời gian hiện mặc định (giây) theo loại thông báo.</summary>
    public static int DefaultSeconds(NoticeKind kind) => kind switch
    {
        NoticeKind.Success => 3,
        NoticeKind.Info => 4,
        NoticeKind.Warning => 6,
        _ => 8,
    };

    /// <summary>Danh sách lịch sử (mới nhất ở đầu, gộp mục lặp liên tiếp).</summary>
    public static ObservableCollection<Notice> History { get; } = new();

    /// <summary>Số lượt CHƯA đọc.</summary>
    public static int UnreadCount
    {
        // A linear count over at most MaxHistory entries.
        get
        {
            int n = 0;
            foreach (var h in History) if (!h.IsRead) n++;
            return n;
        }
    }

    /// <summary>Lịch sử/chưa-đọc vừa đổi (để chuông 🔔 cập nhật).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Đăng một thông báo: <paramref name="seconds"/> ≤ 0 → dùng mặc định theo loại.
    /// Gọi từ BẤT KỲ luồng nào.
    /// </summary>
    public static void Post(NoticeKind kind, string message, string title = "", int seconds = 0)
    {
        var app = Application.Current;
        // With no Application the notice is dropped entirely, including the log line.
        if (app == null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Re-enters on the UI thread because History is an ObservableCollection. The call
            // returns before the notice is stored, logged or shown.
            app.Dispatcher.BeginInvoke(() => Post(kind, message, title, seconds));
            return;
        }
        try
        {
            // Bỏ biểu tượng ở đầu thông báo (lịch sử vẫn sạch).
            message = StripLeadingSymbol((message ?? "").Trim());
            title = (title ?? "").Trim();
            // A notice that is empty after trimming and symbol stripping is neither stored, logged
            // nor shown.
            if (message.Length == 0 && title.Length == 0) return;

            // Gộp sự kiện lặp liên tiếp:
            //  thông báo hệt cái VỪA rồi và còn TRONG 60s → tăng bộ đếm (×n) thay vì chồng thêm.
            Notice? repeat = null;
            if (History.Count > 0)
            {
                // Only the newest entry is compared, so A, B, A yields three entries rather than
                // merging the two A's.
                var last = History[0];
                if (last.Kind == kind && last.Message == message && last.Title == title &&
                    (DateTime.Now - last.Time).TotalSeconds < 60)
                    repeat = last;
            }

            if (repeat != null)
            {
                repeat.Count++;
                // Time is refreshed on every repeat, so the 60 s window slides: the same text
                // posted every 50 s keeps merging into one entry indefinitely.
                repeat.Time = DateTime.Now;
                repeat.IsRead = false;                      // việc lặp lại ⇒ nổi lại chuông để người dùng thấy
            }
            else
            {
                var notice = new Notice(kind, title, message);
                History.Insert(0, notice);
                while (History.Count > MaxHistory) History.RemoveAt(History.Count - 1);
            }

            // LUÔN ghi log — thông báo không bao giờ mất khỏi tệp nhật ký.
            Logger.Log($"[Notify] {kind}{(repeat != null && repeat.Count > 1 ? $" x{repeat.Count}" : "")}: " +
                       $"{(repeat ?? History[0]).FullText.Replace("\r", " ").Replace("\n", " | ")}");

            Changed?.Invoke();       // ⇒ chuông cập nhật

            // Hiện toast cho cả lượt MỚI LẪN lượt gộp (×n) — để người dùng thấy việc vừa xảy ra lặp lại.
            var notice2 = repeat ?? History[0];
            var secs = seconds > 0 ? seconds : DefaultSeconds(kind);
            ToastService.ShowNotice(notice2, secs);
        }
        catch (Exception ex)
        {
            Logger.Log("[Notify] post failed: " + ex.Message);   // hiển thị tuyệt không được làm hỏng chương trình chính
        }
    }

    /// <summary>
    /// Cắt biểu tượng đứng đầu thông báo cùng khoảng trắng sau.
    /// An toàn: chỉ đụng vào biểu tượng + khoảng trắng; chữ thường đầu câu (â, ê...) không bị chạm.
    /// </summary>
    public static string StripLeadingSymbol(string s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Cặp thay thế (emoji ngoài BMP) hoặc ký hiệu (2100-2BFF):
        if (char.IsSurrogate(s[0]) || (s[0] >= 0x2100 && s[0] <= 0x2BFF))
        {
            // A lone surrogate is skipped as one char; a valid pair is skipped as two.
            int i = char.IsSurrogatePair(s, 0) ? 2 : 1;
            while (i < s.Length && (s[i] == 0xFE0F || s[i] == 0x200D)) i++;   // biến thể màu + ZWJ theo sau
            // Stripping happens only when a space follows the symbol. "⚠️ Low disk" becomes "Low
            // disk", but "✅Done" is returned unchanged.
            if (i < s.Length && s[i] == ' ') return s[(i + 1)..].TrimStart();
        }
        return s;
    }

    /// <summary>Đánh dấu đã đọc tất cả (bấm chuông).</summary>
    public static void MarkAllRead()
    {
        foreach (var h in History) h.IsRead = true;
        Changed?.Invoke();
    }

    /// <summary>Xóa sạch lịch sử.</summary>
    public static void Clear()
    {
        History.Clear();
        Changed?.Invoke();
    }

    /// <summary>Xóa một số lượt khỏi lịch sử.</summary>
    public static void Remove(IEnumerable<Notice> notices)
    {
        bool any = false;
        // Copy first so callers can pass History itself, or a view over it, without the removals
        // breaking the enumeration.
        foreach (var n in new List<Notice>(notices))
            any |= History.Remove(n);
        // Changed fires only when at least one notice was actually removed.
        if (any) Changed?.Invoke();
    }

    /// <summary>
    /// Chỉ GHI vào lịch sử (không hiện toast) — thông báo sự kiện nền
    /// vẫn xem lại được qua chuông. Gọi từ luồng bất kỳ.
    /// </summary>
    public static void Record(NoticeKind kind, string message, string title = "")
    {
        var app = Application.Current;
        if (app == null) return;
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(() => Record(kind, message, title)); return; }
        message = StripLeadingSymbol((message ?? "").Trim());     // đừng để tiền tố biểu tượng lặp trong lịch sử
        // Unlike Post, a title-only record is dropped and repeats are never merged.
        if (message.Length == 0) return;
        var notice = new Notice(kind, (title ?? "").Trim(), message);
        History.Insert(0, notice);
        while (History.Count > MaxHistory) History.RemoveAt(History.Count - 1);
        Logger.Log($"[Notify] {kind} (no toast): {notice.FullText.Replace("\r", " ").Replace("\n", " | ")}");
        Changed?.Invoke();
    }

    /// <summary>
    /// Đoán loại thông báo từ biểu tượng ở đầu chuỗi (✅ / ❌ / ⚠).
    /// </summary>
    public static NoticeKind KindFromText(string message)
    {
        // Run this on the raw text: Post and Record strip the leading symbol it depends on.
        var t = (message ?? "").TrimStart();
        if (t.StartsWith("✅") || t.StartsWith("✔") || t.StartsWith("✓")) return NoticeKind.Success;
        if (t.StartsWith("❌") || t.StartsWith("⛔") || t.StartsWith("🚫")) return NoticeKind.Error;
        if (t.StartsWith("⚠"))                                            return NoticeKind.Warning;
        return NoticeKind.Info;
    }
}
