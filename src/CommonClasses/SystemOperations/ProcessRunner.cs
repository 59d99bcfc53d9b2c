using System.Diagnostics;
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
            using var process = System.Diagnostics.Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = false });
            if (!wait)
                return 0;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}
