/*
 * Checks that SolveRio.exe --version prints the version of the BravoTro.exe beside it, and
 * unbekannt once that file is deleted.
 */
using System.IO;
using Xunit;

namespace ZalviMex.BravoTro.Tests {

    public class VersionTests {
        [Fact]
        public void PrintsInstalledVersionOrUnbekannt() {
            string d = Tools.NewFolder(), o;
            Tools.Stub(d, "bravotro/make.sh", "2.5.1 BravoTro.exe");
            Assert.Equal(0, Tools.Run(d, "mono", "SolveRio.exe --version", out o));
            Assert.Equal("2.5.1", o.Trim());
            File.Delete(Path.Combine(d, "BravoTro.exe"));
            // The second run's exit code is not checked.
            Tools.Run(d, "mono", "SolveRio.exe --version", out o);
            Assert.Equal("unbekannt", o.Trim());
            Directory.Delete(d, true);
        }
    }
}
