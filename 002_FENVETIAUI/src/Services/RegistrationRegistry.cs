/*
 * Stores a registration flag and four account strings as values under one current-user registry
 * subkey, and reads them back as a Record. Both methods swallow every exception, so a failed save
 * does nothing and a failed load returns null.
 */
using Microsoft.Win32;
using FENVETIA.Core.Config;

namespace FENVETIA.UI.Services;

/// <summary>
/// 📌 Lưu trạng thái đăng ký + thông tin tài khoản trên máy tính vào HKCU\Software\FENVETIA\Registration.
/// </summary>
public static class RegistrationRegistry
{
    private const string KeyPath = @"Software\FENVETIA\Registration";

    public sealed class Record
    {
        public bool Registered { get; set; }
        public string UserId { get; set; } = "";
        public string Pass { get; set; } = "";
        public string RegistrationId { get; set; } = "";
        public string Email { get; set; } = "";
    }

    public static void Save(bool registered, string? userId, string? pass, string? registrationId, string? email)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AppPaths.RegistryKey(KeyPath));
            if (key == null) return;
            // Load treats only 1 as registered, so any other stored number reads back as false.
            key.SetValue("Registered", registered ? 1 : 0, RegistryValueKind.DWord);
            // Null arguments are written as empty strings.
            key.SetValue("UserId", userId ?? "", RegistryValueKind.String);
            key.SetValue("Pass", pass ?? "", RegistryValueKind.String);
            key.SetValue("RegistrationId", registrationId ?? "", RegistryValueKind.String);
            key.SetValue("Email", email ?? "", RegistryValueKind.String);
        }
        catch { /* ignore */ }
    }

    public static Record? Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppPaths.RegistryKey(KeyPath));
            // A missing subkey means nothing was saved, so Load returns null.
            if (key == null) return null;
            var rec = new Record
            {
                Registered = Convert.ToInt32(key.GetValue("Registered", 0)) == 1,
                UserId = key.GetValue("UserId", "") as string ?? "",
                Pass = key.GetValue("Pass", "") as string ?? "",
                RegistrationId = key.GetValue("RegistrationId", "") as string ?? "",
                Email = key.GetValue("Email", "") as string ?? ""
            };
            // A record needs both a user id and a pass, e.g. a UserId of "   " gives null even
            // when Registered is 1.
            return string.IsNullOrWhiteSpace(rec.UserId) || string.IsNullOrWhiteSpace(rec.Pass) ? null : rec;
        }
        catch { return null; }
    }
}
