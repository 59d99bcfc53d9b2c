/*
 * Implements IStringLocalizer over flat JSON files named Localization.POSServer.<culture>.json. At
 * construction it scans the Localization folder under the application base directory to learn
 * which cultures have a file. setLang may switch the current culture only to one of those, and
 * lookups for any other culture yield nothing. Every lookup reopens the current file and streams
 * through its tokens instead of caching them. Missing keys fall back to the key itself or to a
 * value the caller supplies.
 */
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace POSServer.Localization
{
    internal class Localization : IStringLocalizer
    {
        private readonly JsonSerializer _serializer = new JsonSerializer();
        /// <summary>
        /// Starts as uk-UA without checking the scanned list. If no file for it was found, every
        /// lookup reports not found until setLang picks a discovered culture.
        /// </summary>
        private string lang = "uk-UA";
        private ArrayList languages = new ArrayList();

        public Localization()
        {
            Initialize();
        }

        public IStringLocalizer WithCulture(CultureInfo culture)
        {
            return this;
        }

        public LocalizedString this[string name]
        {
            get
            {
                string val = GetString(name);
                // A found value is returned with ResourceNotFound false. Otherwise the key itself
                // becomes the value: a missing "Title" yields Value "Title" with ResourceNotFound
                // true.
                return new LocalizedString(name, val ?? name, val is null);
            }
        }

        public LocalizedString this[string name, string value]
        {
            get
            {
                LocalizedString val = this[name];
                // Returns the caller's value only when the key is missing; a found translation
                // wins over it. A call with one extra string argument binds here rather than to
                // the params overload.
                return val.ResourceNotFound ? new LocalizedString(name, value) : val;
            }
        }

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                LocalizedString format = this[name];
                // Found values are used as composite format strings, so a translation "{0} items"
                // with argument 3 gives "3 items". A missing key is returned unformatted, with
                // ResourceNotFound set.
                return format.ResourceNotFound ? format : new LocalizedString(name, string.Format(format.Value, arguments), false);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            if (!string.IsNullOrWhiteSpace(lang))
            {
                if (!getLanguages().Contains(lang))
                    yield break;

                // The path is relative to the current directory, and the file is opened without an
                // existence check, so a missing file throws once the sequence is enumerated.
                // Nothing is read before that, since this is an iterator.
                string filename = $@"{@"Localization\Localization.POSServer."}{lang}.json";

                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader sReader = new StreamReader(fs))
                    {
                        using (JsonTextReader reader = new JsonTextReader(sReader))
                        {
                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonToken.PropertyName)
                                {
                                    string propertyName = (string)(reader.Value);
                                    reader.Read();
                                    string val = _serializer.Deserialize<string>(reader);
                                    yield return new LocalizedString(propertyName, val);
                                }
                            }
                        }
                    }
                }
            }
        }

        private string GetString(string key)
        {
            if (string.IsNullOrWhiteSpace(lang))
                return null;
            if (!getLanguages().Contains(lang))
                return null;

            string filename = $@"{@"Localization\Localization.POSServer."}{lang}.json";
            string val = null;
            if (File.Exists(Path.GetFullPath(filename)))
                val = GetValueFromJSON(key, Path.GetFullPath(filename));

            return val;

        }
        /// <summary>
        /// Получает иннформацию о конкретном параметре
        /// </summary>
        /// <param name="propertyName">Имя параметра в фале</param>
        /// <param name="fname">файл в котором есть параметр</param>
        /// <returns></returns>
        private string GetValueFromJSON(string propertyName, string fname)
        {
            if (string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(fname))
                return null;


            using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader sReader = new StreamReader(fs))
                {
                    using (JsonTextReader reader = new JsonTextReader(sReader))
                    {
                        while (reader.Read())
                        {
                            // Matches the first property with that name anywhere in the file,
                            // nested or not, then reads the token after it as a string. If no
                            // property matches, null is returned.
                            if (reader.TokenType == JsonToken.PropertyName && (string)(reader.Value) == propertyName)
                            {
                                // move to value
                                reader.Read();
                                return _serializer.Deserialize<string>(reader);
                            }
                        }
                        return null;


                    }
                }

            }
        }
        private void Initialize()
        {
            languages.Clear();
            try
            {
                // Any error while listing the folder, such as a missing directory, is swallowed
                // and leaves the list empty. setLang then refuses every culture, and lookups
                // return not found.
                string[] entries = System.IO.Directory.GetFileSystemEntries(AppDomain.CurrentDomain.BaseDirectory + @"\Localization");
                foreach (string entry in entries)
                {
                    string patternLocal = $"Localization.POSServer.[a-zA-Z-]*.json";
                    System.Text.RegularExpressions.Regex reLocal = new System.Text.RegularExpressions.Regex(patternLocal);
                    if (reLocal.IsMatch(entry))
                    {
                        // The prefix is stripped from the file name without extension, so
                        // Localization.POSServer.uk-UA.json gives uk-UA. The regex is unanchored
                        // and its dots match any character, so it accepts any entry path that
                        // contains such a name.
                        string lang_l = Path.GetFileNameWithoutExtension(entry).Replace($"Localization.POSServer.", string.Empty);
                        languages.Add(lang_l);
                    }
                }
            }
            catch
            {

            }

        }


        public ArrayList getLanguages()
        {
            return this.languages;
        }


        /// <summary>
        /// Returns false and keeps the current culture for blank input or for a culture without a
        /// discovered file. Matching is exact and case-sensitive, since ArrayList.Contains compares
        /// strings by ordinal equality.
        /// </summary>
        public bool setLang(string _lang)
        {
            bool res = false;
            if (string.IsNullOrWhiteSpace(_lang))
                return res;
            if (!getLanguages().Contains(_lang))
                return res;

            lang = _lang;

            return true;
        }




        public string getText(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}
