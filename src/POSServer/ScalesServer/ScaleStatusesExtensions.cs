using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using CommonClasses.Devices.StatusesAttribute;

namespace POSServer.ScalesServer
{
    /// <summary>
    /// Code and texts of a ScaleStatuses member. A text is either plain or tagged by language,
    /// "[ua]=..."; the language is the tag without brackets.
    /// </summary>
    internal static class ScaleStatusesExtensions
    {
        public static int Code(this ScaleStatuses status) => (int)status;

        /// <summary>
        /// The [Description] text in the language asked for; null when the member has none.
        /// </summary>
        public static string Description(this ScaleStatuses status, string lang = "ua")
            => Localized(Field(status)?.GetCustomAttribute<DescriptionAttribute>()?.Description is string text ? new[] { text } : null, lang);

        /// <summary>
        /// The [DescriptionAdditional] text in the language asked for; null when the member has none.
        /// </summary>
        public static string DescriptionAdditional(this ScaleStatuses status, string lang = "ua")
            => Localized(Field(status)?.GetCustomAttribute<DescriptionAdditionalAttribute>()?.DescriptionsError, lang);

        private static FieldInfo Field(ScaleStatuses status) => typeof(ScaleStatuses).GetField(status.ToString());

        /// <summary>
        /// The text tagged with lang; else the first plain text.
        /// </summary>
        private static string Localized(string[] texts, string lang)
        {
            if (texts == null)
                return null;
            string tag = $"[{lang}]=";
            return texts.FirstOrDefault(t => t.StartsWith(tag, StringComparison.OrdinalIgnoreCase))?.Substring(tag.Length)
                ?? texts.FirstOrDefault(t => !t.StartsWith("["));
        }
    }
}
