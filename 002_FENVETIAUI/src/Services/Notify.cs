namespace FENVETIA.UI.Services;

/// <summary>
/// API thông báo THỐNG NHẤT: gọi từ bất kỳ luồng/lớp nào →
/// <list type="bullet">
/// <item>hiện <b>toast</b>,</item>
/// <item>ghi <b>lịch sử 🔔</b>,</item>
/// <item>ghi <b>log</b> (<c>[Notify]</c>).</item>
/// </list>
/// Mặc định thời gian theo loại: Lỗi 8 giây, Warning 6 giây, Info 4 giây, Success 3 giây.
/// </summary>
public static class Notify
{
    /// <summary>Thông tin thường.</summary>
    public static void Info(string message, string title = "")
        => NotificationCenter.Post(NoticeKind.Info, message, title);

    /// <summary>Thao tác thành công.</summary>
    public static void Success(string message, string title = "")
        => NotificationCenter.Post(NoticeKind.Success, message, title);

    /// <summary>Cảnh báo (việc cần nhớ nhưng chưa hỏng).</summary>
    public static void Warning(string message, string title = "")
        => NotificationCenter.Post(NoticeKind.Warning, message, title);

    /// <summary>Lỗi.</summary>
    public static void Error(string message, string title = "")
        => NotificationCenter.Post(NoticeKind.Error, message, title);
}
