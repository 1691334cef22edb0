/*
 * Copies incident-report archives to a newly arrived disk, as a configuration item whose startup
 * check always reports false.
 */
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace UpdateService
{
    public class LogCollectorManager : NetworkConfig.IConfigItem
    {
        public bool StartUpCheck()
        {
            return false;
        }

        /// <summary>
        /// DrivePath is joined without a separator, so it must end in one, as "E:\" does. Returns 2
        /// after running the report script and copying its output, and 0 when the script is absent
        /// or anything throws.
        /// </summary>
        public int DiskArrived(string DrivePath)
        {
            int ret = 0;
            try
            {
                string DestDirectory = string.Format("{0}logReports", DrivePath);

                if (!Directory.Exists(DestDirectory))
                {
                    Directory.CreateDirectory(DestDirectory);
                }

                string incidentReporterPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\report\\incidentReporter.vbs";
                if (File.Exists(incidentReporterPath))
                {
                    // Execute incident reporter
                    Process proc = Process.Start("cscript.exe", "\"" + incidentReporterPath + "\" " + "/S=manikin" + " /Z" + " /R");
                    // The wait is capped at 60 s, after which the files present are copied anyway,
                    // overwriting same-named copies.
                    proc.WaitForExit(60000);
                    proc.Close();

                    // Move all zipped report files to the disk
                    string[] files = Directory.GetFiles(Path.GetTempPath() + @"\Laerdal Report Zipped");
                    foreach (string fileName in files)
                    {
                        File.Copy(fileName, DestDirectory + "\\" + Path.GetFileName(fileName), true);
                    }

                    ret = 2;
                }
            }
            catch { }

            return ret;
        }
    }
}
