/*
 * Builds lookup tables of the inputs and outputs of the script components stored in a bundled
 * template, creates empty script components from a named plugin assembly, and converts between a
 * component's type name and its script language and host version. PopulateFromTemplate must run
 * before templateInputs or templateOutputs are read. It rebuilds both tables on every call, and
 * fills them on the UI thread while holding Helper.archiveLock. InfoFromScriptComponent splits a
 * component's type name and passes it to ComponentTypeToContentFormatIsPython to classify.
 * ContentFormatToLibNameCompType maps a language and version back to a type name. Public methods
 * report success as a bool paired with an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using GH_IO.Serialization;

using DefinitionLibrary.Shared;
using Rhino;
using System.ComponentModel.Design;
using System.Runtime.Remoting.Contexts;
using System.CodeDom.Compiler;
using System.ComponentModel.Design.Serialization;
using GH_IO;
using Grasshopper;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Parameters;
using System.Security.Policy;
using System.Net.Http;
using System.Reflection;
using Rhino.NodeInCode;
using Grasshopper.Kernel.Participation;
using Rhino.Display;
using System.IO;
using System.Net.PeerToPeer.Collaboration;
using GH_IO.Types;
using System.Net.NetworkInformation;

namespace DefinitionLibrary.Hierarchy
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Outer key is a template component's type full name; inner key is an input nickname,
        /// mapped to the param taken from the template instance.
        /// </summary>
        public static Dictionary<string, Dictionary<string, IGH_Param>> templateInputs;
        /// <summary>
        /// Inner keys are output nicknames with trailing underscores trimmed, so an output named
        /// "a_" is stored under "a".
        /// </summary>
        public static Dictionary<string, Dictionary<string, IGH_Param>> templateOutputs;

        public static Tuple<bool, string> PopulateFromTemplate(IFileLogger logger)
        {
            // The tables are replaced before the UI-thread work starts, so a failed load leaves
            // them empty or partly filled, never holding earlier data.
            templateInputs = new Dictionary<string, Dictionary<string, IGH_Param>>();
            templateOutputs = new Dictionary<string, Dictionary<string, IGH_Param>>();

            return Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        GH_Archive templateArchive = new();
                        string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        string assemblyDirectory = System.IO.Path.GetDirectoryName(assemblyPath);
                        // The template is looked up in the same directory as the executing
                        // assembly.
                        string xmlFilePath = System.IO.Path.Combine(assemblyDirectory, "RhinoCodePluginGH.Components.Template.xml");
                        if (!System.IO.File.Exists(xmlFilePath))
                        {
                            string exceptionString = "Unable to find template file";
                            logger?.Log(exceptionString, "xmlFilePath", xmlFilePath);
                            return new Tuple<bool, string>(false, exceptionString);
                        }

                        string contents = System.IO.File.ReadAllText(xmlFilePath);
                        templateArchive.Deserialize_Xml(contents);

                        // Each root chunk's name is used as a type full name in the
                        // RhinoCodePluginGH assembly, and the chunk is read back into a new
                        // instance of that type.
                        var names = templateArchive.GetRootNode.Chunks.Select(c => c.Name).ToList();
                        for (int i = 0; i < names.Count; i++)
                        {
                            // If the type cannot be resolved, Type.GetType returns null and
                            // Activator.CreateInstance throws, so the catch block returns false
                            // with the exception message.
                            GH_Component component = (GH_Component)Activator.CreateInstance(Type.GetType(names[i] + ", " + "RhinoCodePluginGH"));
                            templateArchive.ExtractObject(component, names[i]);
                            // Dictionary.Add throws on a duplicate component name or input
                            // nickname, which ends the whole load through the catch block.
                            templateInputs.Add(names[i], []);
                            foreach (var input in component.Params.Input)
                                templateInputs[names[i]].Add(input.NickName, input);
                            templateOutputs.Add(names[i], []);
                            foreach (var output in component.Params.Output)
                                templateOutputs[names[i]].Add(output.NickName.TrimEnd('_'), output);
                        }

                        return new Tuple<bool, string>(true, null);
                    }
                    catch (Exception ex)
                    {
                        logger?.Log("Error in PopulateFromTemplate", ex);
                        return new Tuple<bool, string>(false, ex.Message);
                    }
                }
            });
        }

        public static Tuple<bool, string> CreateBlankScriptComponentObject(
            string library,
            string typeName,
            IFileLogger logger,
            out GH_Component newObj)
        {
            newObj = null;
            try
            {
                // The plugin is loaded first so that the assembly-qualified type name can be
                // resolved; a non-null Item1 means success, and Item2 holds the error text.
                var pluginFetch = DefinitionLibrary.Extensions.EnsureGrasshopperPluginLoaded(library, logger);
                if (pluginFetch.Item1 != null)
                {
                    // For example, typeName "X.Y" and library "X" give "X.Y, X".
                    var typeObj = Type.GetType(typeName + ", " + library);
                    newObj = (GH_Component)Activator.CreateInstance(typeObj);
                    return new Tuple<bool, string>(true, null);
                }
                else
                    return new Tuple<bool, string>(false, pluginFetch.Item2);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
        }


        /// <summary>
        /// Reads the type name through dynamic. The updated library takes the selected type hint;
        /// otherwise the converter is used, with a default of "object" or "System.Object". "no type
        /// hint" becomes System.Object even for Python, and Python "string" becomes "str".
        /// </summary>
        static string TypeStr_r8(this IGH_Param p, bool isPython, bool updatedLib)
        {
            string typeStr = null;
            if (updatedLib)
            {
                typeStr = (string)((dynamic)p)?.TypeHints.GetSelected().TypeName;
            }
            else
            {
                typeStr = isPython
                    ? (string)((dynamic)p)?.Converter?.TypeName
                    : (string)((dynamic)p)?.Converter?.TargetType.FullName;
                typeStr ??= isPython ? "object" : "System.Object";
            }

            if (typeStr.Eq("no type hint")) { typeStr = "System.Object"; }
            if (isPython && typeStr.Eq("string")) { typeStr = "str"; }

            return typeStr;
        }

        /// <summary>
        /// Only Param_ScriptVariable carries a type hint; any other param gets the default object
        /// type for the language. For Python, a System.Object hint is reported as "object".
        /// </summary>
        static string TypeStr_r7(this IGH_Param p, bool isPython)
        {
            if (p is Grasshopper.Kernel.Parameters.Param_ScriptVariable p_sv)
            {
                if (isPython)
                {
                    if ((p_sv.TypeHint?.TypeName).Eq("System.Object")) { return "object"; }
                }

                var tmp = p_sv.TypeHint?.TypeName ?? (isPython ? "object" : "System.Object");
                return tmp;
            }
            else
            {
                return !isPython ? "System.Object" : "object";
            }
        }

        public static bool InfoFromScriptComponent(
            this GH_Component existingComponent,
            out ContentFormat cf,
            out bool isPython, out bool isRhino8,
            out string libName, out string compType)
        {
            cf = ContentFormat.Unknown;
            isPython = false;
            isRhino8 = false;
            compType = null;
            libName = null;

            var fullname = existingComponent?.GetType()?.FullName;
            if (string.IsNullOrEmpty(fullname))
            { return false; }
            // libName is the text before the first dot, so "RhinoCodePluginGH.Components.X" gives
            // "RhinoCodePluginGH".
            var dotIndex = fullname.IndexOf('.');
            if (dotIndex < 0)
            { return false; }
            libName = fullname.Substring(0, dotIndex);
            compType = fullname;
            return ComponentTypeToContentFormatIsPython(libName, compType, out cf, out isPython, out isRhino8);
        }


        /// <summary>
        /// Classifies by prefix and suffix in a fixed order, so the C# test wins over the others.
        /// It always returns true even when nothing matches, which leaves cf as Uninit, so callers
        /// must check cf. For example, "RhinoCodePluginGH.Components.Python3Component" gives
        /// isRhino8 true, cf Py3 and isPython true.
        /// </summary>
        static bool ComponentTypeToContentFormatIsPython(
            string libName,
            string compType,
            out ContentFormat cf, out bool isPython, out bool isRhino8)
        {
            cf = ContentFormat.Unknown;
            isPython = false;

            isRhino8 = compType.StartsWith("RhinoCodePluginGH");

            if (compType.StartsWith("ScriptComponents") || compType.EndsWith("CSharpComponent"))
            {
                isPython = false;
                cf = ContentFormat.CSharp;
            }
            else if (compType.StartsWith("GhPython") || compType.EndsWith("IronPython2Component"))
            {
                isPython = true;
                cf = ContentFormat.IronPython;
            }
            else if (compType.EndsWith("Python3Component"))
            {
                isPython = true;
                cf = ContentFormat.Python3;
            }

            return true;
        }

        /// <summary>
        /// Reverse of the mapping above. Py3 has a type name only when isRhino8 is set. Any other
        /// combination leaves compType and libName null but still returns true.
        /// </summary>
        public static bool ContentFormatToLibNameCompType(
            ContentFormat cf, bool isRhino8,
            out string libName, out string compType)
        {
            libName = null;
            compType = null;
            if (!isRhino8)
            {
                if (cf == ContentFormat.CSharp) { compType = csR7CompName; }
                else if (cf == ContentFormat.IronPython) { compType = pyCompName; }
            }
            else
            {
                if (cf == ContentFormat.CSharp) { compType = csR8CompName; }
                else if (cf == ContentFormat.IronPython) { compType = py2CompName; }
                else if (cf == ContentFormat.Python3) { compType = py3CompName; }
            }
            if (!string.IsNullOrEmpty(compType))
            {
                string[] _split = compType.Split('.');
                // libName is the type name's first dot-separated segment.
                libName = _split?.First();
            }

            return true;
        }
    }
}
