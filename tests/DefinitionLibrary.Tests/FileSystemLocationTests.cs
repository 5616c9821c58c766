/*
 * Tests FileSystemStorageLocation directly against a temporary folder, without any canvas. The
 * constructor signs in a file-system auth context and reads the location's connection info before
 * any test publishes. The static Publish helper writes one definition version with fixed metadata.
 * Tests check the on-disk layout of the gh, documentation and metadata subfolders keyed by slug,
 * and the listing, history, description and content reads. They also cover the shallow compare,
 * maintainer changes and removal. Each test instance gets a new folder that Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.Shared;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class FileSystemLocationTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "fs-location-" + Guid.NewGuid().ToString("N"));
        readonly FileSystemStorageLocation location;

        public FileSystemLocationTests()
        {
            Directory.CreateDirectory(folder);
            var authContext = new FileSystemAuthenticationContext(null);
            // The auth context's saved-token step has to run before the location reads its
            // connection info, which is what makes it publishable.
            authContext.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            location = new FileSystemStorageLocation(authContext, folder, null, "1.0.0");
            location.GetConnectionInfoForCurrentUser().Wait();
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// The content callback ignores its argument and always yields the UTF-8 bytes of the given
        /// string; the note repeats the content so entries can be told apart.
        /// </summary>
        internal static Task<PublishResult> Publish(IRemoteStorageLocation location, string name, string content, int version = 1, string description = "About it")
        {
            // As CanvasContext does: a new definition starts at 1, an update carries the next version.
            var md = new MetaData(name, null, true, false, ContentFormat.Definition) { Version = version, DateTimeUtc = DateTime.UtcNow, Note = "note " + content };
            // The description is written once per definition, separately from the versioned
            // content.
            return location.Publish(_ => Encoding.UTF8.GetBytes(content), md, description);
        }

        [Fact]
        public async Task PublishingTwiceWritesTwoVersionsWithHistoryAndDescription()
        {
            Assert.True(location.IsPublishable);
            var first = await Publish(location, "My Cluster", "one");
            var second = await Publish(location, "My Cluster", "two", 2);

            Assert.Equal(1, first.Revision.Version);
            Assert.Equal(2, second.Revision.Version);
            // The name "My Cluster" becomes the slug "my_cluster", and each version gets its own
            // file with a three-digit suffix.
            Assert.Equal("one", File.ReadAllText(Path.Combine(folder, "gh", "my_cluster.001.gh")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "gh", "my_cluster.002.gh")));
            Assert.Equal("About it", File.ReadAllText(Path.Combine(folder, "documentation", "my_cluster.description.md")));
            // All versions of one slug share a single metadata file that holds one item per
            // version.
            var container = File.ReadAllText(Path.Combine(folder, "metadata", "my_cluster.metadata.json")).Deserialise<MetaDataContainer>();
            Assert.Equal(2, container.Items.Count);

            var listed = await location.GetMetaData();
            // The listing has one entry per definition, showing its latest version.
            Assert.Equal(2, listed.Single().Version);
            var history = await location.GetMetaDataHistory("my_cluster", ContentFormat.Definition);
            Assert.Equal(new[] { 1, 2 }, history.Select(h => h.Version));
            Assert.Equal("About it", await location.GetDescriptionMarkdown("my_cluster"));
            Assert.Equal("one", Encoding.UTF8.GetString(await location.GetDefinitionContents("my_cluster", 1)));

            // Comparing version 1's own bytes reports no change, and VersionDiff is 1 here while
            // version 2 is the latest.
            var compare = await location.ShallowCompareWithRemote(Encoding.UTF8.GetBytes("one"), "my_cluster", 1, ContentFormat.Definition);
            Assert.False(compare.Changed);
            Assert.Equal(1, compare.VersionDiff);

            // A publish that still carries version 2 (another publish came first) is stored as the version it is written as.
            Assert.Equal(3, (await Publish(location, "My Cluster", "three", 2)).Revision.Version);
            Assert.Equal(new[] { 1, 2, 3 }, (await location.GetMetaDataHistory("my_cluster", ContentFormat.Definition)).Select(h => h.Version));
        }

        [Fact]
        public async Task UpdateMaintainerAppendsAnEntryWithTheNewMaintainer()
        {
            await Publish(location, "Tool", "x");
            // Changing the maintainer appends a history entry instead of editing the existing one,
            // so the count goes from 1 to 2.
            Assert.True(await location.UpdateMaintainer("tool", ContentFormat.Definition, "someone.else"));
            var history = await location.GetMetaDataHistory("tool", ContentFormat.Definition);
            Assert.Equal(2, history.Count);
            Assert.Equal("someone.else", history.Last().Maintainer);
            // Reading by slug alone returns the newest entry, which already names the new
            // maintainer.
            Assert.Equal("someone.else", (await location.GetMetaData("tool", ContentFormat.Definition)).Maintainer);
        }

        [Fact]
        public async Task RemoveDefinitionDeletesContentMetadataAndDescription()
        {
            await Publish(location, "Gone", "a");
            await Publish(location, "Gone", "b", 2);
            Assert.True(await location.RemoveDefinition("gone"));
            // Removal clears every file of every version, leaving no files anywhere under the
            // folder.
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            Assert.Empty(await location.GetMetaData());
            // A second removal finds nothing and reports false.
            Assert.False(await location.RemoveDefinition("gone"));
        }
    }
}
