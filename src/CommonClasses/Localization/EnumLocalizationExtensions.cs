using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonClasses.Localization
{
    /// <summary>
    /// AllowMultiple permits one attribute per language on the same enum field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class LocalizedDescriptionAttribute : Attribute
    {
        public Language Language { get; }
        public string Description { get; }
        public string DescriptionAdditional { get; }

        public LocalizedDescriptionAttribute(Language language, string description, string additionalDescription = null)
        {
            // An empty description is refused so that the fallback chain in Description never
            // returns a blank string from an attribute.
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));

            Language = language;
            Description = description;
            DescriptionAdditional = additionalDescription;
        }
    }

    /// <summary>
    /// Extension methods to retrieve localized descriptions of enum values.
    /// </summary>
    public static class EnumLocalizationExtensions
    {
        // Cache: enum value -> (language -> LocalizedDescriptionAttribute)
        private static readonly Dictionary<Enum, IReadOnlyDictionary<Language, LocalizedDescriptionAttribute>> _cache
            = new Dictionary<Enum, IReadOnlyDictionary<Language, LocalizedDescriptionAttribute>>();

        /// <summary>
        /// Declarative default language for Description/DescriptionAdditional.
        /// If a translation is missing for this selector, the pipeline falls back to En.
        /// </summary>
        public static Language DefaultLanguage { get; set; } = Language.En;

        /// <summary>
        /// Retrieves all LocalizedDescriptionAttribute entries for a given enum value
        /// and returns a dictionary keyed by Language (unique per language).
        /// </summary>
        public static IReadOnlyDictionary<Language, LocalizedDescriptionAttribute> GetLocalizedAttributes(this Enum value)
        {
            // Check cache
            if (_cache.TryGetValue(value, out var cached))
                return cached;

            // Find the FieldInfo for the enum member
            var field = value.GetType().GetField(value.ToString(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // A value that is not a named member, such as an undefined number or combined flags,
            // gets an empty result. That result is not cached, so the lookup is repeated on every
            // call.
            if (field == null)
            {
                // Fallback: no attributes
                return new Dictionary<Language, LocalizedDescriptionAttribute>();
            }

            // Collect all LocalizedDescriptionAttribute instances
            var attrs = field
                .GetCustomAttributes(typeof(LocalizedDescriptionAttribute), inherit: false)
                .Cast<LocalizedDescriptionAttribute>();

            // Build dictionary: Language -> first attribute for that Language
            var dict = attrs
                .GroupBy(a => a.Language)
                .ToDictionary(g => g.Key, g => g.First());

            // Cache for future calls
            _cache[value] = dict;

            return dict;
        }

        /// <summary>
        /// Returns the description (translated) based on requested language with fallback:
        /// requested -> DefaultLanguage -> En -> any available -> value.ToString()
        /// </summary>
        public static string Description(this Enum value, Language lang = Language.En)
        {
            var dict = GetLocalizedAttributes(value);

            // 1) Requested language
            if (dict.TryGetValue(lang, out var req))
                return req.Description;

            // 2) Default from DefaultLanguage
            if (dict.TryGetValue(DefaultLanguage, out var def))
                return def.Description;

            // 3) English fallback
            if (dict.TryGetValue(Language.En, out var en))
                return en.Description;

            // 4) Any available
            var any = dict.Values.FirstOrDefault();
            // When no attribute exists at all, the member name is returned, so this never returns
            // null for a named member.
            return any?.Description ?? value.ToString();
        }

        /// <summary>
        /// Returns the additional description (if any) with the same language fallback pipeline.
        /// </summary>
        public static string DescriptionAdditional(this Enum value, Language lang = Language.En)
        {
            var dict = GetLocalizedAttributes(value);

            // A matching language returns its DescriptionAdditional even when it is null; the
            // chain does not go on to the next language to find a non-null value.
            if (dict.TryGetValue(lang, out var req))
                return req.DescriptionAdditional;

            if (dict.TryGetValue(DefaultLanguage, out var def))
                return def.DescriptionAdditional;

            if (dict.TryGetValue(Language.En, out var en))
                return en.DescriptionAdditional;

            // Returns null when the value has no attributes, unlike Description, which falls back
            // to the member name.
            return dict.Values.FirstOrDefault()?.DescriptionAdditional;
        }
    }
}
