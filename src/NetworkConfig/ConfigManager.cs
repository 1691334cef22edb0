using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lleap.Simulator.Update.Common;
using NAudio.Wave;
using UpdateService;

namespace NetworkConfig
{
    /// <summary>
    /// Runs the configuration items: checks each at start, then polls the drives on a background
    /// thread and hands each drive that arrives to every item.
    /// </summary>
    public class ConfigManager
    {
        const int DRIVE_POLL_INTERVAL_MS = 1000;

        private readonly List<IConfigItem> items = new List<IConfigItem> { new LogCollectorManager() };

        public ConfigManager()
        {
            foreach (IConfigItem item in items)
            {
                Log.Info("{0} start up check: {1}", item.GetType().Name, item.StartUpCheck());
            }

            Thread driveThread = new Thread(PollDrives);
            driveThread.IsBackground = true;
            driveThread.Start();
        }

        private void PollDrives()
        {
            HashSet<string> readyDrives = GetReadyDrives();
            while (true)
            {
                Thread.Sleep(DRIVE_POLL_INTERVAL_MS);
                HashSet<string> nowReady = GetReadyDrives();
                foreach (string drive in nowReady.Except(readyDrives))
                {
                    foreach (IConfigItem item in items)
                    {
                        Log.Info("Disk arrived at {0}, {1} returned {2}", drive, item.GetType().Name, item.DiskArrived(drive));
                    }
                }
                readyDrives = nowReady;
            }
        }

        /// <summary>
        /// Root paths of the drives that are ready, each ending with a separator.
        /// </summary>
        private static HashSet<string> GetReadyDrives()
        {
            HashSet<string> ready = new HashSet<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady)
                    {
                        string root = drive.RootDirectory.FullName;
                        ready.Add(root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error reading drive " + drive.Name);
                }
            }
            return ready;
        }

        /// <summary>
        /// Plays a wave file to its end; a relative path is taken from the program's folder.
        /// Returns false, logged, when it could not play.
        /// </summary>
        public static bool PlaySound(string path)
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
                using (WaveStream stream = new WaveInputFilePlugin().CreateWaveStream(file))
                using (WaveOutEvent output = new WaveOutEvent())
                {
                    output.Init(stream);
                    output.Play();
                    while (output.PlaybackState == PlaybackState.Playing)
                    {
                        Thread.Sleep(50);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error playing sound " + path);
                return false;
            }
        }
    }
}
