/*
 * These tests cover the hierarchy model and its helpers on documents built in memory. A Hierarchy
 * lists a document's clusters, nested ones included, as container nodes linked to parent document
 * nodes. A document's revision survives a byte round trip. The content hash moves only when the
 * content does. Duplicating a hierarchy keeps script-component nodes. A connection string inserted
 * into Python code leaves its docstring readable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class HierarchyTests
    {
        [Fact]
        public void AHierarchyFindsAClusterAndTheClusterNestedInIt() => Ui.Run(() =>
        {
            var inner = Ui.Cluster("Inner", new Param_ScriptVariable());
            var outer = Ui.Cluster("Outer", inner);
            var hierarchy = new Hierarchy.Hierarchy(Ui.Document(outer), null);

            var containers = hierarchy.RootDocumentNode.DescendantContainerNodes;
            // Single throws unless each cluster appears exactly once among the descendants.
            var outerNode = containers.Single(c => c.InstanceId == outer.InstanceGuid);
            var innerNode = containers.Single(c => c.InstanceId == inner.InstanceGuid);
            Assert.All(new[] { outerNode, innerNode }, c => Assert.IsType<ClusterContainerNode>(c));
            // The outer cluster hangs from the root document node, and the inner cluster hangs
            // from the outer cluster's own document node, not from the root.
            Assert.Same(hierarchy.RootDocumentNode, outerNode.ParentDocumentNode);
            Assert.Same(outerNode.DocumentNode, innerNode.ParentDocumentNode);
            // Two containers: the plain param inside the inner cluster is not a container.
            Assert.Equal(2, containers.Count);
            return Task.CompletedTask;
        });

        [Fact]
        public void ADocumentWrittenAndReadBackKeepsItsObjectsAndRevision() => Ui.Run(() =>
        {
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable { NickName = "x" });
            var document = Ui.Document(cluster);
            var revision = new Revision { Slug = "tool", Name = "Tool", Version = 3, Url = "C:/defs", RelativePath = "gh/tool.gh", OriginalDocumentId = Guid.NewGuid() };
            // The revision is applied before serialising, so the test checks that it travels in
            // the bytes.
            document.ApplyRevision(revision);

            // The Unchanged actions keep the ids as they were, which is why the InstanceGuid can
            // be compared after the round trip.
            var back = document.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, null)
                .DeserialiseToGhDocument(DefinitionLibrary.Extensions.DocumentIdsAction.Unchanged, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, null, out _, out _);

            var backCluster = Assert.IsType<GH_Cluster>(back.Objects.Single());
            Assert.Equal((cluster.InstanceGuid, "Tool"), (backCluster.InstanceGuid, backCluster.NickName));
            Assert.Equal("x", backCluster.Document(null).Objects.Single().NickName);
            var backRevision = back.ExtractRevision();
            // Slug, version, URL and original document id are checked after the round trip; Name
            // and RelativePath are not.
            Assert.Equal(("tool", 3, "C:/defs", revision.OriginalDocumentId), (backRevision.Slug, backRevision.Version, backRevision.Url, backRevision.OriginalDocumentId));
            return Task.CompletedTask;
        });

        [Fact]
        public void TheChangeHashStaysForAnUnchangedDocumentAndMovesWhenAnObjectIsAdded() => Ui.Run(() =>
        {
            var document = Ui.Document(new Param_ScriptVariable());
            var id = Guid.NewGuid();
            // The same id is passed on every call, so only the document's content can change the
            // hash.
            string Hash() => document.ContentCopyForSha1(id, null).CalculateGitSha1();

            var first = Hash();
            Assert.Equal(first, Hash());
            document.AddObject(new Param_ScriptVariable(), false);
            Assert.NotEqual(first, Hash());
            return Task.CompletedTask;
        });

        [Fact]
        public void ADuplicateHierarchyKeepsItsScriptComponents() => Ui.Run(() =>
        {
            // The script component writes its code base64-encoded into a "Script" chunk; the
            // duplicate must still find it and give its container a document node.
            var duplicate = new Hierarchy.Hierarchy(Ui.Document(new RhinoCodePluginGH.Tests.CSharpScriptCSharpComponent()), null).DuplicateHierarchy();
            Assert.NotNull(Assert.IsType<ScriptComponentContainerNode>(duplicate.RootDocumentNode.ChildContainers.Single()).DocumentNode);
            return Task.CompletedTask;
        });

        [Fact]
        public void AVersionLineGoesBehindAPythonDocstring()
        {
            // Two docstring forms: ''' starting on the first line, and """ after a leading
            // newline.
            foreach (var code in new[] { "'''\nDoc\n'''\nimport x", "\n\"\"\"Doc\"\"\"\nimport x" })
            {
                var published = code.InsertConnectionString("c");
                // The inserted string reads back as "c", and the markdown read from the start is
                // still the docstring's "Doc".
                Assert.Equal(("c", "Doc"), (published.ReadConnectionString(), published.ReadInitialMarkdown().Trim()));
            }
        }
    }
}
