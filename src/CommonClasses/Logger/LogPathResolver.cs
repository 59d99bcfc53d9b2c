/*
 * Builds log folders under a root directory, one folder per day and per category, and creates them
 * on disk as needed. The root is resolved the first time RootPath is read while it is empty. By
 * default it is a "logs" folder beside the application base directory, and it can be replaced
 * through the setter. GetCategoryPathByDate cleans the category into a short lowercase folder
 * name, then combines the root, the date and the category. If that folder cannot be created, it
 * returns the root instead.
 */
using System;
using System.IO;
using System.Reflection;

namespace CommonClasses.Logger
{
    /// <summary>
    /// Optimized static path resolver
    /// </summary>
    public static class LogPathResolver
    {
        private static readonly object _lock = new object();
        private static string _rootPath;

        private static int _maxLengCategoryName = 10;
        private static string _defaultLogPath = "logs";
        private static string _defaultCategory = "system";

        public static string RootPath
        {
            get
            {
                // The emptiness check and the default resolution run under the lock, so concurrent
                // first reads resolve the default one at a time; the setter does not take the
                // lock.
                lock (_lock)
                {
                    if (string.IsNullOrWhiteSpace(_rootPath))
                    {
                        _rootPath = ResolveDefaultPath();
                    }
                }
                return _rootPath;
            }
            set
            {
                _rootPath = value;
            }
        }

        private static string ResolveDefaultPath()
        {
            string baseDir;
            try
            {
                baseDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                // Used only when reading the base directory throws; it takes the folder that holds
                // the executing assembly instead.
                baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            var logsDir = Path.Combine(baseDir, _defaultLogPath);
            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
            }
            return logsDir;
        }

        private static string NormalizeCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
                return _defaultCategory;

            // Loại bỏ ký tự đặc biệt không hợp lệ
            foreach (char c in Path.GetInvalidFileNameChars())
                category = category.Replace(c, '_');

            // Chuyển thành chữ thường và giới hạn độ dài
            var normalized = category.Trim().ToLowerInvariant();

            // Truncates to 10 characters after trimming and lowercasing, e.g. "Payment Gateway"
            // becomes "payment ga" because spaces are valid file-name characters and are kept.
            if (normalized.Length > _maxLengCategoryName)
            {
                normalized = normalized.Substring(0, _maxLengCategoryName);
            }
            // A category that trims to nothing still falls back to "system".
            return string.IsNullOrWhiteSpace(normalized) ? _defaultCategory : normalized;
        }

        /// <summary>
        /// Hàm chính — trả về đường dẫn theo ngày + category
        /// </summary>
        public static string GetCategoryPathByDate(string category = null)
        {
            var normalizedCategory = NormalizeCategory(category);
            // Eight digits, year then month then day, taken from local time, so each day gets its
            // own folder.
            string dateFolder = DateTime.Now.ToString("yyyyMMdd");

            string finalPath = Path.Combine(RootPath, dateFolder, normalizedCategory);

            try
            {
                if (!Directory.Exists(finalPath))
                    Directory.CreateDirectory(finalPath);

                return finalPath;
            }
            catch
            {
                // Any failure while checking or creating the folder returns the root, which
                // RootPath may itself have just created as the default logs folder.
                return RootPath;
            }
        }
    }
}
