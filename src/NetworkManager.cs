/*
 * Reads and changes the settings of the unit's WLAN adapter: it scans for and lists networks,
 * applies or reads the stored profile XML, sets EAP user data, and reads or sets DHCP versus
 * static addressing. Each public method looks the interface up again through GetInterfaceGuid,
 * which throws when none is found. Each public method also catches every exception, logs it and
 * answers with an empty or partial list, null, false or nothing. The addressing methods act on the
 * Win32_NetworkAdapterConfiguration object whose SettingID matches that interface guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Xml;
using Lleap.Simulator.Update.Common;
using NetworkConfig;

namespace UpdateService
{
    /// <summary>
    /// Network configuration of the unit's WLAN interface (the first one Native Wifi lists): its
    /// profile and EAP user data through WlanData, its addresses through WMI.
    /// </summary>
    static class NetworkManager
    {
        /// <summary>
        /// Keys of each dictionary that GetAvailableWifiNetworks returns.
        /// </summary>
        const string SSID_KEY = "SSID";
        const string SIGNAL_QUALITY_KEY = "SignalQuality";
        const string SECURITY_ENABLED_KEY = "SecurityEnabled";
        const string CONNECTABLE_KEY = "Connectable";
        const string PROFILE_NAME_KEY = "ProfileName";

        /// <summary>
        /// Throws instead of returning an empty guid, so that a missing interface reaches the
        /// caller's catch and is logged there.
        /// </summary>
        private static Guid GetInterfaceGuid()
        {
            Guid? wlanGuid = WlanData.GetWlanGuid(string.Empty);
            if (!wlanGuid.HasValue)
            {
                throw new Exception("Did not find the WLAN interface.");
            }
            return wlanGuid.Value;
        }

        public static void TriggerNetworkScan()
        {
            try
            {
                WlanData.ScanFromHardware(GetInterfaceGuid());
            }
            catch (Exception e)
            {
                Log.Error(e, "Error triggering network scan");
            }
        }

        public static List<Dictionary<string, string>> GetAvailableWifiNetworks()
        {
            List<Dictionary<string, string>> networks = new List<Dictionary<string, string>>();
            // When a failure happens partway through, the networks gathered so far are still
            // returned, and the list may be empty.
            try
            {
                foreach (WlanData.WlanAvailableNetwork network in WlanData.GetAvailableNetworksFromHardware(GetInterfaceGuid()))
                {
                    Dictionary<string, string> map = new Dictionary<string, string>();
                    // Only the first ssidLength bytes of the buffer hold the name, so the rest is
                    // not decoded.
                    map[SSID_KEY] = Encoding.UTF8.GetString(network.ssid, 0, (int)network.ssidLength);
                    map[SIGNAL_QUALITY_KEY] = network.signalQuality.ToString();
                    // Booleans are stored as "True" or "False", and the signal quality as its
                    // decimal text.
                    map[SECURITY_ENABLED_KEY] = network.securityEnabled.ToString();
                    map[CONNECTABLE_KEY] = network.networkConnectable.ToString();
                    map[PROFILE_NAME_KEY] = network.profileName;
                    networks.Add(map);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error getting available wifi networks");
            }
            return networks;
        }

        public static void SetNetworkConfiguration(string profile)
        {
            try
            {
                // The same profile string goes to WlanData and, parsed below, to ApplyConfig.
                WlanData wlanData = new WlanData(GetInterfaceGuid(), profile);
                using (XmlReader reader = XmlReader.Create(new StringReader(profile)))
                {
                    // MoveToContent skips any declaration, comments and whitespace, so ApplyConfig
                    // starts on the root element.
                    reader.MoveToContent();
                    wlanData.ApplyConfig(reader);
                }
                // Errors gathered while applying the profile are logged at INFO level and are not
                // thrown, so the caller cannot tell a partial apply from a full one.
                foreach (string error in wlanData.Errors)
                {
                    Log.Info(error);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error setting network configuration");
            }
        }

        /// <summary>
        /// The XML of the profile stored on the interface; null when there is none.
        /// </summary>
        public static string GetNetworkConfiguration()
        {
            try
            {
                Guid wlanGuid = GetInterfaceGuid();
                // Only the first stored profile is read, even when the interface holds several.
                string[] profiles = WlanData.GetWlanProfilesFromHardware(wlanGuid);
                if (profiles.Length == 0)
                {
                    return null;
                }

                StringWriter sw = new StringWriter();
                using (XmlTextWriter xw = new XmlTextWriter(sw))
                {
                    new WlanData(wlanGuid, profiles[0]).CreateProfile(xw);
                }
                // The text is read after the using block, once the XmlTextWriter has been disposed
                // and has flushed into sw.
                return sw.ToString();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error getting network configuration");
                return null;
            }
        }

        public static bool SetNetworkEAPUserDataStatic(string profile, string xml)
        {
            try
            {
                WlanData.SetProfileEapXmlUserData(GetInterfaceGuid(), profile, xml);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error setting EAP user data of profile " + profile);
                return false;
            }
        }

        /// <summary>
        /// WMI's configuration of the WLAN adapter: its SettingID is the interface guid.
        /// </summary>
        private static ManagementObject GetAdapterConfiguration()
        {
            // The "B" format puts the guid in braces, for example {0A1B...}, and ToUpper gives the
            // upper-case letters used in the SettingID comparison.
            string settingId = GetInterfaceGuid().ToString("B").ToUpper();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + settingId + "'"))
            {
                // Returns the first matching adapter. The throw below is reached only when the
                // query finds none.
                foreach (ManagementObject adapter in searcher.Get())
                {
                    return adapter;
                }
            }
            throw new Exception("No network adapter configuration for " + settingId);
        }

        /// <summary>
        /// Gives null instead of throwing when the array is null or too short; for example, with
        /// one DNS server configured, Item(dns, 1) is null.
        /// </summary>
        private static string Item(string[] values, int index)
        {
            return values != null && index < values.Length ? values[index] : null;
        }

        /// <summary>
        /// In SetDHCPOrStatic's order: "DHCP" or "Static", ip, subnet, gateway, dns1, dns2; null
        /// when it could not be read.
        /// </summary>
        public static string[] GetDHCPOrStatic()
        {
            try
            {
                ManagementObject adapter = GetAdapterConfiguration();
                // A null DHCPEnabled or a value of another type makes a cast fail, and the method
                // then returns null through the catch.
                string[] dns = (string[])adapter["DNSServerSearchOrder"];
                return new string[]
                {
                    (bool)adapter["DHCPEnabled"] ? "DHCP" : "Static",
                    Item((string[])adapter["IPAddress"], 0),
                    Item((string[])adapter["IPSubnet"], 0),
                    Item((string[])adapter["DefaultIPGateway"], 0),
                    Item(dns, 0),
                    Item(dns, 1)
                };
            }
            catch (Exception e)
            {
                Log.Error(e, "Error reading DHCP or static configuration");
                return null;
            }
        }

        public static bool SetDHCPOrStatic(bool dhcp, string ip, string subnet, string gateway, string dns1, string dns2)
        {
            try
            {
                // The WMI calls run in sequence, and an exception in any of them skips the
                // remaining steps and returns false.
                ManagementObject adapter = GetAdapterConfiguration();
                ManagementBaseObject inParams;
                if (dhcp)
                {
                    WlanData.checkReturnCode(adapter.InvokeMethod("EnableDHCP", null, null), "Failed to enable DHCP");
                    // No list means the DNS servers come from DHCP too.
                    inParams = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                    inParams["DNSServerSearchOrder"] = null;
                }
                else
                {
                    inParams = adapter.GetMethodParameters("EnableStatic");
                    // EnableStatic takes arrays, and only one address and one mask are set here.
                    inParams["IPAddress"] = new string[] { ip };
                    inParams["SubnetMask"] = new string[] { subnet };
                    WlanData.checkReturnCode(adapter.InvokeMethod("EnableStatic", inParams, null), "Failed to set static address");

                    inParams = adapter.GetMethodParameters("SetGateways");
                    inParams["DefaultIPGateway"] = new string[] { gateway };
                    // One gateway is set, with a cost metric of 1 given for it.
                    inParams["GatewayCostMetric"] = new int[] { 1 };
                    WlanData.checkReturnCode(adapter.InvokeMethod("SetGateways", inParams, null), "Failed to set gateway");

                    inParams = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                    // Both DNS entries are passed as given, in this order, as primary and then
                    // secondary.
                    inParams["DNSServerSearchOrder"] = new string[] { dns1, dns2 };
                }
                // Both branches end here: DHCP clears the DNS list, and the static branch sets its
                // two servers.
                WlanData.checkReturnCode(adapter.InvokeMethod("SetDNSServerSearchOrder", inParams, null), "Failed to set DNS servers");
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error setting DHCP or static configuration");
                return false;
            }
        }
    }
}
