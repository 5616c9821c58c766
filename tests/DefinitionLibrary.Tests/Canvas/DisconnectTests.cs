/*
 * These tests disconnect a whole file, one cluster, or one of two copies of a cluster, from the
 * library, using Disconnect, which walks the document's Hierarchy. Disconnect takes the file path
 * when the document carries a revision and leaves the selection alone. Otherwise it disconnects
 * each selected cluster node, then tells the ancestors of each one about the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class DisconnectTests : IDisposable
    {
        readonly Library library = new Library();
        public void Dispose() => library.Dispose();

        // OnDisconnectSelectedClick past its confirmation boxes: a connected file is disconnected; otherwise the selected
        // clusters are, each disentangled from its copies in the same document.
        static void Disconnect(GH_Document document, params IGH_DocumentObject[] selected)
        {
            // The hierarchy is built again on every call, so it sees the revisions the previous
            // call removed.
            var hierarchy = new Hierarchy.Hierarchy(document, null);
            // A document with its own revision counts as a connected file: only the file is
            // disconnected and the selection is ignored, which is why the first test has to call
            // this twice.
            if (document.ExtractRevision() != null)
            {
                hierarchy.RootDocumentNode.Disconnect();
                return;
            }
            var root = hierarchy.RootDocumentNode;
            // Selected objects are matched to descendant container nodes by InstanceGuid, and only
            // the cluster nodes are kept, so a selected Hops or group is skipped.
            var clusters = root.DescendantContainerNodes.Where(n => selected.Any(o => o.InstanceGuid == n.InstanceId)).OfType<ClusterContainerNode>().ToList();
            foreach (var cc in clusters)
                cc.Disconnect(root.ChildContainers.Count(cn => cn is ClusterContainerNode && cn.DocumentNode.GroupId.Eq(cc.DocumentNode.GroupId)) > 1);
            // Ancestors are told only after every cluster has been disconnected, each time with
            // fresh sets, so they see the final state.
            foreach (var cc in clusters)
                cc.DocumentNode.InformAncestorContainers(new HashSet<IDocumentNode>(), new HashSet<string>(), new HashSet<string>());
        }

        [Fact]
        public void TheFileThenTheSelectedClusterLoseTheirRevisions() => Ui.Run(async () =>
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable());
            var document = Ui.Document(cluster);
            await library.Publish(document, cluster);
            var context = await library.Candidates(document);
            context.PublishCandidates[0].NewMetaData.Name = "Whole";
            Assert.True(await context.Publish(0));
            // The file was published after the cluster, so the document holds the Whole revision
            // and the cluster keeps its own Tool revision.
            Assert.Equal("Whole", document.ExtractRevision().Name);

            Disconnect(document);
            Assert.Null(document.ExtractRevision());
            Assert.Equal("Tool", cluster.ExtractRevision().Name);

            // With the file revision gone, the second call takes the cluster path, and the
            // cluster's nickname falls back to "Cluster".
            Disconnect(document, cluster);
            Assert.Null(cluster.ExtractRevision());
            Assert.Equal("Cluster", cluster.NickName);
        });

        [Fact]
        public void DisconnectingOneOfTwoCopiesDisentanglesItAndLeavesTheOtherConnected() => Ui.Run(async () =>
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable());
            // The copy comes from a reopened document so that it shares the cluster's DocumentId;
            // NewInstanceGuid makes it a distinct instance on the same canvas.
            var copy = (GH_Cluster)Library.Reopened(Ui.Document(cluster)).Objects.Single();
            copy.NewInstanceGuid();
            var document = Ui.Document(cluster, copy);
            await library.Publish(document, cluster);
            var documentId = cluster.DocumentId;

            Disconnect(document, copy);

            Assert.Null(copy.ExtractRevision());
            // The copy, one of two sharing a GroupId, gets a new DocumentId, while the original
            // keeps its id and version 1.
            Assert.NotEqual(documentId, copy.DocumentId);
            Assert.Equal((1, documentId), (cluster.ExtractRevision().Version, cluster.DocumentId));
        });
    }
}
