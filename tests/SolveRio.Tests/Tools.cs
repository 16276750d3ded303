using System;
using System.Diagnostics;
using System.IO;

namespace ZalviMex.BravoTro.Tests {

    // Temporary folder holding a copy of the built SolveRio.exe, and the stand-ins of stubs/ to fill it.
    public static class Tools {
        public static readonly string Stubs = FindStubs();

        private static string FindStubs() {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return Path.Combine(d, "stubs");
        }

        public static string NewFolder() {
            string d = Path.Combine(Path.GetTempPath(), "solverio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            File.Copy(typeof(UpdateService).Assembly.Location, Path.Combine(d, "SolveRio.exe"));
            return d;
        }

        public static int Run(string file, string args, out string output) {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) {
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static void MakeBravoTro(string version, string path) {
            string o;
            if (Run("bash", Path.Combine(Stubs, "bravotro", "make.sh") + " " + version + " " + path, out o) != 0)
                throw new Exception(o);
        }
    }
}
