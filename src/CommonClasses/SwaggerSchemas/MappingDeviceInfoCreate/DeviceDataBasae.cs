/*
 * Declares the JSON shapes for device configuration data. ScaleConfiguration lists scale
 * protocols, while bank terminals form a three-level tree: BankTerminalConfigurationRegistry holds
 * bank entries, each BankTerminalConfiguration maps to TerminalConfiguration entries, and each of
 * those lists POSProtocolSchema items. Every property is marked Required for validation and
 * Required.Always for Json.NET, so deserializing JSON that lacks any of these keys fails. The
 * string properties and the lists of the first two classes start as null, while
 * TerminalConfiguration.Protocols and the registry's list start empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;
using CommonClasses.Devices.Scale;

namespace CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate
{
    /// <summary>
    /// Весы
    /// </summary>
    public class ScaleConfiguration
    {
        /// <summary>
        /// Тип устройства
        /// </summary>
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public string Value { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Возможные варианты протоколов весов
        /// </summary>
        [Required]
        [JsonProperty("protocols", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("protocols")]
        public List<ScaleProtocolSchema> Protocols { get; set; }
    }


    /// <summary>
    /// POS-Терминал банка
    /// </summary>
    public class BankTerminalConfiguration
    {
        /// <summary>
        /// Значение параметра
        /// </summary>
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public string Value { get; set; }

        /// <summary>
        /// Описание для пользователя
        /// </summary>
        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Маппинг данных из платежного сервера в данные регистратора
        /// </summary>
        [Required]
        [JsonProperty("mapping_devices_info", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("mapping_devices_info")]
        public List<CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate.TerminalConfiguration> MappingDevices { get; set; }

    }

    /// <summary>
    /// POS-Терминал - атрибуты терминала
    /// </summary>
    public class TerminalConfiguration
    {
        /// <summary>
        /// Значение параметра
        /// </summary>
        [Required]
        [JsonProperty("value", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public string Value { get; set; }

        /// <summary>
        /// Has no initializer, so an instance built in code keeps null here until it is assigned,
        /// and DataAnnotations validation rejects that null.
        /// </summary>
        [Required]
        [JsonProperty("description", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Starts as an empty list, so a terminal built in code serializes "protocols": [] rather
        /// than null. Required validation accepts the empty list because it only rejects null.
        /// </summary>
        [Required]
        [JsonProperty("protocols", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("protocols")]
        public List<CommonClasses.SwaggerSchemas.Devices.POS.POSProtocolSchema> Protocols { get; set; } = new();
    }

    /// <summary>
    /// POS-Терминал банка
    /// </summary>
    public class BankTerminalConfigurationRegistry
    {
        /// <summary>
        /// Информация об устройствах
        /// </summary>
        [Required]
        [JsonProperty("bank_devices", Required = Required.Always)]
        [System.Text.Json.Serialization.JsonPropertyName("bank_devices")]
        public List<CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate.BankTerminalConfiguration> BankDevicesInfo { get; set; } = new();
    }

}
