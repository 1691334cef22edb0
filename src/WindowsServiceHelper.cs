using System.Diagnostics;
using System.Threading;
using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    /// <summary>
    /// Restarts a Windows service through net stop and net start.
    /// </summary>
    static class WindowsServiceHelper
    {
        /// <summary>
        /// How long the service may take to stop before its process is ended.
        /// </summary>
        const int STOP_TIMEOUT_SECONDS = 30;

        public static void RestartService(string serviceName, string processName)
        {
            Log.Info("Restarting service " + serviceName);
            Process.Start("cmd.exe", "/C net stop \"" + serviceName + "\"").WaitForExit(STOP_TIMEOUT_SECONDS * 1000);

            for (int i = 0; i < STOP_TIMEOUT_SECONDS && Process.GetProcessesByName(processName).Length > 0; i++)
            {
                Thread.Sleep(1000);
            }
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                Log.Info(processName + " still running after stop, ending it");
                process.Kill();
            }

            Process.Start("cmd.exe", "/C net start \"" + serviceName + "\"").WaitForExit(STOP_TIMEOUT_SECONDS * 1000);
        }
    }
}
