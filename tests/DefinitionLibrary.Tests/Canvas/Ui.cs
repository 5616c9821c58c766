using System;
using System.Collections.Concurrent;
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
        // As the host runs the plug-in: on a UI thread (Helper.RunOnUiThread marshals to it), running its posted work and
        // pumping WinForms messages until done. The thread has a context of its own: Mono's WindowsFormsSynchronizationContext
        // posts to the thread that first made one, which may be another test's thread.
        public static void Run(Func<Task> body)
        {
            var context = new ThreadContext();
            WindowsFormsSynchronizationContext.AutoInstall = false; // keep it when controls are created
            SynchronizationContext.SetSynchronizationContext(context);
            Helper.InitialiseUiContext();
            var task = body();
            while (!task.IsCompleted) { context.RunPosted(); Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
        }

        class ThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public void RunPosted()
            {
                while (posted.TryDequeue(out var action)) action();
            }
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
