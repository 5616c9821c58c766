// Stand-in of Rhino 8's script parameter: the plug-in reads the type its Converter converts to, and sets and reads
// its default data (PersistentData).
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace RhinoCodePluginGH.Parameters
{
    public class ScriptVariableParam : GH_Param<IGH_Goo>
    {
        public class TypeConverter
        {
            public Type TargetType { get; set; } = typeof(object);
            // The Python type hint's name: none for object, else the Python name of the type.
            public string TypeName => TargetType == typeof(object) ? "no type hint" : TargetType == typeof(double) ? "float" : TargetType == typeof(int) ? "int"
                : TargetType == typeof(string) ? "str" : TargetType == typeof(bool) ? "bool" : TargetType.Name;
        }

        public override Guid ComponentGuid => new Guid("2b3b1b52-7d43-4a5b-9a2d-1a3d4f0f6e21");
        public TypeConverter Converter { get; } = new TypeConverter();
        public GH_Structure<IGH_Goo> PersistentData { get; private set; } = new GH_Structure<IGH_Goo>();

        public void SetPersistentData(GH_Structure<IGH_Goo> data) => PersistentData = data ?? new GH_Structure<IGH_Goo>();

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
