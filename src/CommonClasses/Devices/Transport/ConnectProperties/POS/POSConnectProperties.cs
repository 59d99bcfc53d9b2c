using CommonClasses.Devices.Transport;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CommonClasses.Devices.Transport.ConnectProperties.POS
{
}
