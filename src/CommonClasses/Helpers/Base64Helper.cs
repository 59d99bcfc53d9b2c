using System;
using System.Text;

namespace CommonClasses.Helpers
{
    public static class Base64Helper
    {
        /// <summary>
        /// Decodes Base64 text to the UTF-8 string it carries.
        /// </summary>
        public static string Base64ToString(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
