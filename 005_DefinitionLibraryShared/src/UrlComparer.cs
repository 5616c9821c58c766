using System;
using System.Linq;
using System.Net;

namespace DefinitionLibrary.Shared
{
    public class UrlComparer
    {
        public static bool AreUrlsEqual(string url1, string url2)
        {
            // Null or blank input is never equal to anything, not even another blank string.
            if (string.IsNullOrWhiteSpace(url1) || string.IsNullOrWhiteSpace(url2)) return false;
            url1 = url1.Trim();
            url2 = url2.Trim();

            try
            {
                // RelativeOrAbsolute lets relative strings parse here; malformed strings raise
                // UriFormatException, caught below.
                Uri uri1 = new Uri(url1, UriKind.RelativeOrAbsolute);
                Uri uri2 = new Uri(url2, UriKind.RelativeOrAbsolute);
                // A relative Uri makes UriBuilder throw InvalidOperationException, which the catch
                // below treats as unequal.
                return NormalizeUri(uri1) == NormalizeUri(uri2);
            }
            catch (UriFormatException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static string NormalizeUri(Uri uri)
        {
            UriBuilder builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme.ToLowerInvariant(),
                Host = uri.Host.ToLowerInvariant(),
                Path = uri.AbsolutePath.TrimEnd('/')
            };

            // Only a non-empty query is rewritten; the getter includes the leading ?, which
            // NormalizeQuery strips.
            if (!string.IsNullOrEmpty(builder.Query))
            {
                builder.Query = NormalizeQuery(builder.Query);
            }

            return builder.Uri.ToString().ToLower();
        }

        private static string NormalizeQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return string.Empty;

            if (query.StartsWith("?")) query = query.Substring(1);

            var sortedParams = query
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(param =>
                {
                    // Splitting on the first = only keeps any later = inside the value; a
                    // parameter without = gets an empty value, so ?a and ?a= normalize alike.
                    var parts = param.Split(new[] { '=' }, 2);
                    var key = WebUtility.UrlDecode(parts[0].Trim());
                    var value = parts.Length > 1 ? WebUtility.UrlDecode(parts[1].Trim()) : string.Empty;
                    return new { Key = key, Value = value };
                })
                .ToList()
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => $"{WebUtility.UrlEncode(kvp.Key)}={WebUtility.UrlEncode(kvp.Value)}");

            return string.Join("&", sortedParams);
        }
    }
}
