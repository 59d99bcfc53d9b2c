/*
 * Reports whether the program is set to start automatically. It looks for a value named exactly
 * like the running executable's file name under the Run key, first for the current user, then for
 * the local machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonClasses.AppEnvironment;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Serilog;

namespace CommonClasses.AppEnvironment
{
    public class AppStartupSettings
    {
        [System.Text.Json.Serialization.JsonPropertyName("app_launch_options")]
        public static bool StartupForAllUsers { get; private set; }

        [System.Text.Json.Serialization.JsonPropertyName("app_launch_options")]
        public static bool StartupForCurrentUser { get; private set; }

        /// <summary>
        /// Acts only on Windows; on other systems, or if any registry access throws, the static
        /// flags keep their previous values, false at first.
        /// </summary>
        public void Initialize(OSType typeOS)
        {
            if (typeOS == OSType.Win)
            {
                try
                {
                    string AppName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

                    RegistryKey keyUser = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false);
                    // The name comparison is case-sensitive, and a missing key counts as not
                    // registered.
                    StartupForCurrentUser = keyUser != null && keyUser.GetValueNames().Contains(AppName);

                    RegistryKey keyAllUsers = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false);
                    StartupForAllUsers = keyAllUsers != null && keyAllUsers.GetValueNames().Contains(AppName);
                }
                catch
                {
                }
            }
        }
    }
}
