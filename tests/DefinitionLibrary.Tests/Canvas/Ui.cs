using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DefinitionLibrary.Tests
{
    static class Ui
    {
        // As the host does before it runs anything: it loads its plug-in libraries (*.gha, the Hops stand-in among them).
        static Ui()
        {
            foreach (var library in Directory.GetFiles(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "*.gha")) Assembly.LoadFrom(library);
        }

        // As the host runs the plug-in: on a UI thread (Helper.RunOnUiThread marshals to it), running its posted work and
        // pumping WinForms messages until done.
        public static void Run(Func<Task> body)
        {
            var pump = new Pump();
            WindowsFormsSynchronizationContext.AutoInstall = false; // keep the pump when controls are created
            SynchronizationContext.SetSynchronizationContext(pump);
            Helper.InitialiseUiContext();
            var task = body();
            while (!task.IsCompleted) { pump.RunPending(); Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
        }

        // Mono's WindowsFormsSynchronizationContext hands all work to the thread that first made one (its one static control),
        // which a later test's thread is not: this one hands it to the thread that runs the test.
        sealed class Pump : SynchronizationContext
        {
            readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) => work.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                work.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public void RunPending() { while (work.TryDequeue(out var next)) next(); }
        }

        // The document shown on the host's canvas (in the server, as opened ones are). The editor is made only if none was:
        // a second one raises CanvasCreated again for a plug-in loaded before, which restarts its expiry check.
        public static GH_Document Show(GH_Document document)
        {
            if (Instances.ActiveCanvas == null) new GH_DocumentEditor();
            Instances.DocumentServer.AddDocument(document);
            Instances.ActiveCanvas.Document = document;
            return document;
        }

        // The loader's private members, which the host's events and the windows reach.
        public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Private).Invoke(o, args);
        public static void Set(object o, string field, object value) => o.GetType().GetField(field, Private).SetValue(o, value);
        public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Private).GetValue(o);

        public static GH_Document Document(params IGH_DocumentObject[] objects)
        {
            var document = new GH_Document();
            foreach (var o in objects) document.AddObject(o, false);
            return document;
        }

        public static GH_Cluster Cluster(string name, params IGH_DocumentObject[] inside)
        {
            var cluster = new GH_Cluster { Name = name, NickName = name };
            cluster.CreateFromDocument(Document(inside));
            return cluster;
        }
    }
}
