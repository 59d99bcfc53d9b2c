using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace CommonClasses.Devices.Transport.ConnectProperties
{
    /// <summary>
    /// Атрибут, що позначає елемент, який не повинен відображатися у Swagger UI.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property
    )]
    public class SwaggerIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// Базовий клас для всіх конфігурацій підключення до різних типів транспорту.
    /// Містить спільні властивості та інтерфейс для створення специфічних налаштувань.
    /// </summary>
    /// <param name="mode">Режим транспорту, що визначає тип підключення (напр. RS232, TCP/IP тощо).</param>
    [SwaggerIgnore]
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class ConnectPropertiesBase(TransportTypes mode) : IConnectProperties
    {
        /// <summary>
        /// Режим транспорту (напр. RS232, TCP тощо).
        /// </summary>
        [JsonPropertyName("mode")]
        [JsonProperty("mode", Required = Required.Always)]
        public TransportTypes Mode { get; } = mode;
    }

    /// <summary>
    /// Конфігурація підключення до пристрою через послідовний порт RS232.
    /// </summary>
    public class RS232ConnectProperties() : ConnectPropertiesBase(Transport.TransportTypes.rs232)
    {
        /// <summary>
        /// Номер COM-порту (напр. COM1, COM2 тощо). Не може бути порожнім.
        /// </summary>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public uint port { get; set; } = 1;

        /// <summary>
        /// Швидкість передачі даних у бодах (напр. 9600, 115200). За замовчуванням — 115200.
        /// </summary>
        [JsonPropertyName("baudrate")]
        [JsonProperty("baudrate", Required = Required.Always)]
        public uint baudrate { get; set; } = 115200;
    }

    /// <summary>
    /// Конфігурація підключення до пристрою через послідовний порт RS232 на Linux.
    /// </summary>
    public class LinuxRS232ConnectProperties() : ConnectPropertiesBase(Transport.TransportTypes.serial)
    {
        /// <summary>
        /// Назва послідовного порту (напр. ttyS0, ttyS1, ttyS2...). Не може бути порожнім.
        /// </summary>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public string port { get; set; } = string.Empty;
        /// <summary>
        /// Швидкість передачі даних у бодах (напр. 9600, 115200). За замовчуванням — 115200.
        /// </summary>
        [JsonPropertyName("baudrate")]
        [JsonProperty("baudrate", Required = Required.Always)]
        public uint baudrate { get; set; } = 115200;
    }

    /// <summary>
    /// Конфігурація підключення до пристрою через мережевий (TCP/IP) інтерфейс.
    /// </summary>
    public class TCPConnectProperties() : ConnectPropertiesBase(Transport.TransportTypes.tcp)
    {
        /// <summary>
        /// IP-адреса пристрою. Повинна бути дійсною IP-адресою або хостом, доступним у мережі. Не може бути порожньою.
        /// </summary>
        [JsonPropertyName("host")]
        [JsonProperty("host", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
        public required string host { get; set; }

        /// <summary>
        /// Порт, на якому пристрій приймає запити. За замовчуванням 3000.
        /// </summary>
        [JsonPropertyName("port")]
        [JsonProperty("port", Required = Required.Always)]
        public uint port { get; set; } = 3000;
    }
}
