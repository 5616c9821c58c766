/*
 * Exercises the change flow, which moves a canvas cluster to another published version.
 * VersionOneOnCanvas publishes two versions of "Tool" and returns a reopened canvas still holding
 * version 1. Candidates builds a CanvasContext with change candidates, as OnUpdateClick does.
 * Change then picks a version from the location's history and applies it to the first candidate.
 * The tests check that the cluster is updated in place and that copies selected together change
 * together. They also check that a Hops component that fails to take a new definition is not left
 * locked. Each test runs in Ui.Run with its own Library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class UpdateTests : IDisposable
    {
        readonly Library library = new Library();
        public void Dispose() => library.Dispose();

        // Versions 1 and 2 of "Tool" (one inner object, then two) published; returns a canvas holding version 1.
        async System.Threading.Tasks.Task<GH_Document> VersionOneOnCanvas()
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable { NickName = "x" });
            var document = Ui.Document(cluster);
            await library.Publish(document, cluster);
            // The copy is taken before the second publish, so the returned canvas holds a cluster
            // whose revision is tool 1 with only "x" inside.
            var canvas = Library.Reopened(document);
            // Giving the original a second parameter makes version 2 differ from version 1.
            cluster.Document(null).AddObject(new Param_ScriptVariable { NickName = "y" }, false);
            await library.Publish(document, cluster);
            return canvas;
        }

        // OnUpdateClick: the hierarchy, the selected object's entangled containers, a CanvasContext; the window: its candidates.
        async System.Threading.Tasks.Task<CanvasContext> Candidates(GH_Document canvas, IGH_DocumentObject selected = null)
        {
            var hierarchy = new Hierarchy.Hierarchy(canvas, null);
            // Only the overrides output of GetEntangledSet is used here; with nothing selected it
            // stays null.
            List<IContainerNode> overrides = null;
            var node = hierarchy.RootDocumentNode.DescendantContainerNodes.FirstOrDefault(n => n.InstanceId == selected?.InstanceGuid);
            if (node != null) Assert.True(hierarchy.GetEntangledSet(node, out _, out overrides));
            // Unlike the publish path, the entangled-node argument is null and the selected
            // containers go in as overrides.
            var context = new CanvasContext(hierarchy, library.Rsm, library.Folder, null, null, overrides);
            Assert.True(await context.CreateChangeCandidates());
            return context;
        }

        // ChangeCandidateViewModel: the version chosen from the location's history, then Change.
        async System.Threading.Tasks.Task<List<Tuple<Guid, Revision>>> Change(CanvasContext context, int version)
        {
            var history = await library.Location.GetMetaDataHistory("tool", ContentFormat.Definition);
            // Candidate index 0 is the only one in these tests; Single throws if the requested
            // version is not in the history.
            return await context.Change(0, history.Single(h => h.Version == version));
        }

        [Fact]
        public void ACanvasHoldingVersionOneChangesToVersionTwo() => Ui.Run(async () =>
        {
            var canvas = await VersionOneOnCanvas();
            var cluster = (GH_Cluster)canvas.Objects.Single();
            var context = await Candidates(canvas);
            // The canvas holds version 1 while version 2 exists, so the candidate is marked
            // Available.
            Assert.Equal(ChangeType.Available, context.ChangeCandidates.Single().ChangeType);

            var changed = await Change(context, 2);

            // Change reports each changed container as its instance id paired with the revision it
            // now carries.
            Assert.Equal((cluster.InstanceGuid, 2), (changed.Single().Item1, changed.Single().Item2.Version));
            // The same object remains on the canvas, so the change rewrites the cluster in place
            // instead of replacing it.
            Assert.Same(cluster, canvas.Objects.Single());
            Assert.Equal(new[] { "x", "y" }, cluster.Document(null).Objects.Select(o => o.NickName));
            Assert.Equal(("tool", 2), (cluster.ExtractRevision().Slug, cluster.ExtractRevision().Version));
        });

        [Fact]
        public void SelectingOneCopyChangesAllItsCopiesAndNoOtherCluster() => Ui.Run(async () =>
        {
            var canvas = await VersionOneOnCanvas();
            var cluster = (GH_Cluster)canvas.Objects.Single();
            // The reopened copy shares the cluster's content and revision; a new instance id lets
            // it sit on the same canvas.
            var copy = (GH_Cluster)Library.Reopened(canvas).Objects.Single();
            copy.NewInstanceGuid();
            var other = Ui.Cluster("Other", new Param_ScriptVariable());
            canvas.AddObject(copy, false);
            canvas.AddObject(other, false);
            // Publishing "Other" gives it its own revision 1, so the final check can show it kept
            // that version.
            await library.Publish(canvas, other);

            var context = await Candidates(canvas, copy);
            // Selecting the copy gathers both clusters of the same definition into one candidate
            // with two container nodes.
            Assert.Equal(2, context.ChangeCandidates.Single().ContainerNodes.Count);
            await Change(context, 2);

            Assert.Equal((2, 2, 1), (cluster.ExtractRevision().Version, copy.ExtractRevision().Version, other.ExtractRevision().Version));
            // The copy now holds version 2's two inner objects.
            Assert.Equal(2, copy.Document(null).ObjectCount);
        });

        // A Hops holding its definition inside (no path) takes the new one as HopsContainerNode.UpdateDocument hands it on,
        // here with the tests' null logger, which the write/read step can't stop; the failure must not leave it locked.
        [Fact]
        public void AHopsThatFailsToTakeANewDefinitionIsLeftUnlocked() => Ui.Run(() =>
        {
            var hops = new Hops.HopsComponent();
            var canvas = Ui.Document(hops);
            // The last argument is the null logger; a false return with an error set shows the
            // definition was not taken.
            Assert.False(hops.UpdateDocument(Ui.Document(new Param_ScriptVariable()), canvas, out var error, null));
            Assert.NotNull(error);
            Assert.False(hops.Locked);
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }
}
