#pragma warning disable IDE0028 // Simplify collection initialization

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// The class consist of all the extension methods.
    /// </summary>
    public static class Extensions
    {

        #region string extensions

        /// <summary>
        /// json string to any object.
        /// </summary>
        /// <typeparam name="T">Any object type</typeparam>
        /// <param name="json">Json string to deserialize</param>
        /// <returns>deserialized object</returns>
        public static T Deserialise<T>(this string json)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                return (T)ser.ReadObject(ms);
            }
        }

        /// <summary>
        /// http content to any object.
        /// </summary>
        /// <typeparam name="T">Any object type</typeparam>
        /// <param name="content">http content to deserialize</param>
        /// <returns>deserialized object</returns>
        public static async Task<T> Deserialise<T>(this HttpContent content)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            using (Stream stream = await content.ReadAsStreamAsync())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                return (T)ser.ReadObject(stream);
            }
        }

        /// <summary>
        /// Any object to json string.
        /// </summary>
        /// <typeparam name="T">Any object type</typeparam>
        /// <param name="obj">object to serialize</param>
        /// <returns>serialized json string</returns>
        public static string Serialise<T>(this T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true, EmitTypeInformation = EmitTypeInformation.Never });
                ser.WriteObject(ms, obj);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Converts a slug from slug format to spaced format
        /// </summary>
        /// <param name="slug">slug to convert</param>
        /// <returns>Spaced form of slug, where slug was only regular slug chars and spaces</returns>
        public static string FromSlug(this string slug)
        {
            return slug.Replace("_", " ");
        }

        /// <summary>
        /// True if regardless of case, this string equals the other.
        /// </summary>
        /// <param name="s1">First string</param>
        /// <param name="s2">Second string</param>
        /// <returns>True if regardless of case, this string equals the other.</returns>
        public static bool Eq(this string s1, string s2)
        {
            // Check for both being null.
            if (s1 == null && s2 == null)
                return true;

            // The other checks for being null, will fail the other being false when he's only null.
            if (s1 == null || s2 == null)
                return false;

            return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Converts a string to its slug form.
        /// </summary>
        /// <param name="s">A string which only has letters, numbers, dashes and spaces</param>
        /// <returns>A slug of the string. s.to_lower() where s[i] == IsAlphaNumOrDash(s[i]) where s[i] == ' ' == '_'.
        /// If null, an empty string is returned</returns>
        public static string ToSlug(this string s)
        {
            if (s == null || (s.Length == 1 && s[0] == ' '))
                return "";

            string r = "";
            for (int i = 0; i < s.Length; i++)
            {
                if (IsSlugable(s[i]))
                    r += s[i] == ' ' ? "_" : char.ToLower(s[i]).ToString();
            }
            return r;
        }

        /// <summary>
        /// True if the char is IsLetterOrDigit, a space or a dash.
        /// </summary>
        /// <param name="c">A character to check</param>
        /// <returns>True if IsLetterOrDigit(c) || c == ' ' || c == '-'</returns>
        public static bool IsSlugable(this char c)
        {
            return char.IsLetterOrDigit(c) || c == ' ' || c == '-';
        }

        /// <summary>
        /// Converts an IEnumerable to a ConcurrentDictionary.
        /// </summary>
        /// <typeparam name="U">Type param of IEnumerable and key of ConcurrentDictionary</typeparam>
        /// <param name="l">An IEnumerable to convert to a ConcurrentDictionary</param>
        /// <returns>A ConcurrentDictionary containing the values of l where the keys are ints from 0 to n, where n is (length of list) - 1.</returns>
        public static ConcurrentDictionary<int, U> ToConcurrentDictionary<U>(this IEnumerable<U> l)
        {
            List<U> ll = l.ToList();
            ConcurrentDictionary<int, U> d = new ConcurrentDictionary<int, U>();
            for (int i = 0; i < ll.Count; i++)
            {
                _ = d.TryAdd(i, ll[i]);
            }
            return d;
        }

        /// <summary>
        /// Calls string.Split(new[] { splitSubstring }, StringSplitOptions.RemoveEmptyEntries)
        /// </summary>
        /// <param name="toBeSplit">A string with a substring to split on</param>
        /// <param name="splitSubstring">The substring to split on</param>
        /// <returns>A string[] of split up substrings of toBeSplit</returns>
        public static string[] Split(this string toBeSplit, string splitSubstring)
        {
            return toBeSplit.Split(new[] { splitSubstring }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns a string in quotes.
        /// </summary>
        /// <param name="s">A sting to put inside quotes.</param>
        /// <returns>A version of itself wrapped in quotes.</returns>
        public static string InQuotes(this string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// Deserialises a settings file from it.
        /// </summary>
        /// <param name="filePath">The path to the settings file</param>
        /// <returns>A Settings deserialised from the folder, or null if the settings path did not exist..</returns>
        public static Settings DeserialiseSettingsFromFile(this string filePath)
        {
            if (!File.Exists(filePath))
                return null;
            return DeserialiseSettingsFromJson<Settings>(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Converts a string to a Settings object.
        /// </summary>
        /// <typeparam name="T">A type which inherits from settings.</typeparam>
        /// <param name="content">The JSON in a string to deserialise.</param>
        /// <returns>A Settings deserialised from the string, or default(T) on error.</returns>
        public static T DeserialiseSettingsFromJson<T>(this string content) where T : Settings
        {
            try
            {
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                T settings;
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                {
                    settings = (T)json.ReadObject(stream);
                }

                settings.NumConnectionsInLastFileRead = settings.Connections == null ? 0 : settings.Connections.Count();

                return (T)settings;
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Adds a key value pair to a dictionary. If the key is already present, it updates the value instead.
        /// </summary>
        /// <typeparam name="U"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="d"></param>
        /// <param name="k"></param>
        /// <param name="v"></param>
        /// <returns>true on success or if key IS the key for v, false on error if it's a different value for the same key.</returns>
        public static bool Upsert<U, V>(this Dictionary<U, V> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                    d[k] = v;
                else
                    d.Add(k, v);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of hashsets. uk may exist, but v does not.
        /// </summary>
        /// <typeparam name="U">Dictionary key type and HashSet type.</typeparam>
        /// <typeparam name="V">Dictionary value type.</typeparam>
        /// <param name="d">A dictionary to assert upon.</param>
        /// <param name="k">A key to add.</param>
        /// <param name="v">A value to add to the Hashset, for key k.</param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V>(this Dictionary<U, HashSet<V>> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                    d[k].Add(v);
                else
                    d.Add(k, new HashSet<V>() { v });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of lists. uk may exist, but v does not.
        /// </summary>
        /// <typeparam name="U"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="d"></param>
        /// <param name="k"></param>
        /// <param name="v"></param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V>(this Dictionary<U, List<V>> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                    d[k].Add(v);
                else
                    d.Add(k, new List<V>() { v });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of a dictionary.
        /// </summary>
        /// <typeparam name="U">First key type.</typeparam>
        /// <typeparam name="V">Second key type.</typeparam>
        /// <typeparam name="W">Value type type.</typeparam>
        /// <param name="d">A dictionary to assert upon.</param>
        /// <param name="k1">A key to add to the dictionary d.</param>
        /// <param name="k2">A key to add to the dictionary d[k1].</param>
        /// <param name="v">A value to add to the dictionary d[k1][k2].</param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V, W>(this Dictionary<U, Dictionary<V, W>> d, U k1, V k2, W v)
        {
            try
            {
                if (!d.ContainsKey(k1))
                    d.Add(k1, new Dictionary<V, W>());
                if (!d[k1].ContainsKey(k2))
                    d[k1][k2] = v;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a key value pair to a dictionary. If the key is already present, it updates the value instead.
        /// </summary>
        /// <typeparam name="U"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="d"></param>
        /// <param name="k"></param>
        /// <param name="v"></param>
        /// <returns>true on success or if key IS the key for v, false on error if it's a different value for the same key.</returns>
        public static bool Upsert<U, V>(this ConcurrentDictionary<U, V> d, U k, V v)
        {
            try
            {
                if (d.ContainsKey(k))
                    d[k] = v;
                else
                    if (!d.TryAdd(k, v))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a key value pair to a dictionary. If the key is already present, it updates the value instead.
        /// </summary>
        /// <typeparam name="U"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="d"></param>
        /// <param name="ks"></param>
        /// <param name="v"></param>
        /// <returns>true on success or if key IS the key for v, false on error if it's a different value for the same key.</returns>
        public static bool Upsert<U, V>(this ConcurrentDictionary<U, V> d, IEnumerable<U> ks, V v)
        {
            try
            {
                bool errored = false;
                foreach (U k in ks)
                {
                    if (d.ContainsKey(k))
                        d[k] = v;
                    else
                    if (!d.TryAdd(k, v))
                        errored = true;
                }
                return !errored;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts an item in a concurrentBag only if it's not already in the bag. Note, requires * lots of memory * as copies everything below key.
        /// </summary>
        /// <typeparam name="U">Type of objects in the bag.</typeparam>
        /// <param name="b">The bag to upsert.</param>
        /// <param name="v">The item to upsert.</param>
        public static bool Upsert<U>(this ConcurrentBag<U> b, U v)
        {
            try
            {
                if (!b.Contains(v))
                    b.Add(v);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of a dictionary of a List.
        /// </summary>
        /// <typeparam name="U">First key type.</typeparam>
        /// <typeparam name="V">Second key type.</typeparam>
        /// <typeparam name="W">Value type in List.</typeparam>
        /// <param name="d">A dictionary to assert upon.</param>
        /// <param name="u">A key to add.</param>
        /// <param name="v">A key to add.</param>
        /// <param name="w">A value to add to the List, for keys u and v.</param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V, W>(this Dictionary<U, Dictionary<V, List<W>>> d, U u, V v, W w)
        {
            if (u == null || v == null || w == null)
                return false;
            try
            {
                if (!d.ContainsKey(u))
                    d.Add(u, new Dictionary<V, List<W>>());
                if (!d[u].ContainsKey(v))
                    d[u].Add(v, new List<W>());
                if (!d[u][v].Contains(w))
                    d[u][v].Add(w);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of a dictionary of a List.
        /// </summary>
        /// <typeparam name="U">First key type.</typeparam>
        /// <typeparam name="V">Second key type.</typeparam>
        /// <typeparam name="W">Value type in List.</typeparam>
        /// <param name="d">A dictionary to assert upon.</param>
        /// <param name="u">A key to add.</param>
        /// <param name="v">A key to add.</param>
        /// <param name="wList">A value to add to the List, for keys u and v.</param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V, W>(this Dictionary<U, Dictionary<V, List<W>>> d, U u, V v, List<W> wList)
        {
            if (u == null || v == null || wList == null || !wList.Any())
                return false;
            try
            {
                if (!d.ContainsKey(u))
                    d.Add(u, new Dictionary<V, List<W>>());
                if (!d[u].ContainsKey(v))
                    d[u].Add(v, wList);
                else
                    d[u][v].AddRange(wList.Where(w => !d[u][v].Contains(w)).ToList());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts a key and a value in to a dictionary of a dictionary of a dictionary to List.
        /// </summary>
        /// <typeparam name="U">First key type.</typeparam>
        /// <typeparam name="V">Second key type.</typeparam>
        /// <typeparam name="W">Third key type.</typeparam>
        /// <typeparam name="X">Value type in List.</typeparam>
        /// <param name="d">A dictionary to assert upon.</param>
        /// <param name="u">A key to add.</param>
        /// <param name="v">A key to add.</param>
        /// <param name="w">A key to add.</param>
        /// <param name="x">A value to add to the List, for keys u, v and w.</param>
        /// <returns>True on success, false on exception.</returns>
        public static bool Upsert<U, V, W, X>(this Dictionary<U, Dictionary<V, Dictionary<W, List<X>>>> d, U u, V v, W w, X x)
        {
            try
            {
                if (!d.ContainsKey(u))
                    d.Add(u, new Dictionary<V, Dictionary<W, List<X>>>());
                if (!d[u].ContainsKey(v))
                    d[u].Add(v, new Dictionary<W, List<X>>());
                if (!d[u][v].ContainsKey(w))
                    d[u][v].Add(w, new List<X>());
                if (!d[u][v][w].Contains(x))
                    d[u][v][w].Add(x);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Equivalent to dictionary.ContainsKey(k1) && (d[k1].ContainsKey(k2)). Makes life simpler.
        /// </summary>
        /// <typeparam name="U">First key.</typeparam>
        /// <typeparam name="V">Second key.</typeparam>
        /// <typeparam name="W">Value type.</typeparam>
        /// <param name="d">Dictionary to search.</param>
        /// <param name="u">First key.</param>
        /// <param name="v">Second key.</param>
        /// <returns></returns>
        public static bool ContainsKeys<U, V, W>(this Dictionary<U, Dictionary<V, W>> d, U u, V v)
        {
            return d.ContainsKey(u) && d[u].ContainsKey(v);
        }

        /// <summary>
        /// Calculates the Git SHA1 from a byte[].
        /// 
        /// See stackoverflow.com/questions/552467/how-can-i-calculate-a-sha-1-hash-with-git
        /// </summary>
        /// <returns></returns>
        public static string CalculateGitSha1(this byte[] contentBytes)
        {
            byte[] header = Encoding.ASCII.GetBytes($"blob {contentBytes.Length}\0");

            using (SHA1 sha1 = SHA1.Create())
            {
                sha1.TransformBlock(header, 0, header.Length, header, 0);
                sha1.TransformFinalBlock(contentBytes, 0, contentBytes.Length);

                return BitConverter.ToString(sha1.Hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Calculates the Git SHA1 of the content, used for updating file versions.
        /// 
        /// See stackoverflow.com/questions/552467/how-can-i-calculate-a-sha-1-hash-with-git
        /// </summary>
        /// <param name="content">The string to calculate a SHA1 of.</param>
        /// <returns>A git SHA1 of content.</returns>
        public static string CalculateGitSha1(this string content)
        {
            byte[] contentBytes = Encoding.UTF8.GetBytes(content);
            byte[] header = Encoding.ASCII.GetBytes($"blob {contentBytes.Length}\0");

            using (SHA1 sha1 = SHA1.Create())
            {
                sha1.TransformBlock(header, 0, header.Length, header, 0);
                sha1.TransformFinalBlock(contentBytes, 0, contentBytes.Length);

                return BitConverter.ToString(sha1.Hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Returns whether a given path is a local path or a network drive/SMB share.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsLocalOrNetworkPath(this string path)
        {
            try
            {
                // Check if path is rooted (i.e., it points to a local disk).
                if (Path.IsPathRooted(path))
                    return true;

                // Check if path is a network path.
                if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsUnc)
                    return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns whether a given string is a valid URL.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool IsUrl(this string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Downloads a file from a URL and returns the bytes.
        /// </summary>
        /// <param name="url"></param>
        public static async Task<byte[]> DownloadFileFromUrlAsync(string url)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            using (HttpClient client = new HttpClient())
            {
                // Send a GET request to the URL
                HttpResponseMessage response = await client.GetAsync(url);

                // Check if the response status code is success
                response.EnsureSuccessStatusCode();

                // Read the response content and return it as a byte array
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        #endregion

        #region String MetaData

        /// <summary>
        /// Serialises a MetaData object to text.
        /// </summary>
        /// <param name="metaData">The MetaData to store as text.</param>
        /// <returns>A strings version of the MetaData</returns>
        public static string SerialiseMetaData(this MetaData metaData)
        {
            bool hasNested = metaData.Nested?.Count > 0;
            bool hasLineage = metaData.Lineage?.Count > 0;
            bool hasTags = metaData.Tags?.Count > 0;
            bool hasPlugins = metaData.Plugins?.Count > 0;

            List<string> lines = new() { $"{metaData.Name},{metaData.Version}",
                    $"{metaData.Clusterable},{metaData.Hopable}" };

            // OPTIONAL - Maintainer
            if (!string.IsNullOrEmpty(metaData.Maintainer))
                lines.Add(metaData.Maintainer);

            // OPTIONAL - NickName
            if (!string.IsNullOrEmpty(metaData.NickName))
            {
                lines.Add("C:");
                lines.Add(metaData.NickName);
            }

            // OPTIONAL - SHA1
            if (!string.IsNullOrEmpty(metaData.Sha1))
            {
                lines.Add("S:");
                lines.Add(metaData.Sha1);
            }

            // OPTIONAL - Author
            if (!string.IsNullOrEmpty(metaData.Author))
            {
                lines.Add("A:");
                lines.Add(metaData.Author);
            }

            // OPTIONAL - Nested
            if (hasNested)
            {
                lines.Add("N:");
                metaData.Nested.ForEach(snv => lines.Add(ConstructSNVLine(snv)));
            }

            // OPTIONAL - Lineage
            if (hasLineage)
            {
                lines.Add("L:");
                metaData.Lineage.ForEach(snv => lines.Add(ConstructSNVLine(snv)));
            }

            // OPTIONAL - Exporter
            if (metaData.OriginalHost != null)
            {
                lines.Add("O:");
                lines.Add(ConstructSNVLine(metaData.OriginalHost));
            }

            // OPTIONAL - Plugins
            if (hasPlugins)
            {
                lines.Add("P:");
                metaData.Plugins.ForEach(p => lines.Add(p.Name + "," + p.Version));
            }

            // OPTIONAL - Tags
            if (hasTags)
            {
                lines.Add("T:");
                lines.AddRange(metaData.Tags);
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string ConstructSNVLine(SlugNameVersion snv)
        {
            return $"{snv.Slug},{snv.Name},{snv.Version}";
        }

        /// <summary>
        /// Compares a specified value and a default value, if the user has specified something that is NOT the default, this function outputs it, else it outputs null and returns false.
        /// </summary>
        /// <param name="specified"></param>
        /// <param name="defaultStr"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool ChooseStr(string specified, string defaultStr, out string result)
        {
            result = null;

            if ((!string.IsNullOrEmpty(specified) && string.IsNullOrEmpty(defaultStr))
                || (!string.IsNullOrEmpty(specified) && !string.IsNullOrEmpty(defaultStr) && !specified.Eq(defaultStr)))
            {
                result = specified;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serialises a MetaData object to text.
        /// </summary>
        /// <param name="metaData">The MetaData to store as text.</param>
        /// <returns>A strings version of the MetaData</returns>
        public static string SerialiseMetaData_old(this MetaData metaData)
        {
            bool hasNested = metaData.Nested?.Count > 0;
            bool hasLineage = metaData.Lineage?.Count > 0;
            bool hasTags = metaData.Tags?.Count > 0;

            List<string> lines = new() { $"{metaData.Name},{metaData.Version}", metaData.Clusterable.ToString() };

            if (!string.IsNullOrEmpty(metaData.Maintainer))
                lines.Add(metaData.Maintainer);

            lines.Add(Helper.MetaDataSectionDelimiter);

            if (hasNested)
                metaData.Nested.ForEach(snv => lines.Add($"{snv.Slug},{snv.Name},{snv.Version}"));

            lines.Add(Helper.MetaDataSectionDelimiter);

            if (hasLineage)
                metaData.Lineage.ForEach(snv => lines.Add($"{snv.Slug},{snv.Name},{snv.Version}"));

            lines.Add(Helper.MetaDataSectionDelimiter);

            if (hasTags)
                lines.AddRange(metaData.Tags);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Deserialises a MetaData object from text.
        /// If Name, Version, or Nickname has been defaulted, it remains default).
        /// </summary>
        /// <param name="text">The text to deserialise to MetaData.</param>
        /// <returns>The MetaData strings in text, deserialised to MetaData. Or null. Element order is Name, Version, Clusterable (bool), Maintainers (optional), Nested (optional), Lineage (optional), Tags (optional), End.</returns>
        public static MetaData DeserialiseMetaData_GitHub(this string text, string repoOwner, string repoName, string slug, string author, IFileLogger logger = null)
        {
            MetaData metaData = null;
            try
            {
                metaData = new(slug, author)
                {
                    RepoOwner = repoOwner,
                    RepoName = repoName
                };

                if (!DeserialiseMetaData_CommonStart(metaData, text, out string[] lines, out int firstLineWithADelimiter))
                {
                    return null;
                }

                if (lines.Length == firstLineWithADelimiter)
                {
                    return metaData;
                }

                if (lines[firstLineWithADelimiter] == "-")
                {
                    DeserialiseMetaData_GitHub_v1(metaData, lines.Skip(firstLineWithADelimiter), null, null);
                }
                else
                {
                    string[] remainingLines = lines.Skip(firstLineWithADelimiter).ToArray();
                    GetMarkerInfo(remainingLines, out var markerIndices, out var markers);
                    DeserialiseMetaData_GitHub_v2(metaData, remainingLines, markerIndices, markers, repoOwner, repoName);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger?.Log("Error in deserialising meta data", ex, new object[] { "text", text, "repoOwner", repoOwner, "repoName", repoName, "author", author });
            }

            return metaData;
        }

        /// <summary>
        /// Deserialises a MetaData object from text.
        /// If Name, Version, or Nickname has been defaulted, it remains default).
        /// 
        /// This was written as an orphan function, as oppose to a chained function after the old deserialising function, to minimise the risk of breaking production code while it's being worked on.
        /// </summary>
        /// <param name="text">The text to deserialise to MetaData.</param>
        /// <returns>The MetaData strings in text, deserialised to MetaData. Or null. Element order is Name, Version, Clusterable (bool), Maintainers (optional), Nested (optional), Lineage (optional), Tags (optional), End.</returns>
        public static MetaData DeserialiseMetaData(this string text, string slug, string url, IFileLogger logger = null)
        {
            MetaData metaData = null;

            try
            {
                metaData = new(slug);

                if (!DeserialiseMetaData_CommonStart(metaData, text, out string[] lines, out int firstLineWithADelimiter))
                    return null;

                if (lines.Length == firstLineWithADelimiter)
                {
                    return metaData;
                }

                if (lines[firstLineWithADelimiter] == "-")
                {
                    DeserialiseMetaData_GitHub_v1(metaData, lines.Skip(firstLineWithADelimiter), null, null);
                }
                else
                {
                    string[] remainingLines = lines.Skip(firstLineWithADelimiter).ToArray();
                    GetMarkerInfo(remainingLines, out var markerIndices, out var markers);

                    if (markers.Contains(v3SHA1Marker) || markers.Contains("A"))
                    {
                        DeserialiseMetaData_v3(metaData, remainingLines, markerIndices, markers);
                    }
                    else
                    {
                        string repoOwner = null;
                        string repoName = null;
                        if (url.StartsWith("https://github.com"))
                        {
                            // Parse the github repo info from the URL
                            Tuple<string, string> info = Helper.ParseRepoUrl(url);
                            repoOwner = info.Item1;
                            repoName = info.Item2;
                        }
                        DeserialiseMetaData_GitHub_v2(metaData, remainingLines, markerIndices, markers, repoOwner, repoName);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error in deserialising meta data", ex, new object[] { "text", text });
                return null;
            }

            return metaData;
        }

        public static List<int> IndicesOf(this string input, char character)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input), "Input string cannot be null.");

            List<int> indices = new List<int>();

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == character)
                {
                    indices.Add(i);
                }
            }

            return indices;
        }

        public static Dictionary<V, U> Flip<U, V>(this Dictionary<U, V> arg)
        {
            Dictionary<V, U> result = new Dictionary<V, U>();
            foreach (KeyValuePair<U, V> kvp in arg)
            {
                result.Upsert(kvp.Value, kvp.Key);
            }

            return result;
        } 

        #region Deserialisation Helpers

        private static void GetMarkerInfo(string[] lines, out List<int> markerIndices, out List<string> markers)
        {
            markerIndices = new();
            markers = new();

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 2 && lines[i][1] == ':')
                {
                    markerIndices.Add(i);
                    markers.Add(lines[i][0].ToString());
                }
            }
        }

        private static bool DeserialiseMetaData_CommonStart(MetaData metaData, string text, out string[] lines, out int firstLineWithADelimiter)
        {
            firstLineWithADelimiter = 0;

            lines = text?.Replace("\r", "").Split("\n")?.Select(l => l.Trim())?.ToArray();
            if ((lines?.Length ?? 0) == 0)
                return false;

            string[] nameVersion = lines[0].Split(',').Select(v => v.Trim()).ToArray();

            bool hasVersion = int.TryParse(nameVersion[1], out int version);

            if (!hasVersion)
                return false;

            metaData.Name = nameVersion[0];
            metaData.Version = version;

            if (lines.Length == 1)
            {
                return true;
            }

            string[] clusterable_Hopable = lines[1].Split(',').Select(v => v.Trim()).ToArray();
            bool hasClusterable = bool.TryParse(clusterable_Hopable[0], out bool clusterable);
            if (hasClusterable)
                metaData.Clusterable = clusterable;
            if (clusterable_Hopable.Length > 1 && bool.TryParse(clusterable_Hopable[1], out bool hopable))
                metaData.Hopable = hopable;

            if (lines.Length == 2)
                return true;

            firstLineWithADelimiter = 2;
            if ((lines[2].Length != 2 || !lines[2].EndsWith(":") || lines[2].Length != 2) && !Eq(lines[2], Helper.MetaDataSectionDelimiter))
            {
                metaData.Maintainer = lines[2].Trim();
                firstLineWithADelimiter++;
            }

            return true;
        }

        private static void DeserialiseMetaData_GitHub_v1(this MetaData metaData, IEnumerable<string> linesArg, string repoOwnerDefault, string repoNameDefault)
        {
            string[] lines = linesArg.ToArray();
            List<int> sectionDelimiterIndices = new();

            // Divide up the sections.
            for (int i = 0; i < lines.Length; i++)
                if (Eq(lines[i], Helper.MetaDataSectionDelimiter))
                    sectionDelimiterIndices.Add(i);

            // OPTIONAL - Nested.
            if (sectionDelimiterIndices?.Count > 0 && lines.Length > sectionDelimiterIndices[0] + 1)
            {
                int startSectionIndex = sectionDelimiterIndices[0] + 1;
                int endSectionIndex = (sectionDelimiterIndices.Count == 1) ? lines.Length - 1 : sectionDelimiterIndices[1] - 1;

                CommonDeserialiseNested_GitHub_v2(metaData, lines, startSectionIndex, endSectionIndex, repoOwnerDefault, repoNameDefault);
            }

            // OPTIONAL - Lineage.
            if (sectionDelimiterIndices?.Count > 1 && lines.Length > sectionDelimiterIndices[1] + 1)
            {
                int startSectionIndex = sectionDelimiterIndices[1] + 1;
                int endSectionIndex = (sectionDelimiterIndices.Count == 2) ? lines.Length - 1 : sectionDelimiterIndices[2] - 1;

                CommonDeserialiseLineage_GitHub_v2(metaData, lines, startSectionIndex, endSectionIndex, repoOwnerDefault, repoNameDefault);
            }

            // OPTIONAL - Tags.
            if (sectionDelimiterIndices?.Count > 2 && lines.Length > sectionDelimiterIndices[2] + 1)
            {
                int endSectionIndex = lines.Length - 1;
                metaData.Tags = lines.Skip(sectionDelimiterIndices[2] + 1).Take(endSectionIndex - sectionDelimiterIndices[2]).ToList();
            }
        }

        private static void DeserialiseMetaData_GitHub_v2(MetaData metaData, string[] lines, List<int> markerIndices, List<string> markers, string repoOwnerDefault, string repoNameDefault)
        {
            List<int> rangesStartI = markerIndices
                .Select(i => i + 1).ToList();
            List<int> rangesEndI = rangesStartI.Skip(1)
                .Select(i => i - 1).ToList();
            rangesEndI.Add(lines.Length - 1);

            string rootUrl = Helper.CreateRepoUrl(repoOwnerDefault, repoNameDefault);

            for (int i = 0; i < markerIndices.Count; i++)
            {
                if (markers[i] == "N")
                    CommonDeserialiseNested_GitHub_v2(metaData, lines, rangesStartI[i], rangesEndI[i], repoOwnerDefault, repoNameDefault);
                else if (markers[i] == "L")
                    CommonDeserialiseLineage_GitHub_v2(metaData, lines, rangesStartI[i], rangesEndI[i], repoOwnerDefault, repoNameDefault);
                else if (markers[i] == "T")
                {
                    metaData.Tags = lines.Skip(rangesStartI[i]).Take(rangesEndI[i] - rangesStartI[i] + 1).ToList();
                }
                else if (markers[i] == "C")
                {
                    metaData.NickName = lines[rangesStartI[i]]?.Trim();
                }
                else if (markers[i] == "O")
                {
                    if (lines[rangesStartI[i]].Any())
                    {
                        string[] split = lines[rangesStartI[i]].Split(',');

                        if (split.Length >= 3 && int.TryParse(split[2], out int version))
                        {
                            string host;
                            if (split.Length >= 4 && split[3].IsUrl())
                            {
                                host = split[3];
                            }
                            else
                            {
                                string repoOwner = (split.Length >= 4 && !string.IsNullOrEmpty(split[3])) ? split[3] : repoOwnerDefault;
                                string repoName = (split.Length >= 5 && !string.IsNullOrEmpty(split[4])) ? split[4] : repoNameDefault;
                                Helper.CreateRepoUrl(repoOwner, repoName);
                            }

                            metaData.OriginalHost = new SlugNameVersion(split[1], split[0], version);
                        }
                    }
                }
                else if (markers[i] == "P")
                {
                    if (metaData.Plugins == null)
                        metaData.Plugins = new List<NameVersion>();
                    for (int ii = rangesStartI[i]; ii <= rangesEndI[i]; ii++)
                    {
                        string[] split = lines[ii].Split(',');
                        if (split.Length == 2)
                            metaData.Plugins.Add(new NameVersion(split[0], split[1]));
                    }
                }
            }
        }

        private static void DeserialiseMetaData_v3(MetaData metaData, string[] lines, List<int> markerIndices, List<string> markers)
        {
            List<int> rangesStartI = markerIndices.Select(i => i + 1).ToList();
            List<int> rangesEndI = rangesStartI.Skip(1).Select(i => i - 1).ToList();
            rangesEndI.Add(lines.Length - 1);

            for (int i = 0; i < markerIndices.Count; i++)
            {
                if (markers[i] == "N")
                    CommonDeserialiseNested_v3(metaData, lines, rangesStartI[i], rangesEndI[i]);
                else if (markers[i] == "L")
                    CommonDeserialiseLineage_v3(metaData, lines, rangesStartI[i], rangesEndI[i]);
                else if (markers[i] == "T")
                {
                    metaData.Tags = lines.Skip(rangesStartI[i]).Take(rangesEndI[i] - rangesStartI[i] + 1).ToList();
                }
                else if (markers[i] == "C")
                {
                    metaData.NickName = lines[rangesStartI[i]]?.Trim();
                }
                else if (markers[i] == "S")
                {
                    metaData.Sha1 = lines[rangesStartI[i]]?.Trim();
                }
                else if (markers[i] == "A")
                {
                    metaData.Author = lines[rangesStartI[i]]?.Trim();
                }
                else if (markers[i] == "O")
                {
                    if (lines[rangesStartI[i]].Any())
                    {
                        string[] split = lines[rangesStartI[i]].Split(',');

                        if (split.Length >= 3 && int.TryParse(split[2], out int version))
                        {
                            metaData.OriginalHost = new SlugNameVersion(split[1], split[0], version);
                        }
                    }
                }
                else if (markers[i] == "P")
                {
                    if (metaData.Plugins == null)
                        metaData.Plugins = new List<NameVersion>();
                    for (int ii = rangesStartI[i]; ii <= rangesEndI[i]; ii++)
                    {
                        string[] split = lines[ii].Split(',');
                        if (split.Length == 2)
                            metaData.Plugins.Add(new NameVersion(split[0], split[1]));
                    }
                }
            }
        }

        private static void CommonDeserialiseNested_GitHub_v2(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex, string repoOwnerDefault, string repoNameDefault)
        {
            for (int i = startSectionIndex; i <= endSectionIndex; i++)
            {
                string[] split = lines[i].Split(',');
                if (split.Length < 3 || !int.TryParse(split[2], out int version))
                    break;
                if (metaData.Nested == null)
                    metaData.Nested = new List<SlugNameVersion>();

                string rootUrl;
                if (split.Length >= 4 && split[3].StartsWith("https://github.com"))
                {
                    rootUrl = split[3];
                }
                else
                {
                    string repoOwner = (split.Length >= 4) ? split[3] : repoOwnerDefault;
                    string repoName = (split.Length >= 5) ? split[4] : repoNameDefault;
                    rootUrl = Helper.CreateRepoUrl(repoOwner, repoName);
                }

                metaData.Nested.Add(new SlugNameVersion(split[1], split[0], version));
            }
        }

        private static void CommonDeserialiseLineage_GitHub_v2(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex, string repoOwnerDefault, string repoNameDefault)
        {
            for (int i = startSectionIndex; i <= endSectionIndex; i++)
            {
                string[] split = lines[i].Split(',');
                if (split.Length < 3 || !int.TryParse(split[2], out int version))
                    break;
                if (metaData.Lineage == null)
                    metaData.Lineage = new List<SlugNameVersion>();

                if (split.Length >= 4 && !string.IsNullOrEmpty(split[3]))
                {
                    string repoOwner = split[3];
                }
                if (split.Length >= 5 && !string.IsNullOrEmpty(split[4]))
                {
                    string repoName = split[4];
                }

                metaData.Lineage.Add(new SlugNameVersion(split[1], split[0], version));
            }
        }

        private static void CommonDeserialiseNested_v3(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex)
        {
            for (int i = startSectionIndex; i <= endSectionIndex; i++)
            {
                string[] split = lines[i].Split(',');
                if (split.Length < 3 || !int.TryParse(split[2], out int version))
                    break;
                if (metaData.Nested == null)
                    metaData.Nested = new List<SlugNameVersion>();

                if (split.Length >= 4)
                {
                    string repoOwner = split[3];
                }
                if (split.Length >= 5)
                {
                    string repoName = split[4];
                }

                metaData.Nested.Add(new SlugNameVersion(split[1], split[0], version));
            }
        }

        private static void CommonDeserialiseLineage_v3(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex)
        {
            for (int i = startSectionIndex; i <= endSectionIndex; i++)
            {
                string[] split = lines[i].Split(',');
                if (split.Length < 3 || !int.TryParse(split[2], out int version))
                    break;
                if (metaData.Lineage == null)
                    metaData.Lineage = new List<SlugNameVersion>();

                if (split.Length >= 4 && !string.IsNullOrEmpty(split[3]))
                {
                    string repoOwner = split[3];
                }
                if (split.Length >= 5 && !string.IsNullOrEmpty(split[4]))
                {
                    string repoName = split[4];
                }

                metaData.Lineage.Add(new SlugNameVersion(split[1], split[0], version));
            }
        }

        #endregion

        #endregion

        private const string v3SHA1Marker = "S";

        /// <summary>
        /// Convert a string to a T value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static bool ParseValue<T>(this string input, out T v)
        {
            v = default(T);

            try
            {
                if (typeof(T) == typeof(bool) && bool.TryParse(input, out bool b))
                {
                    v = (T)(object)b;
                    return true;
                }
                else if (typeof(T) == typeof(string))
                {
                    v = (T)(object)input;
                    return true;
                }
                else if (typeof(T) == typeof(int) && int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    v = (T)(object)i;
                    return true;
                }
                else if (typeof(T) == typeof(double) && double.TryParse(input, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
                {
                    v = (T)(object)d;
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static string CompressJsonToBase64(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }

                byte[] compressedData = ms.ToArray();
                return Convert.ToBase64String(compressedData);
            }
        }

        public static string DecompressBase64ToJson(string base64)
        {
            byte[] compressedData = Convert.FromBase64String(base64);

            using (MemoryStream ms = new MemoryStream(compressedData))
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        public static string ToStr(this ContentFormat language) 
        {
            if (language == ContentFormat.CSharp)
                return "C#";
            if (language == ContentFormat.IronPython)
                return "IronPython";
            if (language == ContentFormat.Python3)
                return "Python 3";
            if (language == ContentFormat.Unknown)
                return "Unknown";
            return "Definition";
        }

        public static string FolderName(this ContentFormat language)
        {
            if (language == ContentFormat.Definition)
                return "gh";
            if (language == ContentFormat.CSharp)
                return "cs";
            if (language == ContentFormat.IronPython)
                return "py2";
            if (language == ContentFormat.Python3)
                return "py3";
            return null;
        }

        public static ContentFormat ToContentFormat(this string folder)
        {
            if (folder.Eq("gh"))
                return ContentFormat.Definition;
            if (folder.Eq("cs"))
                return ContentFormat.CSharp;
            if (folder.Eq("py2"))
                return ContentFormat.IronPython;
            if (folder.Eq("py3"))
                return ContentFormat.Python3;
            return ContentFormat.Unknown;
        }

        public static string Ext(this ContentFormat language)
        {
            if (language == ContentFormat.CSharp)
                return "cs";
            if (language == ContentFormat.IronPython || language == ContentFormat.Python3)
                return "py";
            if (language == ContentFormat.Unknown)
                return "Unknown";
            return "gh";
        }
    }
}
