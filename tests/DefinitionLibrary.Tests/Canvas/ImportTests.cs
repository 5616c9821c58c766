/*
 * These tests publish to a file-system library and import from it the way the Import window's view
 * model does. Publish runs every publish candidate of a document, naming the unnamed top one.
 * Select finds a slug's location index, its latest history entry and its description.
 * CanvasContext then downloads a hierarchy, a definition file or source code, and Helper adds it
 * to the active canvas. Each test has its own temporary folder for downloads. Dispose restores the
 * culture one test changes and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using RhinoCodePluginGH.Components;
using RhinoCodePluginGH.Parameters;
using Xunit;

namespace DefinitionLibrary.Tests
{
    // The Import window's work (Loader.OnImportClick, UI/ImportViewModel) on a file-system location, as its view model
    // calls it: RemoteStorageManager lists, the location gives history and description, CanvasContext downloads, Helper
    // puts the result on the active canvas.
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, deleted recursively in Dispose.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));
        readonly Library library = new Library();
        string Downloads => Path.Combine(folder, "downloads");
        /// <summary>
        /// Captured when the instance is built, because the script test switches to de-DE and
        /// Dispose has to put the original back.
        /// </summary>
        readonly System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;

        public void Dispose()
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            library.Dispose();
            Directory.Delete(folder, true);
        }

        // The library's RemoteStorageManager (read from the settings, signed in as Loader does) and a download folder.
        Task<RemoteStorageManager> Manager()
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Downloads);
            return Task.FromResult(library.Rsm);
        }

        // As the Publish window does: every candidate of the document's hierarchy published, the unnamed top one named.
        async Task Publish(RemoteStorageManager rsm, GH_Document document, string name)
        {
            var cc = new CanvasContext(new Hierarchy.Hierarchy(document, null), rsm, Downloads, null);
            Assert.True(await cc.CreatePublishCandidates());
            // Candidates are published in index order, and each publish must succeed.
            for (int i = 0; i < cc.PublishCandidates.Count; i++)
            {
                var md = cc.PublishCandidates[i].NewMetaData;
                // Only a candidate that has metadata and no name gets the given name; a candidate
                // with null metadata is still published.
                if (md != null && string.IsNullOrEmpty(md.Name)) md.Name = name;
                Assert.True(await cc.Publish(i));
            }
        }

        // As ImportViewModel does for a selected result: its history (the latest version selected) and its description.
        static async Task<(MetaData, string, int)> Select(RemoteStorageManager rsm, string slug)
        {
            // GetMetaData yields pairs of metadata and location index; Single throws unless the
            // slug is listed exactly once.
            var (listed, index) = (await rsm.GetMetaData()).Single(t => t.Item1.Slug == slug);
            var location = rsm.GetLocationByIndex(index);
            var history = await location.GetMetaDataHistory(slug, listed.ContentFormat);
            // The index is returned as well, because every download below needs the location it
            // came from.
            return (history.Last(), await location.GetDescriptionMarkdown(slug), index);
        }

        // A definition Hops can run: a param in an "RH_OUT" group.
        static IGH_DocumentObject[] Hopable(float x)
        {
            var y = new Param_ScriptVariable { NickName = "y" };
            // The x position lets callers place the definition clear of the other objects in the
            // same document.
            y.Attributes.Pivot = new PointF(x, 0);
            var output = new GH_Group { NickName = "RH_OUT:y" };
            output.AddObject(y.InstanceGuid);
            return new IGH_DocumentObject[] { y, output };
        }

        static GH_Cluster Tool()
        {
            // The wiring in → x → out gives the cluster one input and one output.
            var (input, x, output) = (new GH_ClusterHook { NickName = "in" }, new Param_ScriptVariable { NickName = "x" }, new GH_ClusterHook { NickName = "out" });
            x.AddSource(input);
            output.AddSource(x);
            var tool = Ui.Cluster("Tool", input, x, output);
            // The cluster's description becomes the published description, which Select later
            // reads back as "Doubles".
            tool.Description = "Doubles";
            return tool;
        }

        [Fact]
        public void ImportListsTheLibraryAndPutsItsClusterHopsAndSnippetOnAnotherCanvasWithTheirRevisions() => Ui.Run(async () =>
        {
            Assert.True(Helper.IsHopsInstalled()); // the host has loaded its plug-ins, Hops.gha among them
            var rsm = await Manager();
            var (a, b) = (new Param_ScriptVariable { NickName = "a" }, new Param_ScriptVariable { NickName = "b" });
            a.Attributes.Pivot = new PointF(500, 0);
            b.Attributes.Pivot = new PointF(500, 100);
            var snippet = new GH_Group { NickName = "Snip" };
            snippet.AddObject(a.InstanceGuid);
            snippet.AddObject(b.InstanceGuid);
            var source = Ui.Document(new IGH_DocumentObject[] { Tool(), a, b, snippet }.Concat(Hopable(1000)).ToArray());
            // Publishing the whole source lists three slugs: the top document named Area, which is
            // Hopable because of its RH_OUT group, the Snip group and the Tool cluster.
            await Publish(rsm, source, "Area");
            // A snippet group keeps each object's original id (one a line in its description), once published and once imported.
            SnippetContainerNode Group(GH_Document document, Guid id) => new Hierarchy.Hierarchy(document, null).RootDocumentNode.DescendantContainerNodes.OfType<SnippetContainerNode>().Single(c => c.InstanceId == id);
            // One original guid per grouped object, so two.
            Assert.Equal(2, Group(source, snippet.InstanceGuid).OriginalGuids.Count);
            Assert.Equal(new[] { "area", "snip", "tool" }, (await rsm.GetMetaData()).Select(t => t.Item1.Slug).OrderBy(s => s));

            var target = Ui.Show(new GH_Document());
            // This context is built without a hierarchy; it only downloads.
            var cc = new CanvasContext(rsm, Downloads, null);
            var (tool, description, index) = await Select(rsm, "tool");
            Assert.Equal(("Doubles", 1, true), (description, tool.Version, tool.Clusterable));
            // Passed false here, where only the downloaded hierarchy is used; the Hops import
            // below passes true and uses the returned FilePath.
            var download = await cc.DownloadHierarchy(index, tool, false);
            var clusterId = Helper.AddClusterToActiveCanvas(download.Hierarchy.RootDocumentNode, tool.Name, tool.NickName, description, null);
            var (area, _, _) = await Select(rsm, "area");
            Assert.True(area.Hopable);
            // The same index serves every slug, since all of them were published to one location.
            var hopsId = Helper.AddHopsToActiveCanvas((await cc.DownloadHierarchy(index, area, true)).FilePath, area.NickName, null);
            var (snip, _, _) = await Select(rsm, "snip");
            download = await cc.DownloadHierarchy(index, snip, false);
            var snippetIds = Helper.AddSnippetToActiveCanvas(download.Hierarchy, snip.NickName, null, download.Hierarchy.RootDocumentNode.Revision.ToEncodedJsonString(), null);

            // The revision is read from the cluster, from the group, or, for the Hops component,
            // from the document GetDocument(null) returns.
            Revision Of(Guid? id) => target.FindObject(id.Value, true) switch { GH_Cluster c => c.ExtractRevision(), GH_Group g => g.ExtractRevision(), var o => o.GetDocument(null).ExtractRevision() };
            Assert.Equal(new[] { ("tool", 1), ("area", 1), ("snip", 1) }, new[] { clusterId, hopsId, snippetIds[0] }.Select(Of).Select(r => (r.Slug, r.Version)));
            // Only the snippet's a and b are top-level script params on the target; the cluster's
            // x stays inside the cluster.
            Assert.Equal(new[] { "a", "b" }, target.Objects.OfType<Param_ScriptVariable>().Select(p => p.NickName));
            var group = Group(target, snippetIds[0]); // and so compares unchanged with its published version
            // The imported group maps back to the ids of the source's a and b, which lets the
            // comparison below find no change.
            Assert.Equal(new[] { a.InstanceGuid, b.InstanceGuid }.OrderBy(g => g), group.OriginalGuids.OrderBy(g => g));
            // Compared against version 1 of snip, the imported group reports no change.
            Assert.False((await rsm.GetLocationByIndex(index).ShallowCompareWithRemote(group.DocumentNode.DocContentCopyForSha1, "snip", 1, group.DocumentNode.ContentFormat)).Changed);
        });

        [Fact]
        public void ImportAsScriptPutsThePublishedCodeInAScriptComponentWithItsRevision() => Ui.Run(async () =>
        {
            var rsm = await Manager();
            // Publishes code straight through location 0 as C# with no canvas involved; "Doubles
            // x" is what the imported component's tooltip must start with.
            async Task PublishCode(string name, string code) => Assert.True((await rsm.GetLocationByIndex(0).Publish(_ => Encoding.UTF8.GetBytes(code), new MetaData(name, null, false, false, ContentFormat.CSharp) { DateTimeUtc = DateTime.UtcNow }, "Doubles x")).Success);
            // Doubler has one input and a ref output; Stepper takes an Interval; Printer has no
            // output, and its class does not derive from GH_ScriptInstance.
            await PublishCode("Doubler", "public class Script_Instance\n{\n  public void RunScript(double x, ref object a)\n  {\n    a = x * 2;\n  }\n}");
            await PublishCode("Stepper", "public class Script_Instance\n{\n  public void RunScript(Interval span, double step, ref object tag)\n  {\n  }\n}");
            await PublishCode("Printer", "public class Script_Instance {\n  public void RunScript(double level)\n  {\n    Print(level.ToString());\n  }\n}");
            // A Rhino 8 Python 3 script on a canvas, published as the Publish window does.
            var adder = new Python3Component { NickName = "Adder", Text = Convert.ToBase64String(Encoding.UTF8.GetBytes("a = x + y")) };
            foreach (var name in new[] { "x", "y" })
            {
                var input = new ScriptVariableParam { Name = name, NickName = name };
                // The Python inputs are typed double, as the published script's parameters.
                input.Converter.TargetType = typeof(double);
                adder.Params.RegisterInputParam(input);
            }
            adder.Params.RegisterOutputParam(new ScriptVariableParam { Name = "a", NickName = "a" });
            await Publish(rsm, Ui.Document(adder), "Sum");

            var target = Ui.Show(new GH_Document());
            // Under de-DE, a default parsed with the current culture would come out as "3,5", so
            // the "3.5" check below shows the default is culture-independent.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // a comma-decimal machine
            async Task<CSharpComponent> Import(string slug)
            {
                var (script, description, index) = await Select(rsm, slug);
                var download = await new CanvasContext(rsm, Downloads, null).DownloadSourceCode(script.ContentFormat, index, script);
                // The revision is built by hand as the Import window does, with a content path for
                // version 0.
                var revision = new Revision { Slug = script.Slug, Name = script.Name, Version = script.Version, Date = script.DateTimeUtc, Url = library.Folder, RelativePath = Shared.Helper.RelPath_Content(script.ContentFormat, script.Slug, 0) };
                var id = Helper.AddScriptToActiveCanvas(script.ContentFormat, download.SourceCode, script.NickName, description, revision.ToEncodedJsonString(), null);
                // The assertion accepts any CSharpComponent, so the Python component has to pass
                // as one for the Adder import to work.
                return Assert.IsAssignableFrom<CSharpComponent>(target.FindObject(id.Value, true));
            }
            // Inputs first, then outputs.
            string[] Names(CSharpComponent component) => component.Params.Input.Concat(component.Params.Output).Select(p => p.Name).ToArray();

            var component = Assert.IsType<CSharpComponent>(await Import("doubler"));
            Assert.Equal(("doubler", 1), (component.ExtractRevision().Slug, component.ExtractRevision().Version));
            Assert.StartsWith("Doubles x", component.Tooltip);
            Assert.Contains("a = x * 2;", Encoding.UTF8.GetString(Convert.FromBase64String(component.Text)));
            // x from the parameter list and a from the ref output.
            Assert.Equal(new[] { "x", "a" }, Names(component));
            // The header line declares x as a double with Default=3.5, which must become the
            // param's persistent data.
            var parsed = "// @GHInput: x(double)[Default=3.5]\npublic class Script_Instance\n{\n  public void RunScript(double x)\n  {\n  }\n}".ParseInputs_r8(typeof(CSharpComponent).FullName, null);
            Assert.Equal("3.5", ((ScriptVariableParam)parsed.Single()).PersistentData.Single().ToString());
            Assert.Equal(new[] { "step", "tag" }, Names(await Import("stepper"))); // Interval has no template entry
            component = await Import("printer");
            Assert.Equal(new[] { "level" }, Names(component));
            // The imported code gains the GH_ScriptInstance base the published Printer class
            // lacks.
            Assert.Contains("public class Script_Instance : GH_ScriptInstance {", Encoding.UTF8.GetString(Convert.FromBase64String(component.Text)));
            component = Assert.IsType<Python3Component>(await Import("adder"));
            Assert.Equal(new[] { "x", "y", "a" }, Names(component));
            Assert.Contains("a = x + y", Encoding.UTF8.GetString(Convert.FromBase64String(component.Text)));
        });

        [Fact]
        public void DownloadAndOpenOpensTheSavedFileOnceAndMaintainerAndRemovalChangeTheLibrary() => Ui.Run(async () =>
        {
            var rsm = await Manager();
            await Publish(rsm, Ui.Document(Tool()), "Top");
            var (top, _, index) = await Select(rsm, "top");

            // Passing true returns the path of a saved definition file.
            var path = (await new CanvasContext(rsm, Downloads, null).DownloadHierarchy(index, top, true)).FilePath;
            var before = Ui.Show(new GH_Document());
            // The first call opens the file and switches to it.
            Helper.OpenIfNeededAndSwitchTo(path);
            var opened = Instances.ActiveCanvas.Document;
            Assert.Equal((path, "top", "Tool"), (opened.FilePath, opened.ExtractRevision().Slug, opened.Objects.Single().NickName));
            Instances.ActiveCanvas.Document = before;
            // With another document active, the second call switches back to the same document
            // instead of opening the file again.
            Helper.OpenIfNeededAndSwitchTo(path);
            Assert.Same(opened, Instances.ActiveCanvas.Document);

            var location = rsm.GetLocationByIndex(index);
            // Tool is the cluster published along with Top, so it can be updated and removed apart
            // from Top.
            Assert.True(await location.UpdateMaintainer("tool", ContentFormat.Definition, "someone.else"));
            Assert.Equal("someone.else", (await rsm.GetMetaData()).Single(t => t.Item1.Slug == "tool").Item1.Maintainer);
            Assert.True(await location.RemoveDefinition("tool"));
            Assert.Equal(new[] { "top" }, (await rsm.GetMetaData()).Select(t => t.Item1.Slug));
            // Removal also deletes the stored file of version 1.
            Assert.False(File.Exists(Path.Combine(library.Folder, "gh", "tool.001.gh")));
        });

        [Fact]
        public void ADefinitionHoldingAHopsOfAPublishedDefinitionImportsWithThatDefinitionDownloaded() => Ui.Run(async () =>
        {
            var rsm = await Manager();
            await Publish(rsm, Ui.Document(Hopable(0)), "Area");
            var (area, _, index) = await Select(rsm, "area");
            var areaFile = (await new CanvasContext(rsm, Downloads, null).DownloadHierarchy(index, area, true)).FilePath;
            // Outer holds a Hops that points at the downloaded Area file.
            await Publish(rsm, Ui.Document(new Hops.HopsComponent { RemoteDefinitionLocation = areaFile }), "Outer");
            // Deleting the file forces the import of Outer to download Area again to resolve its
            // Hops.
            File.Delete(areaFile);

            var (outer, _, _) = await Select(rsm, "outer");
            var download = await new CanvasContext(rsm, Downloads, null).DownloadHierarchy(index, outer, true);
            var hops = Assert.IsType<HopsContainerNode>(download.Hierarchy.RootDocumentNode.ChildContainers.Single());
            Assert.Equal(("area", 1), (hops.DocumentNode.Revision.Slug, hops.DocumentNode.Revision.Version));
            // The nested Hops node carries Area's revision and points at a file that exists again.
            Assert.True(File.Exists(hops.FilePath));
        });

        [Fact]
        public void DownloadsOfWhatTheLibraryDoesNotHoldFail() => Ui.Run(async () =>
        {
            var rsm = await Manager();
            var cc = new CanvasContext(rsm, Downloads, null);
            // Index -1 names no location.
            Assert.False((await cc.DownloadHierarchy(-1, new SlugNameVersion("Tool", "tool", 1), false)).Success);
            // Location 0 exists, but nothing called tool was published to it.
            Assert.False((await cc.DownloadHierarchy(0, new SlugNameVersion("Tool", "tool", 1), false)).Success);
            // No C# script has been published in this test, so the source-code download fails as
            // well.
            Assert.False((await cc.DownloadSourceCode(ContentFormat.CSharp, 0, new SlugNameVersion("Doubler", "doubler", 0))).Success);
        });
    }
}
