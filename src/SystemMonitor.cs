/*
 * Watches over the simulator's server and voice-conference processes and reacts to shutdown and
 * reboot requests. WaitForShutDownSignal runs a TCP listener that reads length-framed packets.
 * Through handleDataPacket it either answers a fast-shutdown query or, on a shutdown packet, kills
 * the processes and ends. AliveMessageReceiver ticks once a second waiting for UDP heartbeats,
 * restarts a process whose heartbeat stops, and on each tick checks a registry status value for
 * reboot or service-restart commands. Both loops share the volatile _ShouldStop flag, which Abort
 * also sets, and KillServersRunning uses the StopRiApp registry value to pause restarts while it
 * kills.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Lleap.Common.Configs;
using Lleap.Simulator.Update.Common;
using NetworkConfig;

namespace UpdateService
{
	class SystemMonitor : INotifyPropertyChanged
    {
        /// <summary>
        /// Last status value read by GetServiceStatus, kept so the status is logged when it changes
        /// rather than on every one-second poll.
        /// </summary>
        static string _lastServiceStatus;

        /// <summary>
        /// Stop flag shared by the shutdown listener, the heartbeat loop and Abort; volatile so
        /// each thread sees a change written by another without locking.
        /// </summary>
        volatile bool _ShouldStop = false;
        TcpListener tcpListener;
        /// <summary>
        /// Socket of the connection being handled; a field so that HandleTCPconnection can read it
        /// and Abort can close it to unblock a pending Receive.
        /// </summary>
        Socket AcceptedSocket;
        /// <summary>
        /// Set by ReceiveUDPClientCallback on a thread-pool thread and cleared by
        /// AliveMessageReceiver; static because the callback is static.
        /// </summary>
        private static volatile bool SOMServerAliveReceived = false;
        private static volatile bool VoiceConfAppAliveReceived = false;
        private const string VCA_PROCESS_NAME = "VoiceConferenceApplication";
        private bool _runOldInstallation = false;

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Setting this kills the server and voice-conference processes so that the monitor loop
        /// starts them again from the executable paths chosen by the new value.
        /// </summary>
        public bool RunOldInstallation
        {
            get
            {
                return _runOldInstallation;
            }
            set
            {
                _runOldInstallation = value;
                KillServersRunning("ri_app");
                KillServersRunning(VCA_PROCESS_NAME);
            }
        }

        /// <summary>
        /// Blocks the calling thread, accepting one connection at a time on the configured port
        /// until a shutdown packet arrives or Abort is called. A missing or non-numeric
        /// ShutdownListenerPort setting throws before the listener starts.
        /// </summary>
        public void WaitForShutDownSignal()
        {
            NotifyPropertyChanged("ShutdownListenerStarted");
            tcpListener = new TcpListener(IPAddress.Any, int.Parse(ConfigurationManager.AppSettings.Get("ShutdownListenerPort")));
            tcpListener.Start();

            // AcceptSocket blocks; after Abort stops the listener it throws, the error is logged,
            // and the loop then sees _ShouldStop and exits.
            while (!_ShouldStop)
            {
                System.Threading.Thread.Sleep(100);
                try
                {
                    AcceptedSocket = tcpListener.AcceptSocket();
                    if (AcceptedSocket.Connected)
                        if (HandleTCPconnection())
                            _ShouldStop = true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in WaitForShutDownSignal");
                }
                // Each accepted connection is closed after handling, so the sender must reconnect
                // for every exchange.
                AcceptedSocket?.Close();
            }
            tcpListener.Stop();

            NotifyPropertyChanged("ShutdownListenerStopped");
        }

        enum PACKET_TYPE { UNKNOWN, SHUTDOWN, EWF_ACTIVE };
        /// <summary>
        /// Reads frames laid out as a two-byte big-endian length, the payload, and a two-byte
        /// trailer repeating the length, where length counts the four framing bytes plus the
        /// payload. Returns true only when a shutdown packet is decoded; a closed connection, an
        /// invalid length or Abort returns false and the listener goes back to accepting.
        /// </summary>
        private bool HandleTCPconnection()
        {
            Log.Info("Received message on reboot port");
            NotifyPropertyChanged("AcceptedConnection");
            int noOfBytes;
            byte[] buffer = new byte[1024];

            List<byte> list = new List<byte>();
            // Bytes accumulate in list across Receive calls because a frame can arrive split over
            // several reads, or several frames can arrive in one read.
            while (!_ShouldStop && AcceptedSocket.Connected)
            {
                noOfBytes = AcceptedSocket.Receive(buffer);//blocking until shutdown arrives
                if (noOfBytes == 0)
                {
                    NotifyPropertyChanged("AbortedConnection");
                    return false;
                }
                for (int i = 0; i < noOfBytes; i++)
                    list.Add(buffer[i]);

                // At least three bytes are needed before the length is read. Example: bytes 0x00
                // 0x0A give length 10, so a full frame holds 6 payload bytes at indexes 2 to 7 and
                // the trailer 0x00 0x0A at indexes 8 and 9.
                if (2 < list.Count)
                {
                    ushort length = (ushort)(list[0] << 8);
                    length += list[1];
                    // A length under 4 could not hold the framing bytes and would make the payload
                    // size negative, so the connection is dropped.
                    if (length < 4)
                    {
                        Log.Info("Invalid packet length received on reboot port");
                        NotifyPropertyChanged("AbortedConnection");
                        return false;
                    }
                    // Until the whole frame is buffered, the loop goes back to Receive for more
                    // data.
                    if (length <= list.Count) 
                    {
                        byte[] serializedPacket = new byte[length - 4];
                        for (int i = 0; i < length - 4; i++)
                            serializedPacket[i] = list[2 + i];

                        // The trailer must repeat the length; only then is the frame consumed and
                        // dispatched, and any bytes after it stay in list for the next pass.
                        if (length == (ushort)((list[length - 2] << 8) + list[length - 1]))
                        {
                            list.RemoveRange(0, length);
                            switch (handleDataPacket(serializedPacket))
                            {
                                case PACKET_TYPE.SHUTDOWN:
                                    Log.Info("Shutdown received from baseboard");
                                    _ShouldStop = true;
                                    return true;

                                // Answers the fast-shutdown query on the same socket and keeps the
                                // connection open for further packets. The reply uses the same
                                // framing as incoming frames, preceded by an ASCII header prefix.
                                case PACKET_TYPE.EWF_ACTIVE:
                                    // Respond with information that the ewf filter is in use
                                    Log.Info("Respond to M_REQ_FAST_SHUTDOWN_SAFE");
                                    byte[] data = { 0 };
                                    Log.Info("Fast shutdown not allowed");
                                    DataPacket somBoardPacket = new DataPacket(1, 0, 18, 46, data);

                                    byte[] headerCode = Encoding.ASCII.GetBytes("SAPSPROTOCOL://");
                                    serializedPacket = somBoardPacket.SerializePacket();

                                    // Example: a 10-byte serialized packet gives length 14, so
                                    // toSend is 15 header bytes plus 14. The length sits at
                                    // offsets 15 and 16, the payload starts at 17, and the trailer
                                    // is at 27 and 28.
                                    length = (ushort)(serializedPacket.Length + 4); //4 bytes checksum
                                    byte[] toSend = new byte[length + headerCode.Length];
                                    headerCode.CopyTo(toSend, 0);
                                    toSend[headerCode.Length] = (byte)((length & 0xFF00) >> 8);
                                    toSend[headerCode.Length + 1] = (byte)(length & 0xFF);

                                    serializedPacket.CopyTo(toSend, headerCode.Length + 2);
                                    toSend[headerCode.Length + length - 2] = (byte)((length & 0xFF00) >> 8);
                                    toSend[headerCode.Length + length - 1] = (byte)(length & 0xFF);

                                    AcceptedSocket.Send(toSend);
                                    break;
                            }
                        }
                    }
                }
            }
            NotifyPropertyChanged("AbortedConnection");
            return false;
        }

        /// <summary>
        /// Decodes the payload into a DataPacket and classifies it by class and message id: class
        /// 18 message 45 is the fast-shutdown query, class 18 message 36 is a shutdown. A shutdown
        /// kills the server and voice-conference processes before the source byte is inspected. The
        /// first data byte picks which notification is raised, and any unlisted value still counts
        /// as a shutdown.
        /// </summary>
        private PACKET_TYPE handleDataPacket(byte[] serializedPacket)
        {
            DataPacket p = new DataPacket(serializedPacket);
            if (p.getClassId == 18 && p.getMsgId == 45)
            {
                Log.Info("M_REQ_FAST_SHUTDOWN_SAFE received");
                return PACKET_TYPE.EWF_ACTIVE;
            }

            if (p.getClassId == 18 && p.getMsgId == 36)
            {
                Log.Info("M_SOM_SHUTDOWN received");

                KillServersRunning("ri_app");
                KillServersRunning(VCA_PROCESS_NAME);

                // A shutdown packet with an empty payload has already killed the processes but
                // returns UNKNOWN, so the listener keeps running.
                if (0 < p.getData.Length)
                {
                    switch (p.getData[0])
                    {
                        case (byte)T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_BATT_EMPTY:
                            NotifyPropertyChanged("Shutdown_battery");
                            return PACKET_TYPE.SHUTDOWN;

                        case (byte)T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_POWER_BTN:
                            NotifyPropertyChanged("Shutdown_button");
                            return PACKET_TYPE.SHUTDOWN;

                        case (byte)T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_TEMPHIGH:
                            NotifyPropertyChanged("Shutdown_temperature");
                            return PACKET_TYPE.SHUTDOWN;

                        default:
                            NotifyPropertyChanged("Shutdown_unknown");
                            return PACKET_TYPE.SHUTDOWN;
                    }
                }
            }
            return PACKET_TYPE.UNKNOWN;
        }

        public struct UdpState
        {
            public UdpClient UdpClient;
            public IPEndPoint ipEndPoint;
        }

        /// <summary>
        /// Completes one BeginReceive issued by AliveMessageReceiver. It raises the matching
        /// heartbeat flag when the datagram's ASCII text equals one of the two alive strings
        /// exactly; other datagrams set nothing, and no new receive is started here.
        /// </summary>
        public static void ReceiveUDPClientCallback(IAsyncResult asyncRes)
        {
            try
            {
                UdpClient u = ((UdpState)(asyncRes.AsyncState)).UdpClient;
                IPEndPoint e = ((UdpState)(asyncRes.AsyncState)).ipEndPoint;

                byte[] receiveBytes = u.EndReceive(asyncRes, ref e);
                if (Encoding.ASCII.GetString(receiveBytes).Equals("SAPS Server Alive"))
                    SOMServerAliveReceived = true;

                if (Encoding.ASCII.GetString(receiveBytes).Equals("VoiceConfApp Alive"))
                    VoiceConfAppAliveReceived = true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error receiving UDP");
            }
        }

        /// <summary>
        /// Runs until _ShouldStop is set, normally on its own thread. The monitoring switches come
        /// from configuration, a StopRiApp value present at startup turns both off for this run,
        /// and restarts pause while Program.UpdateRunning is set.
        /// </summary>
        public void AliveMessageReceiver()
        {
            int sapsCounter = 0, vcaCounter = 0;
            bool firstStartOfSAPSServerAfterReboot = true;
            bool firstStartOfVCAppAfterReboot = true;
            bool monitorSAPSServer = false;
            bool monitorVoiceConfApp = false;

            if (ConfigurationManager.AppSettings.Get("monitorSAPSServer") == "true")
                monitorSAPSServer = true;

            if (ConfigurationManager.AppSettings.Get("monitorVoiceConfApp") == "true")
                monitorVoiceConfApp = true;

            Log.Info("Start heartbeat listener");

            // Serves only as the starting value for EndReceive's ref endpoint; the port listened
            // on comes from ServerHeartbeatPort.
            IPEndPoint ipep = new IPEndPoint(IPAddress.Loopback, 6799);
            UdpClient udpcAlive = new UdpClient(int.Parse(ConfigurationManager.AppSettings.Get("ServerHeartbeatPort")));
            UdpState aliveState = new UdpState();
            aliveState.UdpClient = udpcAlive;
            aliveState.ipEndPoint = ipep;

            NotifyPropertyChanged("SAPSServerMonitorStarted");
            string killTimeoutSecondsInString = ConfigurationManager.AppSettings.Get("KillTimeoutSeconds");
            int killTimeoutSeconds = 30; // Default value = 30
            // A missing or non-numeric KillTimeoutSeconds setting falls back to 30 seconds.
            if (!int.TryParse(killTimeoutSecondsInString, out killTimeoutSeconds))
                killTimeoutSeconds = 30;
            RegistryKey openKey = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);

            // Seeing StopRiApp here disables both monitors for this call, and the value is deleted
            // so it does not carry over to the next start.
            if (openKey != null && openKey.GetValue("StopRiApp") != null)
            {
                Log.Info("Found StopRiApp");
                monitorSAPSServer = false;
                monitorVoiceConfApp = false;
                openKey.DeleteValue("StopRiApp");
            }

            // Each pass clears a received heartbeat, resets that process's counter, then issues
            // one new receive; a new receive is only issued after a recognized heartbeat ends the
            // inner loop.
            do
            {
                if (SOMServerAliveReceived)
                {
                    SOMServerAliveReceived = false;
                    sapsCounter = 0;
                }
                if (VoiceConfAppAliveReceived)
                {
                    VoiceConfAppAliveReceived = false;
                    vcaCounter = 0;
                }

                udpcAlive.BeginReceive(new AsyncCallback(ReceiveUDPClientCallback), aliveState);

                // Ticks once a second while no heartbeat has arrived. Each tick checks registry
                // commands, then advances the missed-heartbeat counters; a reboot command stops
                // the whole monitor.
                while ((!(SOMServerAliveReceived || VoiceConfAppAliveReceived)) && !_ShouldStop)
                {
                    if (CheckForRebootCommands())
                    {
                        _ShouldStop = true;
                        break;
                    }

                    CheckForRestartLLEAPSUSCommands();

                    Thread.Sleep(1000);
                    // No restarts happen while an update is running or a stop is pending, and the
                    // counters stay frozen meanwhile.
                    if (!(_ShouldStop || Program.UpdateRunning))
                    {
                        if (monitorSAPSServer)
                        {
                            try
                            {
                                // While StopRiApp exists, continue skips the rest of this tick, so
                                // neither counter advances and neither process is restarted.
                                using (RegistryKey killKey = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true))
                                    if (killKey != null && killKey.GetValue("StopRiApp") != null)
                                        continue;
                            }
                            catch
                            { }

                            // sapsCounter counts seconds without a heartbeat. Before the first
                            // start after boot it only needs to pass 5, so the server is launched
                            // on the sixth silent tick. Afterwards it must exceed
                            // killTimeoutSeconds, which with the default of 30 means 31 silent
                            // ticks.
                            if (killTimeoutSeconds < ++sapsCounter || firstStartOfSAPSServerAfterReboot && 5 < sapsCounter)
                            {
                                //Attempt to restart the ri_app
                                sapsCounter = 0;
                                KillServersRunning("ri_app");
                                try
                                {
                                    try
                                    {
                                        // Sets RunningOnSOM to 1 only if it is absent; a failure
                                        // here is ignored and does not prevent the start.
                                        RegistryKey openPermanentKey = Registry.LocalMachine.CreateSubKey("Software\\Zalrevel Medical\\SimMan3G");
                                        if (openPermanentKey.GetValue("RunningOnSOM") == null)
                                            openPermanentKey.SetValue("RunningOnSOM", 1, RegistryValueKind.DWord);
                                    }
                                    catch
                                    { }

                                    string dllPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                    // The old executable path is used when RunOldInstallation is
                                    // set or .NET Framework 4 is not detected; the configured path
                                    // is resolved relative to the entry assembly's folder.
                                    string appPath = ConfigurationManager.AppSettings.Get(_runOldInstallation || !IsDotNet4Installed() ? "PathToOldServerExe" : "PathToServerExe");

                                    string serverAppPath = Path.Combine(dllPath, appPath);

                                    Log.Info("Starting ri_app");
                                    Process p = new Process(); //SAPS server shutdown => restart server
                                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(serverAppPath);
                                    p.StartInfo.FileName = serverAppPath;
                                    p.StartInfo.UseShellExecute = false;
                                    p.Start();

                                    if (firstStartOfSAPSServerAfterReboot == true)
                                    {
                                        NotifyPropertyChanged("SAPSServerDownStart");
                                        firstStartOfSAPSServerAfterReboot = false;
                                    }
                                    else
                                        NotifyPropertyChanged("SAPSServerDownRestart");

                                    // Polls for up to 60 seconds for the voice-conference process
                                    // to appear and plays the start sound once it does; the
                                    // heartbeat loop is blocked during this wait.
                                    for (int i = 0; i < 60; i++)
                                    {
                                        Thread.Sleep(1000);
                                        if (Process.GetProcessesByName(VCA_PROCESS_NAME).Length > 0)
                                        {
                                            Log.Info(@"sounds\simstarted.wav");
                                            ConfigManager.PlaySound(@"sounds\simstarted.wav");
                                            break;
                                        }
                                    }

                                    // The negative start gives the restarted server 20 extra
                                    // seconds of grace: with the default timeout it takes 51 more
                                    // silent ticks before the next restart.
                                    sapsCounter = -20;
                                }
                                catch (Exception e)
                                {
                                    ServerObject.Log(e.ToString());
                                    NotifyPropertyChanged("Exception_Starting RiApp : " + e.ToString());
                                }

                            }
                        }

                        // The voice-conference process is watched only for the old installation.
                        // Its counter follows the same 5-tick first start, timeout and -20 grace
                        // as the server's.
                        if (monitorVoiceConfApp && RunOldInstallation)
                        {
                            if (killTimeoutSeconds < ++vcaCounter || firstStartOfVCAppAfterReboot && 5 < vcaCounter)
                            {
                                vcaCounter = 0;
                                KillServersRunning(VCA_PROCESS_NAME);
                                Process p = new Process();
                                try
                                {
                                    string dllPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                    string appPath = ConfigurationManager.AppSettings.Get(_runOldInstallation || !IsDotNet4Installed() ? "PathToOldVoiceConfAppExe" : "PathToVoiceConfAppExe");
                                    string voiceConfAppPath = Path.Combine(dllPath, appPath);
                                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(voiceConfAppPath);
                                    p.StartInfo.FileName = voiceConfAppPath;
                                    p.StartInfo.UseShellExecute = false;
                                    p.Start();
                                    if (firstStartOfVCAppAfterReboot == true)
                                    {
                                        NotifyPropertyChanged("VoiceConfAppDownStart");
                                        firstStartOfVCAppAfterReboot = false;
                                    }
                                    else
                                        NotifyPropertyChanged("VoiceConfAppDownRestart");

                                    vcaCounter = -20;
                                }
                                catch (Exception e)
                                {
                                    ServerObject.Log(e.ToString());
                                    NotifyPropertyChanged("Exception_Starting VCA : " + e.ToString());
                                }
                            }
                        }
                    }
                }
            } while (!_ShouldStop);
            udpcAlive.Close();
        }

        /// <summary>
        /// Adds or removes the StopRiApp value under the simulator key, and only when the value's
        /// presence differs from the request. A missing key changes nothing, and errors are logged
        /// and swallowed. The heartbeat loop skips restarts while the value exists.
        /// </summary>
        public static void SetDisableRiApp(bool disableRiApp)
        {
            try
            {
                Log.Info("SetDisableRiApp: " + disableRiApp);
                RegistryKey disableRiAppKey = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);
                object riAppDisabled = disableRiAppKey?.GetValue("StopRiApp", null);

                if (disableRiApp && disableRiAppKey != null && riAppDisabled == null)
                {
                    disableRiAppKey.SetValue("StopRiApp", "StopRiApp");
                }
                else if (!disableRiApp && disableRiAppKey != null && riAppDisabled != null)
                {
                    disableRiAppKey.DeleteValue("StopRiApp");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error setting riApp disable");
            }
        }

        /// <summary>
        /// Stops every process with the given name, first asking it to close its main window and
        /// killing it if that returns false or throws. Each attempt raises TryKill_ and ForceKill_
        /// notifications, and a failure raises an Exception_Killing notification instead of
        /// throwing.
        /// </summary>
        public void KillServersRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName); // To kill runiAPP and voice system

            if (processName == "ri_app")
            {
                // For the server, StopRiApp stays set for up to ten one-second polls, ending early
                // once no ri_app process remains, so the monitor loop starts no replacement
                // meanwhile. The process list is then read again because the first one may be
                // stale.
                SetDisableRiApp(true);

                // Wait to be sure that no new riApp is started
                for (int i = 0; i < 10; i++)
                {
                    if (0 == Process.GetProcessesByName("ri_app").Length)
                        break;
                    Thread.Sleep(1000);
                }
                SetDisableRiApp(false);
            }

            // Get the process again after disable flag is removed
            processes = Process.GetProcessesByName(processName);

            if (processes.Length > 0)
            {
                Log.Info("ri_app still running");
            }

            foreach (Process processItem in processes)
                try
                {
                    NotifyPropertyChanged("TryKill_" + processName);
                    try
                    {
                        // CloseMainWindow returns false for a process without a main window, so
                        // such processes are killed outright.
                        if (!processItem.CloseMainWindow())
                        {
                            NotifyPropertyChanged("ForceKill_" + processName);
                            processItem.Kill();
                        }
                    }
                    catch
                    {
                        NotifyPropertyChanged("ForceKill_" + processName);
                        processItem.Kill();
                    }
                }
                catch (Exception e)
                {
                    ServerObject.Log(e.ToString());
                    NotifyPropertyChanged("Exception_Killing " + processName + " : " + e.ToString());
                }
        }

        /// <summary>
        /// Static counterpart of KillServersRunning for the server: up to five one-second polls
        /// with StopRiApp set, then ForceKillServerApp for whatever still runs.
        /// </summary>
        public static void KillServerAppGently()
        {
            SetDisableRiApp(true);
            for (int i = 0; i < 5; i++)
            {
                if (0 == Process.GetProcessesByName("ri_app").Length)
                    break;
                Thread.Sleep(1000);
            }
            SetDisableRiApp(false);
            ForceKillServerApp();
        }

        /// <summary>
        /// Same close-then-kill sequence as KillServersRunning, but it logs instead of raising
        /// notifications; an exception from Kill in the fallback propagates to the caller.
        /// </summary>
        public static void ForceKillServerApp()
        {
            Process[] processes = Process.GetProcessesByName("ri_app"); // To kill runiAPP and voice system
            if (processes.Length > 0)
            {
                foreach (Process processItem in processes)
                {
                    Log.Info("Killing server app");
                    try
                    {
                        if (!processItem.CloseMainWindow())
                        {
                            Log.Info("Forced kill");
                            processItem.Kill();
                        }
                    }
                    catch
                    {
                        Log.Info("Forced kill");
                        processItem.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Unblocks WaitForShutDownSignal: closing the socket ends a pending Receive, and stopping
        /// the listener ends a pending accept. Requires WaitForShutDownSignal to have created the
        /// listener first.
        /// </summary>
        public void Abort()
        {
            _ShouldStop = true;
            if (AcceptedSocket != null)
                AcceptedSocket.Close();
            tcpListener.Stop();
        }

        /// <summary>
        /// Returns true only if the Install value under the .NET Framework 4 full setup key reads
        /// 1. A missing value makes ToString throw, which is caught and yields false. CreateSubKey
        /// creates the key when it is absent.
        /// </summary>
        public bool IsDotNet4Installed()
        {
            try
            {
                RegistryKey dotNetInstalled = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", RegistryKeyPermissionCheck.ReadSubTree);
                using (dotNetInstalled)
                {
                    if (dotNetInstalled.GetValue("Install").ToString().Equals("1"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        [DllImport("user32")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lpRect,
            MonitorEnumProc callback, int dwData);

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        private delegate bool MonitorEnumProc(IntPtr hDesktop, IntPtr hdc,
            ref Rect pRect, int dwData);

        private static Guid MakeCryptoGuid()
        {
            RNGCryptoServiceProvider randomGenerator = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[16];
            randomGenerator.GetBytes(bytes);
            bytes[7] = (byte)((bytes[7] | 64) & 79);
            bytes[8] = (byte)((bytes[8] | 128) & 191);
            return new Guid(bytes);
        }

        /// <summary>
        /// Resolves the shared configuration folder through ConfigStore and returns its
        /// UpdateService subfolder, creating it when missing.
        /// </summary>
        public static string GetPermanentSettingsFolder()
        {
            ConfigStore configStore = new ConfigStore(null, null);
            var baseFolder = configStore.Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>().ConfigFolder;
            string settingsFolder = Path.Combine(baseFolder, "UpdateService");
            if (!Directory.Exists(settingsFolder))
                Directory.CreateDirectory(settingsFolder);

            return settingsFolder;
        }

        /// <summary>
        /// Called on every heartbeat tick. When a reboot is requested, the status is first
        /// overwritten with rebooted so later polls do not trigger again; then the reboot runs and
        /// true stops the monitor. If the key cannot be opened for writing, the exception is logged
        /// and no reboot happens.
        /// </summary>
        public static bool CheckForRebootCommands()
        {
            try
            {
                if (IsRebootRequested())
                {
                    Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true).SetValue("LLEAPSimulatorUpdateServiceStatus", "rebooted");
                    Log.Info("Found reboot");
                    RebootSOMStatic();
                    return true;
                }
            }
            catch (Exception e) { Log.Error(e.ToString()); }
            return false;
        }

        /// <summary>
        /// Any of the four reboot status values, compared case-insensitively, counts as a request;
        /// a missing status or a read error yields false.
        /// </summary>
        private static bool IsRebootRequested()
        {
            try
            {
                string status = GetServiceStatus();
                if (status != null)
                {
                    if (status.Equals("reboot", StringComparison.InvariantCultureIgnoreCase) ||
                        status.Equals("reboot_into_protected", StringComparison.InvariantCultureIgnoreCase) ||
                        status.Equals("reboot_into_update", StringComparison.InvariantCultureIgnoreCase) ||
                        status.Equals("commit_and_reboot_into_protected", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Info("Reboot Requested");
                        return true;
                    }
                }
            }
            catch (Exception e) { Log.Error(e.ToString()); }

            return false;
        }

        // Will check key "LLEAPSimulatorUpdateServiceStatus" in the registry
        // for received commands

        public static bool CheckForRestartLLEAPSUSCommands()
        {
            try
            {
                string status = GetServiceStatus();
                if (status != null && status.Equals("restart", StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Info("Found restart. Restarting LLEAPSUS");
                    try
                    {
                        // Check if LLEAPSimulatorUpdateService is running in Temp, need to kill it
                        Process[] updateServiceProcessList = Process.GetProcessesByName("LLEAPSimulatorUpdateService");

                        foreach (Process currentProcess in updateServiceProcessList)
                        {
                            // Only copies whose executable path contains Temp or temp are killed.
                            // An error reading a process's module or killing it ends the loop
                            // silently.
                            if (currentProcess.MainModule.FileName.Contains("Temp") || currentProcess.MainModule.FileName.Contains("temp"))
                            {
                                Log.Info("LLEAPSUS running from temp found, killing it");
                                currentProcess.Kill();
                            }
                        }
                    }
                    catch { }

                    // The service is restarted whether or not any copy was found; the heartbeat
                    // loop ignores the returned true.
                    WindowsServiceHelper.RestartService("LLEAPSimulatorUpdateService", "LLEAPSimulatorUpdateService");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return false;
        }

        private static bool IsConnectedToInternet()
        {
            try
            {
                using (WebClient client = new WebClient())
                using (client.OpenRead("https://download.microsoft.com"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                Log.Info("Could not connect to the internet");
            }

            return false;
        }

        private DateTime _lastRandomizedPasswordSet = DateTime.MinValue;

        /// <summary>
        /// Static reboot path used by CheckForRebootCommands. Setting Program.UpdateRunning first
        /// stops the heartbeat loop from restarting the server it is about to kill.
        /// </summary>
        public static void RebootSOMStatic()
        {
            Log.Info("RebootSOMStatic");
            Program.UpdateRunning = true;
            KillServerAppGently();
            ServerObject.rebootBaseBoardInternal();

            // The machine restart is forced after a 5-second delay, and happens only when
            // AllowSOMReboot is exactly true.
            if (ConfigurationManager.AppSettings.Get("AllowSOMReboot").Equals("true"))
                Process.Start("cmd.exe", @"/C Shutdown /f /r /t 5");
        }

        /// <summary>
        /// Reads the status value, giving an empty string when the value is absent. A missing key
        /// throws, which both callers catch and log. A change from the previous read is logged
        /// once.
        /// </summary>
        private static string GetServiceStatus()
        {
            string serviceStatus;
            using (RegistryKey statusKey = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G"))
                serviceStatus = statusKey.GetValue("LLEAPSimulatorUpdateServiceStatus", "")?.ToString();
            if (serviceStatus != _lastServiceStatus)
            {
                Log.Info("Service Status: {0}", serviceStatus);
            }

            _lastServiceStatus = serviceStatus;
            return serviceStatus;
        }
    }
}
