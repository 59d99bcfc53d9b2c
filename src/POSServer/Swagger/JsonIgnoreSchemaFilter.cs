/*
 * Drops from each generated schema every property whose CLR property carries an attribute named
 * JsonIgnoreAttribute. The match is by type name only, so any library's attribute of that name
 * counts. Errors while reading a type or a single property are swallowed, which skips just that
 * type or property.
 */
using System;
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    public class JsonIgnoreSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (schema?.Properties == null || context?.Type == null)
                return;

            System.Reflection.PropertyInfo[] props;
            try { props = context.Type.GetProperties(); }
            catch { return; }
            foreach (var prop in props)
            {
                try
                {
                    if (!prop.CustomAttributes.Any(a => a.AttributeType.Name == "JsonIgnoreAttribute"))
                        continue;

                    var attr = prop.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "JsonPropertyAttribute");
                    var name = prop.Name;
                    // Only the constructor form of JsonProperty is read. A name given as a named
                    // argument leaves the CLR name in use.
                    if (attr != null && attr.ConstructorArguments.Count == 1)
                        name = attr.ConstructorArguments[0].Value?.ToString() ?? prop.Name;

                    // Matching ignores case, so a camelCase schema key still finds the PascalCase
                    // CLR name.
                    var key = schema.Properties.Keys.FirstOrDefault(k =>
                        string.Equals(k, name, StringComparison.OrdinalIgnoreCase));

                    if (key != null)
                        schema.Properties.Remove(key);
                }
                catch
                {
                    // не валим Swagger из-за одного свойства / типа
                }
            }
        }
    }
}
