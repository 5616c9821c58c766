using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DefinitionLibrary.Tests
{
    static class Ui
    {
        // As the host runs the plug-in: on a WinForms UI thread (Helper.RunOnUiThread marshals to it), pumping messages until done.
        public static void Run(Func<Task> body)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Helper.InitialiseUiContext();
            var task = body();
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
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
