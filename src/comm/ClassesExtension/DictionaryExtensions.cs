/*
 * A typed lookup that gives a value and true only when the key is non-empty, present, and holds a
 * value of type T.
 */
using System.Collections.Generic;

namespace comm.ClassesExtension
{
    internal static class DictionaryExtensions
    {
        internal static bool GetKeyValue<T>(this Dictionary<string, object> dict, string key, out T value)
        {
            value = default(T);
            if (string.IsNullOrEmpty(key)) return false;

            // A stored null fails the type test, so it returns false with default T.
            if (dict.TryGetValue(key, out object md) && md is T obj)
            {
                value = obj;
                return true;
            }
            else return false;
        }
    }

}
