using System;
using System.Text;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace RhinoCodePluginGH.Tests
{
    // Stand-in of Rhino 8's C# script component (a plug-in of its own): the script is the "Script" chunk's base64 "Text",
    // the published revision is kept in Tooltip.
    public class CSharpScriptCSharpComponent : GH_Component
    {
        public string Code = "using System;\n\npublic class Script_Instance : GH_ScriptInstance\n{\n    private void RunScript(object x, ref object a)\n    {\n        a = x;\n    }\n}\n";
        public string Tooltip { get; set; }
        public string TooltipDesc { get; set; }
        public CSharpScriptCSharpComponent() { Name = "C# Script"; NickName = "C#"; }
        public override Guid ComponentGuid => new Guid("2c3d5f4e-6b1a-4d0c-9e7f-4a5b6c7d8e9f");

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.CreateChunk("Script").SetString("Text", Convert.ToBase64String(Encoding.UTF8.GetBytes(Code)));
            return true;
        }
    }
}
