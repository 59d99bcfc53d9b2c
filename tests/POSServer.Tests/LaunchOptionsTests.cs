/*
 * Runs Program.Initialize with given command lines and checks the global state and console text
 * each option leaves behind. Run swaps Console.Out for a StringWriter, asserts that Initialize
 * returns true and restores the old writer in every case, so the returned text is only what that
 * run printed. A bare Run() brings the options back to their defaults, which some tests rely on
 * before they end.
 */
using System;
using System.IO;
using CommonClasses;
using CommonClasses.AppEnvironment;
using Newtonsoft.Json;
using Stubs.Terminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The launch options that act at start, each given to the program as its command line.
    /// </summary>
    public class LaunchOptionsTests
    {
        private static string Run(params string[] args)
        {
            // Kept so the finally block can restore it; a failing Initialize then cannot leave the
            // console redirected for other tests.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.True(Program.Initialize(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void LangSetsTheLanguageOfTheAnswers()
        {
            // The texts are looked up in this language (falling back to the translation there is).
            Run("--lang", "en");
            Assert.Equal(Language.En, CommonClasses.ExceptionExtension.LanguageCode);
            Assert.Equal(Language.En, Servers.WebSocketServer.WebSocketHandler.Language);
            // Without --lang the language is back to Uk, so the option only holds for the run that
            // passed it.
            Run();
            Assert.Equal(Language.Uk, CommonClasses.ExceptionExtension.LanguageCode);
        }

        [Fact]
        public void StartupIsAppliedOnWindowsOnlyAndABadValueIsIgnored()
        {
            // An unknown level is not an error: Initialize still returns true and StartupLevel
            // falls back to None.
            Run("--startup", "Sometimes");
            Assert.Equal(ControlStartUp.LevelStartUp.None, AppEnvironment.Get<AppLaunchOptions>().StartupLevel);

            Run("--startup", "User");
            Assert.Equal(ControlStartUp.LevelStartUp.User, AppEnvironment.Get<AppLaunchOptions>().StartupLevel);
            // Only Windows has the Run entries: elsewhere nothing is written and the state reads as no autostart.
            if (!OperatingSystem.IsWindows())
                Assert.False(AppStartupSettings.StartupForCurrentUser || AppStartupSettings.StartupForAllUsers);
        }

        [Fact]
        public void ProtocolInstallsTheProtocolDriversAndGoesOn()
        {
            string log = Run("--protocol");
            Assert.Contains("Install protocol driver IngenicoBPOS", log);
            Assert.Contains("Install protocol driver SSIECR", log);
        }

        [Fact]
        public void LoadDriverInstallsTheListedDriversFromTheUpdateServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), $"posserver_{Guid.NewGuid():N}");
            // Port 0 lets the listener take a free port, read back through server.Port; of the two
            // pairs asked for below, only 0B00/0080 is known to the server.
            using var server = new UpdateServer(0, folder, "0B00/0080");
            string appPath = Program.applicationPath;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "server.json"), JsonConvert.SerializeObject(new { UpdateServer = $"http://127.0.0.1:{server.Port}" }));
            try
            {
                // applicationPath is static and names the folder where server.json is read; it is
                // swapped only for this run and restored in finally before a plain Run() reloads
                // the usual settings.
                Program.applicationPath = folder;
                string log = Run("--loaddriver", "0B00/0080,1111/2222");
                // The server answers 404 for 1111/2222, so that install is logged as False, while
                // the known pair still installs.
                Assert.Contains("Install driver 1111/2222 > False", log);
            }
            finally
            {
                Program.applicationPath = appPath;
                Run();
            }
            // The downloaded script appends the pair and the platform to installed.txt; the
            // platform sent is the OS architecture in lower case, for example x64.
            Assert.Equal("0B00/0080 " + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLower(), File.ReadAllText(server.InstalledLog).Trim());
            Directory.Delete(folder, true);
        }
    }
}
