/*
 * Static helpers for disks and Windows registry settings. Two private flags scan the process
 * command line. IsRunningOnSOM and EnsureNoAutoplay read and write registry values. The path
 * getters map the system, config and data roles to fixed drive letters, and the space helpers
 * report free space as a percentage or in another size unit. The registry and percentage helpers
 * log or swallow their own exceptions instead of throwing.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;

using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    public class DiskManager 
    {
        const string SYSTEM_DRIVE_LETTER    = "C";
        const string CONFIG_DRIVE_LETTER    = "D";
        const string DATA_DRIVE_LETTER      = "E";

        /// <summary>
        /// True only when some argument equals "-cl" exactly; the match is case-sensitive and
        /// position does not matter.
        /// </summary>
        private static bool IsRunningFromCommandLine
        {
            get
            {
                bool isCommandLine = false;
                string[] cmdLineArgList = Environment.GetCommandLineArgs();
                foreach (string arg in cmdLineArgList)
                {
                    if ("-cl" == arg)
                    {
                        isCommandLine = true;
                    }
                }
                return isCommandLine;
            }
        }

        /// <summary>
        /// The same exact, case-sensitive scan, for "-disksAcceptAnyOS".
        /// </summary>
        private static bool AcceptAnyOS
        {
            get
            {
                bool acceptAnyOS = false;
                string[] cmdLineArgList = Environment.GetCommandLineArgs();
                foreach (string arg in cmdLineArgList)
                {
                    if ("-disksAcceptAnyOS" == arg)
                    {
                        acceptAnyOS = true;
                    }
                }
                return acceptAnyOS;
            }
        }

        /// <summary>
        /// Reads a value from a fixed HKLM subkey. It returns true only if the value's string form
        /// is "1", and false when the key or value is missing or any access throws.
        /// </summary>
        public static bool IsRunningOnSOM
        {
            get
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Zalrevel Medical\SimMan3G");
                    if (key != null)
                    {
                        object o = key.GetValue("RunningOnSOM");
                        key.Close();
                        if (o != null)
                        {
                            return (o.ToString() == "1") ? true : false;
                        }
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Sets DisableAutoplay to 1 as a DWORD for the current user and for the machine, and
        /// CreateSubKey opens the key if it already exists. A null key on either hive is logged. An
        /// exception in the first step skips the second.
        /// </summary>
        public static void EnsureNoAutoplay()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers");
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, RegistryValueKind.DWord);
                    Log.Info("Setting DisableAutoplay to 1");
                    key.Close();
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }

                key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers");
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, RegistryValueKind.DWord);
                    Log.Info("Setting DisableAutoplay to 1");
                    key.Close();
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error ensuring no autoplay");
            }
        }

        #region Path getters
        /// <summary>
        /// Each getter returns a drive root such as "C:\", built from the constants above.
        /// </summary>
        internal static string GetSystemPath()
        {
            return SYSTEM_DRIVE_LETTER + ":\\";
        }

        internal static string GetConfigPath()
        {
            return CONFIG_DRIVE_LETTER + ":\\";
        }

        internal static string GetDataPath()
        {
            return DATA_DRIVE_LETTER + ":\\";
        }
        
        #endregion

        /// <summary>
        /// Returns free space as a whole percentage of total size, truncated; for example, 30 GB
        /// free of 120 GB gives 25. AvailableFreeSpace counts only space usable by the current
        /// user. It returns 0 for non-fixed or not-ready drives and on any error, so 0 alone does
        /// not mean a full disk.
        /// </summary>
        internal static int GetAvailableDiskSpacePercentage(string drivePath)
        {
            Log.Info("Trying to get disk space for {0}", drivePath);
            try
            {
                DriveInfo driveInfo = new DriveInfo(drivePath);
                if ((driveInfo.DriveType != DriveType.Fixed) || (driveInfo.IsReady == false))
                {
                    return 0;
                }
                long availableDriveSpace = GetAvailableDriveSpace(driveInfo.Name, SizeUnit.B);
                long totalSpace = driveInfo.TotalSize;
                return (int)(((float)availableDriveSpace / (float)totalSpace) * 100f);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error getting disk space");
                return 0;
            }
        }

        /// <summary>
        /// Gets the available drive space.
        /// </summary>
        /// <param name="drivePath">The drive path.</param>
        /// <param name="unit">The unit.</param>
        private static long GetAvailableDriveSpace(string drivePath, SizeUnit unit = SizeUnit.MB)
        {
            var driveInfo = new DriveInfo(drivePath);
            return ConvertTo(driveInfo.AvailableFreeSpace, SizeUnit.B, unit);
        }

        /// <summary>
        /// Converts the specified unit of measure.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        public static long ConvertTo(long input, SizeUnit from, SizeUnit to)
        {
            if (from == to)
            {
                return input;
            }

            // Each step of distance between the two units' enum values is one factor of 1024. When
            // from's value is lower, the result is divided per step with integer truncation;
            // otherwise it is multiplied. Example: two steps with from below to turn 5,242,880
            // into 5.
            long output = input;
            var diff = (int)from - (int)to;

            for (int i = 0; i < Math.Abs(diff); i++)
            {
                if (diff < 0)
                {
                    output /= 1024;
                }
                else
                {
                    output *= 1024;
                }
            }
            return output;
        }
    }
}
