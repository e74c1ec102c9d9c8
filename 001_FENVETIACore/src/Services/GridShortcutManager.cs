/*
 * Keeps a SQLite table of grid shortcuts, each binding one clip id to a (page, slot, format)
 * triple, and mirrors which slots are taken into observable collections a UI can bind to. Assign
 * and ClearSlot write the table and then call RefreshCombos, which rebuilds AvailablePages and
 * FreeSlots from the stored rows. Resolve and the two query methods only read. Two in-memory text
 * queues record activity: HistoryQueue gets one entry per assignment and SessionQueue one per
 * click that resolves. The table is created in the constructor, so every other method can assume
 * it exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage.Sqlite;

namespace FENVETIA.Core.Services
{
    // =========================================================
    // GridShortcutManager
    //
    // UI-agnostic owner of the Grid 1-36 shortcut model. A UI may
    // render availability by reading AvailablePages and FreeSlots
    // after each refresh. No WPF types are referenced, so this
    // assembly stays UI-free.
    // =========================================================

    public sealed class GridShortcutManager
    {
        private readonly SqliteConnection _connection;
        private readonly RecallEngineSqlite _recallDb;

        /// <summary>
        /// Slots run from 0 to 35 on each page, which matches the 36 characters GetSlotFace can
        /// show.
        /// </summary>
        private const int MaxSlotsPerPage = 36;
        /// <summary>
        /// Both collections are cleared and refilled on every RefreshCombos call, so a bound view
        /// gets a reset followed by the new items rather than small changes.
        /// </summary>
        public ObservableCollection<int> AvailablePages { get; } = new();
        public ObservableCollection<int> FreeSlots { get; } = new();
        /// <summary>
        /// The queues exist only in memory: HistoryQueue keeps the newest 50 entries at the front,
        /// and SessionQueue keeps the newest 100 at the end.
        /// </summary>
        public ObservableCollection<string> HistoryQueue { get; } = new();
        public ObservableCollection<string> SessionQueue { get; } = new();

        /// <summary>
        /// The order matters here, because the table must exist before RefreshCombos queries it.
        /// The first refresh focuses page 1.
        /// </summary>
        public GridShortcutManager(SqliteConnection connection, RecallEngineSqlite recallDb)
        {
            _connection = connection;
            _recallDb = recallDb;

            InitializeTable();
            RefreshCombos();
        }

        private void InitializeTable()
        {
            using var cmd = _connection.CreateCommand();
            // The key includes Format, so one slot can hold a separate clip for each format, and
            // Assign's delete-then-insert never touches another format's row.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS GridShortcuts (
                    Page   INTEGER NOT NULL,
                    Slot   INTEGER NOT NULL,
                    Format TEXT NOT NULL,
                    ClipId INTEGER NOT NULL,
                    SavedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    PRIMARY KEY (Page, Slot, Format)
                );";
            cmd.ExecuteNonQuery();

            FENVETIA.Core.Utils.Logger.Log("GridShortcutManager: Table initialized with Format tracking");
        }

        public void Assign(int page, int slot, long clipId, string formatTag, string title, string summary)
        {
            FENVETIA.Core.Utils.Logger.Log($"GridShortcutManager.Assign: page={page}, slot={slot}, format={formatTag}, clipId={clipId}");
            FENVETIA.Core.Utils.Logger.Log($"GridShortcut: ASSIGN - Page={page}, Slot={slot}, Format={formatTag}, ClipId={clipId}");

            // Clear existing assignment for this format only
            using (var deleteCmd = _connection.CreateCommand())
            {
                // Without this delete, the insert would break the (Page, Slot, Format) key
                // whenever the format is already assigned. The two commands run outside a
                // transaction, so if the insert fails, the old row is already gone.
                deleteCmd.CommandText = "DELETE FROM GridShortcuts WHERE Page = @p AND Slot = @s AND Format = @f";
                deleteCmd.Parameters.AddWithValue("@p", page);
                deleteCmd.Parameters.AddWithValue("@s", slot);
                deleteCmd.Parameters.AddWithValue("@f", formatTag);
                deleteCmd.ExecuteNonQuery();
            }

            // Insert new assignment
            using (var insertCmd = _connection.CreateCommand())
            {
                insertCmd.CommandText = @"
                    INSERT INTO GridShortcuts (Page, Slot, Format, ClipId, SavedAt)
                    VALUES (@p, @s, @f, @c, @t)";
                insertCmd.Parameters.AddWithValue("@p", page);
                insertCmd.Parameters.AddWithValue("@s", slot);
                insertCmd.Parameters.AddWithValue("@f", formatTag);
                insertCmd.Parameters.AddWithValue("@c", clipId);
                // SavedAt is written as a round-trip ISO 8601 UTC string. This value overrides the
                // column default and is what DateTime.Parse reads back in the query methods.
                insertCmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
                insertCmd.ExecuteNonQuery();
            }

            // Add to history queue
            var historyEntry = $"{page:D2}/{GetSlotFace(slot)} - {formatTag} - {title}";
            // For example, page 3, slot 11, format tag "F" and title "T" give "03/B - F - T". The
            // newest entry goes first, and when there are 51 entries, the one at index 50 (the
            // oldest) is dropped.
            HistoryQueue.Insert(0, historyEntry);
            if (HistoryQueue.Count > 50)
                HistoryQueue.RemoveAt(50);

            // Refreshing with the assigned page keeps FreeSlots describing the page that was just
            // edited.
            RefreshCombos(focusPage: page);
            FENVETIA.Core.Utils.Logger.Log($"GridShortcutManager: Assignment complete for {formatTag}");
        }

        public long? Resolve(int page, int slot, string format)
        {
            FENVETIA.Core.Utils.Logger.Log($"GridShortcut: RECALL REQUEST - Page={page}, Slot={slot}, Format={format}");

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT ClipId FROM GridShortcuts WHERE Page = @p AND Slot = @s AND Format = @f";
            cmd.Parameters.AddWithValue("@p", page);
            cmd.Parameters.AddWithValue("@s", slot);
            cmd.Parameters.AddWithValue("@f", format);

            // Microsoft.Data.Sqlite returns INTEGER columns as a boxed long, which the as-cast
            // unwraps. When no row matches, ExecuteScalar gives null, and so does this method.
            var result = cmd.ExecuteScalar() as long?;
            if (result.HasValue)
            {
                FENVETIA.Core.Utils.Logger.Log($"GridShortcut: RECALL SUCCESS - Found ClipId={result} for {format} at [{page},{slot}]");
            }
            else
            {
                FENVETIA.Core.Utils.Logger.Log($"GridShortcut: RECALL FAILED - No {format} shortcut at [{page},{slot}]");
            }
            return result;
        }

        public void RefreshForPage(int focusPage)
        {
            RefreshCombos(focusPage);
        }

        public void IncrementClick(int page, int slot, string format)
        {
            // Clicks are only recorded for slots that still resolve, so a cleared or
            // never-assigned slot leaves SessionQueue unchanged.
            var clipId = Resolve(page, slot, format);
            if (!clipId.HasValue)
                return;

            // This uses local time, unlike the UTC SavedAt. For example, slot 35 on page 7 appears
            // as "Page 07/Z".
            var queueItem = $"{DateTime.Now:HH:mm} - {format} Page {page:D2}/{GetSlotFace(slot)}";
            SessionQueue.Add(queueItem);

            // Keep queue size manageable
            if (SessionQueue.Count > 100)
                SessionQueue.RemoveAt(0);

            FENVETIA.Core.Utils.Logger.Log($"GridShortcutManager: Click recorded for {format} {page}/{slot}");
        }

        public void ClearSlot(int page, int slot, string format)
        {
            using var cmd = _connection.CreateCommand();
            // Only this format's row is removed. Other formats at the same slot stay, and
            // RefreshCombos keeps counting the slot as used until all of them are gone.
            cmd.CommandText = "DELETE FROM GridShortcuts WHERE Page = @p AND Slot = @s AND Format = @f";
            cmd.Parameters.AddWithValue("@p", page);
            cmd.Parameters.AddWithValue("@s", slot);
            cmd.Parameters.AddWithValue("@f", format);
            cmd.ExecuteNonQuery();
            RefreshCombos(focusPage: page);
            FENVETIA.Core.Utils.Logger.Log($"GridShortcutManager: Cleared {format} slot {page}/{slot}");
        }

        public List<GridShortcut> GetAllShortcuts()
        {
            var shortcuts = new List<GridShortcut>();

            using var cmd = _connection.CreateCommand();
            // The LEFT JOIN keeps shortcuts whose clip row no longer exists, and their Title and
            // Summary come back as empty strings. The ordering is a text sort of SavedAt, newest
            // first for the ISO strings that Assign writes.
            cmd.CommandText = @"
                SELECT gs.Page, gs.Slot, gs.Format, gs.ClipId, gs.SavedAt, c.Title, c.Summary
                FROM GridShortcuts gs
                LEFT JOIN Clips c ON gs.ClipId = c.Id
                ORDER BY gs.SavedAt DESC";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                shortcuts.Add(new GridShortcut
                {
                    Page = reader.GetInt32(0),
                    Slot = reader.GetInt32(1),
                    FormatTag = reader.GetString(2),
                    ClipId = reader.GetInt64(3),
                    SavedAt = DateTime.Parse(reader.GetString(4)),
                    Title = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Summary = reader.IsDBNull(6) ? "" : reader.GetString(6)
                });
            }

            return shortcuts;
        }

        public List<GridShortcut> GetShortcutsForFormat(string format, int page)
        {
            var shortcuts = new List<GridShortcut>();

            using var cmd = _connection.CreateCommand();
            // This uses the same row mapping as GetAllShortcuts, limited to one format on one page
            // and ordered by slot number.
            cmd.CommandText = @"
                SELECT gs.Page, gs.Slot, gs.Format, gs.ClipId, gs.SavedAt, c.Title, c.Summary
                FROM GridShortcuts gs
                LEFT JOIN Clips c ON gs.ClipId = c.Id
                WHERE gs.Format = @f AND gs.Page = @p
                ORDER BY gs.Slot";
            cmd.Parameters.AddWithValue("@f", format);
            cmd.Parameters.AddWithValue("@p", page);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                shortcuts.Add(new GridShortcut
                {
                    Page = reader.GetInt32(0),
                    Slot = reader.GetInt32(1),
                    FormatTag = reader.GetString(2),
                    ClipId = reader.GetInt64(3),
                    SavedAt = DateTime.Parse(reader.GetString(4)),
                    Title = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Summary = reader.IsDBNull(6) ? "" : reader.GetString(6)
                });
            }

            return shortcuts;
        }

        private void RefreshCombos(int focusPage = 1)
        {
            AvailablePages.Clear();
            FreeSlots.Clear();

            // Format is ignored when counting slots, so a slot counts as used once any format is
            // assigned to it.
            var used = new Dictionary<int, HashSet<int>>();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT DISTINCT Page, Slot FROM GridShortcuts";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var p = reader.GetInt32(0);
                    var s = reader.GetInt32(1);
                    if (!used.ContainsKey(p)) used[p] = new HashSet<int>();
                    used[p].Add(s);
                }
            }

            // Only pages 1 to MaxPages are looked at, so a focusPage outside that range leaves
            // FreeSlots empty.
            int totalPages = FENVETIA.Core.Config.FenvetiaLimits.MaxPages;
            for (int p = 1; p <= totalPages; p++)
            {
                var usedSlots = used.GetValueOrDefault(p, new HashSet<int>());
                // A page is offered while it has fewer than 36 distinct used slots. For example, a
                // page with every slot from 0 to 35 taken is left out.
                if (usedSlots.Count < MaxSlotsPerPage)
                {
                    AvailablePages.Add(p);
                }

                if (p == focusPage)
                {
                    for (int s = 0; s < MaxSlotsPerPage; s++)
                    {
                        if (!usedSlots.Contains(s))
                        {
                            FreeSlots.Add(s);
                        }
                    }
                }
            }

            // Page 1 is always offered and placed first, even when it is full, so a list bound to
            // AvailablePages is never empty.
            if (!AvailablePages.Contains(1))
                AvailablePages.Insert(0, 1);
        }

        private static string GetSlotFace(int slot)
        {
            const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // Slots 0 to 9 show as digits and 10 to 35 as A to Z (10 is A, 35 is Z). Any other
            // value falls back to its decimal number, so 40 shows as "40".
            if (slot < 0 || slot >= Alphabet.Length) return slot.ToString();
            return Alphabet[slot].ToString();
        }
    }
}
