using System.IO;
using Xunit;

namespace ZalviMex.BravoTro.Tests {

    public class VersionTests {
        [Fact]
        public void PrintsInstalledVersionOrUnbekannt() {
            string d = Tools.NewFolder();
            Tools.MakeBravoTro("2.5.1", Path.Combine(d, "BravoTro.exe"));
            string o;
            Assert.Equal(0, Tools.Run("mono", Path.Combine(d, "SolveRio.exe") + " --version", out o));
            Assert.Equal("2.5.1", o.Trim());
            File.Delete(Path.Combine(d, "BravoTro.exe"));
            Tools.Run("mono", Path.Combine(d, "SolveRio.exe") + " --version", out o);
            Assert.Equal("unbekannt", o.Trim());
        }
    }
}
