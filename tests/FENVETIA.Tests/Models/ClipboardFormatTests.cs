using System.Linq;
using FENVETIA.Core;
using Xunit;

namespace FENVETIA.Tests.Models
{
    public class ClipboardFormatTests
    {
        // The other names callers use share their format's value, and an enum value with several
        // names may print as any of them. The stored tag (Tag(), and the upper-cased name the main
        // window keys containers by) must stay the format's own: "TXT", never "TEXT".
        [Fact]
        public void OtherFormatNames_KeepTheStoredTags()
        {
            var fmts = new[] { ClipboardFormat.Text, ClipboardFormat.HTML, ClipboardFormat.MIDI, ClipboardFormat.Url, ClipboardFormat.Png };
            Assert.Equal(new[] { "TXT", "HTML", "MIDI", "URL", "PNG" }, fmts.Select(f => f.Tag()));
            Assert.Equal(new[] { "TXT", "HTML", "MIDI" }, fmts.Take(3).Select(f => f.ToString().ToUpper()));
            Assert.Equal(ClipboardFormat.UrlGroup, Enum.Parse<ClipboardFormat>("URL", true));
        }
    }
}
