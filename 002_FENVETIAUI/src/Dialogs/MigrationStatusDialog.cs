using System;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Storage.Sqlite;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Database migration status: the schema version, whether the schema validates, and every
    /// recorded migration with the time it was applied (schema_migrations).
    /// </summary>
    public sealed class MigrationStatusDialog : Window
    {
        public MigrationStatusDialog()
        {
            Title = "Migration status";
            Width = 460;
            Height = 420;
            DialogKit.Theme(this);

            var panel = new DockPanel { Margin = new Thickness(16) };
            var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(summary, Dock.Top);
            panel.Children.Add(summary);

            var close = DialogKit.Button("Close", primary: true);
            close.IsCancel = true;
            close.IsDefault = true;
            var row = DialogKit.Row(close);
            DockPanel.SetDock(row, Dock.Bottom);
            panel.Children.Add(row);

            var list = new ListBox { FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            panel.Children.Add(list);
            Content = panel;

            try
            {
                using var db = new FenvetiaDb();
                bool valid = db.ValidateSchema();
                summary.Text = $"Schema version: {db.GetSchemaVersion()}\nSchema check: {(valid ? "OK" : "FAILED")}";
                using var cmd = db.Connection.CreateCommand();
                cmd.CommandText = "SELECT version, applied_at FROM schema_migrations ORDER BY version;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    list.Items.Add($"{r.GetString(0),-8} applied {(r.IsDBNull(1) ? "" : r.GetString(1))}");
                if (list.Items.Count == 0) list.Items.Add("(no migrations recorded)");
            }
            catch (Exception ex)
            {
                summary.Text = "The database could not be read: " + ex.Message;
            }
        }
    }
}
