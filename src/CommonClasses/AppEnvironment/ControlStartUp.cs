using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Serilog;

namespace CommonClasses.AppEnvironment
{
    /// <summary>
    /// Starts the application with the system: the Run entry for all users (OS) or for the current user (User), on Windows.
    /// </summary>
    public class ControlStartUp
    {
        /// <summary>
        /// Where the application is started with the system: not at all, for all users (OS) or for the current user.
        /// </summary>
        public enum LevelStartUp
        {
            None = 0,
            OS = 1,
            User = 2,
        }

        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// Writes the Run entry of the level and removes the other one; None removes both. Only Windows has these entries:
        /// elsewhere nothing changes and false is returned.
        /// </summary>
        public static bool SetStartUp(LevelStartUp level, OSType typeOS)
        {
            if (typeOS != OSType.Win)
            {
                Log.Warning($"Startup level '{level}' is not supported on {typeOS}");
                return false;
            }
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                string appName = Path.GetFileName(exePath);
                SetRunEntry(Registry.LocalMachine, appName, level == LevelStartUp.OS ? exePath : null);
                SetRunEntry(Registry.CurrentUser, appName, level == LevelStartUp.User ? exePath : null);
                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception set startup level '{level}' > {ex.Message}", ex);
                return false;
            }
        }

        private static void SetRunEntry(RegistryKey root, string appName, string exePath)
        {
            using RegistryKey key = root.CreateSubKey(RunKey, true);
            if (exePath == null)
                key.DeleteValue(appName, false);
            else
                key.SetValue(appName, $"\"{exePath}\"");
        }
    }
}
