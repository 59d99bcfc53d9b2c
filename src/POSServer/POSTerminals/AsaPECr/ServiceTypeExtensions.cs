namespace POSServer.POSTerminals.AsaPECr
{
    internal static class ServiceTypeExtensions
    {
        /// <summary>
        /// SRVsubfunction of a service request: the number in the member name, "1" for srv1.
        /// </summary>
        public static string GetCode(this ServiceType type)
        {
            return type.ToString().Substring("srv".Length);
        }
    }
}
