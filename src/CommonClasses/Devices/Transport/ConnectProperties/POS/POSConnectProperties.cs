using CommonClasses.Devices.Transport;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CommonClasses.Devices.Transport.ConnectProperties.POS
{
    /// <summary>
    /// Connect parameters of a POS terminal in any of its transport variants (TCP, RS232, Linux serial).
    /// </summary>
    public abstract class ConnectProperties(TransportTypes mode) : POSConnectPropertiesBase(mode)
    {
    }
}
