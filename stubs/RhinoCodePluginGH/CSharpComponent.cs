// Stand-in of Rhino 8's C# script component: the plug-in sets its Tooltip and the script text of its
// "Script" chunk ("Text", the code as base64), and reads them back.
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace RhinoCodePluginGH.Components
{
    public class CSharpComponent : GH_Component
    {
        public CSharpComponent() { Name = NickName = "C#"; }

        public override Guid ComponentGuid => new Guid("b6ba1144-02d6-4a2d-b53c-ec62e290eeb7");
        public string Tooltip { get; set; } = "";
        public string Text { get; set; } = "";

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Tooltip", Tooltip);
            writer.CreateChunk("Script").SetString("Text", Text);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Tooltip = reader.GetString("Tooltip");
            Text = reader.FindChunk("Script").GetString("Text");
            return true;
        }
    }
}
