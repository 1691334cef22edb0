/*
 * Checks three things by running the real calls. Sound playback is read back from the log file
 * named in WINMM_LOG. ConfigManager has to report a newly mounted ext2 image to the log collector
 * only once. LogCollectorManager has to copy zipped incident reports onto an arriving disk. Run
 * lets the disk test call mkfs, mount and umount and fail if any of them fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace UpdateService.Tests
{
    public class ConfigManagerTests
    {
        /// <summary>
        /// Runs a command without the shell, waits for it and fails the test on any exit code other
        /// than 0.
        /// </summary>
        static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void SoundPlaysOnTheDevice()
        {
            string log = Environment.GetEnvironmentVariable("WINMM_LOG");
            // Deletes the log first so only this playback's lines are read.
            File.Delete(log);
            Assert.True(TestHost.Remote.PlaySound(@"sounds\simstarted.wav"));
            using (WaveFileReader sound = new WaveFileReader(Path.Combine(TestHost.BaseFolder, "sounds", "simstarted.wav")))
            {
                WaveFormat format = sound.WaveFormat;
                // The playback must log one open line with the file's own channel count, sample
                // rate and bit depth as NAudio reads them, and one close line with the audio
                // data's length.
                Assert.Equal(new[] { $"open format 1 channels {format.Channels} rate {format.SampleRate} bits {format.BitsPerSample}", "close bytes " + sound.Length },
                    File.ReadAllLines(log));
            }
            // A file that doesn't exist makes PlaySound return false.
            Assert.False(TestHost.Remote.PlaySound(@"sounds\missing.wav"));
        }

        [Fact]
        public void DiskThatArrivesReachesTheLogCollectorOnce()
        {
            // Constructing ConfigManager starts its disk watching; the object isn't kept.
            new NetworkConfig.ConfigManager();
            string image = Path.Combine(TestHost.NewFolder(), "disk.img"), mount = TestHost.NewFolder();
            using (FileStream disk = File.Create(image))
            {
                // 2 << 20 gives a 2 MiB image for the loop-mounted file system.
                disk.SetLength(2 << 20);
            }
            Run("mkfs.ext2", "-q -F " + image);
            Thread.Sleep(1500);
            Run("mount", "-o loop " + image + " " + mount);
            try
            {
                // The appearance of logReports on the mount shows that the log collector ran for
                // this disk.
                Assert.True(TestHost.WaitUntil(() => Directory.Exists(Path.Combine(mount, "logReports")), 10));
                // The extra wait gives a second report time to show; there must be exactly one
                // report for the mount, and none for the root.
                Thread.Sleep(2500);
                Assert.Equal(1, TestHost.Count(TestHost.ServiceLog(), "Disk arrived at " + mount + "/,"));
                Assert.DoesNotContain("Disk arrived at /,", TestHost.ServiceLog());
            }
            finally
            {
                Run("umount", mount);
            }
        }

        [Fact]
        public void LogCollectorCopiesIncidentReportsToTheDisk()
        {
            // The trailing slash matters because the code appends "logReports" straight onto the
            // drive.
            string drive = TestHost.NewFolder() + "/";
            // Under Mono the paths keep the backslashes that the code writes
            string script = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\report\\incidentReporter.vbs";
            string reports = ZippedReportsFolder();
            File.Delete(script);
            // With no reporter script, DiskArrived returns 0 but still creates logReports.
            Assert.Equal(0, new LogCollectorManager().DiskArrived(drive));
            Assert.True(Directory.Exists(drive + "logReports"));

            File.WriteAllText(script, "' incident reporter");
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, "incident.zip"), "zipped");
            // Records the cscript call that is expected with the script's full path and its
            // switches.
            Func<bool> reported = TestHost.Recorded("cscript.exe " + script + " /S=manikin /Z /R");
            try
            {
                // With the script and a zipped report in place, DiskArrived returns 2, runs the
                // script and copies the zip onto the disk.
                Assert.Equal(2, new LogCollectorManager().DiskArrived(drive));
                Assert.True(reported());
                Assert.Equal("zipped", File.ReadAllText(drive + "logReports\\incident.zip"));
            }
            finally
            {
                // Removes the script and the reports folder even when an assert fails, so the next
                // test starts without them.
                File.Delete(script);
                Directory.Delete(reports, true);
            }
        }

        /// <summary>
        /// The temp folder that LogCollectorManager copies the zipped reports from, as its code names it.
        /// </summary>
        static string ZippedReportsFolder()
        {
            MethodInfo diskArrived = typeof(LogCollectorManager).GetMethod("DiskArrived");
            byte[] il = diskArrived.GetMethodBody().GetILAsByteArray();
            // Stops 4 bytes before the end so that the 4-byte token after the opcode is always
            // inside the array.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                // ldstr and a string token
                if (il[i] == 0x72 && il[i + 4] == 0x70)
                {
                    // Reads the little-endian token that follows the opcode and resolves it to the
                    // string literal it refers to.
                    string text = diskArrived.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
                    if (text.EndsWith("Report Zipped"))
                    {
                        // The literal is joined straight onto the temp path, the same way the code
                        // under test builds the folder.
                        return Path.GetTempPath() + text;
                    }
                }
            }
            throw new Exception("LogCollectorManager names no report folder");
        }
    }
}
