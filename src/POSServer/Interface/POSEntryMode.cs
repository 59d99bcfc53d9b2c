/*
 * How card data was captured, stored as a ushort and serialized by name; Undefined is 0 and later
 * members count up by one.
 */
using CommonClasses;
using System.Text.Json.Serialization;

namespace POSServer.Interface
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum POSEntryMode : ushort
	{
		Undefined = 0,
		MagneticStripe,
		EMVChip,
		ContactlessChip,
		ContactlessStripe,
		Fallback,
		Manual,
		MagneticStripePIN,
		ICC_CardPin,
		ICC_Card,
		Fallback_ICC_CardPin,
		Fallback_ICC_Card,
		Fallback_EMVChip
	}
}
