/*
 * Removes listed component schemas from the finished Swagger document. The set holds one name,
 * that of ConnectProperties.
 */
using System;
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Converters;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    public class RemoveSchemaFilter : IDocumentFilter
    {
        private readonly HashSet<string> _excludedSchemas = new HashSet<string>
        {
            nameof(ConnectProperties),
        };

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // Any failure, including a document without Components, is logged as Fatal and
            // swallowed, so document generation still completes with whatever schemas remain.
            try
            {
                
                foreach (var schemaName in _excludedSchemas)
                {
                    if (swaggerDoc.Components.Schemas.ContainsKey(schemaName))
                    {
                        swaggerDoc.Components.Schemas.Remove(schemaName);
                    }
                }
            }
            catch (ArgumentNullException e)
            {
                Log.Fatal("ArgumentNullException > "+e.Message);
            }
            catch (Exception e)
            {
                Log.Fatal("Exception > "+e.Message);
            }
        }
    }
}
