/*
 * Contract for a client that receives text messages and is identified by ClientId.
 */
namespace CommonClasses.Devices
{
	public interface IExternalDeviceClient
	{
		#region Methods

		void SendMessage(string message);

		string ClientId { get; }

		#endregion
	}
}
