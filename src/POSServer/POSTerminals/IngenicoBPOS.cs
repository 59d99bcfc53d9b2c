/*
 * Wraps a card payment terminal driver behind POSInterfaceBase and keeps it in a dynamic field, so
 * calls on it are resolved at run time. On Windows the driver is a registered COM object; on Unix
 * or macOS it is a CBPOSClient over a native library. The two constructors that take a log path
 * call CreateObject, which picks the loader for the current platform and then turns on driver
 * logging. If loading fails they throw with the message stored in lastValidationError. The
 * connection properties in the device configuration supply the open mode, host, port, serial port
 * and baud rate, with defaults when the properties are some other type.
 */
using CommonClasses.Devices;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.POSTerminals.Ingenico_linux;
using Serilog;
using System;

namespace POSServer.POSTerminals
{
	internal partial class IngenicoBPOS : POSInterfaceBase
	{
		private CommonClasses.OSFamily OS;

		private readonly POSDeviceDTO _deviceConfig;

		private bool isEthConnected;

		private bool isConfirmEnabled;

		private bool isGetAlternativeMerchants;

		private string PathToLogs;

		private dynamic POSTerminal = null;

		private string InstallDriverPath = "\"" + Program.applicationPath + "\\ECRcommX.dll\"";

		private int TimeOut = 90;


		public CommonClasses.Response.ValidationError lastValidationError = new CommonClasses.Response.ValidationError();

		private CommonClasses.Language lang = CommonClasses.Language.Uk;

		/// <summary>
		/// TCP properties give "commopentcp". A Windows serial port of 0 or a blank Linux port name
		/// falls back to "commopenauto", as does any other properties type.
		/// </summary>
		private string Mode => (object)_deviceConfig.Properties switch
		{
			TCPConnectPropertiesPOS _ => "commopentcp",
			RS232ConnectPropertiesPOS rs232 => rs232.Port != 0u ? "commopen" : "commopenauto",
			LinuxRS232ConnectPropertiesPOS linuxRs232 => (!string.IsNullOrWhiteSpace(linuxRs232.Port)) ? "commopen" : "commopenauto",
			_ => "commopenauto",
		};

		private string IP => ((object)_deviceConfig.Properties as TCPConnectPropertiesPOS)?.Host ?? "127.0.0.1";

		private uint PortIP => ((object)_deviceConfig.Properties as TCPConnectPropertiesPOS)?.Port ?? 3000u;

		/// <summary>
		/// The Windows port is a number and the Linux port is a name, so the result is boxed as
		/// object. A missing value falls through to the next source, and to 1 when neither type
		/// matches.
		/// </summary>
		private object SerialPort => (object)(((object)_deviceConfig.Properties as RS232ConnectPropertiesPOS)?.Port) ?? ((object)_deviceConfig.Properties as LinuxRS232ConnectPropertiesPOS)?.Port ?? (object)1;

		private uint BaudRate => ((object)_deviceConfig.Properties as RS232ConnectPropertiesPOS)?.Baudrate ?? ((object)_deviceConfig.Properties as LinuxRS232ConnectPropertiesPOS)?.Baudrate ?? 115200u;

		public override string LogFileName => "bpos";

		private bool breakCurrentCommand { get; set; } = false;


		public bool PaymentSignMode
		{
			get
			{
				try
				{
					// True only when the driver reports LastResult 2 together with LastStatMsgCode
					// 11. Any failure to read these members at run time returns false.
					return (POSTerminal != null) && ((dynamic)POSTerminal).LastResult == 2 && ((dynamic)POSTerminal).LastStatMsgCode == 11;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Only detects the platform; no driver is loaded, so POSTerminal stays null.
		/// </summary>
		public IngenicoBPOS()
		{
			Log.Information("Get type platform");
			var platform = Environment.OSVersion.Platform;
			switch (platform)
			{
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
					OS = CommonClasses.OSFamily.win_x86;
					break;
				case PlatformID.Unix:
				case PlatformID.MacOSX:
					OS = CommonClasses.OSFamily.linux_x86_64;
					break;
				default:
					OS = CommonClasses.OSFamily.win_x86;
					Log.Fatal("Unsupport OS > " + Environment.OSVersion.Platform.ToString());
					break;
			}

		}

		public IngenicoBPOS(string pathToLogs)
		{
			this.PathToLogs = pathToLogs;
			bool result = CreateObject();
			if (!result)
				throw new Exception(this.lastValidationError.ErrorMessage);
		}

		public IngenicoBPOS(POSDeviceDTO deviceConfig, string pathToLogs = null)
		{
			_deviceConfig = deviceConfig;

			PathToLogs = pathToLogs;
			id = deviceConfig.Id;
			isConfirmEnabled = deviceConfig.Protocol == CommonClasses.ProtocolType.BPOS1_NO_CONFIRM;
			// Alternative merchants are requested only for retail devices or devices with no type
			// set.
			isGetAlternativeMerchants = deviceConfig.Type == CommonClasses.DeviceType.retail || deviceConfig.Type == CommonClasses.DeviceType.none;

			var result = CreateObject();

			if (!result)
				throw new Exception(lastValidationError.ErrorMessage);
		}

		~IngenicoBPOS()
		{
			if (POSTerminal != null)
			{
				POSTerminal = null;
			}
		}

		private bool CreateObject()
		{
			bool creationResult = false;

			// An empty or whitespace path falls back to a logs folder under the application path.
			if (string.IsNullOrWhiteSpace(PathToLogs))
				PathToLogs = System.IO.Path.Combine(Program.applicationPath, "logs");

			try
			{
				Log.Information("Get type platform");
				var platform = Environment.OSVersion.Platform;
				switch (platform)
				{
					case PlatformID.Win32S:
					case PlatformID.Win32Windows:
					case PlatformID.Win32NT:
						OS = CommonClasses.OSFamily.win_x86;
						creationResult = CreateObjectWindows();
						break;
					case PlatformID.Unix:
					case PlatformID.MacOSX:
						OS = CommonClasses.OSFamily.linux_x86_64;
						creationResult = CreateObjectLinux();
						break;
					default:
						OS = CommonClasses.OSFamily.win_x86;
						creationResult = CreateObjectWindows();
						Log.Fatal("Unsupport OS > " + Environment.OSVersion.Platform.ToString());
						break;
				}

				if (creationResult)
				{
					// These run only after a successful load, because both calls go to the driver
					// object.
					byte errorLang = 1;
					((dynamic)POSTerminal).SetErrorLang(errorLang);

					byte loggingEnabled = 1;
					// One driver log file per day, named with the date in yyyyMMdd form, so
					// restarts on the same day append to the same file.
					string driverLogPath = System.IO.Path.Combine(PathToLogs, "ingenico_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
					((dynamic)POSTerminal).useLogging(loggingEnabled, driverLogPath);
					// Removes ingenico_*.log files dated before today minus limitDaysLogs days.
					CommonClasses.Logs.StartDeleteLogs(PathToLogs, "ingenico_*.log", DateTime.Now.Date.AddDays(-Program.POSConfig.limitDaysLogs));
				}
			}
			catch (System.Exception ex)
			{
				lastValidationError.ErrorMessage = ex.Message;
				Log.Fatal("Fatal: " + ex.Message);
			}

			return creationResult;
		}

		private bool CreateObjectWindows()
		{
			Log.Information("Load protocol driver for Windows ...");

			// Returns null when the ProgID is not registered, which is reported as a driver error
			// without throwing.
			Type ECRCommXObject = Type.GetTypeFromProgID("ECRCommX.BPOS1Lib");
			if (ECRCommXObject == null)
			{
				lastValidationError.ErrorMessage = "Driver ECRCommX.BPOS1Lib not installed.";
				lastValidationError.ErrorType = "driver";
				return false;
			}
			try
			{
				POSTerminal = Activator.CreateInstance(ECRCommXObject);
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
				lastValidationError.ErrorMessage = ex.Message;
				lastValidationError.ErrorType = "driver";
				return false;
			}

			return true;
		}

		private bool CreateObjectLinux()
		{
			Log.Information("Load protocol driver for Linux ...");

			string driverPath = "libcBPOSLib.so";
			POSTerminal = new CBPOSClient(driverPath);

			// The Linux client reports success through initializeStatus, where 0 means the library
			// loaded.
			return ((dynamic)POSTerminal).initializeStatus == 0;
		}
	}
}
