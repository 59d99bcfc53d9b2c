using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CommonClasses.SystemOperations.Process
{
    /// <summary>
    /// Runs an external program (installer, regsvr32).
    /// </summary>
    public class ProcessRunner
    {
        /// <summary>
        /// Starts file with args; with wait the task ends with the exit code, else with 0 once started.
        /// </summary>
        public async Task<int> StartProcess(string file, string args, bool wait)
        {
            // A downloaded installer is run as a program, which needs the execute right outside Windows.
            if (!OperatingSystem.IsWindows() && File.Exists(file))
                File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
            using var process = System.Diagnostics.Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = false });
            if (!wait)
                return 0;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}
