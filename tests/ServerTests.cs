/*
 * Integration tests that run the server as a separate dotnet process in a fresh temporary
 * directory, talk to it over TCP on a loopback port, and check its console output and the log.txt
 * and curseur.txt files it writes there. Server collects stdout lines on a background thread under
 * a lock, and its polling helpers wait up to 30 seconds for a condition before asserting. Each
 * test gets a free port, starts a server, waits for its ready message, then connects clients.
 * Disposing kills the process tree and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace thread_class.Tests
{
    // Runs the built server (its real Main) in its own temporary working directory.
    sealed class Server : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();

        public Server(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardInput = true };
            // The assembly that holds Client goes first, so dotnet runs it, and the test's
            // arguments follow.
            start.ArgumentList.Add(typeof(Client).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            Process = new Process { StartInfo = start };
            // The handler runs on a thread-pool thread while tests read Output, so both sides lock
            // the same builder.
            Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            Process.Start();
            // Without this call after Start, OutputDataReceived never fires and Output stays
            // empty.
            Process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Splitting gives one piece more than the number of non-overlapping matches, e.g.
        /// "a-&gt;b-&gt;c" split on "-&gt;" gives 3 pieces, so 2.
        /// </summary>
        public int Count(string text) => Output.Split(text).Length - 1;

        /// <summary>
        /// Returns null for a missing file, so callers can use ?. and a test can assert the file
        /// was never created.
        /// </summary>
        public string Read(string file) => File.Exists(Path.Combine(Dir, file)) ? File.ReadAllText(Path.Combine(Dir, file)) : null;

        public void WaitFor(string text) => Until(() => Output.Contains(text));

        public static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(20);
            // Checks once more after the loop, so a timeout fails the test instead of letting it
            // continue.
            Assert.True(condition());
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; stopping the listener frees it for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill(true);
            // Waits for exit before deleting, since the server may still have its files open.
            Process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class ServerTests
    {
        const string Good = "pos|I=12.345678|TH=98.765432;";
        /// <summary>
        /// Digits without the dot, times 5, integer-divided by 3: 12345678*5/3 = 20576130 and
        /// 98765432*5/3 = 164609053, printed after a leading dot.
        /// </summary>
        const string GoodValue = "pos|I=.20576130|TH=.164609053";
        // 1 * 5 / 3 and 2 * 5 / 3 in integer division.
        const string Small = "q|I=00.000001|TH=00.000002;";
        const string SmallValue = "q|I=.1|TH=.3";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own port.
        /// </summary>
        readonly int port = Server.FreePort();

        Server Start()
        {
            var server = new Server("127.0.0.1", port.ToString());
            // Connecting before this message could be refused because the listener is not yet up.
            server.WaitFor("Waiting for a connection...");
            return server;
        }

        TcpClient Connect() => new TcpClient("127.0.0.1", port);

        static void Send(TcpClient client, string message) => client.GetStream().Write(Encoding.ASCII.GetBytes(message));

        [Fact]
        public void StartsOnIpAndPort()
        {
            using var server = Start();
            Assert.Contains("ip 127.0.0.1", server.Output);
            Assert.Contains("port " + port, server.Output);
            Server.Until(() => server.Read("log.txt")?.Contains("ip : 127.0.0.1:" + port) == true);
            Assert.Contains("> Starting...", server.Read("log.txt"));
        }

        [Fact]
        public void StartsOnPortAloneWithHostAddress()
        {
            using var server = new Server(port.ToString());
            server.WaitFor("Waiting for a connection...");
            Assert.Contains("Computer name : ", server.Output);
            Assert.Contains("port " + port, server.Output);
        }

        [Fact]
        public void DecodesAndKeepsLatestPosition()
        {
            using var server = Start();
            using var client = Connect();
            // One message in two reads, then two messages in one.
            Send(client, Good.Substring(0, 10));
            // The pause makes the two halves likely to arrive in separate reads.
            Thread.Sleep(300);
            Send(client, Good.Substring(10));
            server.WaitFor(" -> " + GoodValue);
            Server.Until(() => server.Read("curseur.txt") == GoodValue);
            Send(client, Good + Small);
            server.WaitFor(" -> " + SmallValue);
            Server.Until(() => server.Read("curseur.txt") == SmallValue);
            // Good was sent twice, once split and once ahead of Small, so its decoded line appears
            // twice.
            Assert.Equal(2, server.Count(" -> " + GoodValue));
            Assert.DoesNotContain("Erreur", server.Output);
        }

        [Fact]
        public void RejectsMalformedMessagesAndKeepsReading()
        {
            string[] bad =
            {
                "pos;",                            // no '|'
                "pos|I=12.345678;",                // no second '|'
                "pos|I=12.34567|TH=98.765432;",    // i too short
                "pos|I=1x.345678|TH=98.765432;",   // non-digit in i
                "pos|I=12.345678|TH=98.7654x2;",   // non-digit in theta
            };
            using var server = Start();
            using var client = Connect();
            for (int k = 0; k < bad.Length; k++)
            {
                Send(client, bad[k]);
                // Waiting for each error in turn shows the server keeps reading the same
                // connection after a rejected message.
                Server.Until(() => server.Count("FormatException: Erreur") == k + 1);
            }
            // Rejected messages must not create the position file.
            Assert.Null(server.Read("curseur.txt"));
            Send(client, Good);
            server.WaitFor(" -> " + GoodValue);
            Server.Until(() => server.Read("log.txt")?.Contains("> " + Good) == true);
            // Each message, rejected ones included, is logged as "> " plus the message plus a
            // newline.
            Assert.All(bad, message => Assert.Contains("> " + message + "\n", server.Read("log.txt")));
            Assert.Equal(GoodValue, server.Read("curseur.txt"));
        }

        [Fact]
        public void ServesTwoClientsAtOnce()
        {
            using var server = Start();
            using var first = Connect();
            server.WaitFor("Connected! (1)");
            using var second = Connect();
            server.WaitFor("Connected! (2)");
            // Both clients' threads write the two files at the same time; no line may be lost.
            const int n = 300;
            Parallel.Invoke(() => { for (int k = 0; k < n; k++) Send(first, Good); },
                            () => { for (int k = 0; k < n; k++) Send(second, Small); });
            // 2n message lines plus three more pieces, counting the empty piece after the last
            // newline, mean every line arrived.
            Server.Until(() => server.Read("log.txt")?.Split('\n').Length == 2 * n + 3);
            string[] lines = server.Read("log.txt").Split('\n');
            Assert.Equal(n, lines.Count(line => line.EndsWith("> " + Good)));
            Assert.Equal(n, lines.Count(line => line.EndsWith("> " + Small)));
            // Either value is valid, since the file holds whichever client's write landed last.
            Assert.Contains(server.Read("curseur.txt"), new[] { GoodValue, SmallValue });
        }

        [Fact]
        public void ReportsPortAlreadyTaken()
        {
            using var server = Start();
            using var other = new Server("127.0.0.1", port.ToString());
            // The second server cannot bind the taken port, reports the SocketException and waits
            // for a key.
            other.WaitFor("Appuyez sur une touche...");
            Assert.Contains("SocketException", other.Output);
            // Closing stdin ends the key wait, so the process should exit within the 30 seconds.
            other.Process.StandardInput.Close();
            Assert.True(other.Process.WaitForExit(30000));
        }
    }
}
