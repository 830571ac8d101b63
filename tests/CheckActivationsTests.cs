using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Shared.Tests
{
    // Starts the stand-in activation server and points both URL settings at it.
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// The port is free when chosen and released so the server process can bind it.
        /// </summary>
        public readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        private readonly Process process = new Process();

        public StandInServer()
        {
            process.StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            process.StartInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ActivationServer.dll"));
            process.StartInfo.ArgumentList.Add(Prefix);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            // The first line of output is taken as the sign that the server is ready; only after
            // that are the URL settings pointed at it.
            Assert.True(WaitFor(() => !Lines.IsEmpty), "the stand-in did not start");
            Environment.SetEnvironmentVariable("ACTIVATION_URL", Prefix + "vauth.html");
            Environment.SetEnvironmentVariable("CONNECTION_CHECK_URL", Prefix);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then checks once more.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    public sealed class CheckActivationsTests : IClassFixture<StandInServer>, IDisposable
    {
        /// <summary>
        /// Uses the last activation folder, so the tests touch the same path that checkActivations
        /// scans.
        /// </summary>
        private static readonly string folder = ((string[])typeof(SharedFunctions)
            .GetField("actLocsMac", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Last();
        private readonly StandInServer server;
        private readonly string created;

        public CheckActivationsTests(StandInServer server)
        {
            this.server = server;
            // Walks up to the highest missing ancestor, so Dispose removes everything the test
            // created and nothing that was already there.
            for (string dir = folder.TrimEnd('/'); !Directory.Exists(dir); dir = Path.GetDirectoryName(dir)) created = dir;
            Assert.NotNull(created); // an activation folder that is already there is not the test's to change
            Directory.CreateDirectory(folder);
        }

        public void Dispose() => Directory.Delete(created, true);

        private static long Now() => DateTime.Now.Ticks / TimeSpan.TicksPerSecond;

        private static byte[] Invert(byte[] bytes) => bytes.Select(b => (byte)(255 - b)).ToArray();

        private static byte[] Invert(string text) => Invert(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// name and id are separate so a record can be written whose content does not match its
        /// file name; the age is daysOld times 86400 seconds.
        /// </summary>
        private static void WriteRecord(string name, string id, int daysOld) =>
            File.WriteAllBytes(folder + "." + name + ".zed", Invert(id + ":" + (Now() - daysOld * 86400) + ":"));

        private static string[] Records() => Directory.GetFiles(folder, "*.zed").Select(Path.GetFileName).ToArray();

        [Fact]
        public void WritesOneRecordAfterTheServerRefusesBothActivationFiles()
        {
            File.WriteAllText(folder + "plain.ded", "ORDER1|SERIAL1");
            File.WriteAllBytes(folder + "inverted.bek", Invert("ORDER2|SERIAL2"));
            long before = Now();

            SharedFunctions.checkActivations();

            string name = Assert.Single(Records());
            Assert.Matches("^\\.[A-Z]{8}\\.zed$", name);
            string content = Encoding.UTF8.GetString(Invert(File.ReadAllBytes(folder + name)));
            // No file names follow the timestamp because the server rejected both activation
            // files.
            Assert.Matches("^" + name.Substring(1, 8) + ":[0-9]+:$", content); // the stand-in refused both files
            Assert.InRange(long.Parse(content.Split(':')[1]), before, Now());
            // The server output shows both files were read, the plain one as text and the other
            // inverted.
            Assert.True(StandInServer.WaitFor(() => server.Lines.Any(l => l.EndsWith("&po=ORDER1&px=SERIAL1"))
                && server.Lines.Any(l => l.EndsWith("&po=ORDER2&px=SERIAL2"))));
        }

        [Fact]
        public void KeepsAFreshRecordReplacesAStaleOneAndDeletesAMismatchedOne()
        {
            WriteRecord("ABCDEFGH", "ABCDEFGH", 0);
            SharedFunctions.checkActivations();
            // A record under a day old stays and no second record is written.
            Assert.Equal(new[] { ".ABCDEFGH.zed" }, Records());

            WriteRecord("ABCDEFGH", "ABCDEFGH", 2);
            SharedFunctions.checkActivations();
            // The two-day-old record is replaced; the new one is removed so the next step starts
            // empty.
            File.Delete(folder + Assert.Single(Records(), r => r != ".ABCDEFGH.zed"));
            Assert.Empty(Records());

            WriteRecord("ABCDEFGH", "ZYXWVUTS", 0);
            SharedFunctions.checkActivations();
            Assert.Single(Records());
            Assert.DoesNotContain(".ABCDEFGH.zed", Records());
        }

        [Fact]
        public void WithoutAConnectionKeepsADayOldRecordDeletesAMonthOldOneAndWritesNone()
        {
            // A freshly freed port has nothing listening, so the connection check fails.
            Environment.SetEnvironmentVariable("CONNECTION_CHECK_URL", "http://127.0.0.1:" + StandInServer.FreePort() + "/");
            try
            {
                Assert.False(SharedFunctions.CheckInternetConnection());
                WriteRecord("ABCDEFGH", "ABCDEFGH", 2);
                SharedFunctions.checkActivations();
                // Offline, a two-day-old record is kept.
                Assert.Equal(new[] { ".ABCDEFGH.zed" }, Records());

                WriteRecord("ABCDEFGH", "ABCDEFGH", 30);
                SharedFunctions.checkActivations();
                // At 30 days the record is deleted offline and, without a connection, none
                // replaces it.
                Assert.Empty(Records());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CONNECTION_CHECK_URL", server.Prefix);
            }
            Assert.True(SharedFunctions.CheckInternetConnection());
        }
    }
}
