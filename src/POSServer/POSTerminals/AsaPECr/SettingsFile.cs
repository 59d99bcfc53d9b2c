using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// Reads and writes the files the library takes (terminal config, operation file) as
    /// "Key=Value" lines, the same form the library answers in (CommandBlock.getResponse). Each
    /// nested group of settings follows under a "[Name]" line. A null value is not written, so it
    /// stays null when the file is read back.
    /// </summary>
    internal static class SettingsFile
    {
        public static string Save(object settings, string path)
        {
            var lines = new List<string>();
            var groups = new List<PropertyInfo>();
            foreach (var property in settings.GetType().GetProperties())
            {
                object value = property.GetValue(settings);
                if (value == null)
                    continue;
                if (property.PropertyType == typeof(string) || property.PropertyType.IsValueType)
                    lines.Add($"{property.Name}={Convert.ToString(value, CultureInfo.InvariantCulture)}");
                else
                    groups.Add(property);
            }
            foreach (var group in groups)
            {
                object value = group.GetValue(settings);
                lines.Add($"[{group.Name}]");
                foreach (var property in group.PropertyType.GetProperties())
                {
                    if (property.GetValue(value) is object item)
                        lines.Add($"{property.Name}={Convert.ToString(item, CultureInfo.InvariantCulture)}");
                }
            }
            File.WriteAllLines(path, lines);
            return path;
        }

        public static T Load<T>(string path) where T : new()
        {
            T settings = new T();
            object target = settings;
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    // A group the type does not have is skipped up to the next "[Name]" line.
                    var group = typeof(T).GetProperty(text.Substring(1, text.Length - 2).Trim());
                    target = group == null ? null : Activator.CreateInstance(group.PropertyType);
                    group?.SetValue(settings, target);
                    continue;
                }
                int split = text.IndexOf('=');
                var property = split > 0 ? target?.GetType().GetProperty(text.Substring(0, split).Trim()) : null;
                if (property == null)
                    continue;
                string value = text.Substring(split + 1).Trim();
                property.SetValue(target, property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, value, true)
                    : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            return settings;
        }
    }
}
