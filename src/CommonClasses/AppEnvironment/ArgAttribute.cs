/*
 * Declares the attribute that marks a launch-option property with its command-line key, help text,
 * whether the key takes a value, and an optional default value.
 */
using System;

namespace CommonClasses.AppEnvironment
{
    public static class ArgAttribute
    {
        /// <summary>
        /// Command-line key of a launch option.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class ArgKeyAttribute : Attribute
        {
            public string Name { get; }
            public string Description { get; }
            public bool HasValue { get; }
            public string DefaultValue { get; }

            /// <summary>
            /// defaultValue may be left out, and then DefaultValue stays null.
            /// </summary>
            public ArgKeyAttribute(string name, string description, bool hasValue, string defaultValue = null)
            {
                Name = name;
                Description = description;
                HasValue = hasValue;
                DefaultValue = defaultValue;
            }
        }
    }
}
