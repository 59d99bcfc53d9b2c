/*
 * Holds the outcome of checking one protocol: whether it is available, its schema, and an error
 * code that defaults to 0 with an optional message and description.
 */
using System.ComponentModel.DataAnnotations;

using CommonClasses.SwaggerSchemas.Devices.POS;

namespace CommonClasses.Drivers.Protocol
{
    public class ProtocolCheckResult
    {
        public ProtocolType Protocol { get; set; }
        public bool IsAvailable { get; set; }
        public POSProtocolSchema ProtocolSchema { get; set; }

        public int ErrorCode { get; set; } = 0;
        public string ErrorMessage { get; set; }
        public string ErrorDescription { get; set; }
    }

}
