/*
 * Rewrites the generated OpenAPI document so the info endpoint's response lists one property per
 * application-environment implementation. It reflects over every loaded assembly for concrete
 * IAppEnvironment classes and has Swashbuckle generate a schema for each. References to those
 * schemas are collected in an AppEnvironmentComponents schema keyed by environment type. The GET
 * /api/dms/info operation, if present, then gets a 200 response that refers to that component.
 */
using CommonClasses.AppEnvironment;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace POSServer.DMS.Swager.Filters.Documents
{
    public class AppEnvironmentSchema : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // Получаем все типы, которые реализуют IAppEnvironment
            var implementations = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(IAppEnvironment).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .ToList();

            var perEnvComponent = new OpenApiSchema
            {
                Type = "object",
                Properties = new Dictionary<string, OpenApiSchema>()
            };


            foreach (var impl in implementations)
            {
                // Each implementation is instantiated only to read its EnvType, so it needs a
                // public parameterless constructor or Activator throws. A class whose EnvType is
                // null is keyed by its class name instead.
                var envTypeValue = (Activator.CreateInstance(impl) as IAppEnvironment);
                if (envTypeValue == null) continue;
                var envTypeName = envTypeValue.EnvType ?? impl.Name;

                // 1) зарегистрировать схему самого класса в components/schemas
                context.SchemaGenerator.GenerateSchema(impl, context.SchemaRepository, null, null, null);

                // 2) добавить в AppEnvironmentComponents свойство по envType со ссылкой на этот класс
                var propSchema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Type = ReferenceType.Schema,
                        Id = impl.Name
                    }
                };
                // Keys come from EnvType, so two classes reporting the same value leave only the
                // one found last. The reference uses the short class name as schema id and
                // resolves only if the generator stored the schema under that id.
                perEnvComponent.Properties[envTypeName] = propSchema;
            }

            // зарегистрируем AppEnvironmentComponents в components/schemas
            swaggerDoc.Components.Schemas["AppEnvironmentComponents"] = perEnvComponent;

            // 3) Подмена 200-ответа конкретного пути (по пути и методу)
            // если swaggerDoc содержит наш путь, переопределяем его 200-ответ:
            if (swaggerDoc.Paths.TryGetValue("/api/dms/info", out var pathItem))
            {
                // When the document has no such path, or no GET operation on it, the response
                // stays as generated; otherwise any earlier 200 response is replaced whole,
                // description included.
                if (pathItem.Operations.TryGetValue(OperationType.Get, out var op))
                {
                    // Переопределяем ответ 200
                    op.Responses["200"] = new OpenApiResponse
                    {
                        Description = "App environment dynamic schema",
                        Content = new Dictionary<string, OpenApiMediaType>
                        {
                            ["application/json"] = new OpenApiMediaType
                            {
                                Schema = new OpenApiSchema
                                {
                                    Reference = new OpenApiReference
                                    {
                                        Type = ReferenceType.Schema,
                                        Id = "AppEnvironmentComponents" // указывает на наш компонент
                                    }
                                }
                            }
                        }
                    };
                }
            }

        }

    }
}
