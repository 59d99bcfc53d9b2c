/*
 * Connection settings report which transport kind they use through Mode.
 */
namespace CommonClasses.Devices.Transport.ConnectProperties
{
    public interface IConnectProperties
    {
        /// <summary>
        /// Тип з`єднання
        /// </summary>
        TransportTypes Mode { get; }
    }
}
