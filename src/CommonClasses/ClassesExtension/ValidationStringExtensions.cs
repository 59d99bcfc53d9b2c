/*
 * Validates request strings and wraps the outcome in ValidationRequestData. On success, the parsed
 * enum or deserialized object goes into result. On failure, success is false and code, error and
 * description are filled from TerminalStatuses.ArgumentError or from the caught exception, with
 * texts chosen by the lang argument.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonClasses.ClassesExtension
{
    internal static class ValidationStringExtensions
    {
        
        internal static ValidationRequestData VerificationEnum<TEnum>(this string value,Language lang=Language.En) where TEnum : struct, Enum
        {
            // Empty input fails without parsing; result still gets default(TEnum), so callers must
            // check success rather than result.
            if (string.IsNullOrEmpty(value))
            {
                return new ValidationRequestData
                {
                    success=false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    error = TerminalStatuses.ArgumentError.Description(lang) + $" > String is null or empty",
                    description = TerminalStatuses.ArgumentError.DescriptionAdditional(lang),
                    result = default(TEnum) // Возвращаем значение типа TEnum
                };
            }

            ValidationRequestData data = new ValidationRequestData
            {
                success = true,
            };
            TEnum result;
            // This Enum.TryParse overload is case-sensitive and also accepts numeric text, so "2"
            // parses to (TEnum)2 even when no member has that value.
            if (Enum.TryParse(value, out result))
            {
                data.result = result;
            }
            else
            {
                // Builds a new object so the failure carries the same fields as the empty-input
                // case; the error text names both the input and the enum type.
                data = new ValidationRequestData
                {
                    success = false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    error = TerminalStatuses.ArgumentError.Description(lang) + $" > Cannot convert '{value}' to enum '{typeof(TEnum).Name}'",
                    description = TerminalStatuses.ArgumentError.DescriptionAdditional(lang),
                    result = default(TEnum) // Возвращаем значение типа TEnum
                };
            }

            return data;
        }

        internal static ValidationRequestData VerificationJSONData<T>(this string dataJSON,Language lang = Language.En)
        {
            // Starts as failed; only a completed deserialization sets success to true.
            ValidationRequestData data = new ValidationRequestData()
            {
                success = false,
            };
            try
            {
                if (string.IsNullOrEmpty(dataJSON))
                {
                    data.code = TerminalStatuses.ArgumentError.Code();
                    data.error = TerminalStatuses.ArgumentError.Description(lang) + $" > String is null or empty";
                    data.description = TerminalStatuses.ArgumentError.DescriptionAdditional(lang);
                }
                else
                {
                    // The JSON text "null" deserializes to null, which still counts as success.
                    data.result = JsonConvert
                        .DeserializeObject<T>(dataJSON);
                    data.success = true;
                }
            }
            catch (Exception e)
            {
                // AdditionalData turns the exception into a code, message and description; success
                // stays false.
                var additionalData = e.AdditionalData();
                data.code = additionalData.ErrorCode;
                data.error = additionalData.ErrorMessage;
                data.description = additionalData.ErrorDescription;
            }

            return data;
        }
    }
}
