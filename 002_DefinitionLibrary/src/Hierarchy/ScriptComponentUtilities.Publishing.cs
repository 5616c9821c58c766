/*
 * Converts a Grasshopper script component into source text for publishing, in two C# variants
 * (`_r7`, `_r8`) and two Python variants. Each Create method follows the same path. It extracts
 * the component's code, collects its input and output parameters, and skips any output named
 * "out". It then writes one annotation comment line per parameter through
 * AddInputOutputCommentsForPublishing and a blank separator line if any were written. Finally it
 * appends the code, either rebuilt around a new class header or patched in place. GetTypeHint and
 * NormalizeType separately turn free-form type strings into Grasshopper hint objects or canonical
 * type names.
 */
namespace DefinitionLibrary.Hierarchy;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;

public static partial class ScriptComponentUtilities
{
  #region Publishing Csharp

  /// <summary>
  /// Returns the C# code to publish.
  /// Defined for Rhino 7 (backwards compatible)
  /// Appends the inputs and outputs with their respective types
  /// and extracts the right code from the input code.
  /// </summary>
  /// <param name="scriptComponentObject">The ScriptComponent object extracted from the Grasshopper canvas.</param>
  /// <param name="slug">This is the page link which is hyphenated, case-insensitive lettering for navigation via "/". It is appended to the script class name.</param>
  /// <returns>String for updated cs code.</returns>
  public static string CreateCSharpSourceCodeToPublish_r7(this GH_Component scriptComponentObject, string slug)
  {
    // The code is split into three parts: the RunScript body (code), extra members placed after
    // RunScript inside the class (additionalCode), and classes written before the class header
    // (exportedClasses).
    scriptComponentObject.ExtractCSharpCode_r7(out string code, out string additionalCode, out string exportedClasses);
    List<Grasshopper.Kernel.IGH_Param> inputs = scriptComponentObject?.Params?.Input?.Cast<Grasshopper.Kernel.IGH_Param>().ToList();
    List<Grasshopper.Kernel.IGH_Param> outputs =
      scriptComponentObject?.Params?.Output?.Cast<Grasshopper.Kernel.IGH_Param>().Where(p => !p.Name.Eq("out")).ToList();

    var sb = new StringBuilder();
    // For C#, only flag annotations (Reverse, Flatten, Graft, Simplify, Default) are written,
    // because types and access appear in the generated RunScript signature instead.
    AddInputOutputCommentsForPublishing(
      scriptComponentObject,
      sb,
      inputs,
      outputs,
      p => p.TypeStr_r7(false),
      isPython: false,
      out int numCommentsCreated,
      addInputTypesAndAccessLevel: false,
      addOutputTypes: false);
    if (numCommentsCreated > 0)
      sb.AppendLine();

    if (!string.IsNullOrEmpty(exportedClasses))
    {
      // Both Windows and Unix line endings are split on, so each exported line is re-emitted with
      // the StringBuilder's own line ending.
      foreach (var line in exportedClasses.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        sb.AppendLine(line);

      sb.AppendLine();
    }

    // Create the header definitions
    string className = $"Script_Instance{(string.IsNullOrWhiteSpace(slug) ? "" : $"_{slug.Replace("-", "_")}")} : GH_ScriptInstance";
    sb.AppendLine($"public class {className}");
    sb.AppendLine("{");
    string indent = "    ";
    var funcInputs = new List<string>();
    if (inputs != null)
      funcInputs.AddRange(inputs.Select(inp => $"{indent + indent}{inp.MapTypeForInput_r7()} {inp.Name}"));

    if (outputs != null)
      funcInputs.AddRange(outputs.Select(outp => $"{indent + indent}ref object {outp.Name}"));

    // Each parameter sits on its own line, indented eight spaces, with the separators between
    // them. Inputs are typed by MapTypeForInput_r7, and every output becomes "ref object Name"
    // after the inputs.
    string toReplace = string.Join($",{Environment.NewLine}", funcInputs);
    sb.AppendLine($"{indent}public void RunScript(");
    sb.AppendLine($"{toReplace})");
    sb.AppendLine($"{indent}{{");

    var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    // With a single-line body this default is never used, since only lines after the first are
    // re-indented.
    int standardIndent = cSharpDefaultIndent;

    //If there are more lines
    if (lines.Length > 1)
    {
      //Find the indent level of the second line
      int leastIndentLevel = lines[1].TakeWhile(c => c == ' ').Count();
      // The second line's indentation sets the base. Leading spaces count one each, and the run of
      // tabs or spaces after them also counts one character each. For example, "  \t\tfoo" gives
      // leastIndentLevel 2, wrongIndentLevel 2 and standardIndent 2 + 2 = 4.
      int wrongIndentLevel = lines[1].TakeWhile(c => c == ' ' || c == '\t').Count() - leastIndentLevel;
      standardIndent = leastIndentLevel + wrongIndentLevel;
    }

    //Append first
    sb.AppendLine($"{indent}{indent}{lines[0].TrimStart(' ', '\t')}");

    //Append rest based on indent
    foreach (string line in lines.Skip(1))
    {
      // nonWhitespace stays 0 for a blank or whitespace-only line, so such a line is kept whole.
      int nonWhitespace = 0;
      for (int i = 0; i < line.Length; i++)
      {
        char x = line[i];
        if (x != ' ' && x != '\t')
        {
          nonWhitespace = i;
          break;
        }
      }

      // A line indented less than the base loses all its leading whitespace. A deeper line loses
      // exactly standardIndent characters, which keeps its extra depth: with base 8, a line with
      // 12 leading spaces keeps 4.
      string replaced = nonWhitespace < standardIndent ? line.Substring(nonWhitespace) : line.Substring(standardIndent);
      sb.AppendLine($"{indent}{indent}{replaced}");
    }

    // Closes RunScript; additionalCode then lands inside the class after the method, and the final
    // brace closes the class.
    sb.AppendLine($"{indent}}}");
    if (!string.IsNullOrWhiteSpace(additionalCode))
    {
      sb.AppendLine();
      sb.AppendLine(additionalCode.Trim());
    }

    sb.AppendLine("}");

    return sb.ToString();
  }

  /// <summary>
  /// Returns the C# code to publish.
  /// Appends the inputs and outputs with their respective types
  /// and extracts the right code from the input code.
  /// </summary>
  /// <param name="scriptComponentObject">The ScriptComponent object extracted from the Grasshopper canvas.</param>
  /// <param name="slug">This is the page link which is hyphenated, case-insensitive lettering for navigation via "/". It is appended to the script class name.</param>
  /// <returns>String for updated cs code.</returns>
  public static string CreateCSharpSourceCodeToPublish_r8(this GH_Component scriptComponentObject, string slug, string testOverride = null)
  {
    bool updatedLib = DefinitionLibrary.Helper.NewRhinoCodePluginFunctionality;
    scriptComponentObject.ExtractCode_r8(out string code);
    // The override is used only when extraction yields null. The code must be non-null by the
    // Split call below.
    code = code ?? testOverride;
    List<Grasshopper.Kernel.IGH_Param> inputs = scriptComponentObject?.Params?.Input?.Cast<Grasshopper.Kernel.IGH_Param>().ToList();
    List<Grasshopper.Kernel.IGH_Param> outputs =
      scriptComponentObject?.Params?.Output?.Cast<Grasshopper.Kernel.IGH_Param>().Where(p => !p.Name.Eq("out")).ToList();

    var sb = new StringBuilder();

    var allSignatureParams = ExtractSignatureParamSpecs(code, false);
    var sigInputs = allSignatureParams.Where(s => !s.IsOutput).ToList();
    var sigOutputs = allSignatureParams.Where(s => s.IsOutput).ToList();
    var inputParams = ExtractInputParamSpecs(code, sigInputs, false);
    var outputParams = ExtractOutputParamSpecs(code, sigOutputs, false);
    MergeSignatureAndCommentSpecs(sigInputs, inputParams);
    MergeSignatureAndCommentSpecs(sigOutputs, outputParams);

    // The r8 type string is requested for parity, but with addOutputTypes and
    // addInputTypesAndAccessLevel false it is never called here.
    AddInputOutputCommentsForPublishing(
      scriptComponentObject,
      sb,
      inputs,
      outputs,
      p => p.TypeStr_r8(true, updatedLib),
      isPython: false,
      out int numCommentsCreated,
      addInputTypesAndAccessLevel: false,
      addOutputTypes: false);
    if (numCommentsCreated > 0)
      sb.AppendLine();

    var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    var directives = new List<string>();
    var usings = new List<string>();
    int startOfCode = -1;
    // Only the header above the class is scanned. "#r", "#wheel" and "#requirements" lines, with
    // or without a space after "#", are kept as C# line comments. "using" lines not in
    // standardUsings are kept. Every other header line is dropped, and the scan stops at the first
    // line containing "public class Script_Instance".
    for (int i = 0; i < lines.Length; i++)
    {
      string trimmed = lines[i].Trim();
      if (trimmed.StartsWith("# r ") || trimmed.StartsWith("#r ") || trimmed.StartsWith("# wheel") ||
          trimmed.StartsWith("#wheel") || trimmed.StartsWith("# requirements") || trimmed.StartsWith("#requirements"))
      {
        directives.Add("// " + trimmed);
      }
      else if (trimmed.StartsWith("using ") && !standardUsings.Any(su => su.Eq(trimmed)))
        usings.Add(trimmed);
      else if (trimmed.Contains("public class Script_Instance"))
      {
        startOfCode = i;
        break;
      }
    }

    // Returning null tells the caller nothing can be published, because no Script_Instance class
    // was found.
    if (startOfCode == -1)
      return null; // it means we didn't find the starting point of the class code

    //Update functionality
    for (int i = startOfCode + 1; i < lines.Length; i++)
    {
      // Only the first "private void RunScript" after the class line is made public; later
      // occurrences are left as written.
      if (lines[i].Contains("private void RunScript"))
      {
        lines[i] = lines[i].Replace("private void RunScript", "public void RunScript");
        break;
      }
    }

    //Insert directives & usings from the top of the file.
    if (directives != null && directives.Any())
    {
      foreach (var directive in directives)
        sb.AppendLine(directive);

      sb.AppendLine();
    }

    if (usings != null && usings.Any())
    {
      foreach (string @using in usings)
        sb.AppendLine(@using);

      sb.AppendLine();
    }

    // The script's own class declaration line is replaced by this slug-specific one. Copying
    // starts on the line after it, so everything from there to the end of the code is kept.
    string className = $"Script_Instance{(string.IsNullOrWhiteSpace(slug) ? "" : $"_{slug.Replace("-", "_")}")} : GH_ScriptInstance";
    sb.AppendLine($"public class {className}");
    foreach (string line in lines.Skip(startOfCode + 1))
      sb.AppendLine(line.Replace("\t", new string(' ', cSharpDefaultIndent)));

    return sb.ToString();
  }

  #endregion

  #region Publishing Python

  /// <summary>
  /// Returns the Python code to publish
  /// Defined for Rhino 7 (backwards compatible)
  /// Appends the inputs and outputs with their respective types
  /// and extracts the right code from the input code.
  /// </summary>
  /// <param name="scriptComponentObject">The ScriptComponent object extracted from the Grasshopper canvas.</param>
  /// <returns>String for updated .gh python code.</returns>
  public static string CreatePythonSourceCodeToPublish_r7(this GH_Component scriptComponentObject)
  {
    //Gets the exported code
    var extractResult = scriptComponentObject.ExtractPythonCode_r7(out string code);
    // A null result or a false first item means there is no usable Python code, and the method
    // returns null without building anything.
    if (extractResult == null || !extractResult.Item1)
      return null;

    //Removes the Header
    code = PythonHeaderUtils.RemoveHeader(code);

    //Inputs and outputs
    GH_ComponentParamServer compParams = scriptComponentObject.Params;
    List<Grasshopper.Kernel.IGH_Param> inputs = compParams.Input?.Cast<Grasshopper.Kernel.IGH_Param>().ToList();
    List<Grasshopper.Kernel.IGH_Param> outputs =
      compParams.Output?.Cast<Grasshopper.Kernel.IGH_Param>().Where(p => !p.Name.Eq("out")).ToList();

    var sb = new StringBuilder();

    // Python has no typed signature in this format, so input types, access levels and output types
    // all go into the annotation comments.
    AddInputOutputCommentsForPublishing(
      scriptComponentObject,
      sb,
      inputs,
      outputs,
      p => p.TypeStr_r7(true),
      isPython: true,
      out int numCommentsCreated,
      addInputTypesAndAccessLevel: true,
      addOutputTypes: true);
    if (numCommentsCreated > 0)
      sb.AppendLine();

    string[] codelines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    // Only trailing lines that are fully empty are dropped. A trailing line holding just spaces
    // counts as content and stops the trimming.
    codelines = codelines.Reverse().SkipWhile(s => string.IsNullOrEmpty(s)).Reverse().ToArray();
    foreach (string cl in codelines)
      sb.AppendLine(cl);

    return sb.ToString();
  }

  /// <summary>
  /// Returns the Python code to publish.
  /// Appends the inputs and outputs with their respective types
  /// and extracts the right code from the input code.
  /// </summary>
  /// <param name="scriptComponentObject">The ScriptComponent object extracted from the Grasshopper canvas.</param>
  /// <returns>String for updated .gh python code.</returns>
  public static string CreatePythonSourceCodeToPublish_r8(this GH_Component scriptComponentObject, ContentFormat cf)
  {
    //Gets the exported code
    scriptComponentObject.ExtractCode_r8(out string code);

    //Inputs and outputs
    GH_ComponentParamServer compParams = scriptComponentObject.Params;
    List<Grasshopper.Kernel.IGH_Param> inputs = compParams.Input?.Cast<Grasshopper.Kernel.IGH_Param>().ToList();
    List<Grasshopper.Kernel.IGH_Param> outputs =
      compParams.Output?.Cast<Grasshopper.Kernel.IGH_Param>().Where(p => !p.Name.Eq("out")).ToList();

    var sb = new StringBuilder();

    // The presence of a "def RunScript(" definition decides the format. It controls both whether
    // the signature gets type hints and whether types also go into the comments.
    bool updatedLib = code.Contains("def RunScript(");
    bool updatedLibcSharp = DefinitionLibrary.Helper.NewRhinoCodePluginFunctionality;
    AddInputOutputCommentsForPublishing(
      scriptComponentObject,
      sb,
      inputs,
      outputs,
      p => p.TypeStr_r8(true, updatedLibcSharp),
      isPython: true,
      out int numCommentsCreated,
      addInputTypesAndAccessLevel: cf == ContentFormat.IronPython || (cf == ContentFormat.Python3 && !updatedLib),
      addOutputTypes: true);
    if (numCommentsCreated > 0)
      sb.AppendLine();

    if (updatedLib && cf == ContentFormat.Python3)
    {
      StringBuilder insertionTypes = new StringBuilder();
      insertionTypes.Append("def RunScript(self,");

      //Find the type for each input
      if (inputs != null && inputs.Count > 0)
      {
        insertionTypes.AppendLine();
        // Each input becomes one line with a four-space indent. For example, a list input "pts"
        // whose type string is Point3d gives "    pts: System.Collections.Generic.List[Point3d]".
        // A type of "object" or a blank type adds no hint. Every line but the last ends with ","
        // and the last ends with "):".
        for (int i = 0; i < inputs.Count; i++)
        {
          IGH_Param p = inputs[i];
          string type = p.TypeStr_r8(true, updatedLibcSharp);

          //Figure out the type
          if (p.Access == GH_ParamAccess.tree)
            type = "Grasshopper.DataTree[" + type + "]";
          else if (p.Access == GH_ParamAccess.list)
            type = "System.Collections.Generic.List[" + type + "]";

          string insertInputLine = "    " + p.Name;
          if (!string.IsNullOrWhiteSpace(type) && !type.Eq("object"))
            insertInputLine += ": " + type;

          if (i < inputs.Count - 1)
            insertInputLine += ",";
          else
            insertInputLine += "):";

          insertionTypes.AppendLine(insertInputLine);
        }
      }
      else
      {
        // With no inputs, the signature becomes "def RunScript(self,):".
        insertionTypes.Append("):");
      }

      string toReplace = insertionTypes.ToString();

      //Replace the 'def RunScript(...):' with "def RunScript(<HINTS>):"
      string runScriptPattern = @"(?s)def\s+RunScript\s*\(.*?\):";
      code = Regex.Replace(code, runScriptPattern, toReplace);
    }

    sb.AppendLine(code);

    return sb.ToString();
  }

  #endregion

  private static Tuple<bool, string> AddInputOutputCommentsForPublishing(
    GH_Component scriptComponentObject,
    StringBuilder sb,
    List<Grasshopper.Kernel.IGH_Param> inputs,
    List<Grasshopper.Kernel.IGH_Param> outputs,
    Func<IGH_Param, string> TypeHintStrFn,
    bool isPython,
    out int numCommentsCreated,
    bool addInputTypesAndAccessLevel = false,
    bool addOutputTypes = false)
  {
    numCommentsCreated = 0;
    try
    {
      string commentChar = isPython ? "#" : "//";
      if (inputs != null && inputs.Any())
      {
        foreach (IGH_Param i in inputs)
        {
          string defaultValue = i.GetDefaultString(i.Access);

          // Build structured annotation list for new format
          var inputAnnotations = new List<string>();
          string type = "";

          // Type and access level (optional)
          if (addInputTypesAndAccessLevel)
          {
            type = TypeHintStrFn(i);
            // Item access is the default and is not annotated. Only List or Tree produce an
            // "Access=" entry.
            string typeNamespace = i.Access == GH_ParamAccess.tree ? "Tree" : i.Access == GH_ParamAccess.list ? "List" : "Item";
            if (i.Access != GH_ParamAccess.item)
              inputAnnotations.Add($"Access={typeNamespace}");
          }

          if (i.Reverse)
            inputAnnotations.Add("Reverse=true");

          // When both Flatten and Graft bits are set, the value equals the combined flag and
          // neither annotation is written. Only a single bit set produces its entry.
          if (i.DataMapping != (GH_DataMapping.Flatten | GH_DataMapping.Graft))
          {
            if ((i.DataMapping & GH_DataMapping.Flatten) != 0)
              inputAnnotations.Add("Flatten=true");

            if ((i.DataMapping & GH_DataMapping.Graft) != 0)
              inputAnnotations.Add("Graft=true");
          }

          if (i.Simplify)
            inputAnnotations.Add("Simplify=true");

          if (!string.IsNullOrWhiteSpace(defaultValue) && !defaultValue.Equals("<none>", StringComparison.OrdinalIgnoreCase))
            inputAnnotations.Add($"Default={defaultValue}");

          // Only add comment if any annotations exist
          if (inputAnnotations.Any() || !string.IsNullOrEmpty(type))
          {
            string comment = $"{commentChar} @GHInput: {i.Name} ";

            // Insert type annotation after name if type is present.
            if (!string.IsNullOrEmpty(type))
              comment += $"({type}) ";

            // Annotations in brackets
            if (inputAnnotations.Any())
              comment += $"[{string.Join("; ", inputAnnotations)}]";

            if (!string.IsNullOrEmpty(comment))
            {
              sb.AppendLine(comment);
              numCommentsCreated++;
            }
          }
        }
      }

      if (outputs != null)
      {
        // "out" is filtered again here, so outputs passed in without the caller's filter still
        // skip it.
        foreach (IGH_Param o in outputs.Where(o => !o.Name.Eq("out")))
        {
          var outputAnnotations = new List<string>();
          string type = "";
          if (addOutputTypes)
            type = TypeHintStrFn(o);

          if (o.Reverse)
            outputAnnotations.Add("Reverse=true");

          if (o.DataMapping != (GH_DataMapping.Flatten | GH_DataMapping.Graft))
          {
            if ((o.DataMapping & GH_DataMapping.Flatten) != 0)
              outputAnnotations.Add("Flatten=true");

            if ((o.DataMapping & GH_DataMapping.Graft) != 0)
              outputAnnotations.Add("Graft=true");
          }

          if (o.Simplify)
            outputAnnotations.Add("Simplify=true");

          // Only add comment if any annotations exist
          if (outputAnnotations.Any() || !string.IsNullOrEmpty(type))
          {
            string comment = $"{commentChar} @GHOutput: {o.Name} ";

            // Insert type annotation after name if type is present.
            if (!string.IsNullOrEmpty(type))
              comment += $"({type}) ";

            // Annotations in brackets
            if (outputAnnotations.Any())
              comment += $"[{string.Join("; ", outputAnnotations)}]";

            if (!string.IsNullOrEmpty(comment))
            {
              sb.AppendLine(comment);
              numCommentsCreated++;
            }
          }
        }
      }

      return new Tuple<bool, string>(true, null);
    }
    catch (Exception e)
    {
      return new Tuple<bool, string>(false, e.Message);
    }
  }

  /// <summary>
  /// Input is trimmed, lower-cased and stripped of one leading "system." before matching. So
  /// "System.Int32" matches "int32", and "System.Drawing.Color" matches "drawing.color". Unmatched
  /// strings return null.
  /// </summary>
  public static IGH_TypeHint GetTypeHint(string typeString, bool isPython = false)
  {
    string valueType = typeString.Trim().ToLowerInvariant();
    if (valueType.StartsWith("system."))
      valueType = valueType.Substring("system.".Length);

    IGH_TypeHint hint = null;
    switch (valueType)
    {
      // The float, str and Python guid hints are created by reflection from the GhPython assembly.
      // When isPython is false, "float" and "str" match no case and return null.
      case "float" when isPython:
        hint = (IGH_TypeHint)System.Activator.CreateInstance(System.Type.GetType("GhPython.Component.NewFloatHint, GhPython"));
        break;

      case "int32":
      case "int":
        hint = new GH_IntegerHint_CS();
        break;

      case "double":
        hint = new GH_DoubleHint_CS();
        break;

      case "str" when isPython:
        hint = (IGH_TypeHint)System.Activator.CreateInstance(System.Type.GetType("GhPython.Component.NewStrHint, GhPython"));
        break;

      case "string":
        hint = new GH_StringHint_CS();
        break;

      case "boolean":
      case "bool":
        hint = new GH_BooleanHint_CS();
        break;

      case "datetime":
        hint = new GH_DateTimeHint();
        break;

      case "color":
      case "drawing.color":
        hint = new GH_ColorHint();
        break;

      case "guid":
        if (isPython)
          hint = (IGH_TypeHint)System.Activator.CreateInstance(System.Type.GetType("GhPython.Component.GhDocGuidHint, GhPython"));
        else
          hint = new GH_GuidHint();

        break;

      case "point":
      case "point3d":
      case "rhino.geometry.point3d":
        hint = new GH_Point3dHint();
        break;

      case "vector":
      case "vector3d":
      case "rhino.geometry.vector3d":
        hint = new GH_Vector3dHint();
        break;

      case "line":
      case "rhino.geometry.line":
        hint = new GH_LineHint();
        break;

      case "plane":
      case "rhino.geometry.plane":
        hint = new GH_PlaneHint();
        break;

      case "circle":
      case "rhino.geometry.circle":
        hint = new GH_CircleHint();
        break;

      case "curve":
      case "rhino.geometry.curve":
        hint = new GH_CurveHint();
        break;

      case "surface":
      case "rhino.geometry.surface":
        hint = new GH_SurfaceHint();
        break;

      case "mesh":
      case "rhino.geometry.mesh":
        hint = new GH_MeshHint();
        break;

      case "brep":
      case "rhino.geometry.brep":
        hint = new GH_BrepHint();
        break;
    }

    return hint;
  }

  /// <summary>
  /// Maps type spellings to canonical names, e.g. " System.Int32 " gives "int" and
  /// "Rhino.Geometry.Point3d" gives "Point3d". Unlike GetTypeHint, it strips no "system." prefix,
  /// so only the listed spellings are recognised.
  /// </summary>
  public static string NormalizeType(string typeString)
  {
    // Treat missing or explicit no-hint lines as System.Object annotation.
    if (string.IsNullOrWhiteSpace(typeString) || typeString.Eq("No Type Hint"))
      return "system.object";

    switch (typeString.Trim().ToLowerInvariant())
    {
      case "system.int32":
      case "int32":
        return "int";
      case "system.double":
      case "double":
        return "double";
      case "system.string":
      case "string":
        return "string";
      case "system.boolean":
      case "boolean":
      case "bool":
        return "bool";
      case "system.datetime":
      case "datetime":
        return "DateTime";
      case "color":
      case "system.drawing.color":
        return "Color";
      case "guid":
      case "system.guid":
        return "Guid";
      case "point":
      case "point3d":
      case "rhino.geometry.point3d":
        return "Point3d";
      case "vector":
      case "vector3d":
      case "rhino.geometry.vector3d":
        return "Vector3d";
      case "line":
      case "rhino.geometry.line":
        return "Line";
      case "plane":
      case "rhino.geometry.plane":
        return "Plane";
      case "circle":
      case "rhino.geometry.circle":
        return "Circle";
      case "curve":
      case "rhino.geometry.curve":
        return "Curve";
      case "surface":
      case "rhino.geometry.surface":
        return "Surface";
      case "mesh":
      case "rhino.geometry.mesh":
        return "Mesh";
      case "brep":
      case "rhino.geometry.brep":
        return "Brep";
      // Unrecognised types come back exactly as passed in, without trimming or lower-casing, e.g.
      // "Polyline" stays "Polyline".
      default:
        return typeString;
    }
  }
}
