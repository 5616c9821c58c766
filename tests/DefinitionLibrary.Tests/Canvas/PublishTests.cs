/*
 * Drives the publish flow against a temporary folder location. Each test builds a Grasshopper
 * document from clusters, groups or scripts and asks the shared Library helper for the publish
 * window's candidates. It then publishes through CanvasContext as the window does. Assertions read
 * back what the location stored (content, description and metadata history) and the revision each
 * cluster now carries. Every test body runs inside Ui.Run so posted UI work is pumped, and each
 * test instance owns a Library whose folder Dispose deletes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;
using static DefinitionLibrary.Extensions;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own Library, and with it
    /// an empty folder and a freshly signed-in file-system location.
    /// </summary>
    public class PublishTests : IDisposable
    {
        readonly Library library = new Library();
        public void Dispose() => library.Dispose();

        [Fact]
        public void AClusterIsPublishedAsVersionOneAndOnceChangedAsVersionTwo() => Ui.Run(async () =>
        {
            // The single inner parameter named "x" is what the published content is later expected
            // to hold as its only object.
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable { NickName = "x" });
            cluster.Description = "Adds one";
            var document = Ui.Document(cluster);

            await library.Publish(document, cluster, "first");
            // Publishing stamps the revision into the cluster itself; the slug "tool" is the
            // lower-cased name and is also the stem of the files checked below.
            Assert.Equal(("tool", 1), (cluster.ExtractRevision().Slug, cluster.ExtractRevision().Version));
            var content = (await library.Location.GetDefinitionContents("tool", 1)).DeserialiseToGhDocument(DocumentIdsAction.Unchanged, HopsParamsGuidsAction.Unchanged, null, out _, out _);
            Assert.Equal("x", content.Objects.Single().NickName);
            Assert.Equal("Adds one", File.ReadAllText(Path.Combine(library.Folder, "documentation", "tool.description.md")));
            Assert.Equal(PublishType.None, Library.Of(await library.Candidates(document, cluster), cluster).PublishType); // same hash as version 1

            // Adding a second parameter inside the cluster's own document changes its content, so
            // the next candidate list must offer an Update of version 1 instead of None.
            cluster.Document(null).AddObject(new Param_ScriptVariable { NickName = "y" }, false);
            Assert.Equal(PublishType.Update, Library.Of(await library.Candidates(document, cluster), cluster).PublishType);
            var context = await library.Candidates(document); // one window: the cluster's row, then the document's
            Library.Of(context, cluster).NewMetaData.Note = "second";
            // The cluster's row is published first, so by the time the document row goes out it
            // can refer to tool version 2.
            Assert.True(await context.Publish(context.PublishCandidates.IndexOf(Library.Of(context, cluster))));
            // Index 0 is the document row, which has no name of its own; naming it "Bench" gives
            // the slug "bench" read back below.
            context.PublishCandidates[0].NewMetaData.Name = "Bench";
            Assert.True(await context.Publish(0));
            Assert.Equal(2, cluster.ExtractRevision().Version);
            var bench = (await library.Location.GetMetaDataHistory("bench", ContentFormat.Definition)).Single();
            // The document's metadata records the nested cluster by slug and version, and the
            // version must be the just-published 2.
            Assert.Equal(("tool", 2), (bench.Nested.Single().Slug, bench.Nested.Single().Version));
            // Stored content files carry the version zero-padded to three digits, so version 2
            // becomes tool.002.gh.
            Assert.True(File.Exists(Path.Combine(library.Folder, "gh", "tool.002.gh")));
            var history = await library.Location.GetMetaDataHistory("tool", ContentFormat.Definition);
            // Each history entry keeps the note given for that publish, in version order.
            Assert.Equal(new[] { (1, "first"), (2, "second") }, history.Select(h => (h.Version, h.Note)));
            Assert.All(history, h => Assert.Equal(("Tool", library.Login), (h.Name, h.Author)));
        });

        [Fact]
        public void TheCandidatesAreTheDocumentAClusterASnippetGroupAndACSharpScript() => Ui.Run(async () =>
        {
            // The two parameters are placed apart on the canvas and gathered in the group "Pair",
            // which is expected to become a snippet candidate.
            var a = new Param_ScriptVariable { Attributes = { Pivot = new PointF(500, 500) } };
            var b = new Param_ScriptVariable { Attributes = { Pivot = new PointF(500, 600) } };
            var group = new GH_Group { NickName = "Pair" };
            group.AddObject(a.InstanceGuid);
            group.AddObject(b.InstanceGuid);
            var script = new RhinoCodePluginGH.Tests.CSharpScriptCSharpComponent { Attributes = { Pivot = new PointF(0, 200) } };

            var context = await library.Candidates(Ui.Document(Ui.Cluster("Tool", new Param_ScriptVariable()), a, b, group, script));

            // Expected order is the unnamed document first, then the group, the cluster and the
            // script, each candidate holding exactly one node.
            Assert.Equal(new[] { (null, "DocumentNode"), ("Pair", "DocumentNodeForSnippet"), ("Tool", "DocumentNode"), ("C#", "DocumentNodeForScriptComponent") },
                context.PublishCandidates.Select(pc => (pc.NewMetaData.Name, pc.Nodes.Single().GetType().Name)));
            Assert.Equal(ContentFormat.CSharp, Library.Of(context, script).NewMetaData.ContentFormat);
            // Nothing has been published yet, so every candidate is New and targets the Library's
            // folder.
            Assert.All(context.PublishCandidates, pc => Assert.Equal((PublishType.New, library.Folder), (pc.PublishType, pc.NewUrl)));
        });

        [Fact]
        public void AChangedCopyOfAnOlderVersionForksFromTheLatest() => Ui.Run(async () =>
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable());
            var document = Ui.Document(cluster);
            await library.Publish(document, cluster);
            // The reopened copy is taken while the cluster still carries version 1, so it stays an
            // independent snapshot of that version.
            var older = Library.Reopened(document);
            cluster.Document(null).AddObject(new Param_ScriptVariable(), false);
            await library.Publish(document, cluster);

            var copy = (GH_Cluster)older.Objects.Single();
            // Changing the old copy gives content that matches neither stored version.
            copy.Document(null).AddObject(new Param_ScriptVariable(), false);
            var candidate = Library.Of(await library.Candidates(older, copy), copy);

            // The copy derives from version 1 while version 2 is the latest, so it is offered as a
            // Fork starting at version 1 that cannot be turned into an Update.
            Assert.Equal((PublishType.Fork, 1, false), (candidate.PublishType, candidate.NewMetaData.Version, candidate.CanConvertToUpdate));
            // The lineage points at the latest published version, tool 2, not at the version 1 the
            // copy came from.
            Assert.Equal(("tool", 2), (candidate.NewMetaData.Lineage.Single().Slug, candidate.NewMetaData.Lineage.Single().Version));
        });

        [Fact]
        public void SelectingOneOfTwoCopiesOfAClusterPublishesBothAndNothingElse() => Ui.Run(async () =>
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable());
            // Reopening yields a second cluster with identical content; a new instance id lets
            // both live in the same document.
            var copy = (GH_Cluster)Library.Reopened(Ui.Document(cluster)).Objects.Single();
            copy.NewInstanceGuid();
            var other = Ui.Cluster("Other", new Param_ScriptVariable());
            var document = Ui.Document(cluster, copy, other);

            var candidate = await library.Publish(document, cluster);

            // Both copies land in the selected object's entangled set, so the one candidate
            // carries two nodes.
            Assert.Equal(2, candidate.Nodes.Count);
            Assert.Equal((1, 1), (cluster.ExtractRevision().Version, copy.ExtractRevision().Version));
            // The unrelated cluster is left untouched and so carries no revision at all.
            Assert.Null(other.ExtractRevision());
        });
    }
}
