using Microsoft.Win32;

namespace UpdateService
{
    public enum OSTypeEnum
    {
        Unknown,
        Windows7,
        Windows10
    }

    /// <summary>
    /// Tells the Windows version from the registry rather than Environment.OSVersion, which
    /// reports what the program's manifest allows it to see.
    /// </summary>
    public static class WindowsPlatformManager
    {
        const string CURRENT_VERSION_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static OSTypeEnum GetMainOSTypeStatic()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CURRENT_VERSION_KEY))
            {
                if (key == null)
                {
                    return OSTypeEnum.Unknown;
                }
                // Windows 10 is the first version with CurrentMajorVersionNumber; it keeps
                // CurrentVersion at "6.3", as 8.1 does.
                if ("10".Equals(key.GetValue("CurrentMajorVersionNumber")?.ToString()))
                {
                    return OSTypeEnum.Windows10;
                }
                if ("6.1".Equals(key.GetValue("CurrentVersion")?.ToString()))
                {
                    return OSTypeEnum.Windows7;
                }
            }
            return OSTypeEnum.Unknown;
        }

        public static bool IsWindows10()
        {
            return GetMainOSTypeStatic() == OSTypeEnum.Windows10;
        }

        public static string GetSettingsFolder()
        {
            return SystemMonitor.GetPermanentSettingsFolder();
        }
    }
}
