/*
 * Lets Json.NET leave out properties marked with SkipForFileConfigAttribute when
 * FileSettingsContractResolver is the contract resolver, by filtering the property list that the
 * default resolver builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CommonClasses.Serialization
{
    public class SkipForFileConfigAttribute : Attribute
    { }

    /// <summary>
    /// Из настроечного файла не попадает проперти с аттрибутом '[SkipForFileConfig]'.
    /// </summary>
    public class FileSettingsContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization)
                .Where(p =>
                {
                    // Looks up the CLR property by its underlying name, ignoring case. Members
                    // with no matching public instance property, such as fields, are kept, and the
                    // attribute also counts when it is inherited.
                    var prop = type.GetProperty(p.UnderlyingName ?? p.PropertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    return prop == null || !prop.IsDefined(typeof(SkipForFileConfigAttribute), true);
                })
                .ToList();
        }
    } 
}
