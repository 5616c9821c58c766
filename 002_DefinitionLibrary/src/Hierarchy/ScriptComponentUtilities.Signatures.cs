/*
 * Supports script components in Grasshopper documents. It exports template components to XML,
 * reads C# and Python RunScript signatures into ParamSpec lists and merges them with
 * comment-declared specs. It also maps parameter type hints to C# type names, turns default-value
 * text into Goo values, renders persistent data as text and finds parameters by instance id.
 * Signature parsing runs from ExtractSignatureParamSpecs, which bounds the C# parameter list with
 * FindMatchingParent and cuts it with SplitParameters, into MergeSignatureAndCommentSpecs.
 * PopulateFromTemplateIfNecessary fills the class's shared template input and output collections
 * only when they are absent or empty.
 */
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using DefinitionLibrary.FileSystem;
using static System.Windows.Forms.AxHost;
using Rhino.DocObjects.Custom;

namespace DefinitionLibrary.Hierarchy
{
    public static partial class ScriptComponentUtilities
    {
        public static bool UpdatingScriptComponents = false;
        public static int cSharpDefaultIndent = 4;
        /// <summary>
        /// Full type names of the script component classes for each script flavour; PrepareTemplate
        /// does not compare against these and instead matches any type whose full name contains the
        /// plugin namespace.
        /// </summary>
        public static string csR7CompName = "ScriptComponents.Component_CSNET_Script";
        public static string csR8CompName = "RhinoCodePluginGH.Components.CSharpComponent";
        public static string pyCompName = "GhPython.Component.ZuiPythonComponent";
        public static string py2CompName = "RhinoCodePluginGH.Components.IronPython2Component";
        public static string py3CompName = "RhinoCodePluginGH.Components.Python3Component";
        /// <summary>
        /// Each entry is a complete using-directive line including its trailing semicolon, not a
        /// bare namespace name.
        /// </summary>
        public static List<string> standardUsings = new List<string>()
        { "using System;", "using System.Collections;", "using System.Collections.Generic;",
            "using Rhino;", "using Rhino.Geometry;",
            "using Grasshopper;", "using Grasshopper.Kernel;", "using Grasshopper.Kernel.Data;", "using Grasshopper.Kernel.Types;" };
        /// <summary>
        /// Exports every script-plugin object from the template document into one GH_Archive, keyed
        /// by each object's nickname, and writes the XML to disk.
        /// </summary>
        public static void PrepareTemplate(IFileLogger logger)
        {
            var (pluginLoaded, loadingError) = DefinitionLibrary.Extensions.EnsureGrasshopperPluginLoaded("RhinoCodePluginGH", logger);
            // A null plugin result stops the export before any file is opened or written.
            if (pluginLoaded == null) { return; }
            string templatePath = @"C:\_Workspace\Repo\definition-library\src\DefinitionLibrary\Rhino8ScriptComponentsTemplate.gh";
            GH_DocumentIO io = new GH_DocumentIO();
            io.Open(templatePath);
            var doc = io.Document;
            // Document reading happens on the calling thread; only the archive building and file
            // write are marshalled to the UI thread and serialized with other archive users
            // through Helper.archiveLock.
            Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {

                        GH_Archive archive = new GH_Archive();
                        List<string> names = new List<string>();
                        // Selection is by runtime type name, so any object whose full type name
                        // contains the plugin namespace is exported, whatever its component kind.
                        var xmlCompoments  = doc.Objects.Where(o => o.GetType().FullName.Contains("RhinoCodePluginGH")).ToList();
                        for (int i = 0; i < xmlCompoments.Count; i++)
                        {
                            names.Add(xmlCompoments[i].NickName);
                            archive.AppendObject(xmlCompoments[i], xmlCompoments[i].NickName);
                        }

                        string xml = archive.Serialize_Xml();
                        File.WriteAllText(@"C:\_Workspace\Repo\definition-library\src\DefinitionLibrary\RhinoCodePluginGH.Components.Template.xml", xml);
                    }
                    catch (Exception ex)
                    {
                        // Any failure during archiving or writing is logged and swallowed, so
                        // callers get no signal that the XML was not produced.
                        logger?.Log($"Error in PrepareTemplate", ex);
                    }
                }
            }, true);
        }
        /// <summary>
        /// Returns true without work when both template collections already hold entries; otherwise
        /// the result is the success flag of PopulateFromTemplate, so one empty collection triggers
        /// a full repopulation.
        /// </summary>
        static bool PopulateFromTemplateIfNecessary(IFileLogger logger)
        {
            if (templateInputs == null || templateInputs.Any() == false ||
                templateOutputs == null || templateOutputs.Any() == false)
            {
                if (!PopulateFromTemplate(logger).Item1)
                { return false; }
            }
            return true;
        }
        /// <summary>
        /// Turns default-value text into a Goo value by type name: the type is lower-cased first,
        /// so "System.Double" and "double" take the same branch. When a parse fails, control drops
        /// out of the branch to the final wrapper, so ("abc", "int") yields a GH_ObjectWrapper
        /// holding "abc" rather than an error.
        /// </summary>
        static Grasshopper.Kernel.Types.IGH_Goo ConvertValue(string valueStr, string typeString)
        {
            valueStr = valueStr.Trim();
            string normalizedType = typeString.ToLowerInvariant();

            // Handle common primitive types
            if (normalizedType.Equals("system.double", StringComparison.InvariantCultureIgnoreCase) ||
                normalizedType.Equals("double", StringComparison.InvariantCultureIgnoreCase) ||
                normalizedType.Equals("float", StringComparison.InvariantCultureIgnoreCase) ||
                normalizedType.Equals("system.single", StringComparison.InvariantCultureIgnoreCase))
            {
                // double.TryParse uses the invariant culture, so "3.5" reads the same on every
                // machine; "float" and "System.Single" also become a double-based
                // GH_Number.
                if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return new Grasshopper.Kernel.Types.GH_Number(d);
            }
            else if (normalizedType.Equals("system.int32", StringComparison.InvariantCultureIgnoreCase) || normalizedType.Equals("int", StringComparison.InvariantCultureIgnoreCase))
            {
                if (int.TryParse(valueStr, out int i))
                    return new Grasshopper.Kernel.Types.GH_Integer(i);
            }
            else if (normalizedType.Eq("system.string") || normalizedType.Eq("string") || normalizedType.Eq("str"))
            {
                // Strings never fail: the trimmed text is returned as is, so leading and trailing
                // spaces of a default value are lost.
                return new Grasshopper.Kernel.Types.GH_String(valueStr);
            }
            else if (normalizedType.Eq("system.boolean") || normalizedType.Eq("bool"))
            {
                if (bool.TryParse(valueStr, out bool b))
                    return new Grasshopper.Kernel.Types.GH_Boolean(b);
            }
            else if (normalizedType.Eq("system.drawing.color") || normalizedType.Eq("color"))
            {
                // Try to parse hex color first
                try
                {
                    // FromHtml accepts "#RRGGBB"-style hex as well as known color names and throws
                    // on text it cannot read, which sends control to the catch block.
                    Color c = ColorTranslator.FromHtml(valueStr);
                    return new GH_Colour(c);
                }
                catch
                {
                    // Fall back to named color
                    Color c = Color.FromName(valueStr);
                    // Color.FromName does not throw, so an unrecognized name still returns a
                    // GH_Colour, holding a color that is not a known color.
                    return new GH_Colour(c);
                }
            }
            else if (normalizedType.Eq("system.guid") || normalizedType.Eq("guid"))
            {
                if (Guid.TryParse(valueStr, out Guid guid))
                    return new GH_Guid(guid);
            }
			else if (normalizedType.Eq("python.float"))
			{
				// The python.* branches repeat the C# conversions for type strings that carry a
				// python prefix, with the same invariant parsing.
				if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
					return new Grasshopper.Kernel.Types.GH_Number(d);
			}
			else if (normalizedType.Eq("python.int"))
			{
				if (int.TryParse(valueStr, out int i))
					return new Grasshopper.Kernel.Types.GH_Integer(i);
			}
			else if (normalizedType.Eq("python.str"))
			{
				return new Grasshopper.Kernel.Types.GH_String(valueStr);
			}
			else if (normalizedType.Eq("python.bool"))
			{
				if (bool.TryParse(valueStr, out bool b))
					return new Grasshopper.Kernel.Types.GH_Boolean(b);
			}

			// Fallback: wrap as string
			return new GH_ObjectWrapper(valueStr);
        }
        /// <summary>
        /// Produces the C# type text for a parameter by reading its TypeHint.TypeName through
        /// dynamic binding, normalizing it and wrapping it by access. Example: hint "System.Int32"
        /// becomes "int32", maps to "int", and with list access returns "List&lt;int&gt;"; an
        /// unmapped hint such as "rhino.geometry.arc" becomes "object".
        /// </summary>
        static string MapTypeForInput_r7(this IGH_Param param)
        {
            // generic type
            string typeString = ((string)(((dynamic)param)?.TypeHint?.TypeName ?? "object")).Trim().ToLowerInvariant();
            // Only the "system." prefix is removed, which is why "drawing.color" is listed as its
            // own case while Rhino geometry needs both short and fully qualified forms.
            if (typeString.StartsWith("system."))
                typeString = typeString.Substring("system.".Length);

            string baseType = "object";

            switch (typeString)
            {
                case "int32":
                case "int":
                    baseType = "int";
                    break;
                case "float":
                case "double":
                    baseType = "double";
                    break;
                case "str":
                case "string":
                    baseType = "string";
                    break;
                case "boolean":
                case "bool":
                    baseType = "bool";
                    break;
                case "datetime":
                    baseType = "DateTime";
                    break;
                case "color":
                case "drawing.color":
                    baseType = "Color";
                    break;
                case "guid":
                    baseType = "Guid";
                    break;

                // Rhino geometry
                case "point3d":
                case "rhino.geometry.point3d":
                    baseType = "Point3d";
                    break;
                case "vector3d":
                case "rhino.geometry.vector3d":
                    baseType = "Vector3d";
                    break;
                case "line":
                case "rhino.geometry.line":
                    baseType = "Line";
                    break;
                case "plane":
                case "rhino.geometry.plane":
                    baseType = "Plane";
                    break;
                case "circle":
                case "rhino.geometry.circle":
                    baseType = "Circle";
                    break;
                case "curve":
                case "rhino.geometry.curve":
                    baseType = "Curve";
                    break;
                case "surface":
                case "rhino.geometry.surface":
                    baseType = "Surface";
                    break;
                case "mesh":
                case "rhino.geometry.mesh":
                    baseType = "Mesh";
                    break;
                case "brep":
                case "rhino.geometry.brep":
                    baseType = "Brep";
                    break;

                default:
                    baseType = "object";
                    break;
            }

            // Tree access wraps the base type in DataTree<>, list access in List<>, and every
            // other access returns the bare type.
            if (param.Access == GH_ParamAccess.tree)
                return $"DataTree<{baseType}>";
            else if (param.Access == GH_ParamAccess.list)
                return $"List<{baseType}>";
            else
                return baseType;
        }
        /// <summary>
        /// Renders a parameter's persistent data as display text in a shape chosen by access.
        /// Example for a tree with {0}: 1, 2 and {1}: 3 → "Branch{0}:[1,2]|Branch{1}:[3]"; a list
        /// gives "[1,2,3]" and an item gives the first value's text.
        /// </summary>
        static string GetDefaultString(this IGH_Param param, GH_ParamAccess access)
        {
            try
            {
                dynamic dynamicParam = param;
                if (dynamicParam.PersistentData == null)
                    return "<none>";

                var pd = (GH_Structure<IGH_Goo>)dynamicParam.PersistentData;

                if (pd.IsEmpty)
                    return "<none>";

                // Tree
                if (access == GH_ParamAccess.tree)
                {
                    var branchStrings = new List<string>();

                    // Invalid values and values with empty text are skipped, and a branch left
                    // with no items is omitted entirely rather than written as empty brackets.
                    foreach (GH_Path path in pd.Paths)
                    {
                        var values = pd.get_Branch(path);
                        var items = new List<string>();

                        foreach (var o in values)
                        {
                            if (o is IGH_Goo goo && goo.IsValid)
                            {
                                string str = goo.ToString();
                                if (!string.IsNullOrEmpty(str))
                                    items.Add(str);
                            }
                        }

                        if (items.Any())
                            branchStrings.Add("Branch" + path.ToString() + ":[" + string.Join(",", items) + "]");
                    }

                    if (!branchStrings.Any())
                        return string.Empty;

                    return string.Join("|", branchStrings);
                }

                // List
                if (access == GH_ParamAccess.list)
                {
                    var items = new List<string>();

                    foreach (var o in pd)
                    {
                        if (o is IGH_Goo goo && goo.IsValid)
                        {
                            string str = goo.ToString();
                            if (!string.IsNullOrEmpty(str))
                                items.Add(str);
                        }
                    }

                    if (!items.Any())
                        return string.Empty;

                    return "[" + string.Join(",", items) + "]";
                }

                // Item
                var first = pd.FirstOrDefault();
                if (first is IGH_Goo g && g.IsValid)
                {
                    return g.ToString();
                }

                return "<none>";
            }
            catch
            {
                return "<none>";
            }
        }
        /// <summary>
        /// Returns the first parameter whose InstanceGuid matches, or null: free-floating
        /// parameters in the document are searched first, then the inputs followed by the outputs
        /// of each GH_Component.
        /// </summary>
        static IGH_Param FindParameterByGuid(Guid guid, GH_Document doc)
        {
            // search directly in doc objects
            IGH_Param param = doc.Objects.OfType<IGH_Param>().FirstOrDefault(p => p.InstanceGuid == guid);
            if (param != null) return param;

            // otherwise, search inside components
            foreach (var comp in doc.Objects.OfType<GH_Component>())
            {
                param = comp.Params.Input.Cast<IGH_Param>()
                             .Concat(comp.Params.Output.Cast<IGH_Param>())
                             .FirstOrDefault(p => p.InstanceGuid == guid);
                if (param != null) return param;
            }

            return null;
        }
        /// <summary>
        /// Returns the index of the ')' that closes the '(' at startIndex, or -1 when the text ends
        /// first. Example: in "f(a(b))" with startIndex 1 the depth goes 1, 2, back to 1 at index
        /// 5, and reaches 0 at index 6, which is returned. Throws when startIndex is out of range
        /// or not on '('.
        /// </summary>
        static int FindMatchingParent(string s, int startIndex)
        {
            if (startIndex < 0 || startIndex >= s.Length || s[startIndex] != '(')
                throw new ArgumentException("startIndex must point to an opening parenthesis '('.");

            int depth = 0;
            for (int i = startIndex; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(')
                    depth++;
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                        return i; // Found matching ')'
                }
            }

            return -1; // No matching ')' found
        }
        /// <summary>
        /// Splits a parameter list at commas that are outside angle brackets and parentheses,
        /// trimming each part. Example: "List&lt;int&gt; a, Dictionary&lt;string,int&gt; b" →
        /// ["List&lt;int&gt; a", "Dictionary&lt;string,int&gt; b"]; empty input gives an empty list
        /// and a trailing comma adds no empty part.
        /// </summary>
        static List<string> SplitParameters(string paramList)
        {
            var parts = new List<string>();
            int genericDepth = 0;
            int parenDepth = 0;
            int last = 0;

            for (int i = 0; i < paramList.Length; i++)
            {
                char c = paramList[i];

                if (c == '<')
                    genericDepth++;
                else if (c == '>')
                    genericDepth--;
                else if (c == '(')
                    parenDepth++;
                else if (c == ')')
                    parenDepth--;
                else if (c == ',' && genericDepth == 0 && parenDepth == 0)
                {
                    parts.Add(paramList.Substring(last, i - last).Trim());
                    last = i + 1;
                }
            }

            if (last < paramList.Length && paramList.Substring(last).Trim().Length > 0)
                parts.Add(paramList.Substring(last).Trim());

            return parts;
        }
        /// <summary>
        /// Reads RunScript parameters from script text into ParamSpec entries with name, element
        /// type and access; flag fields start false and persistent data null so comment specs can
        /// supply them later. Missing or unbalanced signatures yield an empty list rather than an
        /// error.
        /// </summary>
        static List<ParamSpec> ExtractSignatureParamSpecs(string code, bool isPython = false)
        {
            var paramSpecs = new List<ParamSpec>();

            if (!isPython)
            {
                // --- C# RunScript ---
                int methodStart = code.IndexOf("RunScript(");
                // The first occurrence of "RunScript(" anywhere in the text is used, so a mention
                // in an earlier comment or string would be taken as the signature.
                if (methodStart == -1) return paramSpecs;

                int parenStart = code.IndexOf('(', methodStart);
                if (parenStart == -1) return paramSpecs;

                int parenEnd = FindMatchingParent(code, parenStart);
                if (parenEnd == -1) return paramSpecs;

                string paramList = code.Substring(parenStart + 1, parenEnd - parenStart - 1);
                var parameters = SplitParameters(paramList);

                foreach (var p in parameters)
                {
                    // Tokens are split on single spaces only, so the type must appear as one
                    // token; any default-value tokens after the name are ignored because only the
                    // first two (after ref/out) are read.
                    var tokens = p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool isOutput = false;
                    int offset = 0;

                    // Detect ref/out
                    if (tokens.Length >= 2)
                    {
                        // A leading ref or out marks the parameter as an output and shifts the
                        // type and name one token to the right, e.g. "ref object a" → type
                        // "object", name "a", IsOutput true.
                        if (tokens[0] == "ref" || tokens[0] == "out")
                        {
                            isOutput = true;
                            offset = 1;
                        }
                    }

                    if (tokens.Length >= offset + 2)
                    {
                        string typeStr = tokens[offset];
                        string name = tokens[offset + 1];

                        GH_ParamAccess access = GH_ParamAccess.item;
                        string paramTypeStr = typeStr;

                        if (typeStr.StartsWith("DataTree<") && typeStr.EndsWith(">"))
                        {
                            // "DataTree<" is 9 characters and the closing '>' is one more, so the
                            // element type is the middle: "DataTree<Point3d>" (17 chars) →
                            // Substring(9, 7) = "Point3d" with tree access.
                            paramTypeStr = typeStr.Substring(9, typeStr.Length - 10);
                            access = GH_ParamAccess.tree;
                        }
                        else if (typeStr.StartsWith("List<") && typeStr.EndsWith(">"))
                        {
                            // "List<" is 5 characters plus the closing '>', so "List<int>" (9
                            // chars) → Substring(5, 3) = "int" with list access.
                            paramTypeStr = typeStr.Substring(5, typeStr.Length - 6);
                            access = GH_ParamAccess.list;
                        }

                        var spec = new ParamSpec
                        {
                            Name = name,
                            ParamType = paramTypeStr,
                            ParamAccess = access,
                            Reverse = false,
                            Simplify = false,
                            Flatten = false,
                            Graft = false,
                            PersistentData = null,
                            IsOutput = isOutput
                        };
                        paramSpecs.Add(spec);
                    }
                }
            }
            else
            {
                // --- Python RunScript ---
                string dataTree = "Grasshopper.DataTree";
                string list = "System.Collections.Generic.List";
                // Captures everything after "self," up to the first ')' that is followed by ':';
                // the lazy match with Singleline lets the signature span several lines.
                var regex = new Regex(@"def\s+RunScript\s*\(\s*self\s*,\s*(.*?)\)\s*:", RegexOptions.Singleline);
                var match = regex.Match(code);

                if (match.Success)
                {
                    var paramList = match.Groups[1].Value;
                    var parameters = SplitParameters(paramList);

                    foreach (var param in parameters)
                    {
                        string name = param;
                        // Python parameters without an annotation default to System.Object with
                        // item access, and Python specs are never marked as outputs.
                        string paramTypeStr = "System.Object";
                        GH_ParamAccess access = GH_ParamAccess.item;

                        if (param.Contains(":"))
                        {
                            // Splitting at the first ':' only keeps any later colons inside the
                            // type annotation.
                            var parts = param.Split(new[] { ':' }, 2);
                            name = parts[0].Trim();
                            string typePart = parts[1].Trim();

                            paramTypeStr = typePart;

                            if (typePart.StartsWith(dataTree + "[") && typePart.EndsWith("]"))
                            {
                                paramTypeStr = typePart.Substring(dataTree.Length + 1, typePart.Length - dataTree.Length - 2);
                                access = GH_ParamAccess.tree;
                            }
                            else if (typePart.StartsWith(list + "[") && typePart.EndsWith("]"))
                            {
                                // The list prefix is 31 characters plus '[' and ']', so
                                // "System.Collections.Generic.List[Rhino.Geometry.Point3d]" yields
                                // "Rhino.Geometry.Point3d" with list access; the DataTree branch
                                // above works the same way with its own prefix length.
                                paramTypeStr = typePart.Substring(list.Length + 1, typePart.Length - list.Length - 2);
                                access = GH_ParamAccess.list;
                            }
                        }

                        var spec = new ParamSpec
                        {
                            Name = name,
                            ParamType = paramTypeStr,
                            ParamAccess = access,
                            Reverse = false,
                            Simplify = false,
                            Flatten = false,
                            Graft = false,
                            PersistentData = null,
                            IsOutput = false
                        };
                        paramSpecs.Add(spec);
                    }
                }
            }

            return paramSpecs;
        }
        /// <summary>
        /// Combines signature specs with comment specs by exact, case-sensitive Name: signature
        /// order is kept, matching comment data is merged in, and comment-only specs follow at the
        /// end. Signature spec objects are modified in place and returned; a null commentSpecs
        /// makes ToList throw.
        /// </summary>
        static List<ParamSpec> MergeSignatureAndCommentSpecs(List<ParamSpec> signatureSpecs, List<ParamSpec> commentSpecs)
        {
            // Keep original comment specs
            var commentSpecsList = commentSpecs.ToList();

            // Updated signature specs
            var updatedSpecs = new List<ParamSpec>();

            foreach (var sig in signatureSpecs)
            {
                // Find matching comment spec by Name
                var match = commentSpecs.FirstOrDefault(c => c.Name == sig.Name);
                if (match != null)
                {
                    // Merge fields (comment values take precedence where given)
                    if (match.ParamAccess.HasValue)
                        sig.ParamAccess = match.ParamAccess.Value;

                    if (!string.IsNullOrEmpty(match.ParamType))
                        sig.ParamType = match.ParamType;

                    sig.Reverse = match.Reverse;
                    sig.Simplify = match.Simplify;
                    sig.Flatten = match.Flatten;
                    sig.Graft = match.Graft;
                    sig.PersistentData = match.PersistentData;

                    // Remove matched spec from comment list
                    commentSpecsList.Remove(match);
                }

                updatedSpecs.Add(sig);
            }

            // Append remaining comment-only specs
            if (commentSpecsList != null && commentSpecsList.Any())
            {
                updatedSpecs.AddRange(commentSpecsList);
            }

            return updatedSpecs;
        }
    }
}
