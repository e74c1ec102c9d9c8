/*
 * Derives a machine code from a fixed UUID, then checks that KolateLicence.Check refuses a code
 * when this build holds no public key, returning no info and giving a reason.
 */
using FENVETIA.Core.Security;
using Xunit;

namespace FENVETIA.Tests.Security
{
    public class RegistrationTests
    {
        // The path CheckForThisComputer takes after ThisMachine(), with the UUID given instead of
        // read through WMI.
        [Fact]
        public void LicenceCheck_RefusesACodeForThisBuildWithItsReason()
        {
            OnlineGatingCodec.LoadPatternFile(null);
            var (mask, patterns) = OnlineGatingCodec.DeriveMaskAndPatternsFromUuid("4C4C4544-0042-3510-8052-B4C04F4B4E32", 'J');
            string machine = KolateLicence.MachineFor(mask, patterns);
            // The machine code is ten characters long, and the base-31 form of the same mask and
            // patterns is nine.
            Assert.Equal(10, machine.Length);
            Assert.Equal(9, OnlineGatingCodec.ObfuscateMaskAndPatternsBase31(mask, patterns).Length);

            string code = LicenceCodec.CodePrefix + "a2F0ZQ.c2lnbmF0dXJl";
            // No public key is present, and this is the reason Check reports.
            Assert.False(KolateLicence.HasPublicKey);
            Assert.False(KolateLicence.Check(code, KolateLicence.PublicKeyXml, "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", machine,
                out LicenceInfo info, out string reason));
            Assert.Null(info);
            Assert.Contains("no licence key", reason);
        }
    }
}
