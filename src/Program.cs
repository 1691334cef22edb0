/*
 * Starts the update service process. It quits when the OS type is unknown and applies a culture
 * from a -lang= argument to the main thread. It then either hands a Service1 instance to the
 * service control manager or, when -cl is passed, calls its command-line start and blocks forever.
 * Any exception thrown during that startup is written as message and stack trace to Exception.txt.
 * setCultureInfoFromStartArgs is public and returns the resolved language name, which Main
 * ignores.
 */
using System;
using System.ServiceProcess;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Security.Principal; 
using System.IO;
using System.Diagnostics;
using System.Threading;
using Lleap.Simulator.Update.Common;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Microsoft.Win32;

namespace UpdateService
{
	static class Program
	{
		static bool UpdateInProgress = false;

		public static bool UpdateRunning
		{
			get { return UpdateInProgress; }
			set { UpdateInProgress = value; }
		}

        private static void Main(string[] args)
		{
            var cs = new ConfigStore(null, null);
            var folders = cs.Build<IBaseFolders>();

            // Only the Unknown OS type stops the start here, even though the message names a
            // single Windows version.
            if (WindowsPlatformManager.GetMainOSTypeStatic() == OSTypeEnum.Unknown)
            {
                Log.Error($"UpdateService is only designed to run on {OSTypeEnum.Windows7}");
                return;
            }
            try
			{
                // read the current language setting
                setCultureInfoFromStartArgs(args);

                bool cmdLine = false;
			    Service1 daService = new Service1();

                // check if any start arguments are present
                foreach (string s in args)
                {

                    // The match is exact and case-sensitive, so "-CL" or "/cl" still starts as a
                    // service.
                    if ("-cl" == s)
                    {
                        cmdLine = true;
                    }

                }
                System.Console.WriteLine("Checking arguments");
                if (!cmdLine)
                {
                    // ServiceBase.Run blocks until the service stops and only succeeds when the
                    // process was launched by the service control manager.
                    ServiceBase.Run(new ServiceBase[] { daService });
                }
                else
                {
                    // This passes null start arguments to OnStart, which skips asking the service
                    // control manager for extra start time.
                    daService.OnStartCommandLine();										

                    // A timeout of -1 is Timeout.Infinite, so the console process stays alive; in
                    // this mode nothing in Main ever calls OnStop.
                    Thread.Sleep(-1);

                }	
			}
			catch(Exception e){
				// The relative path resolves against the current directory and overwrites any
				// earlier report.
				using (StreamWriter sw = new StreamWriter("Exception.txt"))
				{
					sw.Write(e.Message);
					sw.WriteLine();
					sw.Write(e.StackTrace);
					sw.WriteLine();
				}
			}
		}

        /// <summary>
        /// Parse the start arguments for language information (-lang=en)
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string setCultureInfoFromStartArgs(string[] args)
        {
            String language = "";

            foreach (string arg in args)
            {
                // The test lower-cases and strips leading dashes, so "--LANG=de" matches; the next
                // line strips dashes from the untouched argument, giving "LANG=de", and
                // Substring(5) yields "de" in its original case.
                if (arg.ToLower().TrimStart('-').StartsWith("lang="))
                {
                    language = arg.TrimStart('-').Substring(5);
                    break;
                }
            }

            try
            {
                if (language.Length > 0)
                {
                    // esl and esn are equal for a culture (app.config vs. command line called)
                    // en = us
                    // zh = zh-CN
                    if (language == "us")
                    {
                        language = "en";
                    }
                    if (language == "zh")
                    {
                        language = "zh-CN";
                    }
                    // An unknown name makes the CultureInfo constructor throw, which sends control
                    // to the fallback below; only the calling thread's cultures change.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                    System.Threading.Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
                }
                else
                {
                    // With no -lang argument, the UI culture simply follows the thread's
                    // formatting culture.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;
                }
            }
            catch (Exception)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;
            }

            // The mapped name is returned even when creating its culture failed, e.g. "xx" comes
            // back although the fallback was applied.
            return language;
        }
    }
}
