/*
 * Drives URL sheets on disk and in the clip store. UrlSheet reads and writes tab-separated label
 * and link lines, and UrlSheetManager chooses the sheet each new link goes into. UrlSheetMeta
 * keeps scores and classes by slot in a sidecar file, and SheetCompactor re-flows a session's
 * pages. Each test gets a fresh FenvetiaDb with a RecallEngineSqlite over its connection, and
 * sheets live in the txt folder of the clipboard store.
 */
using System.IO;
using System.Linq;
using System.Text;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using Xunit;

namespace FENVETIA.Tests.Models
{
    [Collection("DataRoot")]
    public class UrlSheetTests : DataRootTest
    {
        private readonly FenvetiaDb _db;
        private readonly RecallEngineSqlite _rec;
        private readonly string _txt;

        public UrlSheetTests()
        {
            _db = new FenvetiaDb();
            _rec = new RecallEngineSqlite(_db.Connection);
            _txt = Path.Combine(Root, "ClipboardStore", "txt");
        }

        public override void Dispose()
        {
            _db.Dispose();
            base.Dispose();
        }

        // A page prepared empty ("Tile N<TAB>::EMPTY::" lines, as the main window writes it) takes the
        // saved links; an emptied slot stays in place, and the sidecar keeps scores and classes by slot.
        [Fact]
        public void SavedLinks_AndSidecarScoresAndClasses_SurviveWriteAndRead()
        {
            Directory.CreateDirectory(_txt);
            string page = Path.Combine(_txt, "urlsheet_" + Guid.NewGuid().ToString("N") + ".txt");
            MediaVault.WriteAllText(page, "Tile 1\t::EMPTY::\r\nTile 2\t::EMPTY::\r\n", Encoding.UTF8);
            // Each prepared line reads back as the ::EMPTY:: marker with an empty link.
            Assert.All(UrlSheet.FromFile(page).ReadPairs(), p => Assert.Equal(("::EMPTY::", ""), (p.Label, p.Url)));
            // The sheet is registered as page 1 of session "s" with no items yet and room for 12;
            // the first link saved below lands in this very file.
            _rec.InsertClip(new ClipRecord { Session = "s", Importance = "Normal", Format = "URL", Ext = "txt",
                Path = Path.GetFileName(page), FullPath = page, CreatedAt = DateTime.UtcNow, PageNumber = 1, ItemCount = 0, MaxItems = 12 });

            var mgr = new UrlSheetManager(_txt, _rec);
            Assert.Equal(page, mgr.SaveUrl("Alpha", "https://a.example", "", "").FullPath);
            var sheet = mgr.SaveUrl("Beta", "https://b.example", "", "");
            mgr.SaveUrl("Gamma", "https://c.example", "", "");
            // A link that differs from Beta's only in letter case is refused as a duplicate.
            Assert.Throws<InvalidOperationException>(() => mgr.SaveUrl("Again", "HTTPS://B.EXAMPLE", "", ""));
            // Slot 1 is emptied in place: the pairs read back keep Gamma at slot 2, with the
            // ::EMPTY:: marker between it and Alpha.
            mgr.UpdatePair(sheet, 1, "", "");

            var pairs = UrlSheet.FromFile(page).ReadPairs().ToList();
            Assert.Equal(new[] { ("Alpha", "https://a.example"), ("::EMPTY::", ""), ("Gamma", "https://c.example") },
                         pairs.Select(p => (p.Label, p.Url)));

            var meta = UrlSheetMeta.LoadFor(page);
            meta.Session = "s";
            // The first character is built from flags, and the test expects this combination to
            // read back as 'm', making the stored code "m01".
            meta.SetScore(0, new string(new[] { UrlScore.CharFromBits(true, true, false, false, false, false), '0', '1' }));
            meta.SetClass(2, "News");
            // Setting an empty class clears slot 1, so TryGetClass finds nothing there after the
            // reload.
            meta.SetClass(1, "");
            meta.SaveFor(page);

            var back = UrlSheetMeta.LoadFor(page);
            Assert.Equal("s", back.Session);
            Assert.True(back.TryGetScore(0, out var code));
            Assert.Equal("m01", code);
            Assert.True(back.TryGetClass(2, out var cls));
            Assert.Equal("News", cls);
            Assert.False(back.TryGetClass(1, out _));
            // No score was ever set for slot 2.
            Assert.False(back.TryGetScore(2, out _));
        }

        // A sheet holds as many links as a page shows: the link after a full page starts a new
        // sheet, and a link for another session never lands in this session's half-filled sheet.
        [Fact]
        public void FullPage_NextLinkStartsNewSheet_AndSessionsKeepTheirOwnSheets()
        {
            var mgr = new UrlSheetManager(_txt, _rec);
            // Saves a link numbered n for the given session; each n gives a distinct link, so none
            // is refused as a duplicate.
            UrlSheet Save(int n, string session) => mgr.SaveUrl("L" + n, $"https://{n}.example", "", "", session: session);
            // Gives a sheet its clip row for the session, marked as page 1.
            void Register(UrlSheet sheet, string session) => _rec.InsertClip(new ClipRecord { Session = session, Importance = "Normal",
                Format = "URL", Ext = "txt", Path = sheet.FileName, FullPath = sheet.FullPath, CreatedAt = DateTime.UtcNow, PageNumber = 1 });

            var first = Save(0, "a");
            Register(first, "a");
            // Links 1 up to one short of EffectiveUrlsPerPage all join the first sheet, which
            // fills it exactly.
            for (int n = 1; n < FenvetiaLimits.EffectiveUrlsPerPage; n++) Assert.Equal(first.FullPath, Save(n, "a").FullPath);
            var second = Save(FenvetiaLimits.EffectiveUrlsPerPage, "a");
            Register(second, "a");
            Assert.NotEqual(first.FullPath, second.FullPath);
            Assert.Equal(FenvetiaLimits.EffectiveUrlsPerPage, first.ReadPairs().Count());

            var other = Save(100, "b");
            Assert.NotEqual(second.FullPath, other.FullPath);
            // The other session's link went to a sheet of its own, so the second sheet still holds
            // just one link.
            Assert.Single(second.ReadPairs());
        }

        // After a delete the session's pages re-flow: a later page's link moves up with its class,
        // the stored count follows, and emptied pages and a prepared page with no link yet go.
        [Fact]
        public void Reflow_PullsLinksUpWithTheirClass_AndDropsEmptyPages()
        {
            Directory.CreateDirectory(_txt);
            // Sets up three sheets in session "s": page 1 holds A, page 2 holds B classed News at
            // slot 0, and page 3 is prepared with empty tiles and no link.
            var page = UrlSheet.CreateNew(_txt);
            page.WritePairs(new[] { ("A", "https://a.example") });
            var later = UrlSheet.CreateNew(_txt);
            later.WritePairs(new[] { ("B", "https://b.example") });
            var meta = UrlSheetMeta.LoadFor(later.FullPath);
            meta.SetClass(0, "News");
            meta.SaveFor(later.FullPath);
            var prepared = UrlSheet.CreateNew(_txt);
            MediaVault.WriteAllText(prepared.FullPath, "Tile 1\t::EMPTY::\r\nTile 2\t::EMPTY::\r\n", Encoding.UTF8);
            foreach (var (sheet, n) in new[] { (page, 1), (later, 2), (prepared, 3) })
                _rec.InsertClip(new ClipRecord { Session = "s", Importance = "Normal", Format = "URL", Ext = "txt", Path = sheet.FileName,
                    FullPath = sheet.FullPath, CreatedAt = DateTime.UtcNow, PageNumber = n, ItemCount = 1, MaxItems = 12 });

            // The 12 matches the MaxItems on each row. The compaction drops the later page and the
            // prepared page, and B moves up to slot 1 of page 1 with its class. The remaining
            // row's item count becomes 2.
            var res = SheetCompactor.Compact(_rec, "s", "URL", 12);

            Assert.Null(res.Error);
            Assert.Equal(2, res.RemovedPages);
            // Empty slots are filtered out, since only the order of the links is checked.
            Assert.Equal(new[] { "https://a.example", "https://b.example" }, page.ReadPairs().Where(p => p.Url != "").Select(p => p.Url));
            Assert.True(UrlSheetMeta.LoadFor(page.FullPath).TryGetClass(1, out var cls));
            Assert.Equal("News", cls);
            Assert.Equal(2, _rec.GetPagesForSession("s", "URL").Single().ItemCount);
        }
    }
}
