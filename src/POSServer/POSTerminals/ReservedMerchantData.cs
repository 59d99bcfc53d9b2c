/*
 * Plain holder for service and merchant text fields, each starting as an empty string.
 */
namespace POSServer.POSTerminals
{
    class ReservedMerchantData
    {
        public string serviceId = string.Empty;
        public string serviceName = string.Empty;
        public string Description = string.Empty;
        public string merchantId = string.Empty;
    }
}
