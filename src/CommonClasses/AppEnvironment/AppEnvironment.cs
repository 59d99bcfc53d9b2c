/*
 * Keeps a process-wide registry of environment components, keyed by each component's EnvType with
 * case ignored, so registering a second component under the same key replaces the first.
 * Components enter through the Register overloads and are looked up by key or by exact runtime
 * type. Their ArgKey-marked properties are listed as help text, and all of them are serialized
 * together into one JSON string. All state lives in static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace CommonClasses.AppEnvironment
{
    public static class AppEnvironment
    {
        /// <summary>
        /// Key comparison ignores case, so "App_Info" and "app_info" address the same slot.
        /// </summary>
        private static readonly Dictionary<string, IAppEnvironment> _components = new Dictionary<string, IAppEnvironment>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the JSON built by the first GetDataJSON call; it is filled once and then returned
        /// as is.
        /// </summary>
        private static string _cachedComponentsToJson = null;
        /// <summary>
        /// Exposes the live dictionary itself, so callers such as the builder enumerate the current
        /// registrations.
        /// </summary>
        public static Dictionary<string, IAppEnvironment> Components => _components;
        /// <summary>
        /// Creates the component through its parameterless constructor and stores it under its own
        /// EnvType, replacing any component already held under that key.
        /// </summary>
        public static void Register<T>() where T : IAppEnvironment, new()
        {
            var component = new T();
            _components[component.EnvType] = component;
        }
        /// <summary>
        /// Stores an instance built by the caller; null is rejected before EnvType is read.
        /// </summary>
        public static void Register<T>(T component) where T : class, IAppEnvironment
        {
            if (component == null)
                throw new ArgumentNullException(nameof(component));

            _components[component.EnvType] = component;
        }
        /// <summary>
        /// Removing a key that is absent does nothing.
        /// </summary>
        public static void Unregister(string name)
        {
            _components.Remove(name);
        }
        public static T Get<T>() where T : class, IAppEnvironment
        {
            // Matches on the exact runtime type, so a subclass of T is not found; with several
            // instances of T the first in enumeration order wins.
            IAppEnvironment service = _components.FirstOrDefault(s => s.Value.GetType() == typeof(T)).Value;
            if (service != null)
                return service as T;

            throw new KeyNotFoundException($"Component '{typeof(T)}' not found");
        }
        public static T Get<T>(string name) where T : class, IAppEnvironment
        {
            // If the key exists but holds another type, the as cast makes this return null rather
            // than throw.
            if (_components.TryGetValue(name, out var service))
                return service as T;

            throw new KeyNotFoundException($"Component '{name}' not found");
        }
        public static bool TryGet<T>(string name, out T result) where T : class, IAppEnvironment
        {
            if (_components.TryGetValue(name, out var service) && service is T env)
            {
                result = env;
                return true;
            }

            result = null;
            return false;
        }
        /// <summary>
        /// Each public instance property carrying ArgKey yields one line: the key padded to 15
        /// characters, then the description if there is one, e.g. "--help" padded with spaces, then
        /// a space and "Show help information".
        /// </summary>
        private static List<string> GetHelpEntries(Type type)
        {
            var helpEntries = new List<string>();

            foreach (var propInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = propInfo.GetCustomAttribute<ArgAttribute.ArgKeyAttribute>();

                if (attr != null)
                {
                    string helpText = string.IsNullOrEmpty(attr.Description)
                        ? $"{attr.Name,-15}"
                        : $"{attr.Name,-15} {attr.Description}";

                    helpEntries.Add(helpText);
                }
            }

            return helpEntries;
        }
        /// <summary>
        /// Joins the help lines of all registered components, one per line, in dictionary
        /// enumeration order.
        /// </summary>
        public static string GenerateHelp()
        {
            var helpEntries = new List<string>();

            foreach (var component in _components)
            {
                var type = component.Value.GetType();

                helpEntries.AddRange(GetHelpEntries(type));
            }

            return string.Join(Environment.NewLine, helpEntries);
        }
        public static string GetDataJSON()
        {
            // The cache is built only while empty, so components registered or changed after the
            // first call do not appear in later results.
            if (string.IsNullOrWhiteSpace(_cachedComponentsToJson))
            {
                Dictionary<string, object> _componentsJson = new Dictionary<string, object>();

                foreach (var pair in _components)
                {
                    // Values go into an object-typed dictionary so the serializer writes each
                    // component's runtime properties, not only the interface members.
                    _componentsJson[pair.Key] = pair.Value;
                }

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = null
                };

                // The map is wrapped by Result.Ok before serializing; a null naming policy keeps
                // the names given by JsonPropertyName, or the property names themselves.
                _cachedComponentsToJson = JsonSerializer.Serialize(Result.Ok(_componentsJson), jsonOptions);
            }

            return _cachedComponentsToJson;
        }
    }
}
