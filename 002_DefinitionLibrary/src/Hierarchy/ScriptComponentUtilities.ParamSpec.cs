/*
 * Declares an empty part of the ScriptComponentUtilities class and ParamSpec, a plain property bag
 * for one script parameter: its name, type, access, data modifiers, stored data and side.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Render;
using DefinitionLibrary.Hierarchy;

namespace DefinitionLibrary.Hierarchy {
  public static partial class ScriptComponentUtilities
  {
  }

  internal class ParamSpec {
    public string Name { get; set; }
    public string ParamType { get; set; }
    /// <summary>
    /// Nullable, so an unset access stays distinct from every GH_ParamAccess value.
    /// </summary>
    public GH_ParamAccess? ParamAccess { get; set; }
    public bool Reverse { get; set; }
    public bool Simplify { get; set; }
    public bool Flatten { get; set; }
    public bool Graft { get; set; }
    public GH_Structure<IGH_Goo> PersistentData { get; set; }
    public bool IsOutput { get; set; }
  }
}
