/*
 * Declares two attributes allowed only on parameters, each holding CLR types given at the use
 * site. Also declares the partial operation filter class that Startup registers with Swagger
 * generation.
 */
using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.Swagger
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class SwaggerDynamicTypeAttribute : Attribute
    {
        public Type[] DataType { get; }

        /// <summary>
        /// The params array lets the attribute list several types, or none, which leaves an empty
        /// array.
        /// </summary>
        public SwaggerDynamicTypeAttribute(params Type[] dataType)
        {
            DataType = dataType;
        }
    }
    [AttributeUsage(AttributeTargets.Parameter)]
    public class SwaggerRequestBodyWithModelAttribute : Attribute
    {
        public Type ModelType { get; }

        public SwaggerRequestBodyWithModelAttribute(Type modelType)
        {
            ModelType = modelType;
        }
    }

    public partial class SwaggerRequestBodyWithModelAttributeFilter : IOperationFilter
    {
    }
}
