/*
 * Adjusts generated Swagger schemas. The ProtocolType enum is given a fixed list of names, and the
 * "mode" property of the three POS connect-property types is replaced by a string schema that
 * names the one connect type each accepts. Types that are not matched are left untouched.
 */
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    public class EnumFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema model, SchemaFilterContext context)
        {
            var type = context.Type;

            // Swashbuckle calls this for every schema it generates. The exact type comparison
            // means only these four types are altered.
            if (type == typeof(ProtocolType))
            {
                model.Enum = GetProtocolTypeList()
                    .ConvertAll<IOpenApiAny>(value => value);
            }
            else if (type == (typeof(TCPConnectPropertiesPOS)))
            {
                // The property is changed only when the generated schema already has a lowercase
                // "mode" key; otherwise the schema stays as generated.
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(ConnectType.tcp);
                }
            }
            else if (type == (typeof(RS232ConnectPropertiesPOS)))
            {
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(ConnectType.rs232);
                }
            }
            else if (type == (typeof(LinuxRS232ConnectPropertiesPOS)))
            {
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(ConnectType.serial);
                }
            }
        }

        private List<IOpenApiAny> GetProtocolTypeList()
        {
            // The schema's enum becomes exactly these nine names, in this order, each as its
            // ToString text.
            return new List<IOpenApiAny>
            {
                new OpenApiString(ProtocolType.IngenicoBPOS.ToString()),
                new OpenApiString(ProtocolType.PrivatJSON.ToString()),
                new OpenApiString(ProtocolType.VerifonePrintec.ToString()),
                new OpenApiString(ProtocolType.SSIJson.ToString()),
                new OpenApiString(ProtocolType.SSIECR.ToString()),
                new OpenApiString(ProtocolType.KKM_2_0.ToString()),
                new OpenApiString(ProtocolType.KKM_3_0.ToString()),
                new OpenApiString(ProtocolType.Asap_PEC.ToString()),
                new OpenApiString(ProtocolType.SmartOne_PEC.ToString()),
            };
        }

        private OpenApiSchema GetModeSchema(ConnectType connectType)
        {
            // The description carries the enum name, so ConnectType.tcp produces Allowed values:
            // "tcp". No enum constraint is set, so the schema itself accepts any string.
            return new OpenApiSchema()
            {
                Type = "string",
                Description = $"Allowed values: \"{connectType}\""
            };
        }


    }
}
