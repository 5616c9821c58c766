// Stand-in of Rhino 8's script parameter: the plug-in reads the type its Converter converts to.
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace RhinoCodePluginGH.Parameters
{
    public class ScriptVariableParam : GH_Param<IGH_Goo>
    {
        public class TypeConverter { public Type TargetType { get; set; } = typeof(object); }

        public override Guid ComponentGuid => new Guid("2b3b1b52-7d43-4a5b-9a2d-1a3d4f0f6e21");
        public TypeConverter Converter { get; } = new TypeConverter();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("TargetType", Converter.TargetType.AssemblyQualifiedName);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Converter.TargetType = Type.GetType(reader.GetString("TargetType"));
            return true;
        }
    }
}
