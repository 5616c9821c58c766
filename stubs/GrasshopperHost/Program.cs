/*
 * The start: a short example doing the host's part, and no more. It loads the built plug-in assembly,
 * finds its GH_AssemblyPriority and calls PriorityLoad(), creates the document editor (which raises
 * CanvasCreated), shows it so its Load event fires, and opens a document: the file named on the command
 * line, or a new one.
 *   mono GrasshopperHost.exe [--plugin path/to/DefinitionLibrary.dll] [file.gh]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace GrasshopperHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var i = Array.IndexOf(args, "--plugin");
            var plugin = i >= 0 ? args[i + 1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../002_DefinitionLibrary/bin/Debug/net48/DefinitionLibrary.dll");
            var file = args.Where((a, n) => n != i && n != i + 1).FirstOrDefault();
            var editor = Start(plugin);
            editor.Shown += (s, e) => Open(file);
            Application.Run(editor);
        }

        /// <summary>Loads the plug-in and creates the editor; returns once the plug-in's CanvasCreated handlers have finished.</summary>
        public static GH_DocumentEditor Start(string pluginPath)
        {
            WindowsFormsSynchronizationContext.AutoInstall = false; // keep HostContext when controls are created
            var context = new HostContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Type[] types;
            try { types = Assembly.LoadFrom(Path.GetFullPath(pluginPath)).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; } // the plug-in's WPF windows don't load under Mono
            var priority = types.First(t => t != null && typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract);
            ((GH_AssemblyPriority)Activator.CreateInstance(priority)).PriorityLoad();
            var editor = new GH_DocumentEditor();
            // The plug-in's handlers are async void: wait for them (pumping messages) before the editor shows.
            var until = DateTime.Now.AddSeconds(30);
            while (context.Running > 0 && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return editor;
        }

        public static GH_Document Open(string file)
        {
            var io = new GH_DocumentIO();
            var document = file != null && io.Open(file) ? io.Document : new GH_Document();
            Instances.DocumentServer.AddDocument(document);
            Instances.ActiveCanvas.Document = document;
            return document;
        }

        /// <summary>The UI thread's context (WinForms underneath); counts the async void operations started on it.</summary>
        class HostContext : SynchronizationContext
        {
            readonly WindowsFormsSynchronizationContext ui = new WindowsFormsSynchronizationContext();
            int running;
            public int Running => running;
            public override void Send(SendOrPostCallback d, object state) => ui.Send(d, state);
            public override void Post(SendOrPostCallback d, object state) => ui.Post(d, state);
            public override SynchronizationContext CreateCopy() => this;
            public override void OperationStarted() => Interlocked.Increment(ref running);
            public override void OperationCompleted() => Interlocked.Decrement(ref running);
        }
    }
}
