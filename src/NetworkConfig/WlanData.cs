/*
 * Wraps one WLAN profile XML document and drives the Windows Native Wifi API in wlanapi.dll
 * through P/Invoke. An instance loads the profile text, reads and edits named settings through a
 * fixed table of XPath expressions in the profile namespace, and writes the result to a wireless
 * interface with WlanSetProfile. Failures of that step are collected and drained through Errors
 * rather than thrown. The static helpers each open their own client handle, read the unmanaged
 * list the API returns in fixed-size entries at computed offsets, then free the list and close the
 * handle in a finally block. GetWlanGuid supplies the interface GUID that the other calls need.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Management;
using System.IO;

namespace NetworkConfig
{
    public class WlanData
    {
        [Flags]
        public enum WlanProfileFlags
        {
            AllUser,
            GroupPolicy,
            User
        };
        
        ///
        /// WLAN_PROFILE_INFO_LIST structure.
        ///
        [StructLayout(LayoutKind.Sequential)]
        internal struct WlanProfileInfoListHeader
        {
            /// <summary>
            /// Count of the entries that follow this 8-byte header directly in memory; the readers
            /// below step past the header with Marshal.SizeOf before reading any entry.
            /// </summary>
            public uint numberOfItems;
            public uint index;
        }

        ///
        /// WLAN_PROFILE_INFO structure.
        ///
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanProfileInfo
        {
            ///
            /// WCHAR[256].
            ///
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String profileName;

            /// WLAN_PROFILE_FLAGS->DWORD.
            public WlanProfileFlags profileFlags;
        }

        ///
        /// WLAN_AVAILABLE_NETWORK structure.
        ///
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanAvailableNetwork
        {
            ///
            /// WCHAR[256], empty when no profile is stored for the network.
            ///
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String profileName;

            /// DOT11_SSID: the length in bytes, then UCHAR[32].
            public uint ssidLength;
            /// <summary>
            /// Only the first ssidLength bytes hold the network name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ssid;

            public uint bssType;
            public uint numberOfBssids;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which keeps the later
            /// fields at their native offsets.
            /// </summary>
            public bool networkConnectable;
            public uint notConnectableReason;
            public uint numberOfPhyTypes;
            /// <summary>
            /// Room for eight entries, of which only the first numberOfPhyTypes are filled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public uint[] phyTypes;
            public bool morePhyTypes;

            /// 0 to 100.
            public uint signalQuality;
            public bool securityEnabled;
            public uint defaultAuthAlgorithm;
            public uint defaultCipherAlgorithm;
            public uint flags;
            public uint reserved;
        }

        ///
        /// Frees memory.
        ///
        /// Pointer to the memory to free.
        [DllImport("wlanapi.dll", SetLastError = false)]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Writes the text for a reason code, such as the one WlanSetProfile reports, into the
        /// caller's StringBuilder.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanReasonCodeToString(int reasonCode, int bufferSize, [In, Out] StringBuilder stringBuffer, IntPtr pReserved);

        /// <summary>
        /// Every helper below passes client version 1 and closes any handle it has opened. The Wlan
        /// functions return 0 on success and a Win32 error code otherwise, which checkReturnCode
        /// turns into exceptions.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanOpenHandle([In] UInt32 dwClientVersion, [In, Out] IntPtr pReserved, out UInt32 pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanCloseHandle([In] IntPtr hClientHandle, [In, Out] IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanEnumInterfaces([In] IntPtr hClientHandle, [In, Out] IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanScan([In] IntPtr hClientHandle, [In] IntPtr pInterfaceGuid, [In] IntPtr pDot11Ssid, [In] IntPtr pIeData, [In, Out] IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanGetAvailableNetworkList([In] IntPtr hClientHandle, [In] IntPtr pInterfaceGuid, [In] uint dwFlags, [In, Out] IntPtr pReserved, out IntPtr ppAvailableNetworkList);

        /// <summary>
        /// A Guid marshalled as LPStruct is passed as a pointer to a copy, so these imports take a
        /// managed Guid directly, while WlanScan and WlanGetAvailableNetworkList take an IntPtr
        /// that the caller fills.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern int WlanSetProfile([In] IntPtr clientHandle,[In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid,[In] IntPtr flags,[In, MarshalAs(UnmanagedType.LPWStr)] string profileXml,[In, Optional, MarshalAs(UnmanagedType.LPWStr)] string allUserProfileSecurity, [In] bool overwrite,[In] IntPtr pReserved, out IntPtr reasonCode);
        
        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanGetProfile([In] IntPtr hClientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, [In, MarshalAs(UnmanagedType.LPWStr)] String strProfileName, [In] IntPtr pReserved, out IntPtr pstrProfileXml, [Out][Optional] out IntPtr flags, [Out][Optional] out IntPtr grantedAccess);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanDeleteProfile([In] IntPtr hClientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, [In, MarshalAs(UnmanagedType.LPWStr)] String strProfileName, [In] IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        private static extern int WlanSetProfileEapXmlUserData([In] IntPtr hClientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, [In, MarshalAs(UnmanagedType.LPWStr)] String strProfileName, [In] uint dwFlags, [In, MarshalAs(UnmanagedType.LPWStr)] String strEapXmlUserData, [In] IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanGetProfileList([In] IntPtr clientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, [In] IntPtr pReserved, out IntPtr profileList);


        /// <summary>
        /// Binds the ns prefix used in every XPath below to the WLAN profile v1 namespace; the
        /// profile elements live in that namespace, so unprefixed paths would match nothing.
        /// </summary>
        private XmlNamespaceManager nsmgr;

        /// <summary>
        /// Maps a short key to the XPath of the element holding that setting; only keys added in
        /// InitXmlHandling are recognised.
        /// </summary>
        private Dictionary<string, string> ParameterDictionary = new Dictionary<string, string>();
        private XmlDocument doc = new XmlDocument();
        /// <summary>
        /// Interface the profile is written to; when it is null, ApplyWLANProfile records an error
        /// instead of calling the API.
        /// </summary>
        private Guid? WlanGuid = null;

        /// <summary>
        /// Messages gathered by ApplyConfig and ApplyConfigTo, emptied each time Errors is read.
        /// </summary>
        private List<String> errors = new List<string>();
        /// <summary>
        /// Each of these properties returns GetParameter for one key, so it is null when the
        /// element is absent; the keys differ from the property names for SsidName,
        /// AuthenticationType and EncryptionType.
        /// </summary>
        public string WlanName
        {
            get
            {
                return GetParameter("WlanName");
            }
        }
        public string SsidName
        {
            get
            {
                return GetParameter("SSIDName");
            }
        }
        public string ConnectionType
        {
            get
            {
                return GetParameter("ConnectionType");
            }
        }

        public string AuthenticationType
        {
            get
            {
                return GetParameter("Authentication");
            }
        }

        public string EncryptionType
        {
            get
            {
                return GetParameter("Encryption");
            }
        }
        public string KeyMaterial
        {
            get
            {
                return GetParameter("KeyMaterial");
            }
        }

        /// <summary>
        /// Returns a header line naming the profile, then the errors collected since the last read,
        /// and empties the list, so a second read straight after shows only the header.
        /// </summary>
        public string[] Errors
        {
            get
            {
                List<string> retList = new List<string>( new string[] { "Results for: " + WlanName });
                retList.AddRange(errors.ToArray());
                errors.Clear();
                return retList.ToArray();
            }
        }

        /// <summary>
        /// Loads profile XML with no target interface, so ApplyConfigTo must supply one before
        /// anything is written; LoadXml throws on malformed text.
        /// </summary>
        public WlanData(string aProfile)
        {
            InitXmlHandling();
            WlanGuid = null;
            doc = new XmlDocument();
            doc.LoadXml(aProfile);
        }

        /// <summary>
        /// Same as the other constructor, but with the target interface set up front.
        /// </summary>
        public WlanData(Guid? aGuid, string aProfile)
        {
            InitXmlHandling();
            WlanGuid = aGuid;
            doc = new XmlDocument();
            doc.LoadXml(aProfile);
        }

        private void InitXmlHandling()
        {
            nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ns", "http://www.microsoft.com/networking/WLAN/profile/v1");

            // Paths are absolute from a WLANProfile root element in the namespace above.
            // ConnectionMode, KeyType and KeyProtected have no property and are reached only by
            // key through GetParameter and SetParameter.
            ParameterDictionary.Add("WlanName", "/ns:WLANProfile/ns:name");
            ParameterDictionary.Add("SSIDName", "/ns:WLANProfile/ns:SSIDConfig/ns:SSID/ns:name");
            ParameterDictionary.Add("ConnectionType", "/ns:WLANProfile/ns:connectionType");
            ParameterDictionary.Add("ConnectionMode", "/ns:WLANProfile/ns:connectionMode");
            ParameterDictionary.Add("Authentication", "/ns:WLANProfile/ns:MSM/ns:security/ns:authEncryption/ns:authentication");
            ParameterDictionary.Add("Encryption", "/ns:WLANProfile/ns:MSM/ns:security/ns:authEncryption/ns:encryption");
            ParameterDictionary.Add("KeyType", "/ns:WLANProfile/ns:MSM/ns:security/ns:sharedKey/ns:keyType");
            ParameterDictionary.Add("KeyProtected", "/ns:WLANProfile/ns:MSM/ns:security/ns:sharedKey/ns:protected");
            ParameterDictionary.Add("KeyMaterial", "/ns:WLANProfile/ns:MSM/ns:security/ns:sharedKey/ns:keyMaterial");
        }

        /// <summary>
        /// Returns the text of the first element the key's XPath selects, or null when the key is
        /// unknown or no element matches, for example KeyMaterial on a profile with no sharedKey
        /// element.
        /// </summary>
        public string GetParameter(string param)
        {
            if (ParameterDictionary.ContainsKey(param))
            {
                string xpath = ParameterDictionary[param];
                if (xpath != null)
                {
                    var nodes = doc.DocumentElement.SelectNodes(xpath, nsmgr);
                    if(nodes != null && nodes.Count > 0)
                    {
                        return nodes[0].InnerText;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the text of the first matching element only; an unknown key or a missing
        /// element leaves the document unchanged, because no element is created.
        /// </summary>
        public void SetParameter(string param, string value)
        {
            if (ParameterDictionary.ContainsKey(param))
            {
                string xpath = ParameterDictionary[param];
                if (xpath != null)
                {
                    var nodes = doc.DocumentElement.SelectNodes(xpath, nsmgr);
                    if (nodes != null && nodes.Count > 0)
                    {
                        nodes[0].InnerText = value;
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the root element, so no XML declaration comes from here; edits made through
        /// SetParameter are included.
        /// </summary>
        public void CreateProfile(XmlWriter xw)
        {
            doc.DocumentElement.WriteTo(xw);
        }

        /// <summary>
        /// Return values 0 and 1 both pass; only values above 1 raise an exception that carries msg
        /// and the code.
        /// </summary>
        internal static void checkReturnCode(ManagementBaseObject outParams, string msg)
        {
            uint returnValue = (uint)outParams["returnValue"];
            if (returnValue == 0) return;
            if (returnValue > 1)
                throw new Exception(msg + ", error code " + returnValue.ToString());
        }

        /// <summary>
        /// Only positive results throw, and 0 means success.
        /// </summary>
        private static void checkReturnCode(int res, string msg)
        {
            if (res > 0)
                throw new Exception(msg + ", error code " + res.ToString());
        }

        /// <summary>
        /// Same test as above, with the reason code from WlanSetProfile added to the message.
        /// </summary>
        private static void checkReturnCode(int res, int reason, string msg)
        {
            if (res > 0)
                throw new Exception(msg + ", error code =" + res.ToString() + " reason code =" + reason.ToString());
        }

        /// <summary>
        /// Returns the full XML of every profile stored for the interface, not just the names. If
        /// opening the handle fails, the exception leaves before the try and nothing is freed; from
        /// then on the list and the handle are released even when WlanGetProfile throws partway.
        /// </summary>
        public static string[] GetWlanProfilesFromHardware(Guid wlanGuid)
        {
            List<string> profiles = new List<string>();
            uint negotiatedVersion;
            IntPtr clientHandle = IntPtr.Zero;
            checkReturnCode(WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle), "Could not get handle to NativeWIFI");

            IntPtr profileList = IntPtr.Zero;
            try
            {
                checkReturnCode(WlanGetProfileList(clientHandle, wlanGuid, IntPtr.Zero, out profileList), "Failed to get list of WLAN profiles");

                WlanProfileInfoListHeader header = (WlanProfileInfoListHeader)Marshal.PtrToStructure(profileList,
                                typeof(WlanProfileInfoListHeader));

                // create a managed copy
                WlanProfileInfo[] profInfoArray = new WlanProfileInfo[header.numberOfItems];
                // Entries start 8 bytes past the list pointer and take 516 bytes each (256 UTF-16
                // characters plus the 4-byte flags), so entry 2 begins at offset 8 + 2 × 516 =
                // 1040.
                Int64 offset = profileList.ToInt64() + Marshal.SizeOf(header);
                
                for (int i = 0; i < header.numberOfItems; i++)
                {
                    WlanProfileInfo profInfo = (WlanProfileInfo)Marshal.PtrToStructure(new IntPtr(offset), typeof(WlanProfileInfo));
                    profInfoArray[i] = profInfo;
                    offset += Marshal.SizeOf(profInfo);

                    IntPtr retProfile;
                    IntPtr flags, grantedAccess;
                    checkReturnCode(WlanGetProfile(clientHandle, wlanGuid, profInfoArray[i].profileName, IntPtr.Zero, out retProfile, out flags, out grantedAccess), "Failed to get WLAN profile");
                    // The profile XML is copied into a managed string before its native buffer is
                    // freed.
                    profiles.Add(Marshal.PtrToStringUni(retProfile));
                    WlanFreeMemory(retProfile);
                }
            }
            finally
            {
                WlanFreeMemory(profileList);  // Free memory
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }

            return profiles.ToArray();
        }

        /// <summary>
        /// Asks the interface to scan for networks; GetAvailableNetworksFromHardware reads what it
        /// found.
        /// </summary>
        public static void ScanFromHardware(Guid wlanGuid)
        {
            uint negotiatedVersion;
            IntPtr clientHandle = IntPtr.Zero;
            checkReturnCode(WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle), "Could not get handle to NativeWIFI");

            // WlanScan takes the interface guid by pointer.
            IntPtr guidPointer = Marshal.AllocHGlobal(Marshal.SizeOf(wlanGuid));
            try
            {
                // fDeleteOld is false because the newly allocated block holds no earlier structure
                // to release.
                Marshal.StructureToPtr(wlanGuid, guidPointer, false);
                checkReturnCode(WlanScan(clientHandle, guidPointer, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), "Failed to scan for WLAN networks");
            }
            finally
            {
                Marshal.FreeHGlobal(guidPointer);
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Reads the networks that the last scan of the interface found, and always frees the list
        /// and closes the handle.
        /// </summary>
        public static WlanAvailableNetwork[] GetAvailableNetworksFromHardware(Guid wlanGuid)
        {
            uint negotiatedVersion;
            IntPtr clientHandle = IntPtr.Zero;
            checkReturnCode(WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle), "Could not get handle to NativeWIFI");

            IntPtr guidPointer = Marshal.AllocHGlobal(Marshal.SizeOf(wlanGuid));
            IntPtr networkList = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(wlanGuid, guidPointer, false);
                checkReturnCode(WlanGetAvailableNetworkList(clientHandle, guidPointer, 0, IntPtr.Zero, out networkList), "Failed to get list of WLAN networks");

                // WLAN_AVAILABLE_NETWORK_LIST starts with the same count and index as
                // WLAN_PROFILE_INFO_LIST; its entries follow the header directly.
                WlanProfileInfoListHeader header = (WlanProfileInfoListHeader)Marshal.PtrToStructure(networkList,
                                typeof(WlanProfileInfoListHeader));

                WlanAvailableNetwork[] networks = new WlanAvailableNetwork[header.numberOfItems];
                // Entries follow the 8-byte header at the marshalled size of WlanAvailableNetwork,
                // 628 bytes, so entry 1 starts 636 bytes into the list.
                Int64 offset = networkList.ToInt64() + Marshal.SizeOf(header);

                for (int i = 0; i < header.numberOfItems; i++)
                {
                    networks[i] = (WlanAvailableNetwork)Marshal.PtrToStructure(new IntPtr(offset), typeof(WlanAvailableNetwork));
                    offset += Marshal.SizeOf(networks[i]);
                }
                return networks;
            }
            finally
            {
                WlanFreeMemory(networkList);  // Free memory
                Marshal.FreeHGlobal(guidPointer);
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Sets the EAP user data of a profile stored on the interface; throws when it fails.
        /// </summary>
        public static void SetProfileEapXmlUserData(Guid wlanGuid, string profileName, string eapXmlUserData)
        {
            uint negotiatedVersion;
            IntPtr clientHandle = IntPtr.Zero;
            checkReturnCode(WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle), "Could not get handle to NativeWIFI");

            try
            {
                // A non-zero result is raised as an exception, and the finally block still closes
                // the handle.
                checkReturnCode(WlanSetProfileEapXmlUserData(clientHandle, wlanGuid, profileName, 0, eapXmlUserData, IntPtr.Zero), "Failed to set EAP user data");
            }
            finally
            {
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Applies the element under the reader directly, without touching the loaded document;
        /// ReadOuterXml also moves the reader past that element. The target is WlanGuid as set by
        /// the constructor or by an earlier ApplyConfigTo.
        /// </summary>
        public void ApplyConfig(XmlReader xr)
        {
            try
            {
                string profile = xr.ReadOuterXml();
                ApplyWLANProfile(profile);
            }
            catch (Exception ex)
            {
                errors.Add("Error in apply config: " + ex.ToString());
            }
        }

        /// <summary>
        /// Like ApplyConfig, any failure goes to Errors instead of being thrown.
        /// </summary>
        public void ApplyConfigTo(Guid? aGuid)
        {
            // The guid is kept, so later ApplyConfig calls go to the same interface.
            WlanGuid = aGuid;
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new System.Xml.XmlTextWriter(sw);
            // The root element is serialized with its current edits; WriteTo emits no XML
            // declaration, so the check below adds one.
            doc.DocumentElement.WriteTo(xw);
            string retString = sw.ToString();
            if(!retString.StartsWith("<?xml version"))
            {
                retString = "<?xml version=\"1.0\"?>" + retString;
            }
            try
            {
                ApplyWLANProfile(retString);
            }
            catch (Exception ex)
            {
                errors.Add("Error in apply config: " + ex.ToString());
            }
            xw.Close();
            sw.Close();
        }

        /// <summary>
        /// Writes the profile to WlanGuid with overwrite set, so it replaces a stored profile of
        /// the same name; the flags are zero and no all-user security string is passed. A failure
        /// to open the handle or set the profile throws to the caller, and ApplyConfig and
        /// ApplyConfigTo record it in errors.
        /// </summary>
        private void ApplyWLANProfile(string profile)
        {
            if (!WlanGuid.HasValue)
            {
                errors.Add("Did not find the WLAN interface.");
                return;
            }
            // The declaration is added when missing, so callers may pass a bare element or a whole
            // document.
            if (!profile.StartsWith("<?xml version"))
            {
                profile = "<?xml version=\"1.0\"?>" + profile;
            }

            uint negotiatedVersion;
            IntPtr clientHandle;
            checkReturnCode(WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle), "Could not get handle to NativeWIFI");

            try
            {
                IntPtr reasonCode = IntPtr.Zero;
                // Arguments are evaluated left to right, so reasonCode.ToInt32() sees the value
                // that WlanSetProfile has just written.
                checkReturnCode(WlanSetProfile(clientHandle, WlanGuid.Value, IntPtr.Zero, profile, null, true, IntPtr.Zero, out reasonCode), reasonCode.ToInt32(), "Failed to set profile.");
            }
            finally
            {
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns the GUID of the first interface whose description contains aCaption, or null
        /// when none matches or the handle cannot be opened. A failed open is printed rather than
        /// thrown, while a failed interface listing still throws after the cleanup in finally.
        /// </summary>
        public static Guid? GetWlanGuid(string aCaption)
        {
            Guid? retGuid = null;
            uint negotiatedVersion;
            IntPtr clientHandle;
            int res = WlanOpenHandle(1, IntPtr.Zero, out negotiatedVersion, out clientHandle);

            if(res > 0)
            {
                Console.WriteLine("Could not get handle to Native WIFI, error code " + res.ToString());
                return null;
            }

            IntPtr nwBusList = IntPtr.Zero;
            try
            {
                res = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out nwBusList);
                checkReturnCode(res, "Failed to list all WLAN interfaces");
                // The list starts with the entry count at offset 0 and the current index at offset
                // 4, and its entries begin at offset 8.
                int numWifiAdapters = Marshal.ReadInt32(nwBusList, 0);
                int curIndex = Marshal.ReadInt32(nwBusList, 4);

                int listStartIndex = 8;
                // Each entry is a 16-byte GUID, 512 bytes of description (256 UTF-16 characters)
                // and a 4-byte state, 532 bytes in all; the state is not read.
                int sizeBusEntry = 532;
 
                for (int i = 0; i < numWifiAdapters; i++)
                {
                    // Entry 1's guid is at offset 540.
                    int offsetIndex = listStartIndex + i * sizeBusEntry;
                    // The GUID is rebuilt from its native layout: a 32-bit value, two 16-bit
                    // values, then eight single bytes.
                    Guid interfaceGuid = new Guid(Marshal.ReadInt32(nwBusList, offsetIndex),              //Int
                                      Marshal.ReadInt16(nwBusList, offsetIndex +  4),           //Short
                                      Marshal.ReadInt16(nwBusList, offsetIndex +  6),
                                      Marshal.ReadByte(nwBusList, offsetIndex  +  8),           //Byte
                                      Marshal.ReadByte(nwBusList, offsetIndex +  9),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 10),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 11),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 12),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 13),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 14),
                                      Marshal.ReadByte(nwBusList, offsetIndex + 15));

                    byte[] descriptionBytes = new byte[512];
                    for (int j = 0; j < descriptionBytes.Length; j++)
                    { descriptionBytes[j] = Marshal.ReadByte(nwBusList, offsetIndex + 16 + j); }

                    // All 512 bytes are decoded, trailing NUL characters included, so the test
                    // below is a substring match rather than an equality check.
                    string guidDescr = System.Text.UnicodeEncoding.Unicode.GetString(descriptionBytes);
                    if (guidDescr.Contains(aCaption))
                    {
                        retGuid = interfaceGuid;
                        break;
                    }
                }
            }
            finally
            {
                WlanFreeMemory(nwBusList);  // Free memory
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
            return retGuid;
        }
    }
}
