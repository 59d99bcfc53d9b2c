/*
 * Array reads that return a fallback instead of throwing when the index is at or past the end,
 * e.g. index 3 of a 3-item array.
 */
namespace CommonClasses.ClassesExtension
{
    public static class ArrayExtensions
    {
        public static T GetValueOrDefault<T>(this T[] arr, int index, T defaultValue)
        {
            if (arr.Length > index)
                return arr[index];
            return defaultValue;
        }

        public static T GetValueOrDefault<T>(this T[] arr, int index)
        {
            if (arr.Length > index)
                return arr[index];
            return default(T);
        }
    }
}
