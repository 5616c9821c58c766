/*
 * Decides whether two URL strings point to the same address by normalizing both into lowercase
 * strings and comparing them. Normalization strips trailing slashes from the path and rewrites the
 * query with decoded, merged and key-sorted parameters. Empty, malformed or relative input counts
 * as not equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DefinitionLibrary
{
    public class UrlComparer
    {
        public static bool AreUrlsEqual(string url1, string url2)
        {
            if (string.IsNullOrWhiteSpace(url1) || string.IsNullOrWhiteSpace(url2))
            {
                return false; // Handle invalid input
            }

            try
            {
                // Relative strings parse here, but reading Scheme or Host on a relative Uri throws
                // InvalidOperationException, which is caught below.
                Uri uri1 = new Uri(url1.Trim(), UriKind.RelativeOrAbsolute);
                Uri uri2 = new Uri(url2.Trim(), UriKind.RelativeOrAbsolute);

                return NormalizeUri(uri1) == NormalizeUri(uri2);
            }
            catch (UriFormatException)
            {
                return false; // Handle invalid URI format
            }
            catch (InvalidOperationException)
            {
                return false; // Handle relative URIs, which have no scheme or host
            }
        }

        private static string NormalizeUri(Uri uri)
        {
            // Standardize case, scheme, and host to lowercase
            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme.ToLowerInvariant(),
                Host = uri.Host.ToLowerInvariant(),
                Path = uri.AbsolutePath.TrimEnd('/'), // Remove trailing slashes
            };

            // Decode query parameters and sort them
            if (!string.IsNullOrEmpty(builder.Query))
            {
                builder.Query = NormalizeQuery(builder.Query);
            }

            // Lowercasing the whole string makes path, query and fragment case-insensitive as
            // well, not only scheme and host.
            return builder.Uri.ToString().ToLower();
        }

        private static string NormalizeQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return string.Empty;
            }

            // Remove the leading '?' if present
            if (query.StartsWith("?"))
            {
                // UriBuilder.Query returns the query with its leading '?', which is removed here
                // before splitting.
                query = query.Substring(1);
            }

            // Parse query parameters into a dictionary, ensuring unique keys
            Dictionary<string, string> queryParams = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(param =>
                {
                    // Splitting at the first '=' only keeps any later '=' inside the value; a
                    // parameter without '=' gets an empty value.
                    var pair = param.Split(new[] { '=' }, 2);
                    // Keys and values are decoded here and re-encoded on rebuild, so "a%20b" and
                    // "a+b" both end up as "a+b".
                    string key = WebUtility.UrlDecode(pair[0].Trim());
                    string value = pair.Length > 1 ? WebUtility.UrlDecode(pair[1].Trim()) : string.Empty;
                    // Keys that differ only in case are grouped, keeping the first spelling, and
                    // their values are joined with commas, so "a=1&A=2" becomes "a=1%2C2" after
                    // re-encoding.
                    return new { key, value };
                })
                .GroupBy(kvp => kvp.key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => string.Join(",", g.Select(kvp => kvp.value)), StringComparer.OrdinalIgnoreCase);

            // Sort and reconstruct the query string
            return string.Join("&", queryParams.OrderBy(kvp => kvp.Key).Select(kvp => WebUtility.UrlEncode(kvp.Key) + "=" + WebUtility.UrlEncode(kvp.Value)));
        }

    }

}
