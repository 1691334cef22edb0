/*
 * Checks SystemMonitor and Server against real ri_app and VoiceConferenceApplication processes and
 * the unit's registry key. Monitor threads start the way OnStart starts them and end through
 * Abort; Stop catches the exception Abort throws for the listener this monitor never started.
 * Registry values are the commands: StopRiApp keeps the server stopped, and the update service
 * status requests a restart or a reboot. Dispose kills the remaining processes and resets the
 * status and UpdateRunning, so each test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace UpdateService.Tests
{
    public class MonitorTests : IDisposable
    {
        static readonly string RiApp = Path.Combine(TestHost.Stubs, "bin", "ri_app");

        public void Dispose()
        {
            // Kills every ri_app and VoiceConferenceApplication that a test left running, whether
            // it passed or failed.
            foreach (Process process in Process.GetProcessesByName("ri_app").Concat(Process.GetProcessesByName("VoiceConferenceApplication")))
            {
                process.Kill();
            }
            // Resets the status value so that a command a test set can't fire in the next test.
            TestHost.UnitKey().SetValue("LLEAPSimulatorUpdateServiceStatus", "idle");
            Program.UpdateRunning = false;
        }

        /// <summary>
        /// Starts the heartbeat monitor as OnStart does; stopped by Stop.
        /// </summary>
        static Thread StartMonitor(SystemMonitor monitor)
        {
            Thread thread = new Thread(monitor.AliveMessageReceiver);
            thread.Start();
            return thread;
        }

        static void Stop(SystemMonitor monitor, Thread thread)
        {
            try
            {
                // Abort has to end the heartbeat thread as well; Join below checks that within 10
                // s.
                monitor.Abort();
            }
            catch (NullReferenceException)
            {
                // Abort then stops the shutdown listener, which this monitor never started
            }
            Assert.True(thread.Join(10000));
        }

        [Fact]
        public void DiscoveryIsAnsweredUntilAbort()
        {
            Server server = new Server();
            new Thread(server.RespondToAliveRequests).Start();
            // The service answers a discovery request with this host name.
            string host = Dns.GetHostEntry("localhost").HostName;
            // Binds the port the service replies to, so the test receives the answers.
            using (UdpClient client = new UdpClient(TestHost.Port("BroadCastResponsePort")))
            {
                IPEndPoint service = new IPEndPoint(IPAddress.Loopback, TestHost.Port("BroadCastReceivePort")), from = null;
                // A 2 s timeout turns a missing answer into a SocketException instead of a wait
                // with no end.
                client.Client.ReceiveTimeout = 2000;
                // Gives the responder time to bind its port before the first request is sent.
                Thread.Sleep(500);

                client.Send(Encoding.ASCII.GetBytes("ANY_OTHER_SERVICE?"), 18, service);
                // A query for another service gets no answer at all.
                Assert.Throws<SocketException>(() => client.Receive(ref from));

                client.Send(Encoding.ASCII.GetBytes("ANY_SAPS_UPDATESERVICE?"), 23, service);
                // Only the exact query text gets an answer, which is this host's name.
                Assert.Equal(host, Encoding.ASCII.GetString(client.Receive(ref from)));

                try
                {
                    server.Abort();
                }
                catch (ArgumentNullException)
                {
                    // Abort then unregisters the remoting channel, which this server never started
                }
                // When aborted, the server announces its removal with the host name plus
                // ":REMOVE".
                Assert.Equal(host + ":REMOVE", Encoding.ASCII.GetString(client.Receive(ref from)));
            }
        }

        [Fact]
        public void MonitorStartsAndRestartsTheServer()
        {
            // After each start the monitor waits for this one before it plays its sound. Its
            // heartbeats go elsewhere: the monitor takes one a second, and a second sender's would
            // queue up ahead of ri_app's.
            ProcessStartInfo voiceConference = new ProcessStartInfo(Path.Combine(TestHost.Stubs, "bin", "VoiceConferenceApplication")) { UseShellExecute = false };
            voiceConference.EnvironmentVariables["HEARTBEAT_PORT"] = "9";
            Process.Start(voiceConference);
            SystemMonitor monitor = new SystemMonitor();
            List<string> events = TestHost.Events(monitor);
            Thread thread = StartMonitor(monitor);
            try
            {
                // The first start can take up to 30 s.
                Assert.True(TestHost.WaitUntil(() => TestHost.Said(events, "SAPSServerDownStart"), 30));
                Process server = Process.GetProcessesByName("ri_app").Single();

                // past the 20 s that the monitor gives a start and KillTimeoutSeconds, its
                // heartbeats keep the monitor from acting
                Thread.Sleep(28000);
                // The same process id shows the server was neither killed nor started again.
                Assert.Equal(server.Id, Process.GetProcessesByName("ri_app").Single().Id);
                Assert.False(TestHost.Said(events, "SAPSServerDownRestart"));

                server.Kill();
                // After the kill, the monitor has to restart the server within 15 s, and exactly
                // one ri_app must then be running.
                Assert.True(TestHost.WaitUntil(() => TestHost.Said(events, "SAPSServerDownRestart"), 15));
                Assert.Single(Process.GetProcessesByName("ri_app"));
            }
            finally
            {
                Stop(monitor, thread);
            }
        }

        [Fact]
        public void StopRiAppAtStartKeepsTheServerStopped()
        {
            // StopRiApp is set before the monitor starts, which keeps it from ever starting the
            // server.
            TestHost.UnitKey().SetValue("StopRiApp", "StopRiApp");
            SystemMonitor monitor = new SystemMonitor();
            List<string> events = TestHost.Events(monitor);
            Thread thread = StartMonitor(monitor);
            try
            {
                // The monitor takes the value away once it has read it.
                Assert.True(TestHost.WaitUntil(() => TestHost.UnitKey().GetValue("StopRiApp") == null, 10));
                // past the 5 s after which the first start comes
                Thread.Sleep(8000);
                Assert.False(TestHost.Said(events, "SAPSServerDownStart"));
                Assert.Empty(Process.GetProcessesByName("ri_app"));
            }
            finally
            {
                Stop(monitor, thread);
            }
        }

        [Fact]
        public void RegistryCommandsRestartTheUpdateServiceOrRebootTheUnit()
        {
            // The board's address is set when a client's first call makes the remoting object
            TestHost.Remote.GetPlatform();
            // With StopRiApp at its start the monitor only watches the registry
            TestHost.UnitKey().SetValue("StopRiApp", "StopRiApp");
            SystemMonitor monitor = new SystemMonitor();
            Thread thread = StartMonitor(monitor);

            // A status of "restart" makes the monitor stop the update service and then start it
            // again.
            Func<bool> restarted = TestHost.Recorded("net start LLEAPSimulatorUpdateService");
            TestHost.UnitKey().SetValue("LLEAPSimulatorUpdateServiceStatus", "restart");
            Assert.True(TestHost.WaitUntil(restarted, 10));
            Assert.Contains("net stop LLEAPSimulatorUpdateService", TestHost.Commands());
            // Setting the status back to idle keeps the monitor from running the restart again.
            TestHost.UnitKey().SetValue("LLEAPSimulatorUpdateServiceStatus", "idle");

            using (TestHost.Board board = new TestHost.Board("SN-3"))
            using (Process server = Process.Start(RiApp))
            {
                Func<bool> rebooted = TestHost.Recorded("Shutdown /f /r /t 5");
                TestHost.UnitKey().SetValue("LLEAPSimulatorUpdateServiceStatus", "Reboot_Into_Update");
                // Reboot_Into_Update must lead to the reboot command within 60 s. The monitor
                // thread then ends by itself, the status reads "rebooted", ri_app has exited and
                // the board has received the request.
                Assert.True(TestHost.WaitUntil(rebooted, 60));
                Assert.True(thread.Join(10000));
                Assert.Equal("rebooted", TestHost.UnitKey().GetValue("LLEAPSimulatorUpdateServiceStatus"));
                Assert.True(server.HasExited);
                Assert.True(TestHost.Said(board.Output, "request 6/10 data "));
            }
        }

        [Theory]
        [InlineData("REBOOT", true)]
        [InlineData("Reboot_Into_Protected", true)]
        [InlineData("reboot_into_UPDATE", true)]
        [InlineData("Commit_And_Reboot_Into_Protected", true)]
        [InlineData("restart", false)]
        public void RebootWordsAreMatchedWithoutCase(string status, bool reboot)
        {
            TestHost.UnitKey().SetValue("LLEAPSimulatorUpdateServiceStatus", status);
            MethodInfo isRebootRequested = typeof(SystemMonitor).GetMethod("IsRebootRequested", BindingFlags.NonPublic | BindingFlags.Static);
            // IsRebootRequested reads the status value itself and matches the reboot words without
            // regard to case; "restart" isn't one of them.
            Assert.Equal(reboot, isRebootRequested.Invoke(null, null));
        }

        [Fact]
        public void DisableRiAppSetsAndRemovesStopRiApp()
        {
            SystemMonitor.SetDisableRiApp(true);
            Assert.Equal("StopRiApp", TestHost.UnitKey().GetValue("StopRiApp"));
            SystemMonitor.SetDisableRiApp(false);
            Assert.Null(TestHost.UnitKey().GetValue("StopRiApp"));
            // Removing the value when it is already gone changes nothing and throws nothing.
            SystemMonitor.SetDisableRiApp(false);
            Assert.Null(TestHost.UnitKey().GetValue("StopRiApp"));
        }

        [Fact]
        public void EachKillEndsTheServer()
        {
            Func<bool> stopped = () => Process.GetProcessesByName("ri_app").Length == 0;

            Process.Start(RiApp);
            // The forced kill ends the server at once, without going through StopRiApp.
            SystemMonitor.ForceKillServerApp();
            Assert.True(TestHost.WaitUntil(stopped, 5));

            // the gentle kills first ask the server to stop through StopRiApp, and wait
            foreach (ThreadStart kill in new ThreadStart[] { SystemMonitor.KillServerAppGently, () => new SystemMonitor().KillServersRunning("ri_app") })
            {
                Process.Start(RiApp);
                Thread killing = new Thread(kill);
                killing.Start();
                Assert.True(TestHost.WaitUntil(() => TestHost.UnitKey().GetValue("StopRiApp") != null, 5));
                // Each gentle kill has to finish within 20 s, remove StopRiApp again and leave no
                // ri_app running.
                Assert.True(killing.Join(20000));
                Assert.Null(TestHost.UnitKey().GetValue("StopRiApp"));
                Assert.True(TestHost.WaitUntil(stopped, 5));
            }
        }
    }
}
