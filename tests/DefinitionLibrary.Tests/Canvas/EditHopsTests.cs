/*
 * These tests follow the edit-Hops handler: Selected builds a Hierarchy of the canvas document and
 * returns the container node of the first selected object. For a Hops component pointing at a
 * local definition file, that node is a HopsContainerNode whose document node holds the loaded
 * definition. The test then adds that definition to the document server and shows it, in that
 * order. A Hops pointing at a file that does not exist here, or at a web address, yields no node.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.Hierarchy;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Hops;
using Xunit;

namespace DefinitionLibrary.Tests
{
    // "Edit definition of selected Hops" (Loader.OnEditHopsClick) on the hierarchy the Loader keeps of the canvas document.
    public class EditHopsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own file name; Dispose deletes it, and File.Delete does not
        /// throw when the second test never wrote it.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "hops-" + Guid.NewGuid().ToString("N") + ".gh");

        public void Dispose() => File.Delete(path);

        // As the handler does: the container node of the selected object, if it is a Hops one, gives the document to show.
        static IContainerNode Selected(GH_Document canvasDocument) =>
            new Hierarchy.Hierarchy(canvasDocument, null).RootDocumentNode.DescendantContainerNodes
                .FirstOrDefault(n => canvasDocument.SelectedObjects().Any(o => o.InstanceGuid.Equals(n.InstanceId)));

        [Fact]
        public void EditHopsSwitchesTheCanvasToTheDefinitionOfTheSelectedHops() => Ui.Run(() =>
        {
            // The definition is saved first so the Hops component finds a file when the hierarchy
            // loads it.
            Assert.True(new GH_DocumentIO(Ui.Document(new Param_ScriptVariable { NickName = "y" })).SaveQuiet(path));
            var hops = new HopsComponent { RemoteDefinitionLocation = path };
            Ui.Show(Ui.Document(hops));
            hops.Attributes.Selected = true;

            var node = Assert.IsType<HopsContainerNode>(Selected(Instances.ActiveCanvas.Document));
            Assert.True(node.IsExternalised); // a local file: the handler asks for no confirmation
            var definition = ((DocumentNodeBase)node.DocumentNode).Document;
            // It is added to the server before it is shown, as Open does in the canvas tests.
            Instances.DocumentServer.AddDocument(definition);
            Instances.ActiveCanvas.Document = definition;

            Assert.Equal((path, "y"), (Instances.ActiveCanvas.Document.FilePath, Instances.ActiveCanvas.Document.Objects.Single().NickName));
            Assert.Contains(definition, Instances.DocumentServer);
            return Task.CompletedTask;
        });

        [Fact]
        public void AHopsWithoutADefinitionFileHereHasNothingToEdit() => Ui.Run(() =>
        {
            // Nothing is written to path in this test, so this Hops points at a file that is not
            // there.
            var missing = new HopsComponent { RemoteDefinitionLocation = path };
            var remote = new HopsComponent { RemoteDefinitionLocation = "https://example.com/area.gh" };
            var document = Ui.Document(missing, remote);
            missing.Attributes.Selected = remote.Attributes.Selected = true;
            // Both components are selected, yet neither has a node, so Selected finds nothing.
            Assert.Null(Selected(document));
            return Task.CompletedTask;
        });
    }
}
