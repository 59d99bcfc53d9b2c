using CommonClasses.SwaggerSchemas.Devices.POS;

namespace CommonClasses.Devices.Search.POS
{
    /// <summary>
    /// Результат пошуку POS-терміналу.
    /// </summary>
    public class POSScanResponse : POSDeviceSearchResultSchema
    {
    }
}
