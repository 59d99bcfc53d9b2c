/*
 * Three service variants, numbered 0 to 2 in declaration order.
 */
namespace POSServer.POSTerminals.AsaPECr
{
    enum ServiceType
    {
        srv1,
        srv2,
        srv3
    }
}
