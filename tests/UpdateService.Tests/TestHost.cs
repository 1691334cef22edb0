using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lleap.Simulator.Update.Common;
using Microsoft.Win32;
using UpdateService;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateService.Tests
{
    /// <summary>
    /// What the tests share: the stand-ins (run under stubs/env), the in-process service log, the
    /// remoting server, and the baseboard stand-in.
    /// </summary>
    static class TestHost
    {
        public static readonly string BaseFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(BaseFolder, "../../../../../stubs"));
        public static readonly string LogFile = Path.Combine(BaseFolder, "logs", "tests.log");
        public static readonly List<string> RemotingEvents = new List<string>();
        public static readonly ServerObject Remote;

        static TestHost()
        {
            Log.Initialize("tests", Path.GetDirectoryName(LogFile));
            File.Delete(LogFile);
            // The service's program becomes the entry assembly, as in the service process, where
            // SystemMonitor and LogCollectorManager find their files. Without -cl its Main only
            // hands the service to ServiceBase.Run, which returns here.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(BaseFolder, "UpdateService.exe"));

            Server server = new Server();
            server.PropertyChanged += (sender, e) => RemotingEvents.Add(e.PropertyName);
            server.startRemoting(Port("RemotingTCPChannelPort"));
            Remote = (ServerObject)Activator.GetObject(typeof(ServerObject), "tcp://127.0.0.1:" + Port("RemotingTCPChannelPort") + "/UpdateService");
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int Port(string setting)
        {
            return int.Parse(ConfigurationManager.AppSettings.Get(setting));
        }

        /// <summary>
        /// What the Windows command stand-ins recorded.
        /// </summary>
        public static string Commands()
        {
            string file = Environment.GetEnvironmentVariable("WINCMD_LOG");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Becomes true once the command has been recorded once more than now.
        /// </summary>
        public static Func<bool> Recorded(string command)
        {
            int before = Count(Commands(), command);
            return () => Count(Commands(), command) > before;
        }

        public static string ServiceLog()
        {
            return File.ReadAllText(LogFile);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public static RegistryKey UnitKey()
        {
            return Registry.LocalMachine.CreateSubKey(@"Software\Zalrevel Medical\SimMan3G");
        }

        public static int Count(string text, string part)
        {
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        /// <summary>
        /// Starts a process whose standard output lines are collected in output.
        /// </summary>
        public static Process Start(string file, string arguments, List<string> output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            Process process = Process.Start(psi);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        public static bool Said(List<string> output, string line)
        {
            lock (output)
            {
                return output.Contains(line);
            }
        }

        /// <summary>
        /// The baseboard stand-in, on the configured main and service ports, until disposed.
        /// </summary>
        public class Board : IDisposable
        {
            public readonly List<string> Output = new List<string>();
            readonly Process process;

            public Board(string serial)
            {
                process = Start("mono", Path.Combine(Stubs, "Baseboard/bin/Debug/net48/Baseboard.exe") + " "
                    + Port("BaseBoardMainPort") + " " + Port("BaseBoardServicePort") + " " + serial, Output);
                if (!WaitUntil(() => Output.Count > 0, 20))
                {
                    throw new Exception("The baseboard stand-in did not start");
                }
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                BaseboardClient.Instance.Disconnect();
            }
        }

        /// <summary>
        /// Records the notifications of a SystemMonitor or Server.
        /// </summary>
        public static List<string> Events(INotifyPropertyChanged source)
        {
            List<string> events = new List<string>();
            source.PropertyChanged += (sender, e) => { lock (events) events.Add(e.PropertyName); };
            return events;
        }
    }
}
