/*
 * Supplies the sample values Swagger shows for connect properties, a device description and a
 * purchase request. Startup registers them by scanning this assembly for example providers.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Swashbuckle.AspNetCore.Filters;

namespace POSServer.Swagger
{
    public class ExampleConnectProperties : IExamplesProvider<POSConnectPropertiesBase>
    {
        /// <summary>
        /// The example is typed as the base class but is the TCP variant, so the sample shows the
        /// TCP fields.
        /// </summary>
        public POSConnectPropertiesBase GetExamples()
            => new TCPConnectPropertiesPOS
            {
                Host = "192.168.0.54",
                Port = 2000,
                MerchantId = ""
            };
    }

    public class ExampleDeviceDTO : IExamplesProvider<string>
    {
        /// <summary>
        /// The provider returns a string, so the sample is JSON text built by a plain
        /// JsonConvert.SerializeObject call rather than through the MVC formatter settings.
        /// </summary>
        public string GetExamples()
            => Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceDTO
            {
                name = "Sample Shop FOP",
                type = DeviceType.privatbank,
                model = DeviceModel.Ingenico_All,
                protocol = ProtocolType.PrivatJSON,
                properties = new RS232ConnectPropertiesPOS
                {
                    Port = 6,
                    Baudrate = 115200,
                    MerchantId = "4"
                },
                verifyPaymentSystem = true
            });
    }

    public class ExamplePerformPurchaseDTO : IExamplesProvider<PerformPurchaseDTO>
    {
        public PerformPurchaseDTO GetExamples()
            => new PerformPurchaseDTO { amount = 100 };
    }
}
