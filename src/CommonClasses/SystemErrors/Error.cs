/*
 * Attaches texts to enum fields through two attributes, one for messages and one for solutions,
 * and reads them back by reflection. Each attribute takes key=value strings and parses them into a
 * dictionary once, when the attribute is constructed. ErrorHelper finds the enum member's field,
 * fetches the attribute and picks the text for a language code. If nothing matches, it falls back
 * to a fixed English placeholder. ErrorData just carries a code, a message and a description.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CommonClasses.SystemErrors
{
    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizeMessageAttribute : Attribute
    {
        public Dictionary<string, string> Messages { get; }
        public LocalizeMessageAttribute(params string[] languageMessages)
        {
            Messages = ParseLocalizationData(languageMessages);
        }

        private Dictionary<string, string> ParseLocalizationData(string[] languageMessages)
        {
            var dictionary = new Dictionary<string, string>();

            foreach (var localizationString in languageMessages)
            {
                // "en='File not found'" splits into "en" and "'File not found'", stored as key en
                // and value File not found after trimming spaces and single quotes. An entry with
                // no '=' or with more than one, such as a value containing '=', is skipped. A
                // repeated key keeps the last value.
                var splitString = localizationString.Split('=');

                if (splitString.Length == 2)
                {
                    dictionary[splitString[0].Trim()] = splitString[1].Trim().Trim('\'');
                }
            }

            return dictionary;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizeSolutionAttribute : Attribute
    {
        public Dictionary<string, string> Solutions { get; }
        public LocalizeSolutionAttribute(params string[] languageSolutions)
        {
            Solutions = ParseLocalizationData(languageSolutions);
        }

        private Dictionary<string, string> ParseLocalizationData(string[] languageSolutions)
        {
            var dictionary = new Dictionary<string, string>();

            foreach (var localizationString in languageSolutions)
            {
                var splitString = localizationString.Split('=');

                if (splitString.Length == 2)
                {
                    dictionary[splitString[0].Trim()] = splitString[1].Trim().Trim('\'');
                }
            }

            return dictionary;
        }
    }

    public static class ErrorHelper
    {
        public static string GetLocalizedMessage(ErrorType errorCode, string languageCode)
        {
            var localizeAttribute = errorCode.GetAttribute<LocalizeMessageAttribute>();

            // Falls back when the member has no attribute, or has no text for that exact,
            // case-sensitive language code.
            return localizeAttribute != null && localizeAttribute.Messages.TryGetValue(languageCode, out var message)
                ? message
                : "Message not available";
        }

        public static string GetLocalizedSolution(ErrorType errorCode, string languageCode)
        {
            var localizeAttribute = errorCode.GetAttribute<LocalizeSolutionAttribute>();

            return localizeAttribute != null && localizeAttribute.Solutions.TryGetValue(languageCode, out var result)
                ? result
                : "Solution not available";
        }

        private static T? GetAttribute<T>(this Enum value) where T : Attribute
        {
            // Uses the member name from ToString. A value that is not a single named member, such
            // as an undefined number, finds no field and yields null.
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<T>();
        }
    }

    public static class ErrorTypeExtensions
    {
        public static int Code(this ErrorType errorType)
        {
            try
            {
                // Returns the underlying number of the enum member.
                return (int)errorType;
            }
            catch (System.Exception ex) { Serilog.Log.Fatal(ex.Message ); }
            return -1;
        }
    }

    public class ErrorData
    {
        /// <summary>
        /// 99999 stays as the code when none is set.
        /// </summary>
        public int Code { get; set; } = 99999;
        public string Message { get; set; } = String.Empty;
        public string Description { get; set; } = String.Empty;
    }
}
