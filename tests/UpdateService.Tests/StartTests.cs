/*
 * Tests how UpdateService starts: the executable run under mono with -cl, its early exit when the
 * registry holds no Windows version, the OS type read from the registry, the base folders built
 * from configuration, and the culture set from start arguments. The first test starts the whole
 * service through the env script, waits up to 30 seconds for OnStart to log its error to the
 * event-log folder, then checks the log folders and recorded commands left behind. The registry
 * test sets values one after another, each overriding the last, and restores them in finally.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Microsoft.Win32;
using Xunit;

namespace UpdateService.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The service executable in the test output folder; both process tests launch it under
        /// mono.
        /// </summary>
        static readonly string Program = Path.Combine(TestHost.BaseFolder, "UpdateService.exe");

        [Fact]
        public void StartCommandRunsMainIntoOnStart()
        {
            // Old event logs and the service log are removed first so the checks below see only
            // what this run writes.
            string scratch = TestHost.NewFolder(), logs = Path.Combine(TestHost.BaseFolder, "logs");
            if (Directory.Exists(Path.Combine(logs, "EventLogs")))
            {
                Directory.Delete(Path.Combine(logs, "EventLogs"), true);
            }
            File.Delete(Path.Combine(logs, "SimSWUS.log"));

            // The README's start command, with the stand-ins' files in scratch
            ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(TestHost.Stubs, "env") + " mono " + Program + " -cl") { UseShellExecute = false };
            // The env script's eventlog folder and commands.log are written under this scratch
            // folder.
            psi.EnvironmentVariables["STANDIN_DIR"] = scratch;
            // Lets Windows-style paths with backslashes and mixed case resolve on Mono.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process service = Process.Start(psi);
            try
            {
                // OnStart's catch writes the NotImplementedException of ServiceController.GetServices
                Assert.True(TestHost.WaitUntil(() => Directory.Exists(Path.Combine(scratch, "eventlog"))
                    && Directory.GetFiles(Path.Combine(scratch, "eventlog"), "*.log", SearchOption.AllDirectories)
                        .Any(entry => File.ReadAllText(entry).Contains("GetServices")), 30));
            }
            finally
            {
                // The service does not exit by itself, so it is killed even when the wait fails.
                service.Kill();
            }
            Assert.True(Directory.Exists(Path.Combine(logs, "EventLogs")));
            // Seven wevtutil sl commands are expected, counted as non-overlapping occurrences in
            // the command log.
            Assert.Equal(7, TestHost.Count(File.ReadAllText(Path.Combine(scratch, "commands.log")), "wevtutil sl "));
            Assert.Contains("NotImplementedException", File.ReadAllText(Path.Combine(logs, "SimSWUS.log")));
        }

        [Fact]
        public void MainReturnsWhenTheRegistryHoldsNoWindowsVersion()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", Program + " -cl") { UseShellExecute = false, RedirectStandardOutput = true };
            // An empty registry folder for this process means no CurrentVersion value, so Main
            // prints its message and returns.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestHost.NewFolder();
            using (Process service = Process.Start(psi))
            {
                string output = service.StandardOutput.ReadToEnd();
                // Exiting within 30 seconds shows Main returned rather than going on to run the
                // service.
                Assert.True(service.WaitForExit(30000));
                Assert.Contains("UpdateService is only designed to run on Windows7", output);
            }
        }

        [Fact]
        public void OSTypeIsReadFromTheRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                try
                {
                    // The value 6.1, restored in finally, reads as Windows7.
                    Assert.Equal(OSTypeEnum.Windows7, WindowsPlatformManager.GetMainOSTypeStatic());
                    key.SetValue("CurrentVersion", "6.3");
                    // CurrentVersion 6.3 with no major version maps to Unknown.
                    Assert.Equal(OSTypeEnum.Unknown, WindowsPlatformManager.GetMainOSTypeStatic());
                    key.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
                    // A major version of 10 takes precedence over CurrentVersion.
                    Assert.Equal(OSTypeEnum.Windows10, WindowsPlatformManager.GetMainOSTypeStatic());
                }
                finally
                {
                    // Restores 6.1 and drops the major version; the false argument keeps the
                    // delete from throwing if it was never set.
                    key.SetValue("CurrentVersion", "6.1");
                    key.DeleteValue("CurrentMajorVersionNumber", false);
                }
            }
        }

        [Fact]
        public void FoldersAreReadFromTheConfiguration()
        {
            // With no file and no base folder, the folders come from the tests' own configuration
            // under the base directory.
            IBaseFolders folders = new ConfigStore(null, null).Build<IBaseFolders>();
            Assert.Equal(Path.Combine(TestHost.BaseFolder, "logs"), folders.LogFolder);
            Assert.Equal(Path.Combine(TestHost.BaseFolder, "config"), folders.ConfigFolder);

            string file = Path.Combine(TestHost.NewFolder(), "unit.config");
            File.WriteAllText(file, "<configuration><appSettings><add key=\"LogFolder\" value=\"/var/unit/logs\" />"
                + "<add key=\"ConfigFolder\" value=\"settings\" /></appSettings></configuration>");
            // An absolute LogFolder is used as given, while the relative ConfigFolder is joined to
            // the base /opt/unit.
            folders = new ConfigStore(file, "/opt/unit").Build<IBaseFolders>();
            Assert.Equal("/var/unit/logs", folders.LogFolder);
            Assert.Equal("/opt/unit/settings", folders.ConfigFolder);
        }

        [Theory]
        [InlineData("lang=us", "en", "en")]
        [InlineData("lang=zh", "zh-CN", "zh-CN")]
        [InlineData("-cl", "", null)]
        public void CultureIsSetFromStartArguments(string argument, string language, string culture)
        {
            // The returned language is en for lang=us, zh-CN for lang=zh, and empty without a
            // lang= argument; the UI culture then follows it, or stays equal to the current
            // culture when nothing was set.
            Assert.Equal(language, UpdateService.Program.setCultureInfoFromStartArgs(new[] { "-cl", argument }));
            Assert.Equal(culture ?? Thread.CurrentThread.CurrentCulture.Name, Thread.CurrentThread.CurrentUICulture.Name);
        }
    }
}
