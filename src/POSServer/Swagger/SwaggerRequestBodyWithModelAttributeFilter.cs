/*
 * Generates Swagger request-body documentation from a model type given by a parameter attribute
 * rather than from the parameter's own type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    public partial class SwaggerRequestBodyWithModelAttributeFilter
    {
        /// <summary>
        /// Documents the request body of an action as the model type named by [SwaggerRequestBodyWithModel] on one of its parameters.
        /// </summary>
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Only the first parameter that carries the attribute is used; any later ones are
            // ignored.
            var attr = context.MethodInfo.GetParameters()
                .Select(p => p.GetCustomAttribute<SwaggerRequestBodyWithModelAttribute>())
                .FirstOrDefault(a => a != null);
            // Actions without the attribute keep the body that was documented before.
            if (attr == null)
                return;

            // Replaces any body described earlier with a required JSON-only body, and registers
            // the schema in the shared repository.
            operation.RequestBody = new OpenApiRequestBody
            {
                Required = true,
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Schema = context.SchemaGenerator.GenerateSchema(attr.ModelType, context.SchemaRepository)
                    }
                }
            };
        }
    }
}
