/*
 * Common device contract. Newtonsoft.Json goes through DeviceJsonConverter because an interface
 * cannot be instantiated.
 */
namespace CommonClasses.Devices
{
	[Newtonsoft.Json.JsonConverter(typeof(DeviceJsonConverter))]
	public interface IDevice
	{
		string Id { get; set; }

		string Name { get; set; }

		DeviceCategory DeviceCategory { get; }

		POSTerminal.Statuses.TerminalStatuses Status { get; set; }

		string CodeRegistation { get; set; }

		bool Connected { get; set; }
    }
}
