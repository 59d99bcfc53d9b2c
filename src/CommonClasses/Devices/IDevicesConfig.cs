using CommonClasses.TransportProtocol.ExternalClientConnect;
using System.Collections.Generic;

namespace CommonClasses.Devices
{
	/// <summary>
	/// Non-generic view over a device set; the generic form below narrows Devices to a concrete
	/// device type.
	/// </summary>
	public interface IDevicesConfig
	{
		#region Properties

		/// <summary>
		/// Файл конфигурации.
		/// </summary>
		string ConfigFile { get; }

		/// <summary>
		/// Устройства.
		/// </summary>
		IReadOnlyCollection<IDevice> Devices { get; }

		#endregion
		#region Methods

		/// <summary>
		/// Проверка существования устройства.
		/// </summary>
		/// <param name="deviceId"></param>
		/// <returns></returns>
		bool DeviceExists(string deviceId);

		/// <summary>
		/// Загрузка конфигурации.
		/// </summary>
		/// <returns></returns>
		bool Load();

		/// <summary>
		/// Registers an external client to receive device messages help. This means that the
		/// client will receive events from the POS and can modify the POS information.
		///
		/// The external client could be an API REST connected to a browser websocket websocket.
		/// </summary>
		/// <param name="deviceId">The addressable ID of the device.</param>
		/// <param name="client">The client connection details.</param>
		bool RegisterExternalClient(string deviceId, IExternalClientConnect client);

		/// <summary>
		/// Removes a previously registered external client to a POS device.
		/// This means that the client will NO LONGER receive events from the POS and can modify the POS information.
		///
		/// The external client could be an API REST connected to a browser WebSocket connection.
		/// </summary>
		/// <param name="deviceId">The addressable ID of the device.</param>
		/// <param name="client">The client instance to remove.</param>
		void UnregisterExternalClient(string deviceId, IExternalClientConnect client);

		/// <summary>
		/// Sends a message to all external clients.
		/// </summary>
		/// <param name="deviceId">The addressable ID of the device.</param>
		/// <param name="message">A message to send to the device external clients.</param>
		void BroadcastToDeviceClients(string deviceId, string message);

		/// <summary>
		/// Установка статуса подключения.
		/// </summary>
		void SetDeviceConnected(string deviceId, CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses status);

		/// <summary>
		/// Сохранение конфигурации.
		/// </summary>
		/// <returns></returns>
		bool Save();

		#endregion
	}

	/// <summary>
	/// Интерфейс устройств.
	/// </summary>
	public interface IDevicesConfig<TDevice> : IDevicesConfig
		where TDevice : IDevice
	{
		#region Properties

		/// <summary>
		/// Hides the base Devices with a typed collection; callers through the base interface still
		/// get IDevice items.
		/// </summary>
		new IReadOnlyCollection<TDevice> Devices { get; }

		#endregion
	}
}
