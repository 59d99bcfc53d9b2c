using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using System.Text.Json.Serialization;

namespace CommonClasses.Devices
{
	/// <summary>
	/// Adds scale model, protocol and connection settings to the common device contract.
	/// </summary>
	public interface IScaleDevice : IDevice
	{
		/// <summary>
		/// Модель.
		/// </summary>
		ScaleModels Model { get; set; }

		/// <summary>
		/// Протокол.
		/// </summary>
		ScaleProtocolTypes Protocol { get; set; }

		/// <summary>
		/// Свойства подключения к весам.
		/// </summary>
		ScaleConnectProperties Properties { get; set; }
    }
}
