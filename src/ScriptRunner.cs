using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace UpdateService
{
    /// <summary>
    /// Runs a batch script through cmd.exe /C, as the service runs its Windows commands.
    /// </summary>
    static class ScriptRunner
    {
        /// <summary>
        /// Returns true when the script ended within timeout ms with exit code 0; a script that
        /// outlives the timeout is ended.
        /// </summary>
        public static bool Run(string script, int timeout, out string result, out string error)
        {
            string scriptFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cmd");
            try
            {
                File.WriteAllText(scriptFile, script);

                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/C \"" + scriptFile + "\"");
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process process = Process.Start(psi))
                {
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(timeout))
                    {
                        process.Kill();
                        result = string.Empty;
                        error = "Script did not end within " + timeout + " ms";
                        return false;
                    }
                    result = output.Result;
                    error = errorOutput.Result;
                    return process.ExitCode == 0;
                }
            }
            finally
            {
                File.Delete(scriptFile);
            }
        }
    }
}
