/*
 * Checks whether each POS protocol's terminal driver is installed, and installs it where an
 * installer exists. A null schema, or one with DriverUsed false, is returned unchanged. Otherwise
 * the Protocol value picks a driver class, and a successful IsDriverInstalled result sets
 * DriverProtocol.DriverInstalled to true. The list overload runs that check on each schema and
 * ignores any exception, so one failing schema does not stop the rest.
 */
using System;
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.SwaggerSchemas;
using CommonClasses.SwaggerSchemas.Devices.POS;
using POSServer.POSTerminals.Verifone;
using POSServer.POSTerminals.SSI.ECR;


namespace POSServer.POSTerminals.POSProtocolAdditional
{
	internal static class POSProtocolSchemaExtensions
	{
		public static POSProtocolSchema VerifyDriverProtocolInstalled(this POSProtocolSchema protocolSchema)
		{
			if (protocolSchema == null)
			{
				return protocolSchema;
			}
			else if (protocolSchema.DriverUsed == false)
			{
				return protocolSchema;
			}

			switch (protocolSchema.Protocol)
			{
				case ProtocolType.IngenicoBPOS:
				case ProtocolType.BPOS1_NO_CONFIRM:
				{
					// The flag is only ever set to true here; a failed check leaves its earlier
					// value as it was.
					if (new IngenicoBPOS().IsDriverInstalled().Success == true)
					{
						protocolSchema.DriverProtocol.DriverInstalled = true;
					}
				}
				break;

				case ProtocolType.SSIECR:
				{
					if (new ECR98().IsDriverInstalled().Success == true)
					{
						protocolSchema.DriverProtocol.DriverInstalled = true;
					}
				}
				break;

				case ProtocolType.VerifonePrintec:
				{
					// Any exception while creating or querying this driver is caught, leaving
					// DriverInstalled unchanged.
					try
					{
						if (new VerifonePrintec(null).IsDriverInstalled().Success == true)
						{
							protocolSchema.DriverProtocol.DriverInstalled = true;
						}
					}
					catch (BadImageFormatException) { }
					catch (DllNotFoundException) { }
					catch (Exception) { }
				}
				break;

				// Asap_PEC is marked installed without any check.
				case ProtocolType.Asap_PEC:
				{
					protocolSchema.DriverProtocol.DriverInstalled = true;
				}
				break;

				default:
				{
					break;
				}
			}

			return protocolSchema;
		}

		public static List<POSProtocolSchema> VerifyDriverProtocolInstalled(this List<POSProtocolSchema> protocols)
		{
			foreach (POSProtocolSchema ps in protocols)
			{
				try
				{
					ps.VerifyDriverProtocolInstalled();
				}
				catch (Exception) { }
			}

			return protocols;
		}

		/// <summary>
		/// This is called as a plain static method, not as an extension.
		/// </summary>
		public static Result DriverProtocolInstall(POSProtocolSchema protocolSchema)
		{
			if (protocolSchema == null)
			{
				return Result.Ok(protocolSchema);
			}
			else if (protocolSchema.DriverUsed == false)
			{
				return Result.Ok(protocolSchema);
			}

			switch (protocolSchema.Protocol)
			{
				case ProtocolType.IngenicoBPOS:
				case ProtocolType.BPOS1_NO_CONFIRM:
				{
					return new IngenicoBPOS().DriverProtocolInstall();
				}
				case ProtocolType.SSIECR:
				{
					return new ECR98().DriverProtocolInstall();
				}

				// Protocols with no installer here, such as VerifonePrintec and Asap_PEC, reach
				// the Ok result that wraps the schema.
				default:
				{
					break;
				}
			}

			return Result.Ok(protocolSchema);
		}
	}
}
