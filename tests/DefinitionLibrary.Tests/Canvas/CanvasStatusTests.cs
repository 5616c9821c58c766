/*
 * These tests reach the Loader and its ObjectDecorator through reflection (Set, Get and Call) and
 * run them over a document shown on the active canvas. Open wires a Loader to the test's Library
 * and to a hand-built decorator, runs the editor's Load handler and shows the document. After
 * that, a test calls the loader's private steps in the order the canvas events would. The first
 * test checks the decorator's per-instance name, version, changed and behind entries and the label
 * painted above a cluster. The second checks the library menu's text for a published file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using DefinitionLibrary.Shared;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Xunit;
using static DefinitionLibrary.Tests.Ui;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own Library, and Dispose
    /// runs after each one.
    /// </summary>
    public class CanvasStatusTests : IDisposable
    {
        readonly Library library = new Library();

        public void Dispose()
        {
            // Removes the document Open put on the canvas, so the next test starts without it;
            // when no canvas exists, the ?. hands null to RemoveDocument instead of throwing.
            Instances.DocumentServer.RemoveDocument(Instances.ActiveCanvas?.Document);
            library.Dispose();
        }


        // ObjectDecorator as its constructor makes it at screen scale 1: the constructor reads the scale through UIHelper,
        // whose WPF members (SystemParameters, Window) Mono cannot load.
        static object Decorator()
        {
            var type = typeof(Loader).Assembly.GetType("DefinitionLibrary.ObjectDecorator");
            // GetUninitializedObject runs no constructor and no field initialiser, so every field
            // starts null; each field the tests or painting use has to be filled in by hand below.
            var decorator = FormatterServices.GetUninitializedObject(type);
            // Every ConcurrentDictionary field gets a fresh empty instance, because the comparison
            // writes its per-instance results into these maps and the test reads them back.
            foreach (var f in type.GetFields(Private).Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConcurrentDictionary<,>)))
                f.SetValue(decorator, Activator.CreateInstance(f.FieldType));
            // The fonts and the brush are what OnPaintEnd draws the label with; left null,
            // painting would have nothing to draw with.
            Set(decorator, "fontMain", new Font("Segoe UI", 9f));
            Set(decorator, "fontSmaller", new Font("Segoe UI", 8f));
            Set(decorator, "textDefault", Brushes.DarkSlateGray);
            return decorator;
        }

        // What OnCanvasCreated sets up once the expiry check passes (its menu as the editor's Load builds it), then the
        // document opened on the canvas. An editor is made only if none was: then no plug-in listens to CanvasCreated.
        Loader Open(GH_Document document)
        {
            if (Instances.ActiveCanvas == null) new GH_DocumentEditor();
            var loader = new Loader();
            Set(loader, "rsm", library.Rsm);
            Set(loader, "Settings", library.Settings);
            Set(loader, "ObjectDecorator", Decorator());
            // The Load handler receives the editor as its sender, and it builds the menu items
            // that later tests read, clMenu among them.
            Call(loader, "OnDocumentEditorLoad", Instances.DocumentEditor, EventArgs.Empty);
            // The document is registered with the server before it is shown, which also lets
            // Dispose remove it again.
            Instances.DocumentServer.AddDocument(document);
            Instances.ActiveCanvas.Document = document;
            return loader;
        }

        [Fact]
        public void AnOpenedDocumentShowsItsClusterAsNameAndVersionMarkedWhenChangedAndBehind() => Ui.Run(async () =>
        {
            var published = Ui.Cluster("Tool", new Param_ScriptVariable());
            // The pivot at (200, 200) puts the label drawn just above the cluster inside the band
            // sampled later, x 150 to 349 and y 175 to 199.
            published.Attributes.Pivot = new PointF(200, 200);
            var original = Ui.Document(published);
            await library.Publish(original, published);
            // The reopened copy is the canvas side; original and published stay the library side,
            // and republishing them later moves the library ahead of this copy.
            var document = Library.Reopened(original);
            var cluster = (GH_Cluster)document.Objects.Single();

            var loader = Open(document);
            var decorator = Get<object>(loader, "ObjectDecorator");
            // OnDocumentAdded's UpdateTopDocVars and CompareTopDocAndClusters (whose WPF sign-in windows and UIHelper flag Mono cannot load).
            async Task Compare()
            {
                // UpdateTopDocVars returns a Task, which is awaited so the top-document state is
                // set before the comparison reads it.
                await (Task)Call(loader, "UpdateTopDocVars", document, null, null);
                // The null is wrapped in an array so it reaches GetChildContentCopies as one
                // argument and not as the whole argument list.
                await loader.CompareContentWithRemote((Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>>)Call(loader, "GetChildContentCopies", new object[] { null }));
            }
            // These are the decorator's own maps, so the references taken here show the results of
            // each later Compare without being fetched again.
            var labels = Get<ConcurrentDictionary<Guid, SlugNameVersion>>(decorator, "SnvByInstanceId");
            var changed = Get<ConcurrentDictionary<Guid, bool>>(decorator, "ChangedByInstanceId");
            var behind = Get<ConcurrentDictionary<Guid, int>>(decorator, "VersionDiffByInstanceId");

            await Compare();
            // Right after publishing, the copy reads as Tool v1, unchanged, and zero versions
            // behind.
            Assert.Equal(("Tool", 1, false, 0), (labels[cluster.InstanceGuid].Name, labels[cluster.InstanceGuid].Version, changed[cluster.InstanceGuid], behind[cluster.InstanceGuid]));

            // Adding an object inside the canvas cluster marks it changed. Republishing the
            // altered library cluster makes version 2, so the copy, still at v1, is 1 behind.
            cluster.Document(null).AddObject(new Param_ScriptVariable(), false);
            published.Document(null).AddObject(new Param_ScriptVariable { NickName = "other" }, false);
            await library.Publish(original, published);
            await Compare();
            Assert.Equal(("Tool", 1, true, 1), (labels[cluster.InstanceGuid].Name, labels[cluster.InstanceGuid].Version, changed[cluster.InstanceGuid], behind[cluster.InstanceGuid]));

            // OnCanvasPaintEnd hands a canvas that paints to OnPaintEnd, which draws "Tool v1*" and a yellow "-1" just above the cluster.
            using var canvas = new GH_Canvas { Size = new Size(600, 400), Document = document };
            // The private OnPaintEnd is bound by name to this decorator instance and hooked to the
            // post-paint event.
            canvas.CanvasPostPaintObjects += (CanvasPaintEventHandler)Delegate.CreateDelegate(typeof(CanvasPaintEventHandler), decorator, "OnPaintEnd");
            using var bitmap = new Bitmap(canvas.Width, canvas.Height);
            canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, canvas.Size));
            // This samples 200 × 25 = 5000 pixels of the band above the cluster.
            var above = (from x in Enumerable.Range(150, 200) from y in Enumerable.Range(175, 25) select bitmap.GetPixel(x, y)).ToList();
            // A bright yellow pixel, for the behind marker.
            Assert.Contains(above, p => p.R > 240 && p.G > 240 && p.B < 40);
            // A dark pixel, for the label text drawn with DarkSlateGray.
            Assert.Contains(above, p => p.R < 120 && p.G < 140 && p.B < 140);
        });

        [Fact]
        public void AddingAPublishedFileNamesItInTheLibraryMenu() => Ui.Run(async () =>
        {
            var document = Ui.Document(Ui.Cluster("Tool", new Param_ScriptVariable()));
            var context = await library.Candidates(document);
            // Candidate 0 is the unnamed top document, so naming it makes the file itself a
            // published definition called Whole.
            context.PublishCandidates[0].NewMetaData.Name = "Whole";
            Assert.True(await context.Publish(0));

            var loader = Open(Library.Reopened(document));
            // Call returns the handler's Task, which is awaited so the menu text is already set
            // when it is read.
            await (Task)Call(loader, "OnDocumentAddedOrChanged", Instances.ActiveCanvas.Document); // stops at its sign-in windows (WPF)

            // The menu reads "Library: " followed by the file's revision name and its version in
            // parentheses.
            Assert.Equal("Library: Whole (v1)", Get<ToolStripMenuItem>(loader, "clMenu").Text);
        });
    }
}
