/*
 * Rewrites generated schemas in three ways. For scale device types, the "properties" member
 * becomes a oneOf between the ScaleTCP and ScaleRS232 schemas. For other object types, schema keys
 * are renamed to the names Newtonsoft would serialize. A parameter named jsonConnectParams is
 * documented as one of three POS connect-property schemas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    public class JsonConnectParamsSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(ScaleDeviceDTO))
            {
                if (schema.Properties.ContainsKey("properties"))
                {
                    // The references point at component schemas by Id, so ScaleTCP and ScaleRS232
                    // must exist under those names in the document.
                    schema.Properties["properties"].OneOf = new List<OpenApiSchema>()
                        {
                            new OpenApiSchema { Reference = new OpenApiReference { Id = "ScaleTCP", Type = ReferenceType.Schema } },
                            new OpenApiSchema { Reference = new OpenApiReference { Id = "ScaleRS232", Type = ReferenceType.Schema } }
                        };

                    // Clearing AnyOf and AllOf leaves oneOf as the only composition on this
                    // property.
                    schema.Properties["properties"].AnyOf = null;
                    schema.Properties["properties"].AllOf = null;
                }
            }
            else if (context.Type == typeof(ScaleRS232))
            {
                if (schema.Properties.ContainsKey("properties"))
                {
                    schema.Properties["properties"].OneOf = new List<OpenApiSchema>()
                        {
                            new OpenApiSchema { Reference = new OpenApiReference { Id = "ScaleTCP", Type = ReferenceType.Schema } },
                            new OpenApiSchema { Reference = new OpenApiReference { Id = "ScaleRS232", Type = ReferenceType.Schema } }
                        };

                    schema.Properties["properties"].AnyOf = null;
                    schema.Properties["properties"].AllOf = null;
                }
            }
            else // ConnectParamsDTO или что-то другое
            {
                // A fresh serializer uses the default contract resolver. Its PropertyName is the
                // JsonProperty name when one is set and otherwise the CLR name unchanged; the MVC
                // camelCase settings are not applied here.
                var serializer = new Newtonsoft.Json.JsonSerializer();

                var contract = serializer.ContractResolver.ResolveContract(context.Type) as JsonObjectContract;
                // The cast yields null for contracts that are not object contracts, such as enums,
                // primitives or collections, which skips the renaming.
                if (contract != null)
                {
                    foreach (var property in contract.Properties)
                    {
                        // Keys are matched to the CLR name ignoring case. For example, key
                        // "hostName" against underlying name "HostName" with PropertyName
                        // "host_name" moves that schema entry under "host_name".
                        var match = schema.Properties.Keys.FirstOrDefault(k =>
                            string.Equals(k, property.UnderlyingName, StringComparison.OrdinalIgnoreCase));

                        if (match != null && match != property.PropertyName)
                        {
                            schema.Properties[property.PropertyName] = schema.Properties[match];
                            schema.Properties.Remove(match);
                        }
                    }
                }

                // ParameterInfo is null unless the schema is generated for an action parameter,
                // and the null-conditional then skips this branch. The branch is chosen by the
                // parameter's name, not its type.
                if (context.ParameterInfo?.Name == "jsonConnectParams")
                {
                    schema.Type = "object";
                    // GenerateSchema also registers each type in the schema repository, so the
                    // oneOf entries can resolve to shared component schemas.
                    schema.OneOf = new List<OpenApiSchema>
                    {
                        context.SchemaGenerator.GenerateSchema(typeof(TCPConnectPropertiesPOS), context.SchemaRepository),
                        context.SchemaGenerator.GenerateSchema(typeof(RS232ConnectPropertiesPOS), context.SchemaRepository),
                        context.SchemaGenerator.GenerateSchema(typeof(LinuxRS232ConnectPropertiesPOS), context.SchemaRepository)
                    };

                    schema.Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties";
                }
            }
        }
    }
}
