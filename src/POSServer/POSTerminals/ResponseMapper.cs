/*
 * Maps an object onto a BaseResponseDTO whose result is a ResponseDTO. The object can be a
 * dictionary, a Newtonsoft JObject or any object with readable properties. It is first flattened
 * into a name-to-value dictionary, and then each entry is walked recursively: nested maps are
 * descended into, keys may be renamed, and names are matched case-insensitively against writable
 * ResponseDTO properties before the value is converted and assigned. An entry that matches no
 * property or fails to convert is kept through AddExternalKey on the result.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace POSServer.POSTerminals
{
    internal static class ResponseMapper
    {
        // Кешуємо рефлексію для обох класів
        private static readonly Dictionary<string, PropertyInfo> _baseResponsePropsMap =
            typeof(BaseResponseDTO).GetProperties()
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name.ToLowerInvariant(), p => p);

        /// <summary>
        /// Keys are lower-cased property names, so a source key 'Amount' or 'AMOUNT' finds a
        /// property named 'amount'.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _responsePropsMap =
            typeof(ResponseDTO).GetProperties()
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name.ToLowerInvariant(), p => p);

        /// <summary>
        /// Перетворює об'єкт даних у BaseResponseDTO.
        /// </summary>
        internal static BaseResponseDTO MapToBaseResponseDTO(
            this object? data,
            Dictionary<string, string>? keyMappings = null,
            Dictionary<string, Func<IDictionary<string, object>, object>>? customConverters = null,
            ILogger? logger = null)
        {
            // Null input yields a failure response with the ValueIsNullOrEmpty status code and
            // Ukrainian texts, and no result object.
            if (data == null)
            {
                logger?.Debug("ResponseMapper: Data is empty.");
                return new BaseResponseDTO
                {
                    success = false,
                    code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                    error = TerminalStatuses.ValueIsNullOrEmpty.Description(Language.Uk),
                    msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(Language.Uk)
                };
            }

            var baseResponse = new BaseResponseDTO
            {
                success = false,
                result = new ResponseDTO()
            };

            var dict = ConvertToDictionary(data, logger);
            ProcessDictionary(dict, baseResponse, keyMappings, customConverters, logger);

            return baseResponse;
        }

        private static void ProcessDictionary(
            IDictionary<string, object?> dict,
            BaseResponseDTO response,
            Dictionary<string, string>? keyMappings,
            Dictionary<string, Func<IDictionary<string, object>, object>>? customConverters,
            ILogger? logger)
        {
            foreach (var kvp in dict)
            {
                var originalKey = kvp.Key;
                var value = kvp.Value;

                // Null values are skipped entirely, so they neither set a property nor reach the
                // extra keys.
                if (value == null)
                    continue;

                // Якщо у нас JObject (з Newtonsoft.Json), яке іноді зустрічається, добиваємо його до IDictionary
                if (value is JObject jobj)
                {
                    // Converting the JObject lets it pass the IDictionary check below and be
                    // walked like any nested map.
                    value = jobj.ToObject<Dictionary<string, object>>();
                }

                // Якщо значення — вкладена таблиця (словник/JSON)
                if (value is IDictionary<string, object> nestedDict)
                {
                    // Nested entries write into the same result without a prefix, so a later key
                    // with the same name at any depth overwrites an earlier one.
                    ProcessDictionary(nestedDict, response, keyMappings, customConverters, logger);
                    continue;
                }

                // Визначаємо базове ім'я для lookup'у
                var targetKeyName = keyMappings != null && keyMappings.TryGetValue(originalKey, out var mappedName)
                    ? mappedName
                    : originalKey;

                // Перевіряємо, чи є таке поле у нас з рефлексії
                if (string.IsNullOrEmpty(targetKeyName) || !_responsePropsMap.TryGetValue(targetKeyName.ToLowerInvariant(), out var propInfo))
                {
                    // An empty mapped name or a missing property stores the value under the
                    // original, unmapped key.
                    AddAdditionalProperty(response.result, originalKey, value, logger);
                    continue;
                }

                // Якщо поле знайдено в DTO, намагаємося його встановити
                try
                {
                    object? finalValue;

                    // The converter is looked up by the mapped name, case-sensitively. It receives
                    // the whole current dictionary, so it can combine several keys, and its result
                    // is assigned as is.
                    if (customConverters != null && customConverters.TryGetValue(targetKeyName, out var converterFunc))
                    {
                        // Робимо підтримку custom converter
                        finalValue = converterFunc(dict);
                    }
                    else
                    {
                        // Nullable properties convert to their underlying type: for an int?
                        // property, the value "42" becomes 42 through Convert.ChangeType.
                        var targetType = Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType;

                        // Спроба конвертації типу
                        if (value is IConvertible)
                        {
                            finalValue = Convert.ChangeType(value, targetType);
                        }
                        else
                        {
                            // Non-convertible values are assigned unchanged, so a type mismatch
                            // surfaces as an exception from SetValue.
                            finalValue = value;
                        }
                    }

                    propInfo.SetValue(response.result, finalValue);
                }
                catch (Exception ex)
                {
                    // A failed conversion or assignment moves the value to the extra keys instead
                    // of aborting the rest of the mapping.
                    logger?.Fatal($"Cannot map '{originalKey}' → '{propInfo.Name}': {ex.Message}");
                    AddAdditionalProperty(response.result, originalKey, value, logger);
                }
            }
        }

        private static IDictionary<string, object?> ConvertToDictionary(object data, ILogger? logger)
        {
            try
            {
                if (data is IDictionary<string, object?> dictionary)
                    return dictionary;

                if (data is JObject jObject)
                    return jObject.ToObject<Dictionary<string, object?>>();

                var properties = data.GetType().GetProperties().Where(p => p.CanRead);

                // Other objects are read by reflection under their exact property names. An object
                // with no readable properties gives an empty dictionary and an empty result.
                return properties.ToDictionary(p => p.Name, p => p.GetValue(data))!;
            }
            catch (Exception ex)
            {
                // Any failure here degrades to an empty dictionary, so the caller still returns a
                // response, with an empty result.
                logger?.Fatal($"ResponseMapper: cannot convert object to dictionary. {ex.Message}");
                return new Dictionary<string, object?>();
            }
        }

        private static void AddAdditionalProperty(this ResponseDTO response, string key, object? value, ILogger? logger)
        {
            try
            {
                response.AddExternalKey(key, value);
                logger?.Debug($"Unmapped key '{key}' added to AdditionalProperties.");
            }
            catch (Exception ex)
            {
                // Errors here are only logged, and the value is then not kept anywhere.
                logger?.Fatal($"Failed to add AdditionalProperty '{key}': {ex.Message}");
            }
        }
    }
}
