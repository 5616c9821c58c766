// Plain stand-in of the host's editor window, canvas, Instances and RhinoApp for building and running the plug-in here.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper
{
    /// <summary>
    /// Imitates the host's editor window and its application singletons. Building a
    /// GH_DocumentEditor puts a menu strip and a docked GH_Canvas in a form and hands both to
    /// Instances, which keeps them and raises CanvasCreated. The canvas follows whatever document
    /// is set on it: it relays that document's object-added and object-deleted events and repaints
    /// on each change. GH_Viewport maps canvas points to control pixels for painting and for the
    /// cursor position.
    /// </summary>
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    /// <summary>The host's singletons. Creating the GH_DocumentEditor sets DocumentEditor and ActiveCanvas and raises CanvasCreated.</summary>
    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_SettingsServer Settings { get; } = new GH_SettingsServer();
        public static GH_DocumentEditor DocumentEditor { get; private set; }
        public static GH_Canvas ActiveCanvas { get; private set; }

        // This host always has its editor window (under a display); it never runs headless.
        public static bool RunningHeadless => false;

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static void RedrawCanvas() => ActiveCanvas?.Invalidate();

        internal static void EditorCreated(GH_DocumentEditor editor, GH_Canvas canvas)
        {
            DocumentEditor = editor;
            ActiveCanvas = canvas;
            CanvasCreated?.Invoke(canvas);
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window: a real MainMenuStrip above a canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            Size = new Size(1000, 700);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            MainMenuStrip = new MenuStrip();
            Controls.Add(canvas);
            Controls.Add(MainMenuStrip);
            Instances.EditorCreated(this, canvas);
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        internal GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument) { OldDocument = oldDocument; NewDocument = newDocument; }
        public GH_Document OldDocument { get; }
        public GH_Document NewDocument { get; }
    }

    /// <summary>Canvas view: a point p of the canvas shows at p * Zoom + (Tx, Ty) on the control.</summary>
    public class GH_Viewport
    {
        readonly Control control;
        internal GH_Viewport(Control control) { this.control = control; }

        public int Tx { get; set; }
        public int Ty { get; set; }
        public float Zoom { get; set; } = 1f;
        public RectangleF VisibleRegion => new RectangleF(-Tx / Zoom, -Ty / Zoom, control.Width / Zoom, control.Height / Zoom);
    }

    public delegate void CanvasPaintEventHandler(GH_Canvas sender);
    public delegate void CanvasDocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);
    public delegate void CanvasDocumentObjectsEventHandler(GH_Document sender, GH_DocObjectEventArgs e);

    /// <summary>
    /// Shows its document's objects (groups first, then the rest as boxes with their nicknames), then raises
    /// CanvasPostPaintObjects; Graphics is the paint's Graphics (in canvas coordinates) while it paints, null otherwise.
    /// Document_ObjectsAdded/Deleted pass on those events of the shown document.
    /// </summary>
    public class GH_Canvas : Control
    {
        GH_Document document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
        }

        public GH_Viewport Viewport { get; }
        public Graphics Graphics { get; private set; }
        public event CanvasPaintEventHandler CanvasPostPaintObjects;
        public event CanvasDocumentChangedEventHandler DocumentChanged;
        public event CanvasDocumentObjectsEventHandler Document_ObjectsAdded, Document_ObjectsDeleted;

        public GH_Document Document
        {
            get => document;
            set
            {
                if (document == value) return;
                var old = document;
                if (old != null) { old.ObjectsAdded -= Added; old.ObjectsDeleted -= Deleted; }
                document = value;
                if (value != null) { value.ObjectsAdded += Added; value.ObjectsDeleted += Deleted; }
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
                Invalidate();
            }
        }

        void Added(GH_Document d, GH_DocObjectEventArgs e) { Document_ObjectsAdded?.Invoke(d, e); Invalidate(); }
        void Deleted(GH_Document d, GH_DocObjectEventArgs e) { Document_ObjectsDeleted?.Invoke(d, e); Invalidate(); }

        public PointF CursorCanvasPosition
        {
            get
            {
                var p = PointToClient(Cursor.Position);
                return new PointF((p.X - Viewport.Tx) / Viewport.Zoom, (p.Y - Viewport.Ty) / Viewport.Zoom);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics = e.Graphics;
            try
            {
                Graphics.TranslateTransform(Viewport.Tx, Viewport.Ty);
                Graphics.ScaleTransform(Viewport.Zoom, Viewport.Zoom);
                // In this stub each object is painted as a filled rectangle with its nickname. In
                // Grasshopper, by contrast, the canvas has each object's attributes render that
                // object.
                foreach (var o in document?.Objects.Where(o => o.Attributes != null).OrderBy(o => o is GH_Group ? 0 : 1) ?? Enumerable.Empty<IGH_DocumentObject>())
                {
                    var b = o.Attributes.Bounds;
                    using (var fill = new SolidBrush(o is GH_Group g ? g.Colour : Color.Gainsboro)) Graphics.FillRectangle(fill, b);
                    Graphics.DrawRectangle(o.Attributes.Selected ? Pens.Green : Pens.Black, b.X, b.Y, b.Width, b.Height);
                    Graphics.DrawString(o.NickName, Font, Brushes.Black, b.Location);
                }
                CanvasPostPaintObjects?.Invoke(this);
            }
            finally { Graphics = null; }
        }
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// In this stub the version is always 8.0.0.0. In Rhino, RhinoApp.Version gives the version
        /// of the running application.
        /// </summary>
        public static Version Version { get; } = new Version(8, 0, 0, 0);

        // There is no Rhino main window here.
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }
}

// Namespaces the plug-in names in using directives without using a type from them: each needs a type to exist.
namespace Grasshopper.Documentation { static class Namespace { } }
namespace Grasshopper.GUI.Base { static class Namespace { } }
namespace Grasshopper.GUI.Canvas.Interaction { static class Namespace { } }
namespace Grasshopper.GUI.Gradient { static class Namespace { } }
namespace Grasshopper.GUI.HTML { static class Namespace { } }
namespace Grasshopper.GUI.Ribbon { static class Namespace { } }
namespace Grasshopper.GUI.Script { static class Namespace { } }
namespace Grasshopper.Kernel.Attributes { static class Namespace { } }
namespace Grasshopper.Kernel.Components { static class Namespace { } }
namespace Grasshopper.Kernel.Expressions { static class Namespace { } }
namespace Grasshopper.Kernel.Participation { static class Namespace { } }
namespace Grasshopper.Kernel.Types.Transforms { static class Namespace { } }
namespace Grasshopper.Kernel.Undo { static class Namespace { } }
namespace Grasshopper.Kernel.Undo.Actions { static class Namespace { } }
namespace Grasshopper.Plugin { static class Namespace { } }
namespace Grasshopper.Utility { static class Namespace { } }
namespace Rhino.Commands { static class Namespace { } }
namespace Rhino.Display { static class Namespace { } }
namespace Rhino.DocObjects { static class Namespace { } }
namespace Rhino.DocObjects.Custom { static class Namespace { } }
namespace Rhino.FileIO { static class Namespace { } }
namespace Rhino.Geometry { static class Namespace { } }
namespace Rhino.Input { static class Namespace { } }
namespace Rhino.Input.Custom { static class Namespace { } }
namespace Rhino.NodeInCode { static class Namespace { } }
namespace Rhino.Render { static class Namespace { } }
namespace Rhino.Runtime { static class Namespace { } }
namespace Rhino.Runtime.InteropWrappers { static class Namespace { } }
namespace Rhino.UI { static class Namespace { } }
namespace Rhino.UI.Controls { static class Namespace { } }
