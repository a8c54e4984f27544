/*
 * Runs the built console listener as a separate process and checks it end to end. Each test starts
 * it through dotnet with TMPDIR pointed at a private temp folder, so the program's queue folders
 * land under that folder. The test then connects loopback TCP clients that act as devices and send
 * an id, drops message files into each device's queue folder, and checks the bytes sent back,
 * which files disappear, and what the program prints. Dispose kills the process and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ConsoleListener.Tests
{
    // Starts the built program as its users do, with its own temp folder for the queues, and plays devices over loopback.
    public sealed class ProgramTests : IDisposable
    {
        private readonly string tmp = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is then released and handed to the
        /// program as the port to listen on.
        /// </summary>
        private readonly int port = FreePort();
        private Process program;

        private string Output { get { lock (output) return output.ToString(); } }

        private void Start(string endPoint)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConsoleListener.dll"));
            info.ArgumentList.Add(endPoint);
            // On Unix, Path.GetTempPath reads TMPDIR, so the program's queue folders sit under
            // tmp, in the layout Put writes to.
            info.Environment["TMPDIR"] = tmp;
            program = Process.Start(info);
            // Both streams raise events on their own threads, so every read and write of the
            // shared builder takes its lock.
            DataReceivedEventHandler collect = (s, e) => { lock (output) output.AppendLine(e.Data); };
            program.OutputDataReceived += collect;
            program.ErrorDataReceived += collect;
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
        }

        private void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out. Output:\n" + Output);
                Thread.Sleep(50);
            }
        }

        private TcpClient Device(params byte[] id)
        {
            TcpClient client = null;
            // Connect attempts fail until the program's listener is up, so this retries for as
            // long as WaitFor allows.
            WaitFor(() => { try { client = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            // A ReadByte that never gets a byte then throws after 20 seconds instead of hanging
            // the test.
            client.ReceiveTimeout = 20000;
            client.GetStream().Write(id);
            return client;
        }

        // Writes the message elsewhere, then moves it into the queue's folder, so it is never read half-written.
        private string Put(string queue, string name, string text)
        {
            string folder = Directory.CreateDirectory(Path.Combine(tmp, "devicebus.example", queue)).FullName;
            File.WriteAllText(Path.Combine(tmp, name), text);
            File.Move(Path.Combine(tmp, name), Path.Combine(folder, name));
            return Path.Combine(folder, name);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (program != null && !program.HasExited) program.Kill();
            Directory.Delete(tmp, true);
        }

        [Fact]
        public void RelaysOnAndOffAndLeavesOtherTexts()
        {
            Start("127.0.0.1:" + port);
            using TcpClient device = Device(0, 0, 0, 42);
            // The id 0,0,0,42 maps to the queue dev0000002A. Files are named so that "on" is read
            // first and "OFF" last.
            string on = Put("dev0000002A", "1", "on"), blink = Put("dev0000002A", "2", "BLINK"), off = Put("dev0000002A", "3", "OFF");
            Assert.Equal(1, device.GetStream().ReadByte());
            Assert.Equal(2, device.GetStream().ReadByte());
            // A relayed message is completed, which deletes its file; BLINK is not relayed and
            // stays in the folder.
            WaitFor(() => !File.Exists(on) && !File.Exists(off));
            Assert.True(File.Exists(blink));
        }

        [Theory]
        [InlineData("127.0.0.1", "Invalid endpoint format")]
        [InlineData("999.1.1.1:10100", "Invalid ip-adress")]
        [InlineData("127.0.0.1:port", "Invalid port")]
        public void RefusesABadEndpoint(string endPoint, string error)
        {
            Start(endPoint);
            Assert.True(program.WaitForExit(20000));
            // The wait without a timeout also waits for the redirected output to drain, so Output
            // holds the whole error text.
            program.WaitForExit();
            Assert.NotEqual(0, program.ExitCode);
            Assert.Contains(error, Output);
        }

        [Fact]
        public void KeepsServingAfterAShortIdAndADeviceThatLeft()
        {
            Start("127.0.0.1:" + port);
            Device(0, 0).Dispose();
            Device(0, 0, 0, 7).Dispose();
            string first = Put("dev00000007", "1", "ON");
            // A write to a socket the peer has closed can still succeed once, so a second message
            // is queued to force the write error.
            WaitFor(() => !File.Exists(first) || Output.Contains("Unable to write data"));
            Put("dev00000007", "2", "ON");
            WaitFor(() => Output.Contains("Unable to write data"));
            using TcpClient next = Device(0, 0, 0, 8);
            Put("dev00000008", "1", "ON");
            Assert.Equal(1, next.GetStream().ReadByte());
        }

        [Fact]
        public void ServesDevicesAtOnceTakingAnIdInPartsAndDropsASilentOne()
        {
            Start("127.0.0.1:" + port);
            using TcpClient silent = Device();
            using TcpClient first = Device(0, 0);
            // The pause lets the program read the first two id bytes alone before the other two
            // arrive.
            Thread.Sleep(500);
            first.GetStream().Write(new byte[] { 0, 1 });
            using TcpClient second = Device(0, 0, 0, 2);
            Put("dev00000002", "1", "ON");
            Put("dev00000001", "1", "OFF");
            Assert.Equal(1, second.GetStream().ReadByte());
            Assert.Equal(2, first.GetStream().ReadByte());
            // A return of -1 means the program closed the silent connection; a read timeout would
            // throw instead.
            Assert.Equal(-1, silent.GetStream().ReadByte());
        }
    }
}
