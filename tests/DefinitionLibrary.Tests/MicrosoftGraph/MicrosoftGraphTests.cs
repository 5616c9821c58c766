// The SharePoint / OneDrive part against the Microsoft Graph replacement (stubs/MicrosoftGraphServer), which the fixture starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using Microsoft.Extensions.DependencyInjection;
using MicrosoftGraphServer;
using Xunit;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// One instance is built per test class through IClassFixture, so every test in
    /// MicrosoftGraphTests shares this server, its drives and the signed-in context. The
    /// constructor starts the server, points the Graph settings at it, builds a personal drive, a
    /// business drive and a document library with their folders, then signs in once. Dispose resets
    /// every context that is still authenticated before it disposes the server.
    /// </summary>
    public class GraphServerFixture : IDisposable
    {
        public GraphServer Server { get; } = new GraphServer();
        /// <summary>
        /// LaunchBrowser is set to this list's Add, so no browser opens and each page a context
        /// would show is recorded in order; the sign-in test reads the last one.
        /// </summary>
        public List<string> OpenedPages { get; } = new List<string>();
        /// <summary>
        /// Folder ids returned by AddFolder; the tests turn them into URLs with Server.WebUrl and
        /// compare those with LocationId.
        /// </summary>
        public string PersonalFolder, PersonalRoot, BusinessFolder, LibraryFolder, LibraryRoot;
        /// <summary>
        /// The context that every location made by Location() is bound to.
        /// </summary>
        public MicrosoftGraphAuthenticationContextMultiTenantPersonal SignedIn;
        /// <summary>
        /// Each context made by NewContext, kept so Dispose can reset those left authenticated.
        /// </summary>
        readonly List<MicrosoftGraphAuthenticationContextMultiTenantPersonal> contexts = new();

        public GraphServerFixture()
        {
            // The service provider with the HttpClient factory is set on the shared Helper before
            // the server starts or any context is built.
            Shared.Helper.ServiceProvider = new ServiceCollection().AddHttpClient().BuildServiceProvider();
            // Start comes before BaseUrl is read. These settings are static, so they apply to
            // every context in the process.
            Server.Start();
            MicrosoftGraphSettings.GraphBaseUrl = Server.BaseUrl + "/v1.0";
            MicrosoftGraphSettings.SignInBaseUrl = Server.BaseUrl;
            // The method group is assigned to the delegate, so each URL a context launches is
            // added to OpenedPages.
            MicrosoftGraphAuthenticationContextMultiTenantPersonal.LaunchBrowser = OpenedPages.Add;

            // The same id reappears as the cid in the onedrive.live.com case and in the ToUrl call
            // of the discovery test.
            var personal = Server.AddPersonalDrive("C0FFEE1234");
            // An empty path gives the drive's root folder.
            PersonalRoot = Server.AddFolder(personal, "");
            PersonalFolder = Server.AddFolder(personal, "Grasshopper/Definitions");
            // A site on a "-my.sharepoint.com" host, which Location() sends to
            // OneDriveBusinessStorageLocation.
            var my = Server.AddSite("contoso-my.sharepoint.com", "/personal/jo_contoso_com", "Jo Bloggs");
            // Its label is later checked as "Documents/Definitions", the drive name followed by
            // this folder path.
            BusinessFolder = Server.AddFolder(Server.AddDrive(my, "Documents", "Documents", "business"), "Definitions");
            // The test URLs for this library carry "Shared%20Documents", while the drive's other
            // name is "Documents".
            var library = Server.AddDrive(Server.AddSite("contoso.sharepoint.com", "/sites/design", "Design"), "Documents", "Shared Documents");
            LibraryRoot = Server.AddFolder(library, "");
            LibraryFolder = Server.AddFolder(library, "Team Definitions");

            // No login is given and the client id is new, so no saved token is found and the next
            // call has to run the interactive sign-in against the server. The constructor cannot
            // await, so both calls are blocked on with Wait.
            SignedIn = NewContext(null);
            SignedIn.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            SignedIn.GetAndSaveNewTokenToFile().Wait();
        }

        // As RemoteStorageManager.CreateAuthenticationContext creates it; a client id of its own keeps the token file apart.
        public MicrosoftGraphAuthenticationContextMultiTenantPersonal NewContext(string login, string clientId = null)
        {
            // A new client id per call gives each context its own token file, unless the caller
            // passes one, as the sign-in test does to share a file across sessions.
            var context = new MicrosoftGraphAuthenticationContextMultiTenantPersonal(clientId ?? "test-" + Guid.NewGuid().ToString("N"),
                null, _ => new List<string>(), () => IntPtr.Zero, null, login);
            contexts.Add(context);
            return context;
        }

        // As RemoteStorageManager.CreateLocation creates it.
        public IRemoteStorageLocation Location(string url, bool urlIsResolvedAlready = true) =>
            url.Contains("onedrive.live.com") || url.Contains("1drv.ms") ? new OneDrivePersonalStorageLocation(SignedIn, url, urlIsResolvedAlready, null, "1.0")
            : url.Contains("-my.sharepoint.com") ? new OneDriveBusinessStorageLocation(SignedIn, url, urlIsResolvedAlready, null, "1.0")
            : new SharePointStorageLocation(SignedIn, url, urlIsResolvedAlready, null, "1.0");

        public void Dispose()
        {
            // Only contexts in the Authenticated state are reset, and this runs while the server
            // is still up.
            foreach (var c in contexts.Where(c => c.State == AuthState.Authenticated))
                c.ResetAuth().Wait();
            Server.Dispose();
        }
    }

    /// <summary>
    /// The fixture is shared, so server content persists between tests; the publish test removes
    /// what it adds.
    /// </summary>
    public class MicrosoftGraphTests : IClassFixture<GraphServerFixture>
    {
        readonly GraphServerFixture f;
        public MicrosoftGraphTests(GraphServerFixture f) { this.f = f; }

        [Fact]
        public async Task ADefinitionPublishedTwiceToAPersonalOneDriveIsListedReadAndRemoved()
        {
            // The folder's own web URL, so the location is taken as resolved already.
            var location = f.Location(f.Server.WebUrl(f.PersonalFolder));
            byte[] v1 = Encoding.UTF8.GetBytes("first"), v2 = Encoding.UTF8.GetBytes("second");

            // The first version carries the description markdown and a timestamp a minute earlier;
            // its Version is left at the default, which comes back as revision 1.
            var first = await location.Publish(_ => v1, new MetaData("My Def", "jo", true, false, ContentFormat.Definition) { DateTimeUtc = DateTime.UtcNow.AddMinutes(-1) }, "# My Def");
            var second = await location.Publish(_ => v2, new MetaData("My Def", "jo", true, false, ContentFormat.Definition) { Version = 2, DateTimeUtc = DateTime.UtcNow });
            Assert.Equal((true, 1, true, 2), (first.Success, first.Revision.Version, second.Success, second.Revision.Version));

            // The listing has one entry per slug, at its newest version. "My Def" becomes
            // "my_def", and the maintainer is the server's signed-in login rather than the "jo"
            // passed in.
            var listed = Assert.Single(await location.GetMetaData());
            Assert.Equal(("my_def", 2, f.Server.UserLogin), (listed.Slug, listed.Version, listed.Maintainer));
            // Both versions stay in the history, oldest first.
            Assert.Equal(new[] { 1, 2 }, (await location.GetMetaDataHistory("my_def", ContentFormat.Definition)).Select(m => m.Version));
            // Version 1's bytes are still served after version 2 is published.
            Assert.Equal(v1, await location.GetDefinitionContents("my_def", 1));
            // The second publish passed no markdown, and the first one's description is still
            // returned.
            Assert.Equal("# My Def", await location.GetDescriptionMarkdown("my_def"));
            // Comparing the bytes of v1 with stored version 1 reports no change, and VersionDiff
            // is 1 while version 2 is the latest.
            var compared = await location.ShallowCompareWithRemote(v1, "my_def", 1, ContentFormat.Definition);
            Assert.Equal((false, 1), (compared.Changed, compared.VersionDiff));

            // Removal takes every version: the listing is then empty, and version 1's contents
            // come back null.
            Assert.True(await location.RemoveDefinition("my_def"));
            Assert.Empty(await location.GetMetaData());
            Assert.Null(await location.GetDefinitionContents("my_def", 1));
        }

        [Fact]
        public async Task UrlsOfEachKindResolveToTheirFolder()
        {
            // Sharing links are registered on the server against the folder they open, so
            // resolving them can succeed.
            f.Server.AddSharingLink("https://1drv.ms/f/s!AbCdEf123", f.PersonalFolder);
            f.Server.AddSharingLink("https://contoso-my.sharepoint.com/:f:/g/personal/jo_contoso_com/EaBcD?e=x1", f.BusinessFolder);
            // Each URL form maps to the folder it must resolve to. The AllItems.aspx view page
            // resolves to the library root, not to a folder in it.
            var cases = new Dictionary<string, string>
            {
                ["https://contoso.sharepoint.com/sites/design/Shared%20Documents/Team%20Definitions"] = f.LibraryFolder,
                ["https://contoso.sharepoint.com/sites/design/Shared%20Documents/Forms/AllItems.aspx"] = f.LibraryRoot,
                ["https://contoso-my.sharepoint.com/personal/jo_contoso_com/Documents/Definitions"] = f.BusinessFolder,
                ["https://contoso-my.sharepoint.com/:f:/g/personal/jo_contoso_com/EaBcD?e=x1"] = f.BusinessFolder,
                [$"https://onedrive.live.com/?cid=C0FFEE1234&id={f.PersonalFolder}"] = f.PersonalFolder,
                ["https://1drv.ms/f/s!AbCdEf123"] = f.PersonalFolder,
            };
            foreach (var c in cases)
            {
                // Entered by the user, the URL is resolved to the folder's own URL.
                var location = f.Location(c.Key, urlIsResolvedAlready: false);
                // Item1 is the success flag, and c.Key is the assertion message, so a failure
                // names the URL.
                Assert.True((await location.ResolveUrl()).Item1, c.Key);
                // After resolving, LocationId is replaced by the folder's canonical web URL,
                // whatever form was entered.
                Assert.Equal(f.Server.WebUrl(c.Value), location.LocationId);
            }

            // A path into the library with no such folder does not resolve.
            Assert.False((await f.Location("https://contoso.sharepoint.com/sites/design/Shared%20Documents/Nothing", false).ResolveUrl()).Item1);
            var businessFolder = f.Location(f.Server.WebUrl(f.BusinessFolder));
            // StorageAccessType, IsPublishable and Label are checked only after this call for the
            // current user.
            await businessFolder.GetConnectionInfoForCurrentUser();
            Assert.Equal((StorageAccessType.Private, true, "Documents/Definitions"), (businessFolder.StorageAccessType, businessFolder.IsPublishable, businessFolder.Label));
        }

        [Fact]
        public async Task DiscoveryListsTheUsersDrivesAndDocumentLibraries()
        {
            // Sorted ordinally so the check does not depend on the order the server returns
            // locations in.
            var urls = (await f.SignedIn.DiscoverLocations()).Select(l => l.Url).OrderBy(u => u, StringComparer.Ordinal);
            // One URL per drive the fixture made: the business drive root, the library root and
            // the personal root, the last built from the cid and root folder id.
            Assert.Equal(new[]
            {
                "https://contoso-my.sharepoint.com/personal/jo_contoso_com/Documents",
                "https://contoso.sharepoint.com/sites/design/Shared%20Documents",
                OneDrivePersonalStorageLocation.ToUrl("C0FFEE1234", f.PersonalRoot),
            }, urls);
        }

        [Fact]
        public async Task SignInSavesATokenThatIsTriedFirstUntilReset()
        {
            // Shared by the three contexts below so they use one token file, which is kept apart
            // from SignedIn's.
            var clientId = "test-" + Guid.NewGuid().ToString("N");
            var first = f.NewContext(null, clientId);
            await first.GetPublicRepoInfoAndTrySavedAuthToken();
            // Nothing is saved yet for this client id, so the state is NeedsInteraction.
            Assert.Equal(AuthState.NeedsInteraction, first.State);
            Assert.True(await first.GetAndSaveNewTokenToFile());
            Assert.Equal((AuthState.Authenticated, f.Server.UserLogin, f.Server.UserName), (first.State, first.UserInfo.Login, first.UserInfo.Name));
            // Interactive sign-in opens the server's device-login page through LaunchBrowser.
            Assert.Equal(f.Server.BaseUrl + "/devicelogin", f.OpenedPages.Last());

            // A later session finds the saved token; its access token has run out, so it is renewed.
            f.Server.ExpireAccessTokens();
            // The second session gets the login from the first session and the same client id.
            var later = f.NewContext(first.UserInfo.Login, clientId);
            await later.GetPublicRepoInfoAndTrySavedAuthToken();
            Assert.Equal(AuthState.Authenticated, later.State);

            await later.ResetAuth();
            var afterReset = f.NewContext(first.UserInfo.Login, clientId);
            await afterReset.GetPublicRepoInfoAndTrySavedAuthToken();
            // Reset moves the context to NotAuthenticated and removes the saved token, so a new
            // session needs interaction again.
            Assert.Equal((AuthState.NotAuthenticated, AuthState.NeedsInteraction), (later.State, afterReset.State));
        }
    }
}
