/*
 * Checks GridShortcutManager, built over the store's open connection and a RecallEngineSqlite on
 * it. An assignment ties a page and slot to a clip id for one format only, and the slot leaves
 * FreeSlots while it is assigned. Clearing the assignment returns the slot to FreeSlots and
 * removes the shortcut.
 */
using System.IO;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using Xunit;

namespace FENVETIA.Tests.Models
{
    [Collection("DataRoot")]
    public class GridShortcutManagerTests : DataRootTest
    {
        private readonly FenvetiaDb _db;

        public GridShortcutManagerTests() => _db = new FenvetiaDb();

        public override void Dispose()
        {
            _db.Dispose();
            base.Dispose();
        }

        // Built as the main window builds it, over the store's connection.
        [Fact]
        public void AssignedSlot_ResolvesToItsClip_PerFormat_UntilCleared()
        {
            var rec = new RecallEngineSqlite(_db.Connection);
            long id = rec.InsertClip(new ClipRecord { Session = "s", Title = "Plan", Summary = "first draft", Importance = "Normal",
                Format = "TXT", Ext = "txt", Path = "a.txt", FullPath = Path.Combine(Root, "a.txt"), CreatedAt = DateTime.UtcNow });
            var grid = new GridShortcutManager(_db.Connection, rec);

            grid.Assign(1, 5, id, "TXT", "Plan", "first draft");
            Assert.Equal(id, grid.Resolve(1, 5, "TXT"));
            // The same page and slot hold nothing for PNG, because assignments are kept per
            // format.
            Assert.Null(grid.Resolve(1, 5, "PNG"));
            Assert.DoesNotContain(5, grid.FreeSlots);
            var sc = Assert.Single(grid.GetShortcutsForFormat("TXT", 1));
            Assert.Equal((1, 5, id, "Plan", "first draft"), (sc.Page, sc.Slot, sc.ClipId, sc.Title, sc.Summary));

            grid.ClearSlot(1, 5, "TXT");
            Assert.Null(grid.Resolve(1, 5, "TXT"));
            Assert.Contains(5, grid.FreeSlots);
            // Clearing the only assignment leaves no shortcut in any format.
            Assert.Empty(grid.GetAllShortcuts());
        }
    }
}
