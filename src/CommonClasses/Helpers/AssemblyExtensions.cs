/*
 * Lists an assembly's types without failing when some cannot be loaded: on a
 * ReflectionTypeLoadException it returns only the entries that did load and skips the nulls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommonClasses.Helpers
{
    public static class AssemblyExtensions
    {
        public static IEnumerable<System.Type> GetLoadableTypes(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Lọc ra Type null (kiểu không load được)
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
