/*
 * Decides whether a Grasshopper object counts as an empty Hops component: it is non-empty only
 * when it has a stored path, or its HTTP record (read at runtime) carries a request or a schema
 * algorithm.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Windows;
using System.Windows.Controls;

namespace DefinitionLibrary
{
  public static partial class Extensions
  {
    public static bool IsEmptyHops(this IGH_DocumentObject obj)
    {
      // Any exception, such as the cast failing for an object that is not a GH_Component, is
      // swallowed, and the object is reported as empty.
      try
      {
        if (obj is null)
          return false;
        // Does it already point to a Hops definition?
        if (GetHopsPath(obj, out string path) && !string.IsNullOrEmpty(path))
          return false;
        // It could be a raw HTTP component, check it out!
        dynamic component = (GH_Component)obj;
        if 
          (
            (component.HTTPRecord != null 
          && !string.IsNullOrEmpty(component.HTTPRecord.IORequest))
          || (component.HTTPRecord.Schema != null 
          && !string.IsNullOrEmpty(component.HTTPRecord.Schema.Algo))
          )
        {
          return false;
        }
      }
      catch { }
      // Reached when no check found a definition.
      return true;
    }
  }
}
