/*
 * Checks the shared helpers on fixed inputs: parsing GitHub, SharePoint and OneDrive URLs into
 * their parts, turning names into slugs and content paths, and round-tripping metadata through its
 * current and older text forms.
 */
using System.Collections.Generic;
using DefinitionLibrary.Shared;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void LocationUrlsParseIntoTheirParts()
        {
            var repo = Shared.Helper.ParseRepoUrl("https://github.com/Owner/Repo");
            // Owner and repo come back lower-cased.
            Assert.Equal(("owner", "repo"), (repo.Item1, repo.Item2));

            // org is the host label before ".sharepoint.com". The segments are the site name and
            // library, with percent-encoding kept and the Forms/AllItems.aspx view path left out.
            Assert.True("https://contoso.sharepoint.com/sites/Team/Shared%20Documents/Forms/AllItems.aspx".TryParseSharePointUrl(out var org, out var segments));
            Assert.Equal("contoso", org);
            Assert.Equal(new[] { "Team", "Shared%20Documents" }, segments);
            // A host that is not a SharePoint host is rejected.
            Assert.False("https://example.com/sites/Team".TryParseSharePointUrl(out _, out _));

            Assert.True(Shared.Helper.TryParseOneDriveBusinessUrl("https://contoso-my.sharepoint.com/personal/jo_contoso_com/Documents/Defs", out org, out segments));
            Assert.Equal("contoso", org);
            // Segments start after "personal/<user>"; a URL that stops at the user has none and is
            // rejected.
            Assert.Equal(new[] { "Documents", "Defs" }, segments);
            Assert.False(Shared.Helper.TryParseOneDriveBusinessUrl("https://contoso-my.sharepoint.com/personal/jo_contoso_com", out _, out _));

            Assert.True(Shared.Helper.TryParseOneDrivePersonalUrl("https://onedrive.live.com/?cid=ABC&id=ABC!101", out var cid, out var id));
            Assert.Equal(("ABC", "ABC!101"), (cid, id));
            // Both cid and id are required.
            Assert.False(Shared.Helper.TryParseOneDrivePersonalUrl("https://onedrive.live.com/?id=ABC!101", out _, out _));
        }

        [Fact]
        public void SlugsKeepLettersDigitsAndDashesAndTurnSpacesIntoUnderscores()
        {
            // Letters are lower-cased, the space becomes "_", "-" and digits stay, and "!" is
            // dropped; null gives an empty string.
            Assert.Equal("my_cluster-2", "My Cluster-2!".ToSlug());
            Assert.Equal("", ((string)null).ToSlug());
            Assert.Equal("my cluster", "my_cluster".FromSlug());
            // The folder comes from the format (gh, py3), the version is padded to three digits,
            // and the format's extension follows.
            Assert.Equal("gh/my_cluster.007.gh", Shared.Helper.RelPath_Content(ContentFormat.Definition, "my_cluster", 7));
            Assert.Equal("py3/s.001.py", Shared.Helper.RelPath_Content(ContentFormat.Python3, "s", 1));
        }

        [Fact]
        public void MetaDataRoundTripsThroughItsTextForm()
        {
            var md = new MetaData("My Cluster", "jo", true, true, ContentFormat.Definition,
                nested: new List<SlugNameVersion> { new SlugNameVersion("Inner", "inner", 3) })
            { NickName = "MC", Sha1 = "abc", Tags = new List<string> { "tag" } };

            // The slug and folder are supplied on reading, not taken from the text.
            var back = md.SerialiseMetaData().DeserialiseMetaData("my_cluster", "C:/defs");

            // No version was set, so it comes back as 1.
            Assert.Equal(("My Cluster", 1, true, true), (back.Name, back.Version, back.Clusterable, back.Hopable));
            // The author is read back equal to the maintainer "jo".
            Assert.Equal(("jo", "jo", "MC", "abc"), (back.Maintainer, back.Author, back.NickName, back.Sha1));
            Assert.Equal(new SlugNameVersion("Inner", "inner", 3), back.Nested[0]);
            Assert.Equal(new[] { "tag" }, back.Tags);

            // The older form writes no maintainer line when there is none.
            md.Maintainer = null;
            var old = md.SerialiseMetaData_old().DeserialiseMetaData("my_cluster", "C:/defs");
            Assert.Null(old.Maintainer);
            Assert.Equal(new SlugNameVersion("Inner", "inner", 3), old.Nested[0]);
            Assert.Equal(new[] { "tag" }, old.Tags);
        }
    }
}
