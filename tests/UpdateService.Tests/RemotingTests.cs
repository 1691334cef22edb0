/*
 * Tests the remote server's non-network calls and its remoting setup: the file-transfer object
 * published beside ServerObject, platform and version values read from the registry and from
 * files, disk-space percentages and unit conversion, remote access gated on physical verification,
 * scripts run through a shell, and the channel sink that passes the client address on. Registry
 * tests write keys under HKLM and delete or restore them afterwards, so later tests see the usual
 * values. Several tests read the service log or the recorded commands through TestHost to check
 * side effects that return values do not show.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Microsoft.Win32;
using Xunit;

namespace UpdateService.Tests
{
    public class RemotingTests
    {
        readonly ServerObject remote = TestHost.Remote;

        [Fact]
        public void RemotingStartsWithBothObjects()
        {
            // Exactly one notification, raised when TestHost called startRemoting.
            Assert.Equal(new[] { "RemotingStarted" }, TestHost.RemotingEvents);

            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The transfer object is reached by its own URI on the same TCP port as ServerObject.
            TransferFileToFS transfer = (TransferFileToFS)Activator.GetObject(typeof(TransferFileToFS),
                "tcp://127.0.0.1:" + TestHost.Port("RemotingTCPChannelPort") + "/TransferFileToFS");
            // Blocks are appended, not overwritten: 3 bytes then 2 give the 5-byte file checked
            // next.
            Assert.True(transfer.WriteBlock(file, new byte[] { 1, 2, 3 }));
            Assert.True(transfer.WriteBlock(file, new byte[] { 4, 5 }));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(file));
            // A path beneath a regular file cannot be created, and WriteBlock reports that as
            // false rather than throwing.
            Assert.False(transfer.WriteBlock(Path.Combine(file, "not a folder", "x"), new byte[] { 1 }));
        }

        [Fact]
        public void PlatformFollowsTheRegistry()
        {
            // With no CurrentMajorVersionNumber value the platform reads as Legacy.
            Assert.Equal("Legacy", remote.GetPlatform());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A major version of 10 switches the answer to Win10; the finally deletes the
                // value so other tests see Legacy again.
                key.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
                try
                {
                    Assert.Equal("Win10", remote.GetPlatform());
                }
                finally
                {
                    key.DeleteValue("CurrentMajorVersionNumber");
                }
            }
        }

        [Fact]
        public void SOMStatusIsTheSettingsFile()
        {
            string file = Path.Combine(TestHost.BaseFolder, "config", "UpdateService", "SoMStatus.json");
            // With the file gone the call returns null; once written, its text comes back
            // unchanged.
            File.Delete(file);
            Assert.Null(remote.GetWin10SOMStatus());
            File.WriteAllText(file, "{\"state\":\"ok\"}");
            Assert.Equal("{\"state\":\"ok\"}", remote.GetWin10SOMStatus());
        }

        [Fact]
        public void SOMImageVersionComesFromTheImageFiles()
        {
            // Mono has no C: drive: the files are named as the code writes the paths
            File.Delete("c:\\SimMan3GImageVer.json");
            // With neither file present the call returns the default shown.
            File.Delete("c:\\SimMan3GImageVer.txt");
            Assert.Equal("1.0.0/1.0.1", remote.GetSOMImageVersion());
            // From the text file, the token after "ver" on the first line is taken: "ver
            // 2.14.1-beta.sap" gives 2.14.1-beta.sap and the second line is ignored.
            File.WriteAllText("c:\\SimMan3GImageVer.txt", "ver 2.14.1-beta.sap\nbuilt 2020");
            Assert.Equal("2.14.1-beta.sap", remote.GetSOMImageVersion());
            // A line without that prefix comes back whole, date included.
            File.WriteAllText("c:\\SimMan3GImageVer.txt", "1.2.3 2019-04-01");
            Assert.Equal("1.2.3 2019-04-01", remote.GetSOMImageVersion());
            // Once the JSON file exists, its full text takes precedence over the text file.
            File.WriteAllText("c:\\SimMan3GImageVer.json", "{\"version\":\"3.0.0\"}");
            Assert.Equal("{\"version\":\"3.0.0\"}", remote.GetSOMImageVersion());
        }

        [Fact]
        public void InstallationVersionIsReadFromTheRegistry()
        {
            const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SimSW SAPS SOM install";
            // The false argument lets the delete pass when the key is absent; a missing key reads
            // as 0.0.0.0.
            Registry.LocalMachine.DeleteSubKey(uninstallKey, false);
            Assert.Equal("0.0.0.0", remote.GetSimSWInstallationVersion());
            // DisplayVersion under the uninstall key is returned as stored.
            Registry.LocalMachine.CreateSubKey(uninstallKey).SetValue("DisplayVersion", "7.1.0.12");
            Assert.Equal("7.1.0.12", remote.GetSimSWInstallationVersion());
        }

        [Fact]
        public void DiskSpaceIsAPercentageOfTheDrive()
        {
            // Mono has no C:, D: or E:
            Assert.Equal(0, remote.GetAvailableDiskSpaceSystemDrivePercentage());
            Assert.Equal(0, remote.GetAvailableDiskSpaceConfigDrivePercentage());
            Assert.Equal(0, remote.GetAvailableDiskSpaceDataDrivePercentage());

            // On the root file system the result is free space over total size times 100,
            // truncated; the range allows one point of drift since free space can change between
            // the two reads.
            DriveInfo root = new DriveInfo("/");
            int expected = (int)(100.0 * root.AvailableFreeSpace / root.TotalSize);
            Assert.InRange(DiskManager.GetAvailableDiskSpacePercentage("/"), expected - 1, expected + 1);
        }

        [Fact]
        public void SizeUnitsStepBy1024()
        {
            // Units are 1024 apart and results are truncated: 2047 B is about 1.999 KB, so 1.
            Assert.Equal(1, DiskManager.ConvertTo(2047, SizeUnit.B, SizeUnit.KB));
            // 3L << 40 is 3 times 1024 to the fourth power, exactly 3 TB.
            Assert.Equal(3, DiskManager.ConvertTo(3L << 40, SizeUnit.B, SizeUnit.TB));
            // Converting to a smaller unit multiplies: 3 GB times 1024 is 3072 MB; equal units
            // give the input back.
            Assert.Equal(3072, DiskManager.ConvertTo(3, SizeUnit.GB, SizeUnit.MB));
            Assert.Equal(5, DiskManager.ConvertTo(5, SizeUnit.MB, SizeUnit.MB));
        }

        [Fact]
        public void RemoteAccessNeedsPhysicalVerification()
        {
            // No drive is removable under Mono, so no one is at the unit
            Assert.False(remote.CheckPhysicalVerification());
            // Without verification the call fails, logs why, and no net.exe command is recorded.
            Assert.False(remote.SetRemoteAccess("secret"));
            Assert.Contains("Cannot set remote access without physical verification", TestHost.ServiceLog());
            Assert.DoesNotContain("net.exe", TestHost.Commands());

            // verified, the password is set by net
            ServerObject local = new ServerObject();
            // A local ServerObject is used so its private physicalAccessManager can be reached by
            // reflection; setting verifiedAt to now makes it count as verified.
            object manager = typeof(ServerObject).GetField("physicalAccessManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(local);
            manager.GetType().GetField("verifiedAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, (DateTime?)DateTime.Now);
            Assert.True(local.SetRemoteAccess("secret"));
            // The password is passed on the net.exe command line, as the command log shows.
            Assert.Contains("net.exe user administrator secret", TestHost.Commands());

            // a net that refuses the password
            string refusing = TestHost.NewFolder(), path = Environment.GetEnvironmentVariable("PATH");
            // A shell script named net.exe that exits with code 2, placed first on PATH so it is
            // found before any other.
            File.WriteAllText(Path.Combine(refusing, "net.exe"), "#!/bin/sh\nexit 2\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(refusing, "net.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", refusing + ":" + path);
            try
            {
                // A nonzero exit from net makes SetRemoteAccess return false.
                Assert.False(local.SetRemoteAccess("short"));
            }
            finally
            {
                // PATH is restored so later tests reach the usual net.exe again.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ScriptsRunThroughCmd()
        {
            string result, error;
            // Standard output comes back in result; a clean exit gives true, while the exit 3
            // below gives false.
            Assert.True(remote.RunScript("echo hello from the unit", 10000, out result, out error));
            Assert.Equal("hello from the unit", result.Trim());

            // Standard error is returned separately in error, and the nonzero exit makes the call
            // false.
            Assert.False(remote.RunScript("echo broken >&2\nexit 3", 10000, out result, out error));
            Assert.Equal("broken", error.Trim());

            // A script outliving its 500 ms timeout makes the call false, and no .cmd file is left
            // in the temp folder even then.
            Assert.False(remote.RunScript("sleep 5", 500, out result, out error));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*.cmd"));
        }

        [Fact]
        public void SinkPassesTheClientAddressOn()
        {
            // NextSink records what the sink put into the call context before passing the message
            // on.
            NextSink next = new NextSink();
            TransportHeaders headers = new TransportHeaders();
            // The client address arrives in the transport headers under the IPAddress key.
            headers[CommonTransportKeys.IPAddress] = IPAddress.Parse("10.1.2.3");
            IMessage response;
            ITransportHeaders responseHeaders;
            Stream responseStream;

            // With a next sink, the result is whatever that sink returned, OneWay here, and the
            // address is visible to it as ClientIPAddress.
            ServerProcessing processing = new ClientIPServerSink(next).ProcessMessage(null, null, headers, null, out response, out responseHeaders, out responseStream);
            Assert.Equal(ServerProcessing.OneWay, processing);
            Assert.Equal(IPAddress.Parse("10.1.2.3"), next.ClientAddress);

            // Without a next sink the call completes at once with a null response.
            processing = new ClientIPServerSink(null).ProcessMessage(null, null, headers, null, out response, out responseHeaders, out responseStream);
            Assert.Equal(ServerProcessing.Complete, processing);
            Assert.Null(response);
        }

        /// <summary>
        /// Minimal next sink: only ProcessMessage does anything, the other members return null or
        /// do nothing.
        /// </summary>
        class NextSink : IServerChannelSink
        {
            public object ClientAddress;

            public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
                out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
            {
                // Read during the call, since the sink sets this context entry before forwarding.
                ClientAddress = CallContext.GetData("ClientIPAddress");
                responseMsg = null;
                responseHeaders = null;
                responseStream = null;
                return ServerProcessing.OneWay;
            }

            public IServerChannelSink NextChannelSink => null;
            public IDictionary Properties => null;
            public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream) { }
            public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers) => null;
        }
    }
}
