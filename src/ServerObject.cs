/*
 * Remoting object that clients call to query and configure the device. Server registers it as a
 * singleton. Its constructor reads the baseboard address and ports from the app settings into
 * static fields. Most methods forward to network, script, sound, disk and settings helpers. Others
 * read version files or the registry, set the administrator password after physical verification,
 * or query the serial number through the shared BaseboardClient. All channel calls go to one
 * static ChangeChannelState, so a change started through one instance is seen by any later one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Configuration;

namespace UpdateService
{
	public class ServerObject : System.MarshalByRefObject
	{
		/// <summary>
		/// These endpoint fields are static and rewritten by every constructor; the static
		/// rebootBaseBoardInternal reads them, so until an instance exists it sees a null address
		/// and zero ports.
		/// </summary>
		static IPAddress m_IPAdress;
		static int m_MainPort;
		static int m_ServicePort;
		static int m_BootLoaderPort;

		static string m_lastError;

		public ServerObject()
		{
			// The state object is created once and then shared, so constructing another instance
			// does not discard a channel change in progress.
			if(changeChannelState == null)
			{
				changeChannelState = new ChangeChannelState();
			}

			// Parse throws on a missing or malformed setting, so the whole construction fails.
			m_IPAdress = IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP"));
			m_MainPort = Int32.Parse(ConfigurationManager.AppSettings.Get("BaseBoardMainPort"));
			m_ServicePort = Int32.Parse(ConfigurationManager.AppSettings.Get("BaseBoardServicePort"));
			m_BootLoaderPort = Int32.Parse(ConfigurationManager.AppSettings.Get("BaseBoardBootloaderPort"));
		}

		private static ChangeChannelState changeChannelState = null;

		public string GetPlatform()
		{
            // Every platform that is not Windows 10 reports "Legacy".
            if (!WindowsPlatformManager.IsWindows10())
            {
                return "Legacy";
            }

            return "Win10";
        }

        public string[] GetDHCPOrStatic()
        {
            return NetworkManager.GetDHCPOrStatic();
        }

        public bool SetDHCPOrStatic(bool dhcp, string ip, string subnet, string gateway  , string dns1, string dns2)
        {
            return NetworkManager.SetDHCPOrStatic(dhcp, ip, subnet, gateway, dns1, dns2);
        }

        public void SetNetworkConfiguration(string profile)
        {
            NetworkManager.SetNetworkConfiguration(profile);
        }

        public bool SetNetworkEAPUserData(string profile, string xml)
        {
            return NetworkManager.SetNetworkEAPUserDataStatic(profile, xml);
        }

        public List<Dictionary<string, string>> GetAvailableWifiNetworks()
        {
            return NetworkManager.GetAvailableWifiNetworks();
        }

        public void TriggerNetworkScan()
        {
            NetworkManager.TriggerNetworkScan();
        }

        public string GetNetworkConfiguration()
        {
            return NetworkManager.GetNetworkConfiguration();
        }

        public string GetWin10SOMStatus()
        {
            string file = Path.Combine(WindowsPlatformManager.GetSettingsFolder(), "SoMStatus.json");
            // Returns the file's JSON text unchanged, or null when the status file is absent.
            if(File.Exists(file))
            {
                return File.ReadAllText(file);
            }
            return null;
        }

		public string GetSOMImageVersion()
		{
			// Returned whenever reading fails, e.g. when neither version file exists.
			string defaultVersion = "1.0.0/1.0.1";

			try
			{
				// The JSON file takes precedence and is returned verbatim, without any parsing.
				if (File.Exists("c:\\SimMan3GImageVer.json"))
				{
					return File.ReadAllText("c:\\SimMan3GImageVer.json");
				}

				// Only the first line of the text file counts; an empty file yields a null line,
				// the regex call then throws, and the default is returned.
				StreamReader reader = new StreamReader("c:\\SimMan3GImageVer.txt");
				string line = reader.ReadLine();
				reader.Close();

				// New style version starts with "ver ", e.g. "ver 2.14.1-beta.sap"
				// Old style version starts contains version number the start (and more)
				Match match = Regex.Match(line, @"^ver (.*)$", RegexOptions.IgnoreCase);

				// A "ver " line returns only its remainder; any other first line is returned
				// whole.
				if (match.Success)
				{
					return match.Groups[1].ToString();
				}

				return line;
			}
			catch (Exception)
			{
				//SOM image is not updated to provide file with version - return default version
				return defaultVersion;
			}
		}

		public string GetSimSWInstallationVersion()
		{
			return GetSimSWInstallationVersionStatic ();
		}

		static public string GetSimSWInstallationVersionStatic()
		{
			string version = "0.0.0.0";
			try {

				Microsoft.Win32.RegistryKey sSub = 
					Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SimSW SAPS SOM install");
				using (sSub)
					version = sSub.GetValue("DisplayVersion").ToString();
			} catch {
			}

			return version;
		}

		public bool CheckPhysicalVerification()
        {
			return physicalAccessManager.CheckPhysicalVerification();
        }

		public static DateTime LastRemoteAccessPasswordSet { get { return lastRemoteAccessPasswordSet; } }

		private readonly Lleap.Simulator.Update.Common.PhysicalAccessManager physicalAccessManager = new Lleap.Simulator.Update.Common.PhysicalAccessManager();

		/// <summary>
		/// Starts one hour before the class is first used, so readers see a past time until a
		/// password has been set.
		/// </summary>
		private static DateTime lastRemoteAccessPasswordSet = DateTime.Now - new TimeSpan(1,0,0);

		public bool SetRemoteAccess(string pass)
        {
            // The password is refused unless the physical access manager reports a completed
            // verification.
            if(!physicalAccessManager.IsVerified())
            {
                Log("Error: Cannot set remote access without physical verification");
                return false;
            }

			// The time is recorded before net.exe runs, so it marks the attempt even when the
			// change fails.
			lastRemoteAccessPasswordSet = DateTime.Now;

			// Follows Windows argument quoting: backslashes before a quote are doubled and the
			// quote escaped, so a\"b becomes a\\\"b; the next line doubles trailing backslashes so
			// x\ becomes x\\ and cannot escape the closing quote.
			string escaped = Regex.Replace(pass, @"(\\*)""", @"$1$1\""");
			escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");

			Process p = new Process();
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			psi.FileName = "net.exe";
			psi.Arguments = "user administrator \"" + escaped + "\"";
			p.StartInfo = psi;
			p.Start();

			bool passwordSet;
			using (p)
				passwordSet = p.WaitForExit(5000) && p.ExitCode == 0;

			if (passwordSet)
				Service1.WriteEventLog("Remote access password set", EventLogEntryType.Information);

			return passwordSet;
		}

		public bool PlaySound(string path)
		{
			return NetworkConfig.ConfigManager.PlaySound(path);
		}

        public bool RunScript(string script, int timeout, out string result, out string error)
        {
            return ScriptRunner.Run(script, timeout, out result, out error);
        }

		/// <summary>
		/// Changes the wireless channel about 2 s later; with a fallback channel, returns to it after
		/// fallbackTimeoutMs unless ConfirmChannelChange arrives first
		/// </summary>
		public void SetChannel(uint channel, uint fallbackChannel, double fallbackTimeoutMs)
		{
			changeChannelState.channelEvent(ChangeChannelState.ChannelEvent.SetChannel, channel, fallbackChannel, fallbackTimeoutMs);
		}

		public void ConfirmChannelChange(uint channel)
		{
			changeChannelState.channelEvent(ChangeChannelState.ChannelEvent.ConfirmChannelChange, channel);
		}

		public void CycleChannels(uint[] channels, double intervalMs)
		{
			changeChannelState.channelEvent(ChangeChannelState.ChannelEvent.CycleChannels, channels, intervalMs);
		}

		public void CancelChannelChange()
		{
			changeChannelState.channelEvent(ChangeChannelState.ChannelEvent.Cancel);
		}

		/// <summary>
		/// The current wireless channel; null while a change is under way
		/// </summary>
		public uint? GetCurrentChannel()
		{
			return changeChannelState.CurrentChannel;
		}

		/// <summary>
		/// Obtaines the serial number of the Simulator
		/// </summary>
		/// <returns></returns>
		public string GetSimulatorSerial()
		{

			// The connection goes to the service port, not the main port used by the custom
			// settings calls.
			BaseboardClient bclient = BaseboardClient.Instance;

			if(!bclient.isConnected){
				// If connecting fails, isConnected stays false and the branch below throws.
				bclient.ConnectBaseBoard(m_IPAdress, m_ServicePort);
			}

			DataPacket serialpaket = null;
			if(bclient.isConnected)
			{
				// The request carries no payload; the loop below waits for a reply with class 6
				// and message 21.
				serialpaket = new DataPacket(1, 0, 6, 20, Encoding.ASCII.GetBytes("") );
				bclient.WriteToStream(serialpaket);
			} else {
				throw new Exception("No connection to baseboard");
			}

			int counter = 0;

			do
			{
				try{
					// The ref variable still holds the request, whose message id 20 keeps the loop
					// going until a matching reply replaces it; read errors are only printed.
					BaseboardClient.Instance.ReadFromStream(1000, ref serialpaket);
				} catch (Exception ex) {
					System.Console.WriteLine(ex.Message);
				}
				//Missed the packet
				if(counter++ == 5){
					throw new Exception("No response from baseboard");
				}
			} while (serialpaket == null || serialpaket.getClassId != 6 || serialpaket.getMsgId !=21);

			// The reply payload is decoded as ASCII text, with no trimming.
			return Encoding.ASCII.GetString(serialpaket.getData);
		}

		#region Log utilities

		/// <summary>
		/// Log message if watching UpdateService
		/// </summary>
		/// <param name="txt">Text to log</param>
		public static void Log(string txt)
		{
			// Logging failures are swallowed, so callers such as the catch blocks here never see
			// them.
			try
			{
				Lleap.Simulator.Update.Common.Log.Info(txt);
			}
			catch { }
		}
		#endregion

		public Nullable<int> GetAvailableDiskSpaceSystemDrivePercentage()
		{
            try 
			{
		        // Any failure is logged and reported as null, so a client cannot tell a failed
		        // disk query from an empty result.
		        return DiskManager.GetAvailableDiskSpacePercentage(DiskManager.GetSystemPath());
            }
            catch(Exception e)
            {
                Log(e.Message);
                return null;
            }
		}
        public Nullable<int> GetAvailableDiskSpaceConfigDrivePercentage()
        {
            try
			{
		        return DiskManager.GetAvailableDiskSpacePercentage(DiskManager.GetConfigPath());
            }
            catch(Exception e)
            {
                Log(e.Message);
                return null;
            }
		}

        public Nullable<int> GetAvailableDiskSpaceDataDrivePercentage()
        {
            try
            {
                return DiskManager.GetAvailableDiskSpacePercentage(DiskManager.GetDataPath());
            }
            catch (Exception e)
            {
                Log(e.Message);
                return null;
            }
        }

		#region system specific

		
		/// <summary>
		/// Get Simulator configurations
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, string> GetSimulatorCustomSettings()
		{
			// Settings travel over the baseboard main port taken from configuration.
			return CustomSettingsManager.GetSimulatorCustomSettings(m_IPAdress, m_MainPort);
		}

		/// <summary>
		/// Set simulator config
		/// </summary>
		/// <returns></returns>
		public bool SetSimulatorCustomSettings(Dictionary<string, string> map)
		{
			return CustomSettingsManager.SetSimulatorCustomSettings(map, m_IPAdress, m_MainPort);
		}


		#endregion



		/// <summary>
		/// Commit changes and reboot the SOM unit
		/// </summary>
		public void CommitAndReboot()
		{
			SystemMonitor.RebootSOMStatic();
		}

		/// <summary>
		/// When called the binary wrapper will exit
		/// </summary>
		public void Disconnect()
		{
			// do nothiong. Kill the WrapperExecutable on client side
		}

		//Reboots the baseboard
		//Can take several minutes
		//Can fail in the middle of the reboot if BPM/XM is communicating simultaneously
		//Should only be called from Main Menu
		static public void rebootBaseBoardInternal()
		{
			try
			{
				Log("Rebooting baseboard");
				// The existing client connection is closed before MainBoard opens its own.
				BaseboardClient.Instance.Disconnect();
				// After a session on port 5001 the method waits 3 s before reconnecting.
				if (BaseboardClient.Instance.Port == 5001)
				{
					Log("Sleep a bit after disconnecting from service port");
					Thread.Sleep(3000);
				}

				// The static endpoint fields come from the most recently constructed instance.
				MainBoard mainBoard = new MainBoard(m_IPAdress, m_MainPort, m_ServicePort, m_BootLoaderPort, true);
				mainBoard.Reboot();
			}
			catch (Exception ex)
			{
                Log("Error rebooting baseboard: " + ex.ToString());
				// Errors are logged and kept in m_lastError rather than rethrown.
				m_lastError = ex.Message;
			}
		}
    }
	
}
