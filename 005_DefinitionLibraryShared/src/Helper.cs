/*
 * Static utilities shared across the tool. They hold a service provider for creating HTTP clients
 * and load settings, converting an older single-client connection list into connection groups.
 * They also split GitHub, SharePoint and OneDrive links into their parts. Path builders return
 * relative content, metadata and documentation locations. OS detection is computed once and
 * cached, and removal messages are built and matched from one shared template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;

namespace DefinitionLibrary.Shared;
public static class Helper
{
    /// <summary>
    /// Must be assigned before CreateHttpClient is called; clients come from the IHttpClientFactory
    /// registered in it.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Any exception while resolving the factory or creating the client is caught and logged when a
    /// logger is given, and null is returned, so callers must handle a null client.
    /// </summary>
    public static HttpClient CreateHttpClient(IFileLogger logger)
    {
        HttpClient httpClient = null;

        try
        {
            httpClient = ServiceProvider.GetService<IHttpClientFactory>().CreateClient("DefinitionLibraryHttpClient");
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.Log("Unable to create client", ex);
        }

        return httpClient;
    }
    public static string CreateRepoUrl(string repoOwner, string repoName)
    {
        return $"https://github.com/{repoOwner}/{repoName}";
    }

    public static Tuple<string, string> ParseRepoUrl(this string repo)
    {
        string ownerSlashRepo = repo.ToLower()
                                    .Replace("https://github.com/", "");

        if (!string.IsNullOrEmpty(ownerSlashRepo))
        {
            var split = ownerSlashRepo.Split('/');
            var repoOwner = split.First();
            var repoName = split.Last();
            return new Tuple<string, string>(repoOwner, repoName);
        }

        return null;
    }

    /// <summary>
    /// Shared template so GenerateRemovalMessage and GetRemovalMessagePattern always agree on the
    /// wording.
    /// </summary>
    private const string RemovalMessageFormat = "Removing {0} as part of definition removal";

    /// <summary>
    /// Falls back to a fresh Settings when the file yields nothing, otherwise returns what was
    /// loaded after the in-memory conversion below; nothing is written back to disk here.
    /// </summary>
    public static Settings DeserialiseSettings()
    {
        var filePath = Path.Combine(Settings.AppDataFolder, Settings.SettingsFileName);
        var settings = filePath.DeserialiseSettingsFromFile();

        if (settings == null)
            return new Settings();

        // if we see older version of settings (without ConnectionGroups) populated, we will need to convert those setting to the newer format
        if (settings.Connections != null && settings.Connections.Any())
        {
            if (settings.ConnectionGroups == null || !settings.ConnectionGroups.Any())
            {
                if (!string.IsNullOrEmpty(settings.ClientId))
                {
                    if (settings.ConnectionGroups == null)
                        settings.ConnectionGroups = new List<ConnectionGroup>();

                    // Conversion runs only when Connections has entries, ConnectionGroups is empty
                    // and a ClientId exists: one group gets that ClientId and every connection
                    // URL, e.g. ClientId "abc" with two connections gives one group holding two
                    // Urls. The old Connections and ClientId stay in place.
                    var connGroup = new ConnectionGroup()
                    {
                        ClientId = settings.ClientId
                    };

                    foreach (var conn in settings.Connections)
                    {
                        if (connGroup.Urls == null)
                            connGroup.Urls = new List<string>();

                        connGroup.Urls.Add(conn.Url);
                    }

                    settings.ConnectionGroups.Add(connGroup);
                }
            }
        }

        return settings;
    }

    /// <summary>
    /// GitHub's API base URL (or the environment variable DEFINITIONLIBRARY_GITHUB_API_BASE_URL when set), used by every GitHub call; another value (a replacement of GitHub's API) serves raw content under /raw.
    /// </summary>
    public static string GitHubApiBaseUrl { get; set; } =
        Environment.GetEnvironmentVariable("DEFINITIONLIBRARY_GITHUB_API_BASE_URL") ?? "https://api.github.com";

    /// <summary>
    /// Gets a url that is used to fetch raw content from gh
    /// </summary>
    public static string GetRawContentUrl(string repoOwner, string repoName, string shaToRetrieve, string relativePath)
    {
        var rawBase = GitHubApiBaseUrl == "https://api.github.com" ? "https://raw.githubusercontent.com" : GitHubApiBaseUrl + "/raw";
        return $"{rawBase}/{repoOwner}/{repoName}/{shaToRetrieve}/{relativePath}";
    }

    public static bool TryParseSharePointUrl(this string url, out string organisation, out string[] pathSegmentsAfterSites)
    {
        organisation = null;
        pathSegmentsAfterSites = null;

        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return false;

        var hostParts = uri.Host.Split('.');
        if (hostParts.Length < 3 || !hostParts[1].Equals("sharepoint", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        organisation = hostParts[0];

        var pathSegments = uri.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (pathSegments.Length == 0)
            return false;

        // When the segment before an .aspx page passes the Eq check against "Forms", both are
        // dropped so the result ends at the folder holding them.
        if (pathSegments.Last().EndsWith(".aspx"))
        {
            // This URL is a document
            if (pathSegments.Length >= 2 && pathSegments[pathSegments.Length - 2].Eq("Forms"))
            {
                pathSegments = pathSegments.Take(pathSegments.Length - 2).ToArray();
            }
        }

        // Handle both "sites" (generic) and "teams" (Teams-specific)
        if (pathSegments[0].Equals("sites", StringComparison.OrdinalIgnoreCase) || pathSegments[0].Equals("teams", StringComparison.OrdinalIgnoreCase))
        {
            // Skip "sites" or "teams" and get the rest of the segments
            pathSegmentsAfterSites = pathSegments.Skip(1).ToArray();
        }
        else
        {
            pathSegmentsAfterSites = pathSegments;
        }

        return true;
    }

    public static bool TryParseOneDriveBusinessUrl(string url, out string organisation, out string[] pathSegmentsAfterRoot)
    {
        organisation = null;
        pathSegmentsAfterRoot = null;

        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return false;

        var hostParts = uri.Host.Split('.');
        if (hostParts.Length < 3 || !hostParts[1].Equals("sharepoint", StringComparison.OrdinalIgnoreCase))
            return false;

        // Remove '-my' suffix from organization if present
        if (hostParts[0].EndsWith("-my", StringComparison.OrdinalIgnoreCase))
            organisation = hostParts[0].Substring(0, hostParts[0].Length - 3);
        else
            organisation = hostParts[0];

        var pathSegments = uri.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (pathSegments.Length == 0)
            return false;

        // The segment after personal is skipped as well; a link that ends there fails because no
        // path is left.
        if (pathSegments[0].Equals("personal", StringComparison.OrdinalIgnoreCase))
        {
            pathSegmentsAfterRoot = pathSegments.Skip(2).ToArray();
            return pathSegmentsAfterRoot.Length > 0;
        }
        else
        {
            pathSegmentsAfterRoot = pathSegments;
            return true;
        }
    }

    /// <summary>
    /// Only onedrive.live.com hosts qualify. The query is split by hand on '&amp;' and '=' without
    /// URL-decoding, and key lookup is case-sensitive, so lower-case cid and id must both be
    /// present.
    /// </summary>
    public static bool TryParseOneDrivePersonalUrl(string url, out string cid, out string id)
    {
        cid = null;
        id = null;

        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return false;

        if (!uri.Host.Equals("onedrive.live.com", StringComparison.OrdinalIgnoreCase))
            return false;

        var queryParams = uri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries).Select(q => q.Split('=')).GroupBy(q => q[0]).ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1] : null);

        if (queryParams.TryGetValue("cid", out cid) && queryParams.TryGetValue("id", out id))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when FolderName returns null. With a slug and non-zero changeIncrement the
    /// number is zero-padded to three digits, e.g. slug "my-def" and 7 give folder/my-def.007.ext;
    /// with zero it is folder/my-def.ext; without a slug only the folder comes back.
    /// </summary>
    public static string RelPath_Content(ContentFormat cf, string slug = null, int changeIncrement = 0)
    {
        var folderName = cf.FolderName();

        if (folderName == null) return null;

        var ext = cf.Ext();

        if (changeIncrement != 0)
        {
            if (!string.IsNullOrEmpty(slug))
                return $"{folderName}/{slug}.{changeIncrement.ToString("D3")}.{ext}";
            else
                return folderName;
        }
        else
        {
            if (!string.IsNullOrEmpty(slug))
                return $"{folderName}/{slug}.{ext}";
            else
                return folderName;
        }
    }

    /// <summary>
    /// fileNameOnly matters only when a slug is given; without one the folder name "metadata" is
    /// returned.
    /// </summary>
    public static string RelPath_Txt(string slug = null, bool fileNameOnly = false)
    {
        if (!string.IsNullOrEmpty(slug) && fileNameOnly)
            return $"{slug}.metadata.txt";
        else if (!string.IsNullOrEmpty(slug))
            return $"metadata/{slug}.metadata.txt";
        else
            return "metadata";
    }

    public static string FolderName_Metadata => RelPath_Json();
    public static string FolderName_Documentation => RelPath_Md();

    public static string RelPath_Md(string slug = null)
    {
        if (!string.IsNullOrEmpty(slug))
            return $"documentation/{slug}.description.md";
        else
            return "documentation";
    }

    public static string RelPath_Json(string slug = null, bool fileNameOnly = false)
    {
        if (!string.IsNullOrEmpty(slug) && fileNameOnly)
            return $"{slug}.metadata.json";
        else if (!string.IsNullOrEmpty(slug))
            return $"metadata/{slug}.metadata.json";
        else
            return "metadata";
    }

    /// <summary>
    /// Cached platform; it stays null when none of Windows, macOS or Linux matches, so detection is
    /// repeated on each call.
    /// </summary>
    private static OSPlatform? osPlaform = null;
    private static OSPlatform? SetOSPlatform()
    {
        if (osPlaform == null)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                osPlaform = OSPlatform.Windows;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                osPlaform = OSPlatform.OSX;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                osPlaform = OSPlatform.Linux;
        }

        return osPlaform;
    }

    public static bool IsMacOS()
    {
        var os = SetOSPlatform();

        return os != null && os == OSPlatform.OSX;
    }

    public static bool IsWindows()
    {
        var os = SetOSPlatform();

        return os != null && os == OSPlatform.Windows;
    }

    public static long MB = 1024 * 1024;

    public static string MetaDataSectionDelimiter = "-";

    public static string GenerateRemovalMessage(string filePath)
    {
        return string.Format(RemovalMessageFormat, filePath);
    }

    /// <summary>
    /// Anchored at both ends and built from the escaped full message, so it matches only the exact
    /// message for that path, with characters such as '.' in the path matched literally.
    /// </summary>
    public static Regex GetRemovalMessagePattern(string filePath)
    {
        // Generate the fixed part of the message
        string fixedMessagePart = GenerateRemovalMessage(filePath);

        // Ensure special characters ONLY in the fixed part are escaped
        string escapedFixedMessagePart = Regex.Escape(fixedMessagePart);

        // Create the final regex pattern
        string pattern = @"^" + escapedFixedMessagePart + @"$";

        return new Regex(pattern);
    }
}
