/*
 * Windows service that hosts the update server. The constructor records the instance, names the
 * event log and loads the folder configuration. OnStart sets up file logging, moves the Windows
 * event logs into the log folder and notes whether an installer started it. If another update
 * service is installed, OnStart waits until that service reports idle. It then starts remoting,
 * the UDP alive responder and, as configured, the shutdown listener, the heartbeat monitor and the
 * config manager. Events from Server and SystemMonitor reach EventOccurred, which writes event log
 * entries and can power the machine off. OnStop, OnShutdown and AbortServer all tear down through
 * OnStop.
 */
using System.ServiceProcess;
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

using EventLog = System.Diagnostics.EventLog;
using ServiceBase = System.ServiceProcess.ServiceBase;
using Lleap.Common.Configs.SharedConfigurations;

namespace UpdateService
{
	public class Service1 : ServiceBase
	{
		/// <summary>
		/// Static so that EventOccurred can read its last error when a remoting error is reported.
		/// </summary>
		static Server server;
		Thread aliveThread = null;
		private SystemMonitor m_SysMon;
		private Thread m_SysMonThread = null;
		private Thread m_ServerMonitorThread = null;
		private NetworkConfig.ConfigManager cm = null;

		/// <summary>
		/// Holds the most recently constructed service; Get returns null before the first
		/// construction.
		/// </summary>
		private static Service1 instance;
		private IBaseFolders folders;

		public static bool StartedFromInstallation = false;

		private IContainer components;

		public Service1()
		{
			instance = this;

			// These configure the component's EventLog, while WriteEventLog writes through the
			// static EventLog API with the source name given there.
			EventLog.Log = "UpdateService_Zalrevel";
			EventLog.Source = "UpdateService_Zalrevel";

			var cs = new Lleap.Common.Configs.ConfigStore(null, null);

			folders = cs.Build<IBaseFolders>();

			InitializeComponent();
		}

		public static Service1 Get()
		{
			return instance;
		}

		#region Service stuff

		protected override void OnStart(string[] args)
		{
            string baseFolder = folders.LogFolder;
            try
			{
				Lleap.Simulator.Update.Common.Log.Initialize("SimSWUS", baseFolder);
			}
			catch { }

			// Ensure folder structure of persistent windows log, and make sure Windows log files aren't placed in unlimited c: drive
			try
			{
				// Windows logs are kept under an EventLogs subfolder of the configured log folder.
				var eventLogRootFolder = Path.Combine(folders.LogFolder, "EventLogs");
				if (!Directory.Exists(eventLogRootFolder))
				{
					Lleap.Simulator.Update.Common.Log.Info("Unable to find event log path, creating it");
					Directory.CreateDirectory(eventLogRootFolder);
				}

				foreach (var val in new string[]{"application", "hardwareEvents", "security", "system", "internetExplorer", "keyManagementService", "windowsPowerShell"})
				{
					try
					{
						// wevtutil is only run for logs whose .evtx file does not exist yet, each
						// waited on for up to 3 s; a failure for one log is logged and the next
						// log is still tried.
						if (!File.Exists(Path.Combine(eventLogRootFolder, val + ".evtx")))
						{
							Process.Start("cmd.exe", "/C wevtutil sl " + val + " /lfn:\"" + Path.Combine(eventLogRootFolder, val + ".evtx") + "\"").WaitForExit(3000);
						}
					}
					catch (Exception e)
					{
						Lleap.Simulator.Update.Common.Log.Error(e, "Error applying move of log file");
					}
				}
			}
			catch (Exception ex)
			{
				Lleap.Simulator.Update.Common.Log.Error(ex, "Error moving windows event logs");
			}

			try
			{
				try
				{
					// The key is opened writable, and the mere presence of a StopRiApp value marks
					// a start from installation.
					var sw = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);
					if(sw != null && sw.GetValue("StopRiApp") != null)
					{
						StartedFromInstallation = true;
						WriteEventLog("Service started from installation", EventLogEntryType.Information);
					}
					sw?.Close();
				}
				catch(Exception e)
				{
					ServerObject.Log(e.ToString());
					WriteEventLog("Error when trying to read registry", EventLogEntryType.Information);
				}

				// evaluate if the LLEAP simulator update service is installed
				bool installed = ServiceController.GetServices().FirstOrDefault(svc => svc.ServiceName.Equals("LLEAPSimulatorUpdateService")) != null;

				//This block is used to wait for the existing update service to idle
				if(installed)
				{
					//Try syncing time while waiting
					try
					{
						Lleap.Simulator.Update.Common.Log.Info("Try to sync time");
						// Sets the Windows time service to demand start, starts it and forces a
						// resync; each step has its own wait limit, and "Time synced" is logged
						// even if a step failed.
						Process.Start("cmd.exe", "/C sc config w32time start= demand").WaitForExit(2000);
						Process.Start("cmd.exe", "/C net start w32time").WaitForExit(4000);
						Process.Start("cmd.exe", "/C w32tm /resync /force").WaitForExit(4000);
					}
					catch(Exception e)
					{
						Lleap.Simulator.Update.Common.Log.Error(e, "Error trying to sync time");
					}
					Lleap.Simulator.Update.Common.Log.Info("Time synced");

					Lleap.Simulator.Update.Common.Log.Info("Found installed LLEAPSimulatorUpdateService. Wait for being allowed to start.");
					// Only a reboot command or the other service reporting idle ends this loop;
					// while that service's process is not running, it keeps polling every 500 ms.
					while(true)
					{
						// Keep the service control manager waiting for the start; a pass that restarts the
						// other service takes up to 90 s. Started from the command line, args is null.
						if(args != null)
							RequestAdditionalTime(120000);

						if(SystemMonitor.CheckForRebootCommands())
						{
							break;
						}

						// Checked on every pass, so restart requests for the other service are
						// handled while waiting.
						SystemMonitor.CheckForRestartLLEAPSUSCommands();
                    
						Process[] updateServiceProcesses = Process.GetProcessesByName("LLEAPSimulatorUpdateService");
						if(updateServiceProcesses == null || updateServiceProcesses.Length == 0)
						{
							Thread.Sleep(500);
							continue;
						}

						try{
							string result;
							// A missing key leaves statusKey null, so the read throws and is
							// logged; a missing value reads as "", which never matches idle.
							using (RegistryKey statusKey = Registry.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G"))
								result = statusKey.GetValue("LLEAPSimulatorUpdateServiceStatus","").ToString();
							// The comparison ignores case, so "Idle" also ends the wait.
							if(result.Equals("idle",StringComparison.InvariantCultureIgnoreCase))
							{
								Lleap.Simulator.Update.Common.Log.Info("LLEAPSimulatorUpdateService is idle, so we are allowed to continue");
								break;
							}
						}
						catch(Exception e) {
							Lleap.Simulator.Update.Common.Log.Error(e.ToString());
						}
						Thread.Sleep(500);
					}
				}
				//Waiting done

				Lleap.Simulator.Update.Common.Log.Info("Start remoting");

				server = new Server();
				// A missing or non-numeric port setting throws into the outer catch, so no thread
				// below is started.
				server.startRemoting(int.Parse(ConfigurationManager.AppSettings.Get("RemotingTCPChannelPort")));           // Create server instance. Called via object serialization over TCP
				server.PropertyChanged += EventOccurred;
			
				Lleap.Simulator.Update.Common.Log.Info("Start alive thread");
				// start alive thread
				aliveThread = new Thread(server.RespondToAliveRequests);
				// The thread loops until Server.Abort sets its stop flag and closes the UDP
				// socket.
				aliveThread.Start();									        // starts new thread to listen other UDP
				                                                                // broadcast messages (currently only for snatch for the BaseboardDiagnosticsTool)

				m_SysMon = new SystemMonitor();
				// Subscribed before the monitor threads start, so their first events are handled.
				m_SysMon.PropertyChanged += EventOccurred;
														
				//Shutdown thread
				if (ConfigurationManager.AppSettings.Get("listenForShutdown")=="true")
				{
					Lleap.Simulator.Update.Common.Log.Info("Start listening for shutdown requests");
					m_SysMonThread = new Thread(m_SysMon.WaitForShutDownSignal);
					m_SysMonThread.Start();
				}
				else
				{
					WriteEventLog("Listening for Shutdown disabled in configuration.", EventLogEntryType.Information);
				}

				//Server monitoring thread
				if (ConfigurationManager.AppSettings.Get("monitorSAPSServer")=="true" || ConfigurationManager.AppSettings.Get("monitorVoiceConfApp")=="true")
				{
					Lleap.Simulator.Update.Common.Log.Info("Start UDP heart beat monitor");
					m_ServerMonitorThread = new Thread(m_SysMon.AliveMessageReceiver);
					m_ServerMonitorThread.Start();
				} 
				else
				{
					WriteEventLog("Monitoring of SAPS Server disabled in configuration", EventLogEntryType.Information);
				}

				// config manager thread
				if (ConfigurationManager.AppSettings.Get("useConfigManager") == "true")
				{
					cm = new NetworkConfig.ConfigManager();
				} else
				{
					WriteEventLog("Configuration manager disabled", EventLogEntryType.Information);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so OnStart returns normally and the service
				// counts as started even if parts of it are not running.
				try
				{
					ServerObject.Log(ex.ToString());
					WriteEventLog(ex.Message + ex.StackTrace, EventLogEntryType.Error);
				}
				catch { }
			}
		}

		/// <summary>
		/// Write event to event log
		/// </summary>
		/// <param name="message"></param>
		/// <param name="type"></param>
		public static void WriteEventLog(string message, EventLogEntryType type)
		{
			// Write errors, such as an unregistered source, are ignored.
			try{
				System.Diagnostics.EventLog.WriteEntry("UpdateService_Zalrevel", message, type);
			}
			catch {}
		}

		//this is only design for debugging purpose.
		public void OnStartCommandLine()
		{
			// A null argument array tells OnStart not to ask the service control manager for extra
			// time.
			OnStart(null);
		}

		protected override void OnStop()
		{
			WriteEventLog("OnStop", EventLogEntryType.Information);

			// Both checks allow stopping after OnStart failed before creating these objects.
			if (server != null)
			{
				server.Abort();
			}

			if (m_SysMon != null)
			{
				m_SysMon.Abort();
			}

			// Server processes are only killed after the monitors have been aborted, so they are
			// not restarted straight away.
			if (ConfigurationManager.AppSettings.Get("CloseSAPSServerOnExit").Equals("true"))
			{
				m_SysMon?.KillServersRunning("ri_app");
			}

			if (ConfigurationManager.AppSettings.Get("CloseVoiceConfAppOnExit").Equals("true"))
			{
				m_SysMon?.KillServersRunning("VoiceConferenceApplication");
			}
			//give m_SysMonThread a little chance to close
			Thread.Sleep(200);
		}

		protected override void OnShutdown()
		{
			WriteEventLog("OnShutdown", EventLogEntryType.Information);
			// A system shutdown runs the same teardown as a normal stop before the base handling.
			OnStop();
			base.OnShutdown();
		}

		/// <summary>
		/// When called the OnStop method will be called in a graceful way
		/// </summary>
		public void AbortServer()
		{
			WriteEventLog("OnAbort", EventLogEntryType.Information);
			OnStop();
		}

		#endregion

		/// <summary>
		/// Every event name goes to the file log; known names also produce an event log entry, and
		/// the four Shutdown_ names power the machine off. The lock serializes handlers raised from
		/// the server and monitor threads.
		/// </summary>
		void EventOccurred(Object sender,  PropertyChangedEventArgs e)
		{
			try
			{
				Lleap.Simulator.Update.Common.Log.Info("Event: " + e.PropertyName);

				lock (EventLog)
				{

					if (e.PropertyName.StartsWith("TryKill_"))
					{
						// The process name follows the prefix, e.g. "TryKill_notepad" logs "Trying
						// to kill process notepad".
						WriteEventLog("Trying to kill process " + e.PropertyName.Substring("TryKill_".Length), EventLogEntryType.Information);
					}
					else if (e.PropertyName.StartsWith("Exception_"))
					{
						WriteEventLog("Exception " + e.PropertyName.Substring("Exception_".Length), EventLogEntryType.Information);
					}
					else if (e.PropertyName == "Shutdown_battery")
					{
						WriteEventLog("Accepted shutdown request due to empty battery", EventLogEntryType.Information);
						doShutdown();
					}
					else if (e.PropertyName == "Shutdown_temperature")
					{
						WriteEventLog("Accepted shutdown request due to high temperature", EventLogEntryType.Information);
						doShutdown();
					}
					else if (e.PropertyName == "Shutdown_button")
					{
						WriteEventLog("Accepted shutdown request due to pressed poser button", EventLogEntryType.Information);
						doShutdown();
					}
					else if (e.PropertyName == "Shutdown_unknown")
					{
						WriteEventLog("Accepted shutdown request, reason unknown??", EventLogEntryType.Warning);
						doShutdown();
					}
					else if (e.PropertyName == "AcceptedConnection")
					{
						WriteEventLog("Accepted connection", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "AbortedConnection")
					{
						WriteEventLog("Connection aborted", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "SAPSServerMonitorStarted")
					{
						WriteEventLog("Monitoring of SAPS Server started.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "SAPSServerDownStart")
					{
						WriteEventLog("SAPS Server not running. Starting for first time.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "SAPSServerDownRestart")
					{
						WriteEventLog("SAPS Server has stopped running. Restarting...", EventLogEntryType.Warning);
					}
					else if (e.PropertyName == "ShutdownListenerStarted")
					{
						WriteEventLog("Listening for Shutdown connection.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "ShutdownListenerStopped")
					{
						WriteEventLog("Stopped listening for Shutdown connection.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "SAPSServerMonitorStopped")
					{
						WriteEventLog("Stopped Monitoring SAPS Server.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "RemotingErrorOccurred")
					{
						// Reads the message that startRemoting stored when its setup failed.
						WriteEventLog(server.getLastError, EventLogEntryType.Error);
					}
					else if (e.PropertyName == "RemotingStarted")
					{
						WriteEventLog("Remoting configured.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "AliveThreadStart")
					{
						WriteEventLog("Started sending out alive data.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "VoiceConfAppDownStart")
					{
						WriteEventLog("VCA not running. Starting for first time.", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "VoiceConfAppDownRestart")
					{
						WriteEventLog("VCA has stopped running. Restarting...", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "RandomizedPass")
					{
						WriteEventLog("New randomized pass created", EventLogEntryType.Information);
					}
					else if (e.PropertyName == "RandomizedPassFail")
					{
						WriteEventLog("Failed pass randomization", EventLogEntryType.Information);
					}
				}
			}
			catch (Exception ex)
			{
				ServerObject.Log(ex.ToString());
			}
		}

        private void doShutdown()
        {
                WriteEventLog("Initiate shutdown", EventLogEntryType.Information);
				// "/s /t 0" starts an immediate power-off; the call does not wait for it and runs
				// while the event lock is held.
				Process.Start("Shutdown", "/s /t 0");
        }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only managed components are released, and only during an explicit Dispose.
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// Service1
			// 
            this.ServiceName = "Zalrevel UpdateService";

		}
		#endregion


	}
}
