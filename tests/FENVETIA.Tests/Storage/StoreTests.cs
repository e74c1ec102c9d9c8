/*
 * Runs the clip store over a fresh FenvetiaDb, saving each clip as a file through FileSaver plus a
 * row through RecallEngineSqlite. The tests read clips back through recall and search, list,
 * rename and renumber sessions, and run maintenance and media permutation. They also cover path
 * upserts, schema upgrade, tag suggestions and at-rest encryption. Dispose closes the database,
 * turns off encryption if a test turned it on, and refreshes MediaVault, so the next test in the
 * DataRoot collection starts unencrypted.
 */
using System.IO;
using System.Linq;
using System.Text;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FENVETIA.Tests.Storage
{
    [Collection("DataRoot")]
    public class StoreTests : DataRootTest
    {
        private readonly FenvetiaDb _db;
        private readonly RecallEngineSqlite _rec;

        public StoreTests()
        {
            _db = new FenvetiaDb();
            _rec = new RecallEngineSqlite(_db.Connection);
        }

        public override void Dispose()
        {
            _db.Dispose();
            // StoreCrypto is static, so a test that enabled encryption would otherwise leave it on
            // for the tests that follow.
            if (StoreCrypto.IsEncryptionEnabled) StoreCrypto.DisableEncryption();
            MediaVault.Refresh();
            base.Dispose();
        }

        // Saves a clip the way the main window does: the file through FileSaver, then its row.
        private string Save(string format, string text, string session, string title, int? page = null)
        {
            // FileSaver writes the bytes and returns the path, and the row then points at that
            // file by its name and full path.
            string path = new FileSaver().Save(Encoding.UTF8.GetBytes(text), format.ToLowerInvariant(), session, "", title, "", "Normal", "");
            // A row without a page number gets no item count either; a row with one counts as a
            // single, complete item.
            _rec.InsertClip(new ClipRecord
            {
                Session = session, Title = title, Importance = "Normal", Format = format, Ext = format.ToLowerInvariant(),
                Path = Path.GetFileName(path), FullPath = path, CreatedAt = DateTime.UtcNow,
                PageNumber = page, ItemCount = page == null ? null : 1, MaxItems = 1, IsPageComplete = true,
            });
            return path;
        }

        [Fact]
        public void SavedClip_ComesBackFromRecallEngine_ByFormatAndPosition()
        {
            Save("TXT", "older text", "work", "first");
            string newer = Save("TXT", "newer text", "work", "second");
            Save("RTF", "{\\rtf1 other}", "work", "rtf clip");
            var recall = new RecallEngine(_rec);

            // Index 0 is the newest TXT clip, and the format matches regardless of case; the RTF
            // clip saved last does not count.
            Assert.True(recall.RecallAbsolute("txt", 0, out _, out var p0));
            Assert.Equal("newer text", Encoding.UTF8.GetString(p0.Bytes));
            Assert.Equal(("second", "TXT", newer), (p0.Title, p0.FormatTag, p0.FilePath));
            Assert.True(recall.RecallAbsolute("TXT", 1, out _, out var p1));
            Assert.Equal("first", p1.Title);
            // Past the last TXT clip the call fails, returns an error text and gives no payload.
            Assert.False(recall.RecallAbsolute("TXT", 2, out string error, out var none));
            Assert.Equal("No such item.", error);
            Assert.Null(none);
        }

        [Fact]
        public void Search_FindsASavedClipByTitleAndByContent_AndNothingForAWordNoClipHolds()
        {
            string path = Save("TXT", "the quarterly zebra figures", "work", "Invoice March");
            Save("TXT", "unrelated", "home", "Shopping");

            // The title "Invoice March" matches the lower-case keyword.
            var byTitle = SearchServiceEnhanced.Search(Db.StoreDbPath, new EnhancedSearchOptions { Keyword = "invoice" });
            Assert.Equal(path, Assert.Single(byTitle).Hit.Record.FullPath);
            // The word appears only in the file's text, not in any title.
            var byContent = SearchServiceEnhanced.Search(Db.StoreDbPath, new EnhancedSearchOptions { Keyword = "zebra", SearchContent = true });
            Assert.Equal(path, Assert.Single(byContent).Hit.Record.FullPath);
            Assert.Empty(SearchServiceEnhanced.Search(Db.StoreDbPath, new EnhancedSearchOptions { Keyword = "walrus", SearchContent = true }));
            // A blank keyword with a session filter ends and lists that session's clips.
            var inSession = Task.Run(() => SearchServiceEnhanced.Search(Db.StoreDbPath, new EnhancedSearchOptions { Keyword = " ", CurrentSessionFilter = "work" }));
            // The search runs on another task with a 30-second limit, so a search that never ends
            // fails the test instead of hanging it.
            Assert.True(inSession.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(path, Assert.Single(inSession.Result).Hit.Record.FullPath);
        }

        [Fact]
        public void Sessions_AreListedWithTheirCounts_AndRenamingIntoAnotherAppendsItsPages()
        {
            Save("PNG", "a", "alpha", "a1", 1);
            Save("PNG", "b", "alpha", "a2", 2);
            Save("PNG", "c", "beta", "b1", 1);
            Save("PNG", "d", "beta", "b2", 2);

            var stats = _rec.GetAllSessionsWithStats();
            var alpha = stats.Single(s => s.SessionName == "alpha");
            Assert.Equal(("PNG", 2, 2, 2), (alpha.Format, alpha.PageCount, alpha.ItemCount, alpha.ClipIds.Count));

            // Renaming beta into the existing alpha moves beta's two rows and returns 2; their
            // pages are numbered after alpha's, as 3 and 4, in the order they had.
            Assert.Equal(2, _rec.RenameSession("beta", "alpha"));
            Assert.Equal(new[] { "alpha" }, _rec.GetAllSessionsAllFormats());
            var pages = _rec.GetPagesForSession("alpha", "PNG");
            Assert.Equal(new int?[] { 1, 2, 3, 4 }, pages.Select(p => p.PageNumber).ToArray());
            Assert.Equal("b2", pages[3].Title);

            // A deleted page leaves a gap that compaction closes.
            _rec.DeleteClipById(pages[0].Id);
            // After the deletion alpha holds pages 2 to 4; renumbering returns 3 and closes the
            // gap to give pages 1 to 3.
            Assert.Equal(3, _rec.RenumberSessionPages("alpha"));
            Assert.Equal(new int?[] { 1, 2, 3 }, _rec.GetPagesForSession("alpha", "PNG").Select(p => p.PageNumber).ToArray());
        }

        // Built as the main window builds it: only clips outside a session are swept past the
        // caps (their files too), and a row whose file is gone goes whatever its session.
        [Fact]
        public void Maintenance_SweepsUnfiledClipsPastTheCap_AndRowsWithoutFiles()
        {
            // Saves two clips with no session and two filed under "work"; the file of the last one
            // is deleted straight after saving.
            string old = Save("TXT", "old", "", "old");
            string kept = Save("TXT", "new", "", "new");
            Save("TXT", "filed", "work", "filed");
            File.Delete(Save("TXT", "gone", "work", "gone"));

            // With these settings the sweep removes two rows: the older unfiled clip together with
            // its file, and the row whose file is gone. The newer unfiled clip and the filed one
            // remain, newest first.
            Assert.Equal(2, new DatabaseMaintenanceService(_db.Connection, 1, 100, TimeSpan.FromDays(60)).PerformMaintenance());
            Assert.Equal(new[] { "filed", "new" }, _rec.GetRecent("TXT", 10).Select(c => c.Title));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
        }

        // Rearranging MIDI moves each file between rows: the row at current[i] ends up with what
        // desired[i] held, rows keep their place; a missing row refuses the whole move.
        [Fact]
        public void PermuteMedia_MovesFilesBetweenRows_OrRefusesAsAWhole()
        {
            foreach (var t in new[] { "a", "b", "c" }) Save("MIDI", t, "song", t, 1);
            // Ordered by id, the rows come back as a, b, c, the order they were saved in.
            var rows = _rec.GetRecent("MIDI", 10).OrderBy(r => r.Id).ToList();
            long[] ids = rows.Select(r => r.Id).ToArray();

            // Row ids[0] takes what ids[1] held, ids[1] takes what ids[2] held, and ids[2] takes
            // what ids[0] held; titles and paths move with the files.
            Assert.True(_rec.PermuteMedia(ids, new[] { ids[1], ids[2], ids[0] }));
            var moved = _rec.GetRecent("MIDI", 10).OrderBy(r => r.Id).ToList();
            Assert.Equal(new[] { "b", "c", "a" }, moved.Select(r => r.Title));
            Assert.Equal(new[] { rows[1].FullPath, rows[2].FullPath, rows[0].FullPath }, moved.Select(r => r.FullPath));
            Assert.Equal(rows.Select(r => (r.Session, r.PageNumber, r.CreatedAt)), moved.Select(r => (r.Session, r.PageNumber, r.CreatedAt)));

            // The id -1 matches no row, so nothing moves and the earlier arrangement stands.
            Assert.False(_rec.PermuteMedia(new[] { ids[0], -1 }, new[] { ids[1], ids[0] }));
            Assert.Equal(new[] { "b", "c", "a" }, _rec.GetRecent("MIDI", 10).OrderBy(r => r.Id).Select(r => r.Title));
        }

        [Fact]
        public void UpsertClipByPath_InsertsAMissingRow_ThenUpdatesIt()
        {
            string sheet = Path.Combine(Root, "ClipboardStore", "txt", "urlsheet_1.txt");
            // The path alone identifies the row: the first call inserts it and the second updates
            // that same row.
            _db.UpsertClipByPath(sheet, "links", "Reference", "Sites", "first");
            // An empty title in the second call leaves "Sites" in place while the summary becomes
            // "second"; the format comes back as URL.
            _db.UpsertClipByPath(sheet, "links", "Reference", "", "second");

            var row = _rec.GetClipByFullPath(sheet);
            Assert.Equal(("URL", "Sites", "second"), (row.Format, row.Title, row.Summary));
            // The two calls leave a single session entry.
            Assert.Single(_rec.GetAllSessionsWithStats());
        }

        // A file from before pages and modification times opens, and gains what it lacks.
        [Fact]
        public void AnOlderDatabaseFile_OpensWithTheColumnsItLacked()
        {
            _db.Dispose();
            // Pooled connections are cleared so that the database and its WAL and shared-memory
            // files can be deleted and rewritten.
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { "", "-wal", "-shm" }) File.Delete(Db.StoreDbPath + f);
            using (var old = new SqliteConnection("Data Source=" + Db.StoreDbPath))
            {
                old.Open();
                using var cmd = old.CreateCommand();
                // Creates a Clips table with only the older columns, holding one TXT row in
                // session "work".
                cmd.CommandText = "CREATE TABLE Clips (Id INTEGER PRIMARY KEY AUTOINCREMENT, Session TEXT NOT NULL, Category TEXT NOT NULL, Title TEXT NOT NULL, Summary TEXT NOT NULL, TagsJson TEXT DEFAULT '{}', Importance TEXT NOT NULL, Format TEXT NOT NULL, Ext TEXT NOT NULL, Path TEXT NOT NULL, Hash BLOB NOT NULL, CreatedAt TEXT NOT NULL, FullPath TEXT);"
                    + "INSERT INTO Clips (Session, Category, Title, Summary, Importance, Format, Ext, Path, Hash, CreatedAt) VALUES ('work', '', 'kept', '', 'Normal', 'TXT', 'txt', 'a.txt', X'', '2024-01-01 00:00:00');";
                cmd.ExecuteNonQuery();
            }
            // Cleared again so that FenvetiaDb does not reuse the connection that built the old
            // file.
            SqliteConnection.ClearAllPools();

            using var reopened = new FenvetiaDb();
            // Opening adds what the table lacked, so the schema checks out and the old row still
            // reads back.
            Assert.True(reopened.ValidateSchema());
            Assert.Equal("kept", new RecallEngineSqlite(reopened.Connection).GetRecent("TXT", 1).Single().Title);
        }

        // Tags worn on one clip are suggested for each other, a vocabulary tag as well as a plain one.
        [Fact]
        public void TagSuggestions_NameTheTagsWornBesideTheTypedOne()
        {
            var tags = new TagSearchService(Db.StoreDbPath, new FENVETIA.Core.Tagging.TagRepository(Db.StoreDbPath));
            Save("TXT", "x", "work", "tagged");
            using var cmd = _db.Connection.CreateCommand();
            // Links the newest clip to two seeded tag entries, one in the priority vocabulary and
            // one in general; the count of 2 confirms that both entries exist.
            cmd.CommandText = "INSERT INTO ClipTags (ClipId, TagId, AssignedAt) SELECT @c, Id, datetime('now') FROM TagEntries"
                + " WHERE (VocabularyName = 'priority' AND TagName = 'high') OR (VocabularyName = 'general' AND TagName = 'todo');";
            cmd.Parameters.AddWithValue("@c", _rec.GetRecent("TXT", 1).Single().Id);
            Assert.Equal(2, cmd.ExecuteNonQuery());

            // Each tag suggests the other: the vocabulary tag appears as "priority:high" and the
            // general one by its bare name.
            Assert.Contains("priority:high", tags.GetSearchTagSuggestions("todo"));
            Assert.Contains("todo", tags.GetSearchTagSuggestions("priority:high"));
        }

        [Fact]
        public void WithProtectionOn_FilesAreSealed_AndTheDatabaseOpensOnlyWithTheKey()
        {
            // This row is written while the database is still plain, so it must survive the
            // encryption in place.
            Save("TXT", "kept before", "work", "plain row");
            StoreCrypto.EnableEncryption("correct horse");
            MediaVault.Refresh();
            Assert.True(MediaVault.Active);

            string file = Path.Combine(Root, "note.txt");
            MediaVault.WriteAllText(file, "secret words");
            // On disk the file holds no plain text; MediaVault reads it back, and PlainLength
            // gives 12, the length of "secret words".
            Assert.DoesNotContain("secret", File.ReadAllText(file));
            Assert.Equal("secret words", MediaVault.ReadAllText(file));
            Assert.Equal(12, MediaVault.PlainLength(file));

            _db.Dispose();
            // The database is closed before its file is encrypted in place with the data key, and
            // it is marked encrypted so the next FenvetiaDb opens it with that key.
            Db.EncryptPlaintextInPlace(Db.StoreDbPath, StoreCrypto.DekHex);
            StoreCrypto.MarkDbEncrypted(true);
            using (var keyed = new FenvetiaDb())
                Assert.Equal("plain row", new RecallEngineSqlite(keyed.Connection).GetRecent("TXT", 1).Single().Title);

            object PlainCount()
            {
                // Pooling is off so that this plain connection does not linger and keep the file
                // open.
                using var plain = new SqliteConnection("Data Source=" + Db.StoreDbPath + ";Pooling=False");
                plain.Open();
                using var cmd = plain.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Clips;";
                return cmd.ExecuteScalar();
            }
            // Without the key, reading the encrypted file as plain SQLite throws.
            Assert.Throws<SqliteException>(PlainCount);

            // Removing protection turns the file back into a plain database.
            Db.DecryptToPlaintextInPlace(Db.StoreDbPath, StoreCrypto.DekHex);
            Assert.Equal(1L, PlainCount());
        }
    }
}
