/*
 * Computes MD5 hashes of files as 32-character lowercase hex with no separators, the form
 * DirectoryExtensions stores in FileData and compares by ordinal string equality.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CommonClasses.ClassesExtension
{
    public static class FileExtensions
    {
        /// <summary>
        /// Возвращает строку md5 хэша файла
        /// </summary>
        /// <returns>Возвращает строку md5 хэша файла</returns>
        public static string GetMD5HashFromFile(string filename)
        {
            // A missing file yields null rather than an exception, so a comparison against it sees
            // a null md5.
            if (!File.Exists(filename)) return null;
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename)) 
                {
                    return BitConverter.ToString(md5.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                }
            }
        }
        
        /// <summary>
        /// Builds one FileData per input file, in input order, holding the full path (not a
        /// relative one) and the hash from the single-file overload, including its null for missing
        /// files.
        /// </summary>
        public static FileData[] GetMD5HashFromFile(FileInfo[] files)
        {
            List<FileData> result = new List<FileData>();
            using (var md5 = MD5.Create())
            {
                foreach (FileInfo file in files)
                {
                    result.Add(new FileData
                    {
                        file = file.FullName,
                        md5 = GetMD5HashFromFile(file.FullName)
                    });
                }
            }
            return result.ToArray();
        }
    }
}
