/*
 * Search request carrying numeric VendorId and ProductId filters. The constructor tags it with
 * ConnectType.rs232, the same value USBScanner reports.
 */
using CommonClasses.Devices.Search.Core.Requests;

namespace CommonClasses.Devices.Search.USB
{
    public class USBSearchRequest : SearchRequestBase
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public USBSearchRequest()
        {
            ConnectType = ConnectType.rs232;
        }
    }
}
