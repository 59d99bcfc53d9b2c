/*
 * Declares two field attributes that only hold data. LocalizedDescriptionAttribute can appear
 * several times on one field, each time pairing a Language with a text.
 * DescriptionAdditionalAttribute may appear once per field, is not inherited, and keeps the
 * strings it was given as an array.
 */
using System;

namespace CommonClasses.Devices.StatusesAttribute
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class LocalizedDescriptionAttribute : Attribute
    {
        public Language Language { get; }
        public string Description { get; }

        public LocalizedDescriptionAttribute(Language language, string description)
        {
            Language = language;
            Description = description;
        }
    }


    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    sealed class DescriptionAdditionalAttribute : Attribute
    {
        public string[] DescriptionsError { get; }

        public DescriptionAdditionalAttribute(params string[] descriptionsError)
        {
            this.DescriptionsError = descriptionsError;
        }
    }
}
