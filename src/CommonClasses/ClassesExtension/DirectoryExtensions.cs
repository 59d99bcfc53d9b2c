/*
 * Extension methods on DirectoryInfo that check for or create a directory, creating missing
 * parents first, and check whether a directory tree holds an expected set of files by relative
 * path and MD5. DirectoryCompare hashes the files under the root, skipping those in folders whose
 * path mentions logs, update or backup. It then subtracts the found set from the expected list
 * with FileDataComparer, and what remains is returned as missing or changed. The string-path
 * overload builds the expected list from another directory the same way and delegates to the array
 * overload.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CommonClasses.ClassesExtension
{
    internal static class DirectoryExtensions
    {
        public static bool DirectoryExists(this DirectoryInfo directoryInfo)
        {
            return directoryInfo.Exists;
        }
            
        /// <summary>
        /// Creates the directory only when it is missing and needCreate is true; returns whether it
        /// exists afterwards, or false if creation was refused.
        /// </summary>
        public static bool DirectoryExists(this DirectoryInfo directoryInfo, bool needCreate)
        {
            var flag = directoryInfo.Exists;
            if (!flag & needCreate)
                flag = directoryInfo.CreateDirectory();
            return flag;
        }
            
        /// <summary>
        /// Creates missing ancestors first by recursing up the Parent chain, so a refusal anywhere
        /// up the chain returns false. A parent with the ReadOnly attribute yields false without
        /// trying; an IOException from Create is rethrown with the full path in its message.
        /// </summary>
        public static bool CreateDirectory(this DirectoryInfo directoryInfo)
        {
            if (directoryInfo.Parent is { Exists: false } && !directoryInfo.Parent.CreateDirectory())
                return false;
            try
            {
                if (directoryInfo.Parent is not null && (System.IO.File.GetAttributes(directoryInfo.Parent.FullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    return false;
                directoryInfo.Create();
            }
            catch (IOException ex)
            {
                throw new IOException("Failed to create directory " + directoryInfo.FullName + ".", ex);
            }
            return true;
        }

        /// <summary>
        /// Returns true when every entry in filesToCompare has a file at the same relative path
        /// under this directory with the same MD5; fileData receives the entries that do not, such
        /// as a file that was never copied or one whose content differs. The caller's FileData
        /// objects are rewritten in place.
        /// </summary>
        public static bool DirectoryCompare(this DirectoryInfo directoryInfo,FileData[] filesToCompare,out FileData[] fileData)
        {
            fileData = null;
            string rootDirectory = directoryInfo.FullName;
            List<string> excludedDirectories = new List<string> { "logs", "update", "backup" };
            var result =  directoryInfo.GetFiles("*", SearchOption.AllDirectories)
                .Where(file => !excludedDirectories.Any(excludedDir => 
                    file.DirectoryName.Replace(rootDirectory,"").ToLower().Contains(excludedDir.ToLower())))
                .Select(file => GetRelativeFileData(rootDirectory, file.FullName))
                .ToArray();
            // Нормализуем пути в filesToCompare (заменяем / и \ на Path.DirectorySeparatorChar)
            foreach (var fileToCompare in filesToCompare)
            {
                // Expected paths may use either slash; converting both to the platform separator
                // lets them match paths produced by GetRelativeFileData.
                fileToCompare.file = fileToCompare.file
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);

                // Замена server.json на server_new.json
                if (fileToCompare.file.Contains("server.json"))
                {
                    // An expected server.json is checked against server_new.json on disk instead.
                    fileToCompare.file = fileToCompare.file.Replace("server.json", "server_new.json");
                }
            }

            // Except keeps only expected entries with no equal found file, and also drops
            // duplicates among them.
            fileData = filesToCompare.Except(result, new FileDataComparer()).ToArray();
                
            return fileData.Length==0;
        }

        private static FileData GetRelativeFileData(string root,string filename)
        {
            FileData fileData = new FileData();
            // Strips the root prefix and then the leading separator, e.g. root C:\app and file
            // C:\app\cfg\a.json give cfg\a.json.
            fileData.file = filename.Replace(root, "").TrimStart(Path.DirectorySeparatorChar);
            fileData.md5 = FileExtensions.GetMD5HashFromFile(filename);
            return fileData;
        }

        /// <summary>
        /// Scanning pathToCompare the same way produces the expected list, and this directory is
        /// then checked against it, so fileData lists files of pathToCompare that are absent or
        /// different here.
        /// </summary>
        public static bool DirectoryCompare(this DirectoryInfo directoryInfo, string pathToCompare,out FileData[] fileData)
        {
            List<string> excludedDirectories = new List<string> { "logs", "update", "backup" };

            var directory = new DirectoryInfo(pathToCompare);

            var result =  directory.GetFiles("*", SearchOption.AllDirectories)
                .Where(file => !excludedDirectories.Any(excludedDir => 
                    file.DirectoryName.Replace(pathToCompare,"").ToLower().Contains(excludedDir.ToLower())))
                .Select(file => GetRelativeFileData(pathToCompare, file.FullName));
            return  directoryInfo.DirectoryCompare(result.ToArray(), out fileData);
        }
    }
    public class FileData
    {
        /// <summary>
        /// Holds the path (relative to the compared root, or a full path when built by
        /// FileExtensions) and a lowercase hex MD5; both default to empty.
        /// </summary>
        public string file = string.Empty;
        public string md5 = string.Empty;
    }

    public class FileDataComparer : IEqualityComparer<FileData>
    {
        public bool Equals(FileData x, FileData y)
        {
            // A null on either side never counts as equal, not even to another null.
            if (x == null || y == null)
                return false;

            // Нормализуем пути
            string normalizedXPath = Path.GetFullPath(x.file);
            // GetFullPath resolves relative paths against the process's current directory, so both
            // sides get the same base; the hashes must then match exactly, case included.
            string normalizedYPath = Path.GetFullPath(y.file);

            return normalizedXPath == normalizedYPath && x.md5.Equals(y.md5);
        }

        public int GetHashCode(FileData obj)
        {
            return (obj.file, obj.md5).GetHashCode();
        }
    }
}
