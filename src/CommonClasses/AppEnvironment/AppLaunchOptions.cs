/*
 * Holds the options the program was launched with, under the key "launch_options". Each option
 * property carries an ArgKey with its command-line key, help text, whether it takes a value and an
 * optional default. The builder binds arguments to these properties, then Build applies defaults
 * to valued options that are still empty. Help printing is kept out of the JSON output.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CommonClasses.AppEnvironment
{
    public class AppLaunchOptions : IAppEnvironment
    {
        [JsonIgnore]
        public string EnvType => "launch_options";

        /// <summary>
        /// Print help
        /// </summary>
        [JsonIgnore]
        [ArgAttribute.ArgKey("--help", "Show help information", false)]
        public bool isPrintHelp { get; set; }

        /// <summary>
        /// Flag of service
        /// </summary>
        [JsonPropertyName("is_service")]
        [ArgAttribute.ArgKey("--service", "Run as service", false)]
        public bool IsService { get; set; }

        /// <summary>
        /// Flag of install driver
        /// </summary>
        [JsonPropertyName("install_protocol_driver")]
        [ArgAttribute.ArgKey("--protocol", "Install protocol driver", false)]
        public bool InstallProtocolDriver { get; set; }

        /// <summary>
        /// Only valued options with a non-blank default are touched, and only while still null,
        /// blank or equal to their type's default, e.g. no --lang argument leaves CurrentLang
        /// empty, so it becomes "ua"; Drivers_VID_PID has a null default and is never filled here.
        /// </summary>
        public void Build()
        {
            foreach (var propInfo in typeof(AppLaunchOptions).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = propInfo.GetCustomAttribute<ArgAttribute.ArgKeyAttribute>();

                if (attr != null && attr.HasValue && !string.IsNullOrWhiteSpace(attr.DefaultValue))
                {
                    object currentValue = propInfo.GetValue(this);

                    // Value types are compared with a fresh default instance, so for an enum its
                    // zero value counts as unset.
                    bool isNullOrDefault = currentValue == null ||
                                           (currentValue is string strValue && string.IsNullOrWhiteSpace(strValue)) ||
                                           (propInfo.PropertyType.IsValueType && Equals(currentValue, Activator.CreateInstance(propInfo.PropertyType)));

                    try
                    {
                        if (isNullOrDefault)
                        {
                            // Uses the same conversion rules as the builder: enums ignore case,
                            // everything else goes through Convert.ChangeType; a failure is logged
                            // and the property keeps its value.
                            object propValue = propInfo.PropertyType.IsEnum
                                ? Enum.Parse(propInfo.PropertyType, attr.DefaultValue, true)
                                : Convert.ChangeType(attr.DefaultValue, propInfo.PropertyType);

                            propInfo.SetValue(this, propValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Fatal($"Exception set value '{propInfo.Name}' to '{attr.DefaultValue}' > {ex.Message}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Select language for GUI (ua,en,etc)
        /// </summary>
        [JsonPropertyName("lang")]
        [ArgAttribute.ArgKey("--lang", "App language", true, "ua")]
        public string CurrentLang { get; private set; } = string.Empty;

        /// <summary>
        /// Set from an enum member name given after --startup, with case ignored.
        /// </summary>
        [JsonPropertyName("startup_level")]
        [ArgAttribute.ArgKey("--startup", "Startup level: OS or User", true, "None")]
        public ControlStartUp.LevelStartUp StartupLevel { get; set; } = ControlStartUp.LevelStartUp.None;

        /// <summary>
        /// Takes the raw text after --loaddriver; no default is applied.
        /// </summary>
        [JsonPropertyName("load_driver")]
        [ArgAttribute.ArgKey("--loaddriver", "List of USB VID/PID to load", true, null)]
        public string Drivers_VID_PID { get; set; } = string.Empty;
    }
}
