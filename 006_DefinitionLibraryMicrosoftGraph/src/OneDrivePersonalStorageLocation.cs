/*
 * A folder in a personal OneDrive.
 */
using DefinitionLibrary.Shared;
using System;
using System.Threading.Tasks;

namespace DefinitionLibrary.MicrosoftGraph
{
    public class OneDrivePersonalStorageLocation : MicrosoftGraphStorageLocation
    {
        public static string RemoteLocationType = "OneDrive";

        public OneDrivePersonalStorageLocation(MicrosoftGraphAuthenticationContextMultiTenantPersonal authContext, string url,
            bool urlIsResolvedAlready, IFileLogger logger, string pluginVersion)
            : base(authContext, url, urlIsResolvedAlready, logger, pluginVersion) { }

        public override string LocationType => RemoteLocationType;

        public static string ToUrl(string cid, string id) => $"https://onedrive.live.com/?cid={cid}&id={id}";

        /// <summary>
        /// https://onedrive.live.com/?cid={drive id}&amp;id={item id}: that item of that drive. Other links
        /// (https://1drv.ms/f/s!...) resolve through Graph's shares; resolved, the URL takes the cid/id form.
        /// </summary>
        private protected override Task<GraphItem> FindFolder(string url) =>
            Helper.TryParseOneDrivePersonalUrl(url, out var cid, out var id)
                ? authContext.Get<GraphItem>($"/drives/{Esc(cid)}/items/{Esc(id)}")
                : FindShared(url);

        private protected override string CanonicalUrl(GraphItem folder) => ToUrl(folder.ParentReference.DriveId, folder.Id);

        private static string Esc(string s) => Uri.EscapeDataString(Uri.UnescapeDataString(s));
    }
}
