/*
 * Reads and writes one UIState as indented JSON under the app data folder. Load returns a fresh
 * UIState if the file is missing or unreadable. Save only writes a debug trace when it fails.
 */
using System.IO;
using FENVETIA.Core.Config;
using FENVETIA.UI.Models;

namespace FENVETIA.UI.Services;

internal static class PersistenceService
{
    private static string _path => Path.Combine(AppPaths.AppData, "CIMAdb", "ui_state.json");

    public static UIState Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                string json = File.ReadAllText(_path);
                // A JSON literal null deserializes to null, so the coalesce makes sure callers
                // never get null.
                return System.Text.Json.JsonSerializer.Deserialize<UIState>(json) ?? new UIState();
            }
        }
        catch { }
        return new UIState();
    }

    public static void Save(UIState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string json = System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Persistence]: " + ex.Message);
        }
    }
}
