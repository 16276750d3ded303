/*
 * Keeps the executable next to this program up to date, either as a Windows service or once from
 * the console. In service mode, OnStart starts a background thread that accepts named-pipe clients
 * and gives each one its own thread. A client sends one line, PING or UPDATE, and gets text lines
 * back. DoUpdate reads version.json from the base URL and compares it with the installed file
 * version. It downloads into a temporary file, checks the SHA-256 hash, the Authenticode signature
 * and the embedded version, then swaps the files. A static lock allows one update at a time, and
 * Cleanup removes leftover downloads and backups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace ZalviMex.BravoTro {

    public class UpdateService : ServiceBase {
        /// <summary>
        /// AutoLog is off, so start and stop reach only the file written by Log, not the event log.
        /// </summary>
        public UpdateService() {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        /// <summary>
        /// The folder the running assembly was loaded from; the target, the download and the
        /// backups all live here.
        /// </summary>
        private static string Dir {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string Target {
            get { return Path.Combine(Dir, "BravoTro.exe"); }
        }

        /// <summary>
        /// The same folder as Dir, so the renames in DoUpdate stay inside one directory.
        /// </summary>
        private static string UpdDir {
            get { return Dir; }
        }

        /// <summary>
        /// Kept under the machine-wide application data folder, not next to the executable.
        /// </summary>
        private static string LogFile {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BravoTro", "update-dienst.log");
            }
        }

        /// <summary>
        /// "--einmal" runs one update on the console and exits 0 on DONE or NOUPDATE, 1 on anything
        /// else. "--version" prints the installed version. Without arguments the process runs under
        /// the service control manager.
        /// </summary>
        public static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--einmal") {
                Cleanup();
                string r = DoUpdate(delegate(string l) { Console.WriteLine(l); });
                Console.WriteLine(r);
                return (r.StartsWith("DONE") || r.StartsWith("NOUPDATE")) ? 0 : 1;
            }
            if (args.Length > 0 && args[0] == "--version") {
                Console.WriteLine(VersionText(InstalledVersion()));
                return 0;
            }
            ServiceBase.Run(new UpdateService());
            return 0;
        }

        /// <summary>
        /// Listening runs on a background thread so OnStart returns to the control manager at once
        /// and the thread never keeps the process alive.
        /// </summary>
        protected override void OnStart(string[] args) {
            Log("Dienst gestartet, Ordner " + Dir);
            Cleanup();
            listener = new Thread(new ThreadStart(Listen));
            listener.IsBackground = true;
            listener.Name = "pipe";
            listener.Start();
        }

        protected override void OnStop() {
            StopListening();
            Log("Dienst beendet");
        }

        protected override void OnShutdown() { StopListening(); }

        /// <summary>
        /// Listen sits blocked in WaitForConnection. Setting the flag and then connecting a
        /// throwaway client for up to 500 ms wakes it so it can see the flag and leave the loop.
        /// Failures are ignored because the thread is a background thread anyway.
        /// </summary>
        private void StopListening() {
            stopping = true;
            try {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    c.Connect(500);
            } catch { }
        }

        /// <summary>
        /// LocalSystem and Administrators get full control; authenticated users get read/write so
        /// ordinary user processes can send PING or UPDATE.
        /// </summary>
        private static PipeSecurity MakeSecurity() {
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return ps;
        }

        /// <summary>
        /// Each turn creates a new pipe instance (up to 4 at once), waits for a client, hands it to
        /// a new thread and loops for the next one. On any error it logs, disposes the instance and
        /// sleeps 1 s so a failing pipe does not spin the CPU.
        /// </summary>
        private void Listen() {
            while (!stopping) {
                NamedPipeServerStream s = null;
                try {
                    s = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, MakeSecurity());
                    s.WaitForConnection();
                    // The wake-up connection from StopListening lands here and is closed without
                    // being handled.
                    if (stopping) { s.Dispose(); break; }
                    // The delegate captures conn, which holds this connection for the new client
                    // thread.
                    NamedPipeServerStream conn = s;
                    Thread t = new Thread(delegate() { Handle(conn); });
                    t.IsBackground = true;
                    t.Name = "client";
                    t.Start();
                } catch (Exception e) {
                    Log("Pipe-Fehler: " + e.Message);
                    try { if (s != null) s.Dispose(); } catch { }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// The command is read with a 64-character cap and a 10 s limit. The say delegate writes
        /// one UTF-8 line and flushes, and it swallows write errors so a vanished client does not
        /// abort an update already under way.
        /// </summary>
        private static void Handle(NamedPipeServerStream s) {
            try {
                using (s) {
                    string cmd = ReadLine(s, 64, 10000);
                    Action<string> say = delegate(string line) {
                        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                        try { s.Write(b, 0, b.Length); s.Flush(); } catch { }
                    };
                    if (cmd == "PING") { say("PONG " + VersionText(InstalledVersion())); return; }
                    if (cmd != "UPDATE") { say("ERROR unbekanntes Kommando"); return; }
                    // A zero timeout means a second UPDATE gets an immediate error instead of
                    // queuing behind the running one.
                    if (!Monitor.TryEnter(UpdateLock, 0)) { say("ERROR Update laeuft schon"); return; }
                    try {
                        Log("UPDATE angefordert");
                        string res = DoUpdate(say);
                        Log("Ergebnis: " + res);
                        say(res);
                    } finally {
                        Monitor.Exit(UpdateLock);
                    }
                    // Waits until the client has read the final result line before the using block
                    // closes the pipe.
                    try { s.WaitForPipeDrain(); } catch { }
                }
            } catch (Exception e) {
                Log("Client-Fehler: " + e.Message);
            }
        }

        /// <summary>
        /// Reads one byte per call and waits on the async handle only for the time left, so a
        /// client that never sends a newline cannot hold the thread past the timeout. It stops at
        /// newline, end of stream, max characters or timeout, and drops carriage returns. Each byte
        /// becomes a char in the U+0000–U+00FF range. Example: "UPDATE\r\n" yields "UPDATE".
        /// </summary>
        private static string ReadLine(Stream s, int max, int timeoutMs) {
            StringBuilder sb = new StringBuilder();
            byte[] one = new byte[1];
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (sb.Length < max && DateTime.UtcNow < end) {
                IAsyncResult r = s.BeginRead(one, 0, 1, null, null);
                if (!r.AsyncWaitHandle.WaitOne(Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds))) break;
                int n = s.EndRead(r);
                if (n <= 0) break;
                if (one[0] == '\n') break;
                if (one[0] != '\r') sb.Append((char)one[0]);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns one status line starting with DONE, NOUPDATE or ERROR, and sends PROGRESS lines
        /// through say. Exceptions are turned into ERROR text rather than thrown.
        /// </summary>
        public static string DoUpdate(Action<string> say) {
            string tmp = null;
            try {
                // Adds TLS 1.2 to whatever protocols are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string baseUrl = ReadBase();
                string json;
                using (WebClient wc = new WebClient()) {
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    wc.Headers[HttpRequestHeader.UserAgent] = "SolveRio/1.0";
                    // The tick count in the query string gives each request a new URL, so no cache
                    // returns an old version file.
                    json = wc.DownloadString(baseUrl + "version.json?t=" + DateTime.UtcNow.Ticks);
                }
                // The version needs 2 to 4 numeric parts, and the hash exactly 64 hex digits.
                Match mv = Regex.Match(json, "\"version\"\\s*:\\s*\"([0-9]+(\\.[0-9]+){1,3})\"");
                Match ms = Regex.Match(json, "\"sha256\"\\s*:\\s*\"([0-9a-fA-F]{64})\"");
                if (!mv.Success || !ms.Success) return "ERROR Versionsdatei unvollstaendig";
                Version latest = Norm(new Version(mv.Groups[1].Value));
                Version have = InstalledVersion();
                // A null installed version (no target, or unreadable version) always leads to an
                // update.
                if (have != null && latest <= have) return "NOUPDATE " + VersionText(have);
                tmp = Path.Combine(UpdDir, "BravoTro.download");
                Download(baseUrl + "BravoTro.exe?v=" + VersionText(latest), tmp, say);
                string sha = Sha256(tmp);
                if (!sha.Equals(ms.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    return "ERROR Pruefsumme der Update-Datei stimmt nicht";
                string sig = CheckSignature(tmp);
                if (sig != null) return "ERROR Signatur der Update-Datei: " + sig;
                Version inside = FileVersionOf(tmp);
                // A download with no readable version skips this check; only a readable but
                // different version is rejected.
                if (inside != null && inside != latest)
                    return "ERROR Update-Datei hat Version " + VersionText(inside) + " statt " + VersionText(latest);
                string old = Path.Combine(UpdDir, "BravoTro.alt-" + DateTime.UtcNow.Ticks + ".exe");
                bool hadOld = false;
                // The old target is renamed to a time-stamped backup first, so the new file can
                // take its name.
                if (File.Exists(Target)) { File.Move(Target, old); hadOld = true; }
                // Clearing tmp after the move keeps the finally block from deleting the new
                // target. If the move fails, the backup is put back and the exception goes to the
                // outer catch.
                try { File.Move(tmp, Target); tmp = null; }
                catch {
                    if (hadOld) { try { File.Move(old, Target); } catch { } }
                    throw;
                }
                TryDeleteLater(old);
                say("PROGRESS 100");
                return "DONE " + VersionText(latest);
            } catch (WebException e) {
                return "ERROR Download fehlgeschlagen: " + e.Message;
            } catch (Exception e) {
                return "ERROR " + e.Message;
            } finally {
                // Runs on every early ERROR return as well, so a rejected download never stays on
                // disk.
                if (tmp != null) { try { File.Delete(tmp); } catch { } }
            }
        }

        /// <summary>
        /// Allows 30 s for the response and 60 s for each read. Both the announced length and the
        /// running byte count are capped at 600 MiB, because the header may be missing (−1).
        /// </summary>
        private static void Download(string url, string file, Action<string> say) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "SolveRio/1.0";
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None)) {
                long total = resp.ContentLength;
                long done = 0;
                if (total > 600L * 1024 * 1024) throw new Exception("Update-Datei ist unplausibel gross");
                byte[] buf = new byte[81920];
                int n, lastpct = -1;
                while ((n = input.Read(buf, 0, buf.Length)) > 0) {
                    output.Write(buf, 0, n);
                    done += n;
                    if (done > 600L * 1024 * 1024) throw new Exception("Update-Datei ist unplausibel gross");
                    if (total > 0) {
                        // Scaled to 0–99, since 100 is sent only after the swap. Example: total
                        // 1000 and done 500 give 500*99/1000 = 49. A line goes out only when the
                        // value has risen at least 2 points.
                        int pct = (int)(done * 99 / total);
                        if (pct >= lastpct + 2) { lastpct = pct; say("PROGRESS " + pct); }
                    }
                }
            }
        }

        /// <summary>
        /// Lowercase hex; DoUpdate compares it without regard to case.
        /// </summary>
        private static string Sha256(string file) {
            using (FileStream fs = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create()) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns null when the file passes and a reason text otherwise. WinVerifyTrust must
        /// return 0, then the signing certificate's subject must contain Signer, ignoring case.
        /// </summary>
        private static string CheckSignature(string file) {
            int r = WinTrust.Verify(file);
            if (r != 0)
                return "ungueltig (WinVerifyTrust 0x" + r.ToString("X8") + ")";
            string subject;
            try {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(file);
                subject = new X509Certificate2(cert).Subject;
            } catch (Exception e) {
                return "Zertifikat nicht lesbar (" + e.Message + ")";
            }
            if (subject == null || subject.IndexOf(Signer, StringComparison.OrdinalIgnoreCase) < 0)
                return "falscher Unterzeichner (" + subject + ")";
            return null;
        }

        private static Version Norm(Version v) {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        /// <summary>
        /// A null version prints a fixed placeholder word; a missing build prints as 0.
        /// </summary>
        private static string VersionText(Version v) {
            return v == null ? "unbekannt" : v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        }

        private static Version FileVersionOf(string file) {
            try {
                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(file);
                string s = string.IsNullOrEmpty(fi.ProductVersion) ? fi.FileVersion : fi.ProductVersion;
                Match mm = Regex.Match(s ?? string.Empty, @"^([0-9]+)\.([0-9]+)\.([0-9]+)");
                if (!mm.Success) return null;
                return new Version(int.Parse(mm.Groups[1].Value), int.Parse(mm.Groups[2].Value), int.Parse(mm.Groups[3].Value));
            } catch { return null; }
        }

        public static Version InstalledVersion() {
            if (!File.Exists(Target)) return null;
            return FileVersionOf(Target);
        }

        private static string ReadBase() {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZalviMex\BravoTro")) {
                    string s = k == null ? null : k.GetValue("UpdateBase") as string;
                    if (!string.IsNullOrEmpty(s) && (s.StartsWith("https://") || s.StartsWith("http://")))
                        return s.EndsWith("/") ? s : s + "/";
                }
            } catch { }
            return DefaultBase;
        }

        /// <summary>
        /// Deletes backups and stale downloads by name. Each failed delete is skipped so the rest
        /// are still tried.
        /// </summary>
        private static void Cleanup() {
            try {
                if (!Directory.Exists(UpdDir)) return;
                foreach (string f in Directory.GetFiles(UpdDir)) {
                    string n = Path.GetFileName(f);
                    if (n.StartsWith("BravoTro.alt-") || n == "BravoTro.download") {
                        try { File.Delete(f); } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// A file that cannot be deleted now is handed to MoveFileEx with a null destination and
        /// the delay flag, which removes it at the next reboot; Cleanup also retries it on the next
        /// start.
        /// </summary>
        private static void TryDeleteLater(string f) {
            try { File.Delete(f); return; } catch { }
            try { NativeMethods.MoveFileEx(f, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { }
        }

        /// <summary>
        /// When the log passes 512 KiB it is moved to ".1", replacing the previous one. Every error
        /// is swallowed so logging can never break the service.
        /// </summary>
        private static void Log(string msg) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                FileInfo fi = new FileInfo(LogFile);
                if (fi.Exists && fi.Length > 512 * 1024) {
                    try { File.Delete(LogFile + ".1"); File.Move(LogFile, LogFile + ".1"); } catch { }
                }
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            } catch { }
        }

        // ---------- Zustand ----------

        public const string Name = "SolveRio";
        private const string PipeName = "SolveRio";
        private const string DefaultBase = "https://downloads.example/downloads/";
        private const string Signer = "ZalviMex";
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
        /// <summary>
        /// Written on the control manager's thread and read by the listener thread.
        /// </summary>
        private volatile bool stopping;
        private Thread listener;
        /// <summary>
        /// Static so every client thread shares the one lock.
        /// </summary>
        private static readonly object UpdateLock = new object();
    }

    /// <summary>
    /// Calls WinVerifyTrust through P/Invoke; the two structs mirror the native file-info and
    /// trust-data layouts field by field, so their order and sizes must not change.
    /// </summary>
    internal static class WinTrust {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Data {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Marshals the file info and trust data into unmanaged memory and runs a verify call. It
        /// reads the data back to get the state handle and calls again with the close action to
        /// release that state. It returns the first call's result, where 0 means the signature was
        /// accepted. Both blocks are freed in finally.
        /// </summary>
        public static int Verify(string path) {
            FileInfo fi = new FileInfo();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo));
            fi.pcwszFilePath = path;
            IntPtr pf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            IntPtr pd = IntPtr.Zero;
            try {
                Marshal.StructureToPtr(fi, pf, false);
                Data d = new Data();
                d.cbStruct = (uint)Marshal.SizeOf(typeof(Data));
                d.dwUIChoice = 2u;            // WTD_UI_NONE
                d.fdwRevocationChecks = 0u;   // WTD_REVOKE_NONE
                d.dwUnionChoice = 1u;         // WTD_CHOICE_FILE
                d.pFile = pf;
                d.dwStateAction = 1u;         // WTD_STATEACTION_VERIFY
                d.dwProvFlags = 0x1000u;      // WTD_CACHE_ONLY_URL_RETRIEVAL
                pd = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Data)));
                Marshal.StructureToPtr(d, pd, false);
                int r = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pd);
                d = (Data)Marshal.PtrToStructure(pd, typeof(Data));
                d.dwStateAction = 2u;         // WTD_STATEACTION_CLOSE
                Marshal.StructureToPtr(d, pd, true);
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pd);
                return r;
            } finally {
                if (pd != IntPtr.Zero) Marshal.FreeHGlobal(pd);
                Marshal.FreeHGlobal(pf);
            }
        }
    }

    /// <summary>
    /// MoveFileEx is used only by TryDeleteLater to schedule deletion at reboot.
    /// </summary>
    internal static class NativeMethods {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string existing, string replacement, int flags);
    }
}
