/*
 * Tests the network calls a ServerObject answers over remoting: a Wi-Fi scan read from a file
 * named by the WLAN_NETWORKS environment variable, a WLAN profile stored and read back as XML, the
 * WMI address calls that fail under Mono, and WlanData's keyed parameters and error list. Every
 * remote call goes through the shared TestHost.Remote proxy, so a stored profile persists between
 * calls and the set-then-get order inside each test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetworkConfig;
using Xunit;

namespace UpdateService.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Shared proxy from TestHost, so all test classes talk to one server; TestHost's assembly
        /// attribute turns off parallel runs so their state does not interleave.
        /// </summary>
        readonly ServerObject remote = TestHost.Remote;

        /// <summary>
        /// A WPA2-PSK profile whose name and SSID are both UnitNet; its keyMaterial is what the
        /// tests compare to tell which profile the interface kept.
        /// </summary>
        const string Profile = @"<?xml version=""1.0""?>
<WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
  <name>UnitNet</name>
  <SSIDConfig><SSID><name>UnitNet</name></SSID></SSIDConfig>
  <connectionType>ESS</connectionType>
  <connectionMode>auto</connectionMode>
  <MSM><security>
    <authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>
    <sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>secret-key</keyMaterial></sharedKey>
  </security></MSM>
</WLANProfile>";

        [Fact]
        public void ScanFindsTheNetworksAround()
        {
            string file = Path.GetTempFileName();
            // The scan's input is the file this variable names, so it is set before
            // TriggerNetworkScan runs.
            Environment.SetEnvironmentVariable("WLAN_NETWORKS", file);
            // Each line is SSID, signal quality and a 1/0 security flag, e.g. "GuestNet,35,0"
            // comes back as GuestNet 35 False True, with Connectable True for both.
            File.WriteAllText(file, "UnitNet,80,1\nGuestNet,35,0\n");
            remote.TriggerNetworkScan();
            List<Dictionary<string, string>> networks = remote.GetAvailableWifiNetworks();
            Assert.Equal(new[] { "UnitNet 80 True True", "GuestNet 35 False True" },
                networks.Select(network => string.Join(" ", network["SSID"], network["SignalQuality"], network["SecurityEnabled"], network["Connectable"])));

            // An empty file must clear the earlier results, which shows that a rescan replaces the
            // list rather than appending to it.
            File.WriteAllText(file, "");
            remote.TriggerNetworkScan();
            Assert.Empty(remote.GetAvailableWifiNetworks());
        }

        [Fact]
        public void ProfileIsStoredOnTheInterface()
        {
            remote.SetNetworkConfiguration(Profile);
            // WlanData parses the returned XML so the stored names and key can be compared field
            // by field.
            WlanData stored = new WlanData(remote.GetNetworkConfiguration());
            Assert.Equal(new[] { "UnitNet", "UnitNet", "secret-key" }, new[] { stored.WlanName, stored.SsidName, stored.KeyMaterial });

            // Dropping the closing tag makes the XML malformed; the earlier profile, with its
            // first key, must stay in place.
            remote.SetNetworkConfiguration(Profile.Replace("secret-key", "other-key").Replace("</WLANProfile>", ""));
            Assert.Equal("secret-key", new WlanData(remote.GetNetworkConfiguration()).KeyMaterial);

            // EAP user data is accepted for the stored UnitNet profile and refused for a name the
            // interface does not hold.
            Assert.True(remote.SetNetworkEAPUserData("UnitNet", "<EapHostUserCredentials />"));
            Assert.False(remote.SetNetworkEAPUserData("NoSuchProfile", "<EapHostUserCredentials />"));
        }

        [Fact]
        public void AddressesAreLeftToWmi()
        {
            // Mono has no WMI
            Assert.Null(remote.GetDHCPOrStatic());
            // The write returns false rather than throwing, and its error shows up in the service
            // log.
            Assert.False(remote.SetDHCPOrStatic(false, "10.0.0.5", "255.255.255.0", "10.0.0.1", "10.0.0.2", "10.0.0.3"));
            Assert.Contains("Error setting DHCP or static configuration", TestHost.ServiceLog());
        }

        [Fact]
        public void ProfileParametersAreReadAndWrittenByKey()
        {
            WlanData data = new WlanData(Profile);
            Assert.Equal("WPA2PSK", data.GetParameter("Authentication"));
            // Keys are matched by name; an unknown key is ignored on set and gives null on get.
            data.SetParameter("KeyMaterial", "new-key");
            data.SetParameter("NoSuchKey", "x");
            Assert.Equal("new-key", data.KeyMaterial);
            Assert.Null(data.GetParameter("NoSuchKey"));
        }

        [Fact]
        public void ApplyingErrorsAreReportedOnce()
        {
            WlanData data = new WlanData(Profile);
            // A null interface id stops the apply with an error right after the header line.
            data.ApplyConfigTo(null);
            Assert.Equal(new[] { "Results for: UnitNet", "Did not find the WLAN interface." }, data.Errors);
            // Reading Errors again leaves only the header, so the error lines are cleared once
            // read.
            Assert.Equal(new[] { "Results for: UnitNet" }, data.Errors);

            // the interface refuses a profile without a name
            data = new WlanData(@"<WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"" />");
            // With a random interface id and a nameless profile, the failure lands in Errors[1],
            // just after the header.
            data.ApplyConfigTo(Guid.NewGuid());
            Assert.Contains("Failed to set profile.", data.Errors[1]);
        }
    }
}
