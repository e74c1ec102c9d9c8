using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FENVETIA.Core.Storage;
using Microsoft.Data.Sqlite;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Show Duplicates: the stored clips that DuplicateDetector's rules call duplicates, grouped.
    /// First by content (the same 20-byte SHA-1 hash), then, among the rest, by the same title
    /// and summary ignoring case. Clips with neither a title nor a summary are not compared by
    /// metadata, since every such clip would match.
    /// </summary>
    public sealed class DuplicatesWindow : Window
    {
        public sealed class Row
        {
            public int Group { get; set; }
            public string Match { get; set; } = "";
            public long Id { get; set; }
            public string Format { get; set; } = "";
            public string Session { get; set; } = "";
            public string Title { get; set; } = "";
            public string CreatedAt { get; set; } = "";
        }

        public DuplicatesWindow(string dbPath)
        {
            Title = "Duplicates";
            Width = 820;
            Height = 520;
            DialogKit.Theme(this);

            var panel = new DockPanel { Margin = new Thickness(12) };
            var summary = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(summary, Dock.Top);
            panel.Children.Add(summary);

            var close = DialogKit.Button("Close", primary: true);
            close.IsCancel = true;
            var bottom = DialogKit.Row(close);
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);

            var view = new GridView();
            foreach (var (head, path, width) in new[] { ("Group", "Group", 50.0), ("Match", "Match", 130.0), ("Id", "Id", 60.0),
                         ("Format", "Format", 70.0), ("Session", "Session", 150.0), ("Title", "Title", 220.0), ("Created", "CreatedAt", 120.0) })
                view.Columns.Add(new GridViewColumn { Header = head, DisplayMemberBinding = new Binding(path), Width = width });
            var list = new ListView { View = view };
            panel.Children.Add(list);
            Content = panel;

            try
            {
                var rows = Find(string.IsNullOrWhiteSpace(dbPath) ? Db.StoreDbPath : dbPath);
                list.ItemsSource = rows;
                int groups = rows.Select(r => r.Group).Distinct().Count();
                summary.Text = rows.Count == 0 ? "No duplicates found." : $"{rows.Count} clip(s) in {groups} group(s) of duplicates.";
            }
            catch (Exception ex)
            {
                summary.Text = "The database could not be read: " + ex.Message;
            }
        }

        private static List<Row> Find(string dbPath)
        {
            var clips = new List<(long Id, byte[] Hash, string Title, string Summary, string Format, string Session, string Created)>();
            using (var cx = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString()))
            {
                Db.OpenKeyed(cx);
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT Id, Hash, Title, Summary, Format, Session, CreatedAt FROM Clips ORDER BY Id;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    clips.Add((r.GetInt64(0), r["Hash"] as byte[] ?? Array.Empty<byte>(),
                        r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3),
                        r.IsDBNull(4) ? "" : r.GetString(4), r.IsDBNull(5) ? "" : r.GetString(5), r.IsDBNull(6) ? "" : r.GetString(6)));
            }

            var rows = new List<Row>();
            var used = new HashSet<long>();
            int group = 0;
            void AddGroups(IEnumerable<IGrouping<string, (long Id, byte[] Hash, string Title, string Summary, string Format, string Session, string Created)>> groups, string match)
            {
                foreach (var g in groups.Where(g => g.Count() > 1))
                {
                    group++;
                    foreach (var c in g)
                    {
                        used.Add(c.Id);
                        rows.Add(new Row { Group = group, Match = match, Id = c.Id, Format = c.Format, Session = c.Session, Title = c.Title, CreatedAt = c.Created });
                    }
                }
            }
            AddGroups(clips.Where(c => c.Hash.Length == 20).GroupBy(c => Convert.ToHexString(c.Hash)), "Same content");
            AddGroups(clips.Where(c => !used.Contains(c.Id) && (c.Title.Length > 0 || c.Summary.Length > 0))
                .GroupBy(c => (c.Title + "\u0001" + c.Summary).ToUpperInvariant()), "Same title and summary");
            return rows;
        }
    }
}
