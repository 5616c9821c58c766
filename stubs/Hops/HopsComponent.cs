// Stand-in of the Hops plug-in: its library id, and a component with the Hops component id that keeps the
// path of the definition it runs (RemoteDefinitionLocation), as the plug-in reads and sets it.
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Hops
{
    public class HopsInfo : GH_AssemblyInfo
    {
        public override Guid Id => new Guid("82cb7266-a8bc-4d3e-99f6-b91504c7117f");
        public override string Name => "Hops";
    }

    public class HopsComponent : GH_Component
    {
        public HopsComponent() { Name = NickName = "Hops"; }

        public override Guid ComponentGuid => new Guid("c69bb52c-88ba-4640-b69f-188d111029e8");
        public string RemoteDefinitionLocation { get; set; } = "";

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("RemoteDefinitionLocation", RemoteDefinitionLocation);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            RemoteDefinitionLocation = reader.GetString("RemoteDefinitionLocation");
            return true;
        }
    }
}
