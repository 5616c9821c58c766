// Stand-in of Rhino 8's IronPython 2 and Python 3 script components: the plug-in uses them as it uses the C# one
// (Tooltip, the "Script" chunk's Text) and tells them apart by their type names.
using System;

namespace RhinoCodePluginGH.Components
{
    public class IronPython2Component : CSharpComponent
    {
        public IronPython2Component() { Name = NickName = "IPy2"; }

        public override Guid ComponentGuid => new Guid("cf2ef968-6aac-4f47-94fa-fd4a5658057e");
    }

    public class Python3Component : CSharpComponent
    {
        public Python3Component() { Name = NickName = "Py3"; }

        public override Guid ComponentGuid => new Guid("2c1ef3b3-92d1-407c-950f-cd02bb6b9883");
    }
}
