/*
 * Checks the service's dealings with the baseboard. Calls on the shared remoting object read and
 * write through a board that TestHost.Board runs only for the length of a using block. The
 * shutdown listener in SystemMonitor is driven by a Baseboard.exe run under mono, and
 * CommitAndReboot is checked through ri_app, the board's output and recorded shell commands.
 * FramingTests talks to the singleton BaseboardClient over a plain loopback socket. It checks how
 * packets are framed, dropped, split and buffered, and how custom settings are laid out as bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace UpdateService.Tests
{
    public class BaseboardTests
    {
        readonly ServerObject remote = TestHost.Remote;

        [Fact]
        public void SerialNumberComesFromTheBoard()
        {
            // No TestHost.Board exists yet, so the call throws, and the test pins its exact
            // message.
            Exception noBoard = Assert.ThrowsAny<Exception>(() => remote.GetSimulatorSerial());
            Assert.Equal("No connection to baseboard", noBoard.Message);

            // The board exists only inside this block, and disposing it takes it away again.
            using (new TestHost.Board("SN-4711"))
            {
                Assert.Equal("SN-4711", remote.GetSimulatorSerial());
            }
        }

        [Fact]
        public void CustomSettingsAreStoredOnTheBoard()
        {
            using (new TestHost.Board("SN-1"))
            {
                Dictionary<string, string> settings = remote.GetSimulatorCustomSettings();
                // A fresh board reports 40, 1 and 1 as the defaults for age, isMale and skinTone.
                Assert.Equal(new[] { "40", "1", "1" }, new[] { settings["age"], settings["isMale"], settings["skinTone"] });

                // A successful set returns true, and the next read returns the new values, so the
                // values make a round trip through the board.
                Assert.True(remote.SetSimulatorCustomSettings(new Dictionary<string, string> { { "age", "35" }, { "isMale", "2" }, { "skinTone", "3" } }));
                settings = remote.GetSimulatorCustomSettings();
                Assert.Equal(new[] { "35", "2", "3" }, new[] { settings["age"], settings["isMale"], settings["skinTone"] });

                // A non-numeric age makes the call return false instead of throwing, and it leaves
                // an error line in the service log.
                Assert.False(remote.SetSimulatorCustomSettings(new Dictionary<string, string> { { "age", "old" } }));
                Assert.Contains("Error setting simulator custom settings", TestHost.ServiceLog());
            }
        }

        [Fact]
        public void CommitAndRebootStopsServerAndRebootsBoardAndUnit()
        {
            // ri_app is started here so that the test can see CommitAndReboot end it.
            using (TestHost.Board board = new TestHost.Board("SN-2"))
            using (System.Diagnostics.Process riApp = System.Diagnostics.Process.Start(Path.Combine(TestHost.Stubs, "bin", "ri_app")))
            {
                try
                {
                    // The recorder is set up before the call so the shutdown command can't be
                    // missed; the returned predicate is polled below.
                    Func<bool> unitRebooted = TestHost.Recorded("Shutdown /f /r /t 5");
                    remote.CommitAndReboot();
                    Assert.True(riApp.HasExited);
                    // The board's output must show the request line, then "rebooting", and then
                    // the unit's reboot command must show up within 10 s.
                    Assert.True(TestHost.Said(board.Output, "request 6/10 data "));
                    Assert.True(TestHost.Said(board.Output, "rebooting"));
                    Assert.True(TestHost.WaitUntil(unitRebooted, 10));
                }
                finally
                {
                    // The reset sits in finally so that the flag is cleared even when an assert
                    // fails, and it can't leak into later tests.
                    Program.UpdateRunning = false;
                }
            }
        }

        /// <summary>
        /// Each named source gives its own event name; 9 matches none of the named sources and
        /// falls through to Shutdown_unknown.
        /// </summary>
        [Theory]
        [InlineData(T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_BATT_EMPTY, "Shutdown_battery")]
        [InlineData(T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_POWER_BTN, "Shutdown_button")]
        [InlineData(T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_TEMPHIGH, "Shutdown_temperature")]
        [InlineData((T_SHUTDOWN_SOURCE)9, "Shutdown_unknown")]
        public void BoardShutsTheUnitDown(T_SHUTDOWN_SOURCE source, string reason)
        {
            // OnStart's calls: the service handles what the monitor notifies
            SystemMonitor monitor = new SystemMonitor();
            // Collects the monitor's property-change notifications so the test can look for event
            // names in them.
            List<string> events = TestHost.Events(monitor);
            // Binds Service1's EventOccurred to the monitor by name, the way OnStart wires it, so
            // that the service acts on the shutdown signal.
            monitor.PropertyChanged += (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), new Service1(), "EventOccurred");
            // The listener blocks in WaitForShutDownSignal on its own thread until a signal ends
            // it.
            Thread listener = new Thread(monitor.WaitForShutDownSignal);
            listener.Start();
            // Registered before the signal is sent, so the shutdown command is caught however
            // quickly it follows.
            Func<bool> unitShutDown = TestHost.Recorded("Shutdown /s /t 0");

            List<string> reply = AskBoard("fast-shutdown-safe");
            // The "fast-shutdown-safe" request gets exactly one reply line, and the listener keeps
            // running afterwards.
            Assert.Equal(new[] { "reply 18/46 data 00" }, reply);

            // The source goes out as the decimal text of its byte value, so SHUTDOWN_SOURCE values
            // and 9 all travel the same way.
            AskBoard(((byte)source).ToString());
            // The listener thread has to end by itself once the source is handled; 20 s is the
            // limit.
            Assert.True(listener.Join(20000));
            Assert.True(TestHost.Said(events, reason));
            Assert.True(TestHost.Said(events, "ShutdownListenerStopped"));
            Assert.True(TestHost.WaitUntil(unitShutDown, 10));
        }

        [Fact]
        public void ShortFrameAbortsTheConnection()
        {
            SystemMonitor monitor = new SystemMonitor();
            List<string> events = TestHost.Events(monitor);
            // A background thread, so that a listener still blocked at the end can't keep the test
            // process alive.
            new Thread(monitor.WaitForShutDownSignal) { IsBackground = true }.Start();
            // Gives the listener time to bind its port before the client connects.
            Thread.Sleep(500);
            using (TcpClient board = new TcpClient("127.0.0.1", TestHost.Port("ShutdownListenerPort")))
            {
                // The leading pair declares a length of 3, which is below the 4 bytes that the two
                // length fields alone take in Frame, and the listener has to report
                // AbortedConnection.
                board.GetStream().Write(new byte[] { 0, 3, 0 }, 0, 3);
                Assert.True(TestHost.WaitUntil(() => TestHost.Said(events, "AbortedConnection"), 10));
            }
            // Stops the listener, which is still waiting for its next connection.
            monitor.Abort();
        }

        /// <summary>
        /// Runs Baseboard.exe under mono with "shutdown", the listener's port and the request, and
        /// returns the lines that it writes.
        /// </summary>
        static List<string> AskBoard(string request)
        {
            List<string> output = new List<string>();
            using (System.Diagnostics.Process board = TestHost.Start("mono", Path.Combine(TestHost.Stubs, "Baseboard/bin/Debug/net48/Baseboard.exe")
                + " shutdown " + TestHost.Port("ShutdownListenerPort") + " " + request, output))
            {
                // The timed wait fails the test if the board program hangs.
                Assert.True(board.WaitForExit(20000));
                // The untimed wait also waits for the redirected output to be fully read, so the
                // returned list is complete.
                board.WaitForExit();
            }
            return output;
        }
    }

    /// <summary>
    /// The frames and packets that BaseboardClient exchanges with the board, against a plain socket.
    /// </summary>
    public class FramingTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener board = new TcpListener(IPAddress.Loopback, 0);
        readonly Socket boardSide;
        /// <summary>
        /// BaseboardClient.Instance is shared by all tests, so the constructor disconnects any
        /// earlier connection before it connects to this test's listener.
        /// </summary>
        readonly BaseboardClient client = BaseboardClient.Instance;

        public FramingTests()
        {
            board.Start();
            client.Disconnect();
            client.ConnectBaseBoard(IPAddress.Loopback, ((IPEndPoint)board.LocalEndpoint).Port);
            // Accepts the connection that ConnectBaseBoard has just opened, giving the test the
            // board's end of the socket.
            boardSide = board.AcceptSocket();
        }

        public void Dispose()
        {
            client.Disconnect();
            boardSide.Close();
            board.Stop();
        }

        /// <summary>
        /// Concatenates the packets and wraps them in a frame whose length is given as two bytes,
        /// high byte first, both before and after the body. The length counts the body plus these 4
        /// bytes. For a 10-byte body, length is 14, so the frame is 0,14, then the body, then 0,14.
        /// </summary>
        static byte[] Frame(params byte[][] packets)
        {
            byte[] body = packets.SelectMany(packet => packet).ToArray();
            int length = body.Length + 4;
            return new[] { (byte)(length >> 8), (byte)length }.Concat(body).Concat(new[] { (byte)(length >> 8), (byte)length }).ToArray();
        }

        [Fact]
        public void RequestIsFramedWithItsLength()
        {
            client.WriteToStream(new DataPacket(1, 0, 6, 20, new byte[] { 7, 8, 9 }));
            byte[] received = new byte[64];
            int count = boardSide.Receive(received);

            // The client sends the ASCII prefix first and then the frame, all in one write.
            byte[] expected = Encoding.ASCII.GetBytes("SAPSPROTOCOL://").Concat(Frame(new byte[] { 0, 3, 1, 0, 0, 6, 20, 7, 8, 9 })).ToArray();
            Assert.Equal(expected, received.Take(count).ToArray());
            // The prefix takes 15 bytes, so index 15 holds the length's high byte and index 16 its
            // low byte: 10 body bytes + 4 = 14.
            Assert.Equal(14, received[16]);
        }

        [Fact]
        public void ReplyWithADifferentTrailingLengthIsDropped()
        {
            byte[] frame = Frame(new DataPacket(1, 0, 6, 21, new byte[] { 65 }).SerializePacket());
            // Bumping the last byte makes the trailing length differ from the leading one, and the
            // read must then give back no packet.
            frame[frame.Length - 1]++;
            boardSide.Send(frame);
            DataPacket packet = null;
            client.ReadFromStream(2000, ref packet);
            Assert.Null(packet);

            // The same frame unchanged is read normally, so the earlier frame was dropped without
            // breaking later reads.
            boardSide.Send(Frame(new DataPacket(1, 0, 6, 21, new byte[] { 65 }).SerializePacket()));
            client.ReadFromStream(2000, ref packet);
            Assert.Equal(new byte[] { 6, 21, 65 }, new[] { packet.getClassId, packet.getMsgId, packet.getData[0] });
        }

        [Fact]
        public void OneFrameCanHoldSeveralPackets()
        {
            // Two packets share one frame, and ReadMultipleFromStream returns both, in the order
            // they were sent.
            boardSide.Send(Frame(new DataPacket(1, 0, 24, 43, new byte[] { 1, 2 }).SerializePacket(), new DataPacket(2, 0, 6, 21, new byte[0]).SerializePacket()));
            List<DataPacket> packets = new List<DataPacket>();
            client.ReadMultipleFromStream(2000, ref packets);
            Assert.Equal(new[] { "24/43:2", "6/21:0" }, packets.Select(p => p.getClassId + "/" + p.getMsgId + ":" + p.getData.Length));
        }

        [Fact]
        public void FramesLeftFromAnEarlierReadAreTakenLater()
        {
            byte[] serial = Frame(new DataPacket(1, 0, 6, 21, new byte[] { 65 }).SerializePacket());
            byte[] settings = Frame(new DataPacket(1, 0, 24, 43, new byte[] { 1, 2, 3, 4, 5, 6 }).SerializePacket());
            // Three frames arrive in one send; the two reads take the two serial frames, and the
            // settings frame stays buffered in the client.
            boardSide.Send(serial.Concat(serial).Concat(settings).ToArray());
            DataPacket packet = null;
            client.ReadFromStream(2000, ref packet);
            client.ReadFromStream(2000, ref packet);
            Assert.Equal(21, packet.getMsgId);

            boardSide.Send(serial);
            List<DataPacket> packets = new List<DataPacket>();
            // The buffered settings frame comes out ahead of the serial frame sent afterwards.
            client.ReadMultipleFromStream(2000, ref packets);
            Assert.Equal(new[] { "24/43", "6/21" }, packets.Select(p => p.getClassId + "/" + p.getMsgId));
        }

        [Theory]
        [InlineData(0x05, true)]
        [InlineData(0x11, false)]
        public void Class8DIsABusErrorButForItsKnownMessages(byte msgId, bool busError)
        {
            // Class 0x8D with message 0x05 throws the bus error, while message 0x11 passes without
            // one.
            boardSide.Send(Frame(new DataPacket(1, 0, 0x8D, msgId, new byte[0]).SerializePacket()));
            DataPacket packet = null;
            Exception error = Record.Exception(() => client.ReadFromStream(2000, ref packet));
            Assert.Equal(busError, error != null && error.Message == "Some unspecified bus error occurred.");
        }

        [Fact]
        public void CustomSettingsSerializeLittleEndian()
        {
            cManFuncsVer2 settings = new cManFuncsVer2 { gender = 2, ageYear = 300, skinTone = short.MaxValue };
            byte[] bytes = settings.Serialize();
            // Each short is written low byte first: 300 is 0x012C, giving 44 then 1, and
            // short.MaxValue is 0x7FFF, giving 0xFF then 0x7F.
            Assert.Equal(new byte[] { 2, 0, 44, 1, 0xFF, 0x7F }, bytes);

            cManFuncsVer2 parsed = new cManFuncsVer2().DeSerialize(bytes);
            Assert.Equal(new short[] { 2, 300, short.MaxValue }, new[] { parsed.gender, parsed.ageYear, parsed.skinTone });
            // Five bytes are one short of the six that three shorts need, and DeSerialize then
            // returns null.
            Assert.Null(new cManFuncsVer2().DeSerialize(new byte[5]));
        }
    }
}
