/*
 * Collects identity data about the running program once, in its constructor, for use in HTTP
 * headers and JSON output. It records the name of the assembly holding this code, the file name of
 * the host executable, that assembly's version and the build time from a BuildTimeAttribute.
 * Registered under the key "app_info"; Build does nothing, since all values are fixed at
 * construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;

namespace CommonClasses.AppEnvironment
{
    /// <summary>
    /// Underlying application information.
    /// </summary>
    public class AppInfo : IAppEnvironment
    {
        /// <summary>
        /// Excluded from JSON; it serves only as the registry key.
        /// </summary>
        [JsonIgnore]
        public string EnvType => "app_info";

        /// <summary>
        /// Application name: 'POSSystem.API'.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; private set; } = string.Empty;
        /// <summary>
        /// Application name: 'POSSystem.API.exe'.
        /// </summary>
        [JsonPropertyName("name_exec")]
        public string NameExec { get; private set; } = string.Empty;
        /// <summary>
        /// Application version.
        /// </summary>
        [JsonPropertyName("version")]
        public Version Version => _Version;
        /// <summary>
        /// Application version, short string: Major.Minor.Build.
        /// </summary>
        [JsonPropertyName("version_short")]
        public string VersionShort => $"{_Version.Major}.{_Version.Minor}.{_Version.Build}";
        /// <summary>
        /// Application build date.
        /// </summary>
        [JsonPropertyName("build")]
        public string BuildDate { get; private set; } = string.Empty;

        private Version _Version;

        public AppInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Null when the attribute is absent, in which case the Version constructor throws and
            // the catch blocks log it instead of failing construction.
            string buildVersion = assembly.GetCustomAttribute<BuildVersionAttribute>()?.BuildVersion;

            try
            {
                Version version = new Version(buildVersion);
                buildVersion = $"{version.Major}.{version.Minor}.{version.Build}";
            }
            catch (ArgumentException ex) { Serilog.Log.Fatal($"ArgumentException > {ex.Message}"); }
            catch (FormatException ex) { Serilog.Log.Fatal($"FormatException > {ex.Message}"); }
            catch (OverflowException ex) { Serilog.Log.Fatal($"OverflowException > {ex.Message}"); }
            catch (Exception ex) { Serilog.Log.Fatal($"Exception > {ex.Message}"); }

            // BuildDate stays null when no BuildTimeAttribute is present.
            string buildDate = assembly.GetCustomAttribute<BuildTimeAttribute>()?.BuildDateTime.ToString();
            Name = assembly.GetName().Name;
            // Taken from the process main module, so it names the host executable rather than this
            // assembly.
            NameExec = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            BuildDate = buildDate;
            try
            {
                // Falls back to 1.0.0 when the assembly has no version or reading it throws.
                _Version = typeof(AppEnvironment).Assembly.GetName().Version ?? new Version(1, 0, 0);
            }
            catch
            {
                _Version = new Version(1, 0, 0); // Fallback to a default version if an exception occurs
            }
        }

        public void Build() { }
    }
}
