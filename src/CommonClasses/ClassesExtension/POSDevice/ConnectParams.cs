/*
 * Replaces a POS device's connection settings from a JSON object. The "mode" value, found without
 * regard to case, chooses the concrete connection-properties type, and the whole object is
 * deserialized with Newtonsoft into that type and stored in Properties. The method returns false
 * and leaves Properties untouched when mode is missing, blank or unparsable, or maps to no type.
 * If deserialization throws, the previous Properties are reassigned.
 */
using System;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using Serilog;
using System.Text.Json;
namespace CommonClasses.ClassesExtension.POSDevice
{
    internal static class ConnectParams
    {
        /// <summary>
        /// Получить данные для подключения из JSON
        /// </summary>
        /// <param name="deviceDTO">Модель устройства</param>
        /// <param name="connectParams">Данные подключения из Json</param>
        /// <returns>Признак удачного получения данных</returns>
        public static bool SetConnectParamsFromJSON(this POSDeviceDTO deviceDTO,JsonElement connectParams)
        {
            // connectParams must be a JSON object, since the helper enumerates its properties;
            // "Mode" or "MODE" match as well.
            if (!TryGetPropertyIgnoreCase(connectParams, "mode", out JsonElement modeElement))
                return false;

            // GetString returns null for a JSON null, which the blank check below then rejects.
            string modeString = modeElement.GetString();
            if (string.IsNullOrWhiteSpace(modeString)) return false;
            if (!Enum.TryParse<ConnectType>(modeString, ignoreCase: true, out var mode))
                return false;
            bool ret = false;
            // Kept so the catch block can reassign the earlier settings.
            POSConnectPropertiesBase oldConnectParams = deviceDTO.Properties;
            try
            {
                Type targetType = null;
                // Only these three enum values map to a type; for any other ConnectType,
                // targetType stays null and the method returns false.
                switch (mode)
                {
                    case ConnectType.tcp:
                        targetType = typeof(TCPConnectPropertiesPOS);
                        break;
                    case ConnectType.rs232:
                        targetType = typeof(RS232ConnectPropertiesPOS);
                        break;
                    case ConnectType.serial:
                        targetType = typeof(LinuxRS232ConnectPropertiesPOS);
                        break;
                }
                // Newtonsoft reads the raw text of the System.Text.Json element, including its
                // "mode" field; the assignment sits inside the expression, so Properties is
                // replaced before ret is known.
                ret = targetType != null && (deviceDTO.Properties = (POSConnectPropertiesBase)JsonConvert.DeserializeObject(connectParams.GetRawText(), targetType)) != null;
            }
            catch (Exception e)
            {  
                Log.Fatal(e, "Failed to parse connection parameters from JSON");
                deviceDTO.Properties = oldConnectParams;
            }
            return ret;
        }
        /// <summary>
        /// Получает свойство из JSON элемента без учета регистра.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
        {
            // Scans linearly and returns the first property whose name matches with ordinal
            // case-insensitive comparison; later duplicates are never seen.
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }
    }
}
