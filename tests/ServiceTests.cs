/*
 * Tests of the TKE service. Two tests start it in process against a fresh database and check how
 * DNASettings rows keyed TKE map to the communication manager's properties. The third runs the
 * built service with DnaFusion and TkeGroup programs under Mono and follows a group coming online,
 * a kiosk status and a card swipe from end to end. Program starts each process, collects its
 * standard output on a thread of its own and lets the test wait for a line. The end-to-end test
 * finishes by parsing the service's SmartInspect log back into packets.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Gurock.SmartInspect.SDK;
using PelriTix;
using TKEIntegration;
using TKEService;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Each setting is one row with key TKE; value goes to ValueSetting1 and text to
        /// StringSetting1, null when not given.
        /// </summary>
        private static void Setting(string name, int value, string text = null) =>
            TestDb.Exec("INSERT INTO DNASettings (KeyName, SettingName, ValueSetting1, StringSetting1) VALUES ('TKE', @p0, @p1, @p2)", name, value, text);

        private static TkeComm Start(TkeService service)
        {
            service.Start();
            // The manager is reached through the service's private integration field, so the test
            // sees the settings as they were applied.
            return Ui.Get<TkeIntegration>(service, "_tkeIntegration").CommManager;
        }

        [DbFact]
        public void StartAppliesTheSettingsRowsLogsThemAndStopStops()
        {
            TestDb.Create();
            Setting("IPOverride", 0, "127.0.0.1");
            Setting("LogHeartBeat", 1);
            Setting("LogOutbound", 2);
            Setting("LogGroupUpdates", 1);
            Setting("SlowSendLoop", 0);
            Setting("MinXmitDelay", 5);
            var service = new TkeService();
            var comm = Start(service);
            try
            {
                // Only value 1 turns a flag on: LogOutbound 2 reads false, like SlowSendLoop 0.
                Assert.Equal(("127.0.0.1", true, false, true, false, 5),
                    (comm.IPAddressOverride.ToString(), comm.LogHeartBeats, comm.LogOutBound, comm.LogGroupUpdates, comm.AlwaysSlowSendLoop, comm.MinimumDelayBetweenXmit));
                // Each applied setting, and the table update at start, is written to the shared
                // SmartInspect log.
                foreach (var title in new[] { "Updated TKE Tables to ensure they have the latest columns in place - Return Code is (0)", "LogHeartBeats: True", "Minimum Send Delay: 5", "IPOverride: 127.0.0.1" })
                    Assert.NotEmpty(SiLoggerTests.Entries(SiLoggerTests.LogFilePath, title));
            }
            finally
            {
                Assert.True(service.Stop());
            }
            // Stopping cancels the broadcast token; the pause lets the service's loops wind down
            // before the next test starts another service.
            Assert.True(Ui.Get<CancellationTokenSource>(comm, "_cancelBroadcast").IsCancellationRequested);
            Thread.Sleep(300);
        }

        [DbFact]
        public void MissingSettingsRowsKeepTheDefaults()
        {
            TestDb.Create();
            Setting("IPOverride", 0, "127.0.0.1");
            var service = new TkeService();
            var comm = Start(service);
            service.Stop();
            Thread.Sleep(300);

            // Without rows the defaults hold: heartbeat and group-update logging off, outbound
            // logging and the slow send loop on, and 1 as the minimum delay.
            Assert.Equal((false, true, false, true, 1), (comm.LogHeartBeats, comm.LogOutBound, comm.LogGroupUpdates, comm.AlwaysSlowSendLoop, comm.MinimumDelayBetweenXmit));
        }

        /// <summary>A program of this checkout, run under Mono, its output collected.</summary>
        private sealed class Program : IDisposable
        {
            /// <summary>
            /// Four levels above the test binaries' folder is the checkout root that holds each
            /// project.
            /// </summary>
            private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            public readonly Process Process;
            public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();

            public Program(string project, string exe, string dir, string args = "")
            {
                // The build configuration is the name of the folder above the base directory, so
                // each program is taken from the same configuration as the tests.
                var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
                var path = Path.Combine(Root, project, "bin", config, "net48", exe);
                // Standard input is redirected so the test can type packets into the group
                // program; output is read line by line on the thread below.
                Process = Process.Start(new ProcessStartInfo("mono", $"\"{path}\" {args}")
                {
                    WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                });
                // A thread of its own: Mono's BeginOutputReadLine waits on a pool thread, which may not come in time.
                new Thread(() => { for (var l = Process.StandardOutput.ReadLine(); l != null; l = Process.StandardOutput.ReadLine()) Output.Enqueue(l); }) { IsBackground = true }.Start();
            }

            public bool Saw(Func<string, bool> line, int ms = 15000)
            {
                var until = DateTime.Now.AddMilliseconds(ms);
                // Polls every 100 ms; the final check still counts a line that arrived at the
                // deadline.
                while (!Output.Any(line) && DateTime.Now < until)
                    Thread.Sleep(100);
                return Output.Any(line);
            }

            /// <summary>Ctrl+C; true when the program has ended within 10 s.</summary>
            public bool Interrupt()
            {
                // kill -INT sends SIGINT, the signal Ctrl+C gives, so the service runs its own
                // shutdown and prints Stopped., as the end-to-end test asserts.
                Process.Start("kill", "-INT " + Process.Id).WaitForExit();
                return Process.WaitForExit(10000);
            }

            public void Dispose()
            {
                // Kills a program still running when the test ends, so none is left behind.
                if (!Process.HasExited)
                    Process.Kill();
            }
        }

        [DbFact]
        public void EndToEndTheGroupAndKioskComeOnlineACardSwipeReachesTheGroupAndTheLogReadsRight()
        {
            TestDb.Create();
            Setting("IPOverride", 0, "127.0.0.1");
            // The kiosk's DedObjectNumber is the ObjectId of the swipe that DnaFusion is told to
            // send, which ties the swipe to this kiosk on group 1.
            TestDb.Exec(@"INSERT INTO [TKE.Groups] (GroupNo, Elevators) VALUES (1, 1);
                INSERT INTO [TKE.Floors] (FloorNo, FrontUnlockTZ) VALUES (1, 0);
                INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo) VALUES (1, 1);
                INSERT INTO [TKE.Kiosk] (GroupNo, FloorNo, KioskNo, Location, IsInbound, DedObjectNumber) VALUES (1, 1, 2, 1, 1, 16843265);");
            var dir = TestDb.Dir;
            // The service's log file under the test database's folder, read once every program has
            // ended.
            var log = Path.Combine(dir, @"Fabrikam Security, Inc\ACS\Log Files", "ACS.sil");
            using (var service = new Program("TKEService", "TKEService.exe", dir))
            {
                Assert.True(service.Saw(l => l.StartsWith("Running")));
                using (var dna = new Program(Path.Combine("stubs", "DnaFusion"), "DnaFusion.exe", dir, "CardSwipe '{\"ObjectId\":16843265,\"UserId\":7,\"CardId\":100,\"CardNumber\":12345}' --seconds 25"))
                using (var group = new Program(Path.Combine("stubs", "TkeGroup"), "TkeGroup.exe", dir, "1"))
                {
                    Assert.True(dna.Saw(l => l.StartsWith("status") && l.Contains("\"Type\":\"Group\"") && l.Contains("\"Online\":true")));
                    // The swipe reaches the group as a packet whose command byte at offset 4 is
                    // 04.
                    Assert.True(group.Saw(l => l.StartsWith("received") && l.Contains("-04-00-01-01-02-01-07-00-00-00")));
                    // The driver may send before its receive loop is up; what the group sends before that is lost.
                    Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(100); return File.ReadAllText(log).Contains("Beginning Receive Loop"); }, 15000));
                    // Typed into the group program, which sends it on: an ES status, first byte
                    // 0A, the same status the log check below parses.
                    group.Process.StandardInput.WriteLine("0A-00-00-00-02-00-01-01-02-01-01");
                    Assert.True(dna.Saw(l => l.StartsWith("status") && l.Contains("\"Type\":\"Kiosk\"") && l.Contains("\"Online\":true")));
                    Assert.True(group.Saw(l => l.StartsWith("received") && l.Contains("-03-00-01-01-02-01-")));
                    // DnaFusion exits after the 25 seconds it was given, so the test waits that
                    // long.
                    Assert.True(dna.Process.WaitForExit(25000));   // its --seconds are up
                }
                Assert.True(service.Interrupt());
                // The Ctrl+C shutdown ends with this line.
                Assert.Contains("Stopped.", service.Output);
            }

            using (var file = new LogFile(log))
            {
                var titles = file.OfType<LogEntry>().Select(e => e.Title).ToList();
                var status = new LormetroInboundPacket(TkeApiTests.Hex(titles.First(t => t.StartsWith("<[127.0.0.1] 0A-00-00-00-02")).Substring(13)));
                Assert.Equal("ES Status(K-1.1.2:F)  Online (0xA)", status.ToString());
                // Split('-')[4] is the fifth byte, the command byte, which reads 04 for a swipe.
                var swipe = new LormetroOutboundPacket(TkeApiTests.Hex(titles.First(t => t.StartsWith(">[127.0.0.1]") && t.Substring(13).Split('-')[4] == "04").Substring(13)));
                Assert.Equal("Card Swipe", swipe.CommandName);
            }
        }
    }
}
