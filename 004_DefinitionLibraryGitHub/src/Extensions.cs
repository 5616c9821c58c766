using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DefinitionLibrary.GitHub
{
    public static class Extensions
    {
        internal static T DeserialiseGraphQlResponse<T>(this string json)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
                };

                return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(ms);
            }
        }

        public static string websiteInStringPattern = @"\bhttps?://[^\s.]+(?:\.[^\s.]+)+";

        public static string ExtractWebsite(this string input)
        {
            Regex websiteRegex = new Regex(websiteInStringPattern, RegexOptions.IgnoreCase);
            Match website = websiteRegex.Match(input);
            
            if (!website.Success || string.IsNullOrEmpty(website.Value)) return null;

            return website.Value;
        }

        /// <summary>
        /// User needs to use the github Documentation website to build up a query 
        /// which should be entered into the parameter in the format;
        /// "organization(login:\"ucum-org\") { websiteUrl name repository(name:\"ucum-lhc\") { 
        /// ref(qualifiedName: \"master\") { linear_history @include(if:$includeOid) {pageInfo { hasNextPage endCursor} 
        /// nodes { author { user {login},date },"
        /// Looking at the full query you will see that 
        ///     the first line starts with a '{' and the reset of the query (shown in this comment). 
        /// Because of this C#'s multiline comment '@' sign does not work
        /// </summary>
        /// <param name="query"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        internal static async Task<GitHubGraphQlReturnData> GetGraphQlQueryResponse(this string query, string accessToken)
        {
            GitHubGraphQlReturnData retData = new GitHubGraphQlReturnData
            {
                Success = false,
                StatusCode = null
            };

            try
            {
                query = query.Trim().Replace("\r", "").Replace("\n", "");

                if (!query.StartsWith("{"))
                    query = "{" + query + "}";

                retData.RequestQueryJson = "{\"query\":\"query " + query + "\"}";

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "test");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", accessToken);
                    client.BaseAddress = new Uri(Shared.Helper.GitHubApiBaseUrl + "/graphql");

                    using (HttpResponseMessage response = await client.PostAsync("",
                        new StringContent(retData.RequestQueryJson, Encoding.UTF8, "application/json")))
                    {
                        retData.Success = response.IsSuccessStatusCode;
                        retData.StatusCode = response.StatusCode;
                        retData.ResponseJson = await GetResponseContent(response);
                    }
                }
            }
            catch (Exception e)
            {
                retData.Exception = e;
            }

            return retData;
        }

        private static async Task<string> GetResponseContent(this HttpResponseMessage response)
        {
            string responseBody = null;

            try
            {
                responseBody = await response.Content.ReadAsStringAsync();
            }
            catch { }

            return responseBody;
        }

        /// <summary>Groups consecutive items based on key selector.</summary>
        /// <typeparam name="TSource">Type of items in the source collection.</typeparam>
        /// <typeparam name="TKey">Type of key to compare items.</typeparam>
        /// <param name="source">The sequence of items.</param>
        /// <param name="keySelector">Selects a key to compare for each item.</param>
        /// <returns>
        /// Returns a sequence of IGrouping represting sequences of items based on keySelector.
        /// Each grouping represents a consecutive sequence of items with the same key.
        /// </returns>
        internal static IEnumerable<IGrouping<TKey, TSource>> GroupConsecutiveBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            using (var iterator = source.GetEnumerator())
            {
                if (!iterator.MoveNext())
                    yield break;

                var previousKey = keySelector(iterator.Current);
                var elements = new List<TSource> { iterator.Current };
                while (iterator.MoveNext())
                {
                    var elementKey = keySelector(iterator.Current);
                    if (EqualityComparer<TKey>.Default.Equals(previousKey, elementKey))
                    {
                        elements.Add(iterator.Current);
                    }
                    else
                    {
                        yield return new ConsecutiveGrouping<TKey, TSource>(previousKey, elements);
                        previousKey = elementKey;
                        elements = new List<TSource> {iterator.Current};
                    }
                }

                // Don't forget to return the last group!
                yield return new ConsecutiveGrouping<TKey, TSource>(previousKey, elements);
            }
        }

        /// <summary>Class for holding consecutive grouping</summary>
        /// <typeparam name="TKey">Type of grouping key.</typeparam>
        /// <typeparam name="TElement">Type of items in the grouping.</typeparam>
        private class ConsecutiveGrouping<TKey, TElement> : IGrouping<TKey, TElement>
        {
            private readonly List<TElement> _elements;

            public ConsecutiveGrouping(TKey key, List<TElement> elements)
            {
                Key = key;
                _elements = elements;
            }

            public TKey Key { get; }

            public IEnumerator<TElement> GetEnumerator()
            {
                return _elements.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

    }
}
