using System;
using System.Diagnostics;
using System.IO;

namespace ZalviMex.BravoTro.Tests {

    // A temporary folder holding a copy of the built SolveRio.exe; the programs run there see its registry/ as
    // Mono's registry and its trusted.pem as the certificates that the wintrust.dll stand-in trusts.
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
            // Each test gets its own folder, so registry, trusted.pem and BravoTro.exe are never
            // shared.
            File.Copy(typeof(UpdateService).Assembly.Location, Path.Combine(d, "SolveRio.exe"));
            return d;
        }

        public static int Run(string dir, string file, string args, out string output) {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = dir;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            psi.EnvironmentVariables["WINTRUST_CAFILE"] = Path.Combine(dir, "trusted.pem");
            using (Process p = Process.Start(psi)) {
                // stderr comes after stdout, so an error line ends the output.
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // Points HKLM\SOFTWARE\ZalviMex\BravoTro\UpdateBase in dir's registry/ at the loopback port.
        public static void SetUpdateBase(string dir, string port) {
            string key = Path.Combine(dir, "registry", "LocalMachine", "software", "zalvimex", "bravotro");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"UpdateBase\" type=\"string\">http://127.0.0.1:" + port + "/</value></values>");
        }

        // Runs a stand-in's script of stubs/ in dir.
        public static void Stub(string dir, string script, string args) {
            string o;
            // A failed script throws with its output as message.
            if (Run(dir, "bash", Path.Combine(Stubs, script) + " " + args, out o) != 0) throw new Exception(o);
        }
    }
}
