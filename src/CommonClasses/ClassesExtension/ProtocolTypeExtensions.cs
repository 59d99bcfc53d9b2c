/*
 * Tells whether a payment protocol on a given bank's device supports signature confirmation; only
 * IngenicoBPOS with ukrsibbank and VerifonePrintec with pumb return true.
 */
namespace CommonClasses.ClassesExtension
{
    public static class ProtocolTypeExtensions
    {
        public static bool SupportConfirmSignature(this ProtocolType protocol,DeviceType deviceType)
        {
            try
            {
                switch (protocol)
                {
                    case ProtocolType.IngenicoBPOS:
                        return deviceType switch
                        {
                            DeviceType.ukrsibbank => true,
                            _ => false
                        };
                    case ProtocolType.VerifonePrintec:
                        return deviceType switch
                        {
                            DeviceType.pumb => true,
                            _ => false
                        };
                    default: return false;
                }
            }
            catch
            {
                // Any exception during the check is treated as no support.
                return false;
            }
        }
    }
}
