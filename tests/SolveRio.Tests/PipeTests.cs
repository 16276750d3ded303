/*
 * Drives UpdateService's private static Handle through reflection, one fresh named pipe per
 * question: a worker task waits for the connection and calls Handle on the server end, while the
 * client writes at most one command line and reads everything until the pipe closes.
 * AnswersEachCommand covers PING with and without BravoTro.exe in the test's base directory,
 * unknown or absent commands, UPDATE while UpdateLock is held, and UPDATE against a loopback port
 * where nothing listens.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZalviMex.BravoTro.Tests {

    // The service's pipe protocol: the test does Listen's part without the access rules, which Mono refuses,
    // and hands each connection to UpdateService's own Handle.
    public class PipeTests {
        private static string Ask(string command) {
            // A GUID in the name keeps questions from reaching each other's pipes.
            string name = "SolveRio-" + Guid.NewGuid().ToString("N");
            MethodInfo handle = typeof(UpdateService).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Static);
            using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut)) {
                // Handle starts only after the client has connected.
                Task handled = Task.Run(() => { server.WaitForConnection(); handle.Invoke(null, new object[] { server }); });
                client.Connect(5000);
                // With null nothing is written, and Handle must still answer and return.
                if (command != null) {
                    byte[] b = Encoding.UTF8.GetBytes(command + "\n");
                    client.Write(b, 0, b.Length);
                    client.Flush();
                }
                // ReadToEnd finishes only once Handle's side closes the pipe.
                Task<string> answer = Task.Run(() => new StreamReader(client).ReadToEnd());
                // Fails after 30 seconds if Handle has not returned.
                Assert.True(handled.Wait(30000), "Handle still waits for a command");
                return answer.Result;
            }
        }

        [Fact]
        public void AnswersEachCommand() {
            // The test runs Handle in its own process, so BravoTro.exe is looked up beside the
            // test assembly.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Tools.Stub(dir, "bravotro/make.sh", "1.2.3 BravoTro.exe");
            Assert.Equal("PONG 1.2.3\n", Ask("PING"));
            File.Delete(Path.Combine(dir, "BravoTro.exe"));
            Assert.Equal("PONG unbekannt\n", Ask("PING"));
            Assert.Equal("ERROR unbekanntes Kommando\n", Ask("HALLO"));
            Assert.Equal("ERROR unbekanntes Kommando\n", Ask(null));

            object updateLock = typeof(UpdateService).GetField("UpdateLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Handle runs on another thread, so holding UpdateLock here makes UPDATE find an
            // update in progress.
            lock (updateLock) Assert.Equal("ERROR Update laeuft schon\n", Ask("UPDATE"));

            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            // Stopping the listener leaves a port that was free a moment ago, so the download's
            // connection is refused.
            closed.Stop();
            string settings = Tools.NewFolder();
            Tools.SetUpdateBase(settings, port.ToString());
            // Set on this process, not through Tools.Run, because Handle reads the registry
            // in-process; it stays set afterwards.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(settings, "registry"));
            Assert.Matches("^ERROR Download fehlgeschlagen: [^\n]*refused[^\n]*\n$", Ask("UPDATE"));
        }
    }
}
