/*
 * Applies command-line arguments to the registered environment components and then lets each
 * component finish its own setup. Register forwards to the static AppEnvironment registry and
 * returns the builder for chaining, so registration has to happen before Build. Build walks every
 * registered component and matches each ArgKey-marked property against args. It writes each parsed
 * value by reflection and calls the component's Build only after all of that component's
 * properties were processed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace CommonClasses.AppEnvironment
{
    public class AppEnvironmentBuilder
    {
        private List<Type> componentTypes = new List<Type>();

        public AppEnvironmentBuilder Register<T>() where T : IAppEnvironment, new()
        {
            AppEnvironment.Register<T>();

            return this;
        }
        public AppEnvironmentBuilder GenerateSchema()
        {
            return this;
        }
        public string GenerateHelp()
        {
            return AppEnvironment.GenerateHelp();
        }
        /// <summary>
        /// Example: args ["--LANG", "en", "--service"] sets CurrentLang to "en" and IsService to
        /// true; with ["--lang", "--service"] the language stays unset because the next token
        /// starts with "--", leaving it to the component's Build default.
        /// </summary>
        public AppEnvironmentBuilder Build(string[] args)
        {
            foreach (var item in AppEnvironment.Components)
            {
                foreach (var propInfo in item.Value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var attr = propInfo.GetCustomAttribute<ArgAttribute.ArgKeyAttribute>();

                    if (attr != null)
                    {
                        // Matching ignores case, and only the first occurrence of a key is used.
                        int argIndex = Array.FindIndex(args, s => s.Equals(attr.Name, StringComparison.OrdinalIgnoreCase));

                        if (argIndex != -1)
                        {
                            // Valued keys take the following token; a key given last, or followed
                            // by another "--" token, is ignored.
                            if (attr.HasValue)
                            {
                                if (argIndex < args.Length - 1)
                                {
                                    if (!args[argIndex + 1].StartsWith("--"))
                                    {
                                        string value = args[argIndex + 1];
                                        try
                                        {
                                            // Enum names parse case-insensitively; other types go
                                            // through Convert.ChangeType, so a value such as "abc"
                                            // for an int throws, is only logged, and leaves the
                                            // property unchanged.
                                            object propValue = propInfo.PropertyType.IsEnum
                                                ? Enum.Parse(propInfo.PropertyType, value, true)
                                                : Convert.ChangeType(value, propInfo.PropertyType);
                                            propInfo.SetValue(item.Value, propValue);
                                        }
                                        catch (Exception ex)
                                        {
                                            Serilog.Log.Fatal($"Exception set value '{propInfo.Name}' to '{value}' > {ex.Message}", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Keys without a value are flags: their presence alone sets
                                    // the property to true.
                                    propInfo.SetValue(item.Value, true);
                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Fatal($"Exception set value '{propInfo.Name}' > {ex.Message}", ex);
                                }
                            }
                        }
                    }
                }

                // Called after argument binding so the component can fill defaults for whatever
                // stayed unset.
                item.Value.Build();
            }

            return this;
        }
    }
}
