/*
 * Runs SolveRio.exe --einmal as a child process in a temporary folder that holds a BravoTro.exe of
 * version 1.0.0, while a Python http.server on a loopback port serves the folder's site/ directory
 * as the registry's update base. Each test publishes an update into site/, then checks the exit
 * code, the last output line and the installed executable. One test takes a newer signed update
 * and then finds nothing newer. The other feeds faulty updates one after another and requires each
 * to be refused with the executable left byte for byte as before.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalviMex.BravoTro.Tests {

    // `SolveRio.exe --einmal` with an installed BravoTro.exe 1.0.0, against a loopback server serving site/.
    public class EinmalTests : IDisposable {
        private readonly string d = Tools.NewFolder();
        private readonly Process server;

        public EinmalTests() {
            // libwintrust.so is compiled into the folder before any SolveRio.exe run there.
            Tools.Run(d, "gcc", "-shared -fPIC -o libwintrust.so " + Path.Combine(Tools.Stubs, "wintrust", "wintrust.c"), out _);
            Tools.Stub(d, "bravotro/make.sh", "1.0.0 BravoTro.exe");
            Directory.CreateDirectory(Path.Combine(d, "site"));
            // Port 0 lets the OS choose a free port, and -u keeps Python's output unbuffered so
            // the startup line can be read at once.
            server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server 0 --bind 127.0.0.1 --directory site") {
                UseShellExecute = false, WorkingDirectory = d, RedirectStandardOutput = true });
            Tools.SetUpdateBase(d, server.StandardOutput.ReadLine().Split(' ')[5]);
        }

        public void Dispose() {
            // The server's working directory is d, so it is stopped before the folder tree is
            // deleted.
            server.Kill();
            Directory.Delete(d, true);
        }

        private string[] Einmal(out int rc) {
            string o;
            rc = Tools.Run(d, "mono", "SolveRio.exe --einmal", out o);
            // Tools.Run appends stderr after stdout, and dropping empty entries keeps a trailing
            // newline from making Last() an empty string.
            return o.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void InstallsNewerSignedUpdateOnce() {
            // A leftover download file is present before the run, and the check below requires
            // that no BravoTro.* file but the executable survives it.
            File.WriteAllText(Path.Combine(d, "BravoTro.download"), "Rest");
            Tools.Stub(d, "update-server/publish.sh", "site 2.0.0");
            int rc;
            string[] lines = Einmal(out rc);
            Assert.Equal(0, rc);
            Assert.StartsWith("PROGRESS ", lines[0]);
            Assert.Equal("DONE 2.0.0", lines.Last());
            Assert.Equal("2.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(d, "BravoTro.exe")).FileVersion);
            Assert.DoesNotContain(Directory.GetFiles(d, "BravoTro.*"), f => !f.EndsWith("BravoTro.exe"));
            // A second run, with 2.0.0 now installed and published, must print nothing but this
            // one line.
            Assert.Equal(new[] { "NOUPDATE 2.0.0" }, Einmal(out rc));
        }

        [Fact]
        public void RefusesEachFaultyUpdate() {
            string json = Path.Combine(d, "site", "version.json");
            // Read once, so every refusal below is compared with the original 1.0.0 bytes.
            byte[] installed = File.ReadAllBytes(Path.Combine(d, "BravoTro.exe"));
            Action<string> refused = delegate(string error) {
                int rc;
                string last = Einmal(out rc).Last();
                Assert.StartsWith(error, last);
                Assert.Equal(1, rc);
                Assert.Equal(installed, File.ReadAllBytes(Path.Combine(d, "BravoTro.exe")));
            };
            Tools.Stub(d, "update-server/publish.sh", "site 2.0.0");
            // The announced checksum is 64 '0' characters, which the published file is expected
            // not to match.
            File.WriteAllText(json, "{\"version\": \"2.0.0\", \"sha256\": \"" + new string('0', 64) + "\"}");
            refused("ERROR Pruefsumme der Update-Datei stimmt nicht");
            File.WriteAllText(json, "{\"version\": \"2.0.0\"}");
            refused("ERROR Versionsdatei unvollstaendig");
            Tools.Stub(d, "update-server/publish.sh", "site 2.0.0 unsigned");
            // Only the text up to "0x" is checked, not the status code that follows.
            refused("ERROR Signatur der Update-Datei: ungueltig (WinVerifyTrust 0x");
            Tools.Stub(d, "update-server/publish.sh", "site 2.0.0 /O=Fremd/CN=Fremd");
            // The message lists the subject's CN before its O, in the reverse order of
            // publish.sh's argument.
            refused("ERROR Signatur der Update-Datei: falscher Unterzeichner (CN=Fremd, O=Fremd)");
            Tools.Stub(d, "update-server/publish.sh", "site 3.0.0");
            // The published file is 3.0.0 while version.json now announces 2.0.0.
            File.WriteAllText(json, File.ReadAllText(json).Replace("3.0.0", "2.0.0"));
            refused("ERROR Update-Datei hat Version 3.0.0 statt 2.0.0");
        }
    }
}
