/*
 * Starts the host program with this plug-in's assembly, shows its editor, lets pending window
 * messages run, then opens a document. It checks that the editor has a single menu, "Library
 * (expired)", holding Settings, Documentation and About, and that the opened document is on the
 * active canvas.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the host stand-in's Instances are shared by all tests

namespace DefinitionLibrary.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHostShowsTheExpiredLibraryMenu()
        {
            var editor = GrasshopperHost.Program.Start(typeof(Loader).Assembly.Location);
            editor.Show();
            Application.DoEvents();
            var document = GrasshopperHost.Program.Open(null);

            var library = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single();
            Assert.Equal("Library (expired)", library.Text);
            Assert.Equal(new[] { "Settings", "Documentation", "About" }, library.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Same(document, Grasshopper.Instances.ActiveCanvas.Document);
            editor.Close();
        }
    }
}
