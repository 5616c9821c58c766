/*
 * A folder in a OneDrive for work or school.
 */
using DefinitionLibrary.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DefinitionLibrary.MicrosoftGraph
{
    public class OneDriveBusinessStorageLocation : MicrosoftGraphStorageLocation
    {
        public static string RemoteLocationType = "OneDrive (business)";

        public OneDriveBusinessStorageLocation(MicrosoftGraphAuthenticationContextMultiTenantPersonal authContext, string url,
            bool urlIsResolvedAlready, IFileLogger logger, string pluginVersion)
            : base(authContext, url, urlIsResolvedAlready, logger, pluginVersion) { }

        public override string LocationType => RemoteLocationType;

        /// <summary>
        /// https://{org}-my.sharepoint.com/personal/{user}/{library}/{folder...}: the library of that user's
        /// OneDrive site and the folder path in it. Other links (sharing links such as
        /// https://{org}-my.sharepoint.com/:f:/g/personal/...) resolve through Graph's shares.
        /// </summary>
        private protected override Task<GraphItem> FindFolder(string url)
        {
            var uriSegments = new Uri(url).Segments;
            if (!Helper.TryParseOneDriveBusinessUrl(url, out var org, out var segments) || !uriSegments[1].Eq("personal/"))
                return FindShared(url);

            var parts = segments.Select(Uri.UnescapeDataString).ToArray();
            var user = Uri.UnescapeDataString(uriSegments[2].Trim('/'));
            return FindInSite($"{org}-my.sharepoint.com", $"/personal/{user}", parts[0], parts.Skip(1));
        }
    }
}
