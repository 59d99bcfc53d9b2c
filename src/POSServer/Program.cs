using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CommonClasses;
using CommonClasses.AppEnvironment;
using CommonClasses.Consts;
using CommonClasses.Devices;
using CommonClasses.Localization;
using CommonClasses.Logger;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using POSServer.ScalesServer.Configs;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// Server settings read from server.json beside the binary.
    /// </summary>
    internal class ServerConfig
    {
        /// <summary>
        /// Port on which terminals that dial in are accepted.
        /// </summary>
        public uint TcpSocketPort { get; set; } = 5050;

        /// <summary>
        /// Days the drivers keep their log files.
        /// </summary>
        public uint limitDaysLogs { get; set; } = 30;

        /// <summary>
        /// Address of the driver update server (--loaddriver); empty: the server the code names.
        /// </summary>
        public string UpdateServer { get; set; } = string.Empty;
    }

    /// <summary>
    /// Application paths and settings by key.
    /// </summary>
    internal class AppSettings
    {
        public Dictionary<TypeConst, string> ConstsEnv { get; } = new Dictionary<TypeConst, string>();
    }

    internal class Program
    {
        public static string applicationPath = AppContext.BaseDirectory;
        public static AppSettings settings = new AppSettings();
        public static ServerConfig POSConfig = new ServerConfig();
        public static POSDevicesConfig POSDevicesConfig;
        public static Dictionary<DeviceCategory, ScaleDevicesConfig> ScalesDevicesConfig = new Dictionary<DeviceCategory, ScaleDevicesConfig>();
        public static SocketDeviceClients socketDeviceClients = new SocketDeviceClients();

        public static void Main(string[] args)
        {
            if (!Initialize(args))
                return;

            IWebHost host = BuildWebHost(args);
            if (AppEnvironment.Get<AppLaunchOptions>().IsService)
                host.RunAsCustomService();
            else
                host.Run();
        }

        /// <summary>
        /// Applies the launch options, the log and the settings; false when the program has nothing more to do (--help).
        /// </summary>
        internal static bool Initialize(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Log.Logger = new LoggerConfiguration()
                .Enrich.With<ConnectionIdEnricher>()
                .WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {ConnectionId}{Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(LogPathResolver.GetCategoryPathByDate(), "server_.log"), rollingInterval: RollingInterval.Day, shared: true,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {ConnectionId}{Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            new AppEnvironmentBuilder().Register<AppInfo>().Register<AppLaunchOptions>().Build(args);
            AppLaunchOptions options = AppEnvironment.Get<AppLaunchOptions>();
            if (options.isPrintHelp)
            {
                System.Console.WriteLine(AppEnvironment.GenerateHelp());
                return false;
            }
            if (options.IsService)
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            settings.ConstsEnv[TypeConst.pathApp] = applicationPath;
            string fileConfig = Path.Combine(applicationPath, "server.json");
            if (File.Exists(fileConfig))
                POSConfig = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(fileConfig)) ?? new ServerConfig();
            POSDevicesConfig = new POSDevicesConfig(Path.Combine(applicationPath, "pos_devices.json"));
            ScalesDevicesConfig[DeviceCategory.Scale] = new ScaleDevicesConfig(Path.Combine(applicationPath, "scale_devices.json"));
            ApplyLaunchOptions(options, args);
            return true;
        }

        /// <summary>
        /// The launch options that act at start: the language of the answers, the autostart entry, the protocol drivers
        /// and the USB terminal drivers to install. The server starts after them.
        /// </summary>
        private static void ApplyLaunchOptions(AppLaunchOptions options, string[] args)
        {
            CommonClasses.ExceptionExtension.LanguageCode = Servers.WebSocketServer.WebSocketHandler.Language =
                string.Equals(options.CurrentLang, "en", StringComparison.OrdinalIgnoreCase) ? Language.En : Language.Uk;

            OSType typeOS = OperatingSystem.IsWindows() ? OSType.Win : OperatingSystem.IsLinux() ? OSType.Linux : OperatingSystem.IsMacOS() ? OSType.Mac : OSType.Unknown;
            // The default level (None) would remove the entries on every start, so only a level given on the command line is applied.
            if (args.Contains("--startup", StringComparer.OrdinalIgnoreCase))
                ControlStartUp.SetStartUp(options.StartupLevel, typeOS);
            new AppStartupSettings().Initialize(typeOS);
            Log.Information($"Startup for all users: {AppStartupSettings.StartupForAllUsers}, for current user: {AppStartupSettings.StartupForCurrentUser}");

            if (options.InstallProtocolDriver)
                foreach (ProtocolType protocol in Enum.GetValues<ProtocolType>())
                {
                    Result result = ServiceCommand.DriverProtocolInstall(protocol);
                    Log.Information($"Install protocol driver {protocol} > {(result.Success ? "Ok" : JsonConvert.SerializeObject(result))}");
                }

            // A list such as "0B00/0080,1234/5678".
            foreach (string vidPid in (options.Drivers_VID_PID ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ids = vidPid.Split('/', ':');
                bool installed = ids.Length == 2 && CommonClasses.Drivers.POSTerminals.DownloadAndInstallDeviceDriver(ids[0], ids[1],
                    System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(), POSConfig.UpdateServer).Result;
                Log.Information($"Install driver {vidPid} > {installed}");
            }
        }

        /// <summary>
        /// The web host; the URL comes from --urls or ASPNETCORE_URLS.
        /// </summary>
        internal static IWebHost BuildWebHost(string[] args)
        {
            // The launch flags take no value: they are kept from the host's command-line settings, which would read the next argument as their value.
            var flags = typeof(AppLaunchOptions).GetProperties()
                .Select(p => p.GetCustomAttribute<ArgAttribute.ArgKeyAttribute>())
                .Where(k => k != null && !k.HasValue)
                .Select(k => k.Name);
            string[] hostArgs = args.Where(a => !flags.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray();

            return WebHost.CreateDefaultBuilder(hostArgs)
                .UseStartup<Startup>()
                .Build();
        }
    }
}
