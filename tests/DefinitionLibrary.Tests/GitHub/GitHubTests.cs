// The GitHub part against the replacement of GitHub's API (stubs/GitHubServer), which the fixture starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Shared;
using GitHubStub;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// The fixture is shared by every GitHubTests test through IClassFixture. It starts the stub
    /// server once, points the shared Helper at it with an HttpClient provider, and registers two
    /// users. It then signs alice in by device flow. Dispose resets each context that ended up
    /// authenticated and then stops the server.
    /// </summary>
    public class GitHubServerFixture : IDisposable
    {
        public GitHubServer Server { get; } = new GitHubServer().Start();
        public GitHubAuthenticationContext SignedIn;
        readonly List<GitHubAuthenticationContext> contexts = new();

        public GitHubServerFixture()
        {
            // Both Helper settings are static and must be in place before any context or location
            // makes a request.
            Shared.Helper.ServiceProvider = new ServiceCollection().AddHttpClient().BuildServiceProvider();
            Shared.Helper.GitHubApiBaseUrl = Server.BaseUrl;
            Server.AddUser("alice", "Alice Archer");
            Server.AddUser("bob", "Bob Builder");
            // A device-flow sign-in against the stub completes as alice.
            Server.DeviceFlowLogin = "alice";
            // SignedIn is the authenticated context that Location and most tests use.
            SignedIn = SignIn(NewContext(null));
        }

        // As RemoteStorageManager.CreateAuthenticationContext creates it; a client id of its own keeps the token file apart.
        public GitHubAuthenticationContext NewContext(string login, string clientId = null)
        {
            // A null login means no user is known yet; the third argument returns an empty list
            // for any input.
            var context = new GitHubAuthenticationContext(clientId ?? "test-" + Guid.NewGuid().ToString("N"), null, _ => new List<string>(), login);
            // Every created context is recorded so Dispose can reset those that ended up
            // authenticated.
            contexts.Add(context);
            return context;
        }

        // As the authenticate window does: the saved token first, the device flow when that asks for interaction.
        public static GitHubAuthenticationContext SignIn(GitHubAuthenticationContext context)
        {
            context.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            // The device flow runs only when the saved-token attempt leaves the context needing
            // interaction.
            if (context.State == AuthState.NeedsInteraction)
                context.GetAndSaveNewTokenToFile().Wait();
            return context;
        }

        // As RemoteStorageManager.CreateLocation creates it, then resolved and checked as the add-location window does.
        public GitHubStorageLocation Location(string owner, string repo)
        {
            var location = new GitHubStorageLocation(SignedIn, $"https://github.com/{owner}/{repo}", null);
            // ResolveUrl must report success before the location's connection info can be read.
            Assert.True(location.ResolveUrl().Result.Item1);
            location.GetConnectionInfoForCurrentUser().Wait();
            return location;
        }

        public void Dispose()
        {
            // Only authenticated contexts are reset; the server is disposed afterwards because the
            // resets may still call it.
            foreach (var c in contexts.Where(c => c.State == AuthState.Authenticated))
                c.ResetAuth().Wait();
            Server.Dispose();
        }
    }

    public class GitHubTests : IClassFixture<GitHubServerFixture>
    {
        readonly GitHubServerFixture f;
        /// <summary>
        /// Server state is shared across tests, so each test uses repository names of its own to
        /// stay apart.
        /// </summary>
        public GitHubTests(GitHubServerFixture f) { this.f = f; }

        // As CanvasContext does: a new definition starts at 1, an update carries the next version.
        static Task<PublishResult> Publish(IRemoteStorageLocation location, string name, string content, int version = 1) =>
            location.Publish(_ => Encoding.UTF8.GetBytes(content),
                new MetaData(name, "alice", true, false, ContentFormat.Definition) { Version = version, DateTimeUtc = DateTime.UtcNow }, "About " + name);

        [Fact]
        public async Task SigningInByDeviceFlowSavesATokenThatIsTriedFirstNextTime()
        {
            // A dedicated client id makes the token file name predictable and keeps it apart from
            // every other test's file.
            var clientId = "test-" + Guid.NewGuid().ToString("N");
            var first = f.NewContext(null, clientId);
            await first.GetPublicRepoInfoAndTrySavedAuthToken();
            // No token has been saved under this client id yet, so the saved-token attempt asks
            // for interaction.
            Assert.Equal(AuthState.NeedsInteraction, first.State);
            Assert.True(await first.GetAndSaveNewTokenToFile());
            Assert.Equal(AuthState.Authenticated, first.State);
            Assert.Equal("alice", first.UserInfo.Login);
            // The token file name combines the client id and the signed-in login.
            Assert.True(File.Exists(Path.Combine(Settings.AppDataFolder, $"github_encrypted-token_{clientId}_alice.bin")));

            // A new context with the same client id and a known login finds that file and
            // authenticates without the device flow.
            var next = f.NewContext("alice", clientId);
            await next.GetPublicRepoInfoAndTrySavedAuthToken();
            Assert.Equal(AuthState.Authenticated, next.State);
            Assert.Equal("Alice Archer", next.UserInfo.Name);
        }

        [Fact]
        public async Task DiscoveryFindsTheUsersRepositoriesThatHoldDefinitions()
        {
            // The third argument marks the repository private, which is what the IsPublic check
            // below relies on.
            f.Server.AddRepository("alice", "library", true);
            f.Server.AddRepository("alice", "unrelated");
            // Discovery only reports repositories that hold definitions; "unrelated" holds none.
            await Publish(f.Location("alice", "library"), "Found", "x");

            var found = await f.SignedIn.DiscoverLocations();
            var library = found.Single(l => l.Name == "library");
            Assert.Equal("https://github.com/alice/library", library.Url);
            Assert.Equal("alice", library.Owner);
            Assert.False(library.IsPublic);
            Assert.DoesNotContain(found, l => l.Name == "unrelated");
        }

        [Fact]
        public async Task AddingARepositoryResolvesItAndReadsTheUsersAccess()
        {
            f.Server.AddRepository("alice", "private-defs", true);
            var location = new GitHubStorageLocation(f.SignedIn, "https://github.com/alice/private-defs", null);
            // A successful resolve returns true with no error message.
            Assert.Equal(new Tuple<bool, string>(true, null), await location.ResolveUrl());
            await location.GetConnectionInfoForCurrentUser();
            Assert.Equal(StorageAccessType.Private, location.StorageAccessType);
            Assert.True(location.IsPublishable);
            Assert.False(location.IsOrganisationOwnershipType);
        }

        [Fact]
        public async Task ARepositoryThatIsMissingOrNotWritableIsRefusedOrNotPublishedTo()
        {
            f.Server.AddRepository("bob", "secret", true);
            f.Server.AddRepository("bob", "open");
            // A missing repository and another user's private repository give the same refusal and
            // message.
            foreach (var url in new[] { "https://github.com/alice/nothing-here", "https://github.com/bob/secret" })
                Assert.Equal(new Tuple<bool, string>(false, "Inaccessible GitHub URL"), await new GitHubStorageLocation(f.SignedIn, url, null).ResolveUrl());

            // Bob's public repository resolves for alice, but she has no write access to it.
            var readOnly = new GitHubStorageLocation(f.SignedIn, "https://github.com/bob/open", null);
            Assert.True((await readOnly.ResolveUrl()).Item1);
            await readOnly.GetConnectionInfoForCurrentUser();
            Assert.Equal(StorageAccessType.Public, readOnly.StorageAccessType);
            Assert.False(readOnly.IsPublishable);
            var refused = await Publish(readOnly, "Not Mine", "x");
            Assert.False(refused.Success);
            Assert.NotNull(refused.Error);
            // A refused publish must not create the main branch.
            Assert.Null(f.Server.GetBranch("bob", "open", "main"));
        }

        [Fact]
        public async Task PublishingTwiceGivesTwoVersionsWithListHistoryDescriptionAndDownloads()
        {
            f.Server.AddRepository("alice", "defs");
            var location = f.Location("alice", "defs");
            Assert.True(location.IsPublishable);

            var first = await Publish(location, "My Cluster", "one");
            var second = await Publish(location, "My Cluster", "two", 2);
            Assert.True(first.Success && second.Success);
            Assert.Equal(new[] { 1, 2 }, new[] { first.Revision.Version, second.Revision.Version });
            // The file path on the main branch carries no version, so gh/my_cluster.gh holds the
            // latest content; earlier versions are read back through GetDefinitionContents.
            Assert.Equal("two", Encoding.UTF8.GetString(f.Server.GetFile("alice", "defs", "main", "gh/my_cluster.gh")));

            var listed = Assert.Single(await location.GetMetaData());
            Assert.Equal(2, listed.Version);
            Assert.Equal("alice", listed.Maintainer);
            Assert.Equal("my_cluster", Assert.Single(await location.GetAllLatestAuthoringInfo()).Slug);
            var history = await location.GetMetaDataHistory("my_cluster", ContentFormat.Definition);
            Assert.Equal(new[] { 1, 2 }, history.Select(h => h.Version));
            Assert.Equal("About My Cluster", await location.GetDescriptionMarkdown("my_cluster"));
            Assert.Equal("one", Encoding.UTF8.GetString(await location.GetDefinitionContents("my_cluster", 1)));
            Assert.Equal("two", Encoding.UTF8.GetString(await location.GetDefinitionContents("my_cluster", 2)));
            // Passing a version returns that version's entry instead of the latest.
            Assert.Equal(1, (await location.GetMetaData("my_cluster", 1, ContentFormat.Definition)).Version);

            var compare = await location.ShallowCompareWithRemote(Encoding.UTF8.GetBytes("one"), "my_cluster", 1, ContentFormat.Definition);
            Assert.False(compare.Changed);
            Assert.Equal(1, compare.VersionDiff);
        }

        [Fact]
        public async Task ALocationOfAGroupWithNoLoginStillReadsTheDefinitions()
        {
            f.Server.AddRepository("alice", "open-defs");
            await Publish(f.Location("alice", "open-defs"), "Open", "x");
            // As RemoteStorageManager builds it from settings whose group has no login (e.g. a pasted shareable code).
            var noLogin = f.NewContext(null);
            await noLogin.GetPublicRepoInfoAndTrySavedAuthToken();
            var location = new GitHubStorageLocation(noLogin, "https://github.com/alice/open-defs", null);
            Assert.Equal("Open", (await location.GetMetaData("open", ContentFormat.Definition)).Name);
        }

        [Fact]
        public async Task ChangingTheMaintainerHandsTheDefinitionToACollaborator()
        {
            f.Server.AddRepository("alice", "shared");
            // Bob gets push access as a collaborator, which makes him listed below and eligible to
            // become maintainer.
            f.Server.AddCollaborator("alice", "shared", "bob", "push");
            var location = f.Location("alice", "shared");
            await Publish(location, "Handed Over", "x");

            var collaborators = await location.GetAllCurrentCollaboratorsInfo();
            Assert.Equal("Bob Builder", collaborators.Single(c => c.Login == "bob").Name);
            Assert.True(await location.UpdateMaintainer("handed_over", ContentFormat.Definition, "bob"));
            Assert.Equal("bob", (await location.GetMetaData("handed_over", ContentFormat.Definition)).Maintainer);
            // The maintainer change is also recorded as the last history entry.
            Assert.Equal("bob", (await location.GetMetaDataHistory("handed_over", ContentFormat.Definition)).Last().Maintainer);
        }

        [Fact]
        public async Task RemovingADefinitionDeletesItsFilesAndBranch()
        {
            f.Server.AddRepository("alice", "removals");
            var location = f.Location("alice", "removals");
            await Publish(location, "Gone", "a");
            await Publish(location, "Gone", "b", 2);

            Assert.True(await location.RemoveDefinition("gone"));
            Assert.Null(f.Server.GetFile("alice", "removals", "main", "gh/gone.gh"));
            // On this backend the metadata file uses a .txt extension.
            Assert.Null(f.Server.GetFile("alice", "removals", "main", "metadata/gone.metadata.txt"));
            // Each definition also has a branch named by its slug, and removal deletes that branch
            // too.
            Assert.Null(f.Server.GetBranch("alice", "removals", "gone"));
            // Once no definitions remain, the listing comes back null.
            Assert.Null(await location.GetMetaData());
        }
    }
}
