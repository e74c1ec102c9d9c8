/*
 * Checks LicenceCodec.ExtractCode. It finds a prefixed code of two dot-separated parts inside a
 * file made by MakeFile, even when every line is quoted with "> ". It returns null for text
 * without the prefix and for a prefixed code that lacks the dot.
 */
using FENVETIA.Core.Security;
using Xunit;

namespace FENVETIA.Tests.Security
{
    public class LicenceCodecTests
    {
        [Fact]
        public void ExtractCode_FindsTheBlockInALicenceFileAndRefusesTextWithout()
        {
            var info = new LicenceInfo { UserId = "AB12-CD34", RegistrationId = "R1", Issued = new DateTime(2026, 1, 2) };
            string code = LicenceCodec.CodePrefix + "a2F0ZQ.c2lnbmF0dXJl";
            string file = "> " + LicenceCodec.MakeFile(info, code).Replace("\r\n", "\r\n> ");

            Assert.Equal(code, LicenceCodec.ExtractCode(file));
            Assert.Null(LicenceCodec.ExtractCode("no licence in here, just words."));
            Assert.Null(LicenceCodec.ExtractCode(LicenceCodec.CodePrefix + "nodot"));
        }
    }
}
