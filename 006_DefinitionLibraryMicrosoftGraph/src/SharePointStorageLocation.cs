/*
 * A folder in a SharePoint site's document library.
 */
using DefinitionLibrary.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DefinitionLibrary.MicrosoftGraph
{
    public class SharePointStorageLocation : MicrosoftGraphStorageLocation
    {
        public static string RemoteLocationType = "SharePoint";

        public SharePointStorageLocation(MicrosoftGraphAuthenticationContextMultiTenantPersonal authContext, string url,
            bool urlIsResolvedAlready, IFileLogger logger, string pluginVersion)
            : base(authContext, url, urlIsResolvedAlready, logger, pluginVersion) { }

        public override string LocationType => RemoteLocationType;
        public override bool IsOrganisationOwnershipType => true;

        /// <summary>
        /// https://{org}.sharepoint.com/{sites|teams}/{site}/{library}/{folder...} (a trailing Forms/*.aspx page
        /// is dropped): the site's document library whose URL ends in {library}, and the folder path in it.
        /// </summary>
        private protected override Task<GraphItem> FindFolder(string url)
        {
            if (!url.TryParseSharePointUrl(out var org, out var segments) || segments.Length < 2)
                return FindShared(url);

            var parts = segments.Select(Uri.UnescapeDataString).ToArray();
            var siteKind = new Uri(url).Segments[1].Trim('/');
            return FindInSite($"{org}.sharepoint.com", $"/{siteKind}/{parts[0]}", parts[1], parts.Skip(2));
        }
    }
}
