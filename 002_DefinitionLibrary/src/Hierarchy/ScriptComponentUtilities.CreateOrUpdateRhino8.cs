/*
 * Builds a Rhino 8 Python or C# script component in a Grasshopper document from published source
 * code, and can rewrite the stored script text of an existing component. The main method first
 * settles language and component type from whichever of content format, type string or existing
 * component it is given, then prepares the source. It reaches the script component type only
 * through reflection, because that type lives in a plugin assembly loaded at run time. Inputs and
 * outputs come from merging the code's signature with its comments. When a component is being
 * replaced, its wiring, pivot, nickname, groups and instance guid are recorded first, the old
 * component is removed, and all of these are restored on the new one. The shared
 * UpdatingScriptComponents flag is raised only during this work, and the finally block always
 * lowers it.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Types.Transforms;
using Grasshopper;
using GH_IO.Serialization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DefinitionLibrary.Hierarchy
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Returns (true, null) on success or (false, message) on failure, and never throws,
        /// because every failure is caught below. newInstanceGuid stays null on every early return,
        /// so callers can use it to tell whether a component was added. The connection string and
        /// the source must be non-empty, and the RhinoCode plugin must be loadable. When
        /// existingComponent is given, the result replaces it in place and keeps its instance guid.
        /// </summary>
        public static Tuple<bool, string>
            CreateOrUpdateScriptComponent_Updated(this GH_Document doc,
                                                     string publishedSourceCode,
                                                     string scriptDescription,
                                                     string connString,
                                                     IFileLogger logger,
                                                     out Guid? newInstanceGuid,
                                                     string compType = null,
                                                     ContentFormat cf = ContentFormat.Unknown,
                                                     GH_Component existingComponent = null,
                                                     string nickName = null,
                                                     float x = 0f,
                                                     float y = 0f)
        {
            // An out parameter must be assigned before any return path, including the early
            // validation returns below.
            newInstanceGuid = null;
            // These defaults hold unless the format is resolved from compType or from an existing
            // component. isRhino8 decides which type-string helper builds the reconnection keys.
            bool isRhino8 = true;
            bool isPython = false;

            string generatedSourceCode = null;
            // This single assembly name serves two purposes: loading the plugin, and qualifying
            // the type names given to Type.GetType below.
            string rhinoCodePluginName = "RhinoCodePluginGH";

            try
            {
                // Ensure that the plugin that contains the type of the component that will be placed got loaded by Rhino:
                var pluginPair = DefinitionLibrary.Extensions.EnsureGrasshopperPluginLoaded(rhinoCodePluginName, logger);
                // A null pair means the plugin could not be loaded. Without it, the reflective
                // type lookups below would find nothing.
                if (pluginPair == null)
                {
                    return new Tuple<bool, string>(false, "Unable to load plugin " + rhinoCodePluginName);
                }

                // Captured before the old component is removed, so that the replacement can take
                // over the same identity.
                Guid? instanceGuid = existingComponent?.InstanceGuid;

                // The plugin check runs before these input checks, so a missing plugin is reported
                // even when the other arguments are also empty.
                if (string.IsNullOrEmpty(connString))
                {
                    return Tuple.Create(false, "Empty connection string");
                }

                if (string.IsNullOrEmpty(publishedSourceCode))
                {
                    return Tuple.Create(false, "Empty source code");
                }

                // The format is settled in one of three ways. With a type string but no format, it
                // is derived from the type string. With an explicit format, the type string is
                // derived from it. With neither, it is read from the existing component.
                if (cf == ContentFormat.Unknown && !string.IsNullOrEmpty(compType))
                {
                    // The boolean result is ignored. The out values still set cf, isPython and
                    // isRhino8, and an empty compType is caught by the check further down.
                    if (!ComponentTypeToContentFormatIsPython("RhinoGodePluginGH", compType, out cf, out isPython, out isRhino8))
                    {
                        // Indeterminate Rhino8-ness
                    }
                }
                else
                {
                    // This branch is also reached when cf is None and compType is empty. In that
                    // case only an existing component can supply the format.
                    switch (cf)
                    {
                        case ContentFormat.Unknown:
                            // Reading the existing component overwrites cf, isPython, isRhino8 and
                            // compType together, so the rebuild matches the kind of component
                            // being replaced.
                            if (existingComponent is GH_Component comp)
                            {
                                // Now recalculate compType, libName if possible from the cf we just determined:
                                InfoFromScriptComponent(comp, out cf, out isPython, out isRhino8, out _, out compType);
                                // Rhino 7 components are refused. Everything after this point
                                // drives the Rhino 8 plugin's members by reflection.
                                if (!isRhino8)
                                {
                                    // This method should only be called to turn a Rhino 7 GH definition published content into R8 content.
                                    return new Tuple<bool, string>(false, "Method that assumes Rhino 8 is called despite it not being a Rhino 8" +
                                        "component");
                                }
                            }
                            else
                            {
                                // Without a format, a type string or a component, there is nothing
                                // left to infer the language from.
                                return new Tuple<bool, string>(false, "Invalid combination of inputs to determine platform and language");
                            }
                            break;

                        default:
                            // Only the two Python formats count as Python. Any other explicit
                            // format, such as Rhino8CSharp, takes the C# preparation path.
                            isPython = cf == ContentFormat.IronPython || cf == ContentFormat.Python3;
                            // Any compType passed by the caller is replaced here by the one
                            // derived from cf.
                            ContentFormatToLibNameCompType(cf, true, out _, out compType);
                            break;
                    }
                }

                // This guards the reflective type lookup that follows. An empty name there would
                // resolve no type at all.
                if (string.IsNullOrEmpty(compType))
                {
                    return new Tuple<bool, string>(false, "Unexpected invalid component type string");
                }

                // Create an instance of the correct type for a new script component
                Type scriptComponentObjectType = Type.GetType($"{compType}, {rhinoCodePluginName}");

                // Preserve NickName here. Rhino does this automatically when e.g. variables or
                // parameters are changed
                if (string.IsNullOrEmpty(nickName) && existingComponent != null && !string.IsNullOrEmpty(existingComponent.NickName) &&
                    ((cf == ContentFormat.CSharp && !existingComponent.NickName.Eq(CanvasContext.DefaultCSharpNickName)) ||
                    (cf == ContentFormat.IronPython &&
                        (!existingComponent.NickName.Eq(CanvasContext.DefaultRhino7PythonNickName) &&
                        !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8IronPythonNickName))) ||
                    (cf == ContentFormat.Python3 && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8Python3NickName))))
                {
                    // The old nickname is kept only when the caller supplied none and it differs
                    // from the default nickname for the target language. For example, an
                    // IronPython component still showing the Rhino 7 or Rhino 8 default nickname
                    // is not carried over, so the new component gets its own default name.
                    nickName = existingComponent.NickName;
                }

                // Preserve groupings using GH_Groups
                List<GH_Group> groupsContainingComponent = new List<GH_Group>();
                // Groups are collected while the old component is still in the document. Each of
                // them is later given the new component's guid.
                if (existingComponent != null)
                {
                    List<GH_Group> groups = doc.Objects.OfType<GH_Group>()?.Cast<GH_Group>()?.Where(g => g.ObjectIDs.Contains(existingComponent.InstanceGuid)).ToList();
                    groupsContainingComponent = groups;
                }


                // The two preparation helpers return differently shaped results. The Python one
                // reports success in Item1 and writes the source to its out parameter. The C# one
                // returns a triple whose Item3 holds the prepared source.
                if (isPython)
                {
                    var tupleResult = PreparePythonSourceCodeForScriptComponent(publishedSourceCode, out generatedSourceCode);
                    if (!tupleResult.Item1)
                    {
                        return Tuple.Create(false, tupleResult.Item2);
                    }
                }
                else
                {
                    var result = PrepareCSharpSourceCodeForScriptComponent_r8(publishedSourceCode);

                    if (result.Item1)
                    {
                        generatedSourceCode = result.Item3;
                    }
                    else
                    {
                        return Tuple.Create(false, result.Item2);
                    }
                }

                bool usesForgeRhinoCode = generatedSourceCode.Contains("def RunScript(");

                // This parameter type is used for every input and output created below. If the
                // plugin lacks any of the members looked up here, the lookup gives null and its
                // first use throws, which the catch turns into a failure result.
                Type VariableParameterMaintenanceMethodParamType = Type.GetType($"{rhinoCodePluginName}.Parameters.ScriptVariableParam, {rhinoCodePluginName}");

                MethodInfo variableParameterMaintenanceMethod = scriptComponentObjectType.GetMethod("VariableParameterMaintenance");
                MethodInfo setParametersToScript = scriptComponentObjectType.GetMethod("SetParametersToScript");
                MethodInfo setParametersFromScript = scriptComponentObjectType.GetMethod("SetParametersFromScript");
                MethodInfo setSource = scriptComponentObjectType.GetMethod("SetSource");

                PropertyInfo paramsProperty = scriptComponentObjectType.GetProperty("Params");
                PropertyInfo usingStandardOutputParamProperty = scriptComponentObjectType.GetProperty("UsingStandardOutputParam");
                PropertyInfo graftStandardOutputLinesProperty = scriptComponentObjectType.GetProperty("GraftStandardOutputLines");

                PropertyInfo marshGuidsProperty = scriptComponentObjectType.GetProperty("MarshGuids");
                PropertyInfo marshInputsProperty = scriptComponentObjectType.GetProperty("MarshInputs");
                PropertyInfo marshOutputsProperty = scriptComponentObjectType.GetProperty("MarshOutputs");

                // These property and method handles are looked up once and then reused for every
                // parameter in both loops.
                MethodInfo scriptVarPInfoCreateAttributes = VariableParameterMaintenanceMethodParamType.GetMethod("CreateAttributes");
                PropertyInfo entryPrettyProperty = VariableParameterMaintenanceMethodParamType.GetProperty("PrettyName");
                PropertyInfo entryToolTipProperty = VariableParameterMaintenanceMethodParamType.GetProperty("ToolTip");
                PropertyInfo entryOptionalProperty = VariableParameterMaintenanceMethodParamType.GetProperty("Optional");
                PropertyInfo allowTreeAccessProperty = VariableParameterMaintenanceMethodParamType.GetProperty("AllowTreeAccess");
                PropertyInfo entryAccessProperty = VariableParameterMaintenanceMethodParamType.GetProperty("Access");
                PropertyInfo entryReverseProperty = VariableParameterMaintenanceMethodParamType.GetProperty("Reverse");
                PropertyInfo entrySimplifyProperty = VariableParameterMaintenanceMethodParamType.GetProperty("Simplify");
                PropertyInfo typeHintsProperty = VariableParameterMaintenanceMethodParamType.GetProperty("TypeHints");
                PropertyInfo entryDataMappingProperty = VariableParameterMaintenanceMethodParamType.GetProperty("DataMapping");
                PropertyInfo entryHiddenProperty = VariableParameterMaintenanceMethodParamType.GetProperty("Hidden");

                // Prior recipient guids by param
                // Key: (name, type) tuple, value: list of guids of recipients that should be reconnected.
                Dictionary<Tuple<string, string>, List<Guid>> floatingParamReconnectionGraph
                                                = new Dictionary<Tuple<string, string>, List<Guid>>();

                // Key: name, value: list of guids of sources that should be reconnected.
                Dictionary<string, List<Guid>> floatingRecipientReconnectionGraph
                                                = new Dictionary<string, List<Guid>>();


                // Connections are recorded before the old component is removed. Inputs are keyed
                // by name and type string, outputs by name alone. For example, an input "pts"
                // typed Point3d with one wire is restored only if the new code still declares
                // "pts" with the same type; if it now declares Curve, the key differs and the wire
                // is dropped.
                if (existingComponent != null)
                {
                    // The lists are copied so that the recorded collections no longer depend on
                    // the component that is about to be removed.
                    IEnumerable<IGH_Param> existingParams = existingComponent.Params.Input.Cast<IGH_Param>().ToList();

                    List<IGH_Param> existingOutputs =
                        existingComponent.Params.Output.Cast<IGH_Param>().ToList();

                    foreach (var param in existingParams)
                    {
                        // Need to know whether it's a Python or C# component to know how to get type names...
                        var typeStr = isRhino8 ? TypeStr_r8(param, isPython, true) : TypeStr_r7(param, isPython);

                        // Use name + type as key: 
                        Tuple<string, string> nameType_Tuple = new Tuple<string, string>(param.Name, typeStr);

                        // If two inputs share a name and type, the indexer keeps only the last
                        // one's sources.
                        floatingParamReconnectionGraph[nameType_Tuple] =
                            param.Sources.Select(s => s.InstanceGuid).ToList();
                    }

                    foreach (var outputParam in existingOutputs)
                    {
                        // If two outputs share a name, only the last one's recipients are kept.
                        floatingRecipientReconnectionGraph[outputParam.Name] =
                            outputParam.Recipients.Select(r => r.InstanceGuid).ToList();
                    }
                }

                // All the early returns above also sit inside the try, so the finally block resets
                // this flag on every path, even on paths where it was never raised.
                UpdatingScriptComponents = true;
                GH_Component scriptCompObject = null;

                // Find the Create method
                MethodInfo createMethod = scriptComponentObjectType.GetMethods()
                    .FirstOrDefault(m => m.Name.Eq("Create") && m.GetParameters().Any(p =>
                    p.Name.Eq("source")));

                string annotatedComponentName = string.IsNullOrEmpty(nickName) ? cf.ToStr() + " script" : nickName;

                // Invoke the Create method to create a new script component
                scriptCompObject = (GH_Component)createMethod.Invoke(null, new object[]
                    { "MyScript", generatedSourceCode, null, true });


                // These flags are set on the fresh component before any parameters are registered.
                usingStandardOutputParamProperty.SetValue(scriptCompObject, true);
                marshGuidsProperty.SetValue(scriptCompObject, true);
                marshInputsProperty.SetValue(scriptCompObject, true);
                marshOutputsProperty.SetValue(scriptCompObject, true);

                // #Input

                List<ParamSpec> signatureSpecs = ExtractSignatureParamSpecs(publishedSourceCode, isPython);
                // The signature is parsed once and split by IsOutput. The non-output part is
                // handed to the comment parser so that it can match comments to those parameters.
                List<ParamSpec> nonOutputSpecs = signatureSpecs.Where(s => !s.IsOutput).ToList();

                // Extract param specs as commented:
                List<ParamSpec> descriptionSpecs = ExtractInputParamSpecs(publishedSourceCode, nonOutputSpecs, isPython);
                
                // The order of the merged list sets the order in which the inputs are registered
                // on the component.
                List<ParamSpec> mergedInputs = MergeSignatureAndCommentSpecs(nonOutputSpecs, descriptionSpecs);

                // Each spec becomes a script variable parameter, built by reflection with the spec
                // name as the constructor argument.
                foreach (ParamSpec spec in mergedInputs)
                {
                    // Creating new input parameters
                    var _scriptVarParam = Activator.CreateInstance(VariableParameterMaintenanceMethodParamType, new object[] { spec.Name });

                    // TypeHints exposes a Select(string) method that picks the hint by type name.
                    // It is located once per parameter on the runtime type of the hints object.
                    object typeHints = typeHintsProperty.GetValue(_scriptVarParam);
                    var selectMethod = typeHints.GetType().GetMethod("Select", new Type[] { typeof(string) });

                    // Map Python type annotations to C# types
                    string csharpType = spec.ParamType.Eq("str") ? "string" :
                                        spec.ParamType.Eq("float") ? "double" : spec.ParamType;

                    // A Python annotation "float" becomes "double" and "str" becomes "string".
                    // Either spelling of object leaves the default hint untouched.
                    if (!csharpType.Eq(typeof(object).FullName) && !csharpType.Eq("object"))
                    {
                        selectMethod.Invoke(typeHints, new object[] { csharpType });
                    }

                    entrySimplifyProperty.SetValue(_scriptVarParam, spec.Simplify);
                    entryReverseProperty.SetValue(_scriptVarParam, spec.Reverse);
                    // A spec without an access value gets the enum's zero value.
                    entryAccessProperty.SetValue(_scriptVarParam, spec.ParamAccess.GetValueOrDefault());

                    IGH_Param parameter = (IGH_Param)_scriptVarParam;
                    // Graft is kept when a spec is marked both graft and flatten.
                    GH_DataMapping dataMapping = GH_DataMapping.None;
                    if (spec.Graft)
                    {
                        dataMapping |= GH_DataMapping.Graft;
                    }

                    else if (spec.Flatten)
                    {
                        dataMapping |= GH_DataMapping.Flatten;
                    }

                    entryDataMappingProperty.SetValue(parameter, dataMapping);

                    // The dynamic call picks the SetPersistentData overload at run time from
                    // PersistentData's actual type. If no overload matches, it throws, and the
                    // catch below reports the failure.
                    if (spec.PersistentData != null)
                    {
                        // Bind SetPersistentData with the correct generic type at runtime
                        ((dynamic)_scriptVarParam).SetPersistentData(spec.PersistentData);
                    }
                    
                    // Every input is made optional, whatever its spec says.
                    entryOptionalProperty.SetValue(_scriptVarParam, true);
                    // Attributes are created before registration, so the parameter can be laid out
                    // on the component.
                    parameter.CreateAttributes();
                    scriptCompObject.Params.RegisterInputParam(parameter);
                }

                // #Output

                List<ParamSpec> outputSpecs = signatureSpecs.Where(s => s.IsOutput).ToList();

                // Extract param specs as commented:
                List<ParamSpec> outputDescriptionSpecs = ExtractOutputParamSpecs(publishedSourceCode, outputSpecs, isPython);

                List<ParamSpec> mergedOutputs = MergeSignatureAndCommentSpecs(outputSpecs, outputDescriptionSpecs);

                // Outputs are built the same way as inputs, but no access, persistent data or
                // optional flag is set on them.
                foreach (ParamSpec spec in mergedOutputs)
                {
                    // Creating new output parameters
                    var _scriptVarParam = Activator.CreateInstance(VariableParameterMaintenanceMethodParamType, new object[] { spec.Name });
                    
                    object typeHints = typeHintsProperty.GetValue(_scriptVarParam);
                    var selectMethod = typeHints.GetType().GetMethod("Select", new Type[] { typeof(string) });

                    // Map Python type annotations to C# types
                    string csharpType = spec.ParamType.Eq("str") ? "string" :
                                        spec.ParamType.Eq("float") ? "double" : spec.ParamType;

                    if (!csharpType.Eq(typeof(object).FullName) && !csharpType.Eq("object"))
                    {
                        selectMethod.Invoke(typeHints, new object[] { csharpType });
                    }
                   
                    entrySimplifyProperty.SetValue(_scriptVarParam, spec.Simplify);
                    entryReverseProperty.SetValue(_scriptVarParam, spec.Reverse);

                    IGH_Param parameter = (IGH_Param)_scriptVarParam;
                    GH_DataMapping dataMapping = GH_DataMapping.None;
                    if (spec.Graft)
                    {
                        dataMapping |= GH_DataMapping.Graft;
                    }
                    else if (spec.Flatten)
                    {
                        dataMapping |= GH_DataMapping.Flatten;
                    }
                    entryDataMappingProperty.SetValue(parameter, dataMapping);

                    parameter.CreateAttributes();
                    scriptCompObject.Params.RegisterOutputParam(parameter);
                }

                // Adjust the component's layout and settings as needed before adding it to the document
                variableParameterMaintenanceMethod.Invoke(scriptCompObject, null);
                // Cleared after the parameter maintenance call, so no data from building the
                // component is carried into the document.
                scriptCompObject.ClearData();
                // Attributes must exist before the pivot assignments below, which would otherwise
                // dereference null.
                if (scriptCompObject.Attributes == null)
                {
                    scriptCompObject.CreateAttributes();
                }

                if (existingComponent == null)
                {
                    // The point (0, 0) means no position was given. A caller that asks for exactly
                    // the origin therefore gets free-spot placement instead.
                    if (x==0 && y == 0)
                    {
                        // No existing component, no x or y: 
                        // Find a spot where the component doesn't overlap with others
                        Helper.ApplyFreeSpotRepositioning(
                            doc,
                            scriptCompObject,
                            200f,
                            CanvasContext.SpaceFindingIncrement);
                    }
                    else
                    {
                        // No exiting component, we have x and y:
                        scriptCompObject.Attributes.Pivot = new PointF(x, y);
                    }
                }
                else // Existing component, overwriting:
                {
                    // Position the component here and replace any existing instance
                    if (existingComponent.Attributes != null && existingComponent.Attributes.Pivot != null)
                    {
                        // The replacement lands exactly where the old component sat.
                        scriptCompObject.Attributes.Pivot = existingComponent.Attributes.Pivot;
                    }

                    // The old component is removed without an immediate document update. Its
                    // recorded wiring is restored later by guid lookup.
                    doc.RemoveObject((IGH_DocumentObject)existingComponent, false);

                    // The guid is reassigned only after removal, so the document never holds two
                    // objects with the same instance guid.
                    if (instanceGuid != null)
                    {
                        // #important - set guid after removing existing component
                        scriptCompObject.NewInstanceGuid(instanceGuid.Value);
                    }
                }

                // This nickname is either the caller's own or the one preserved from the replaced
                // component.
                if (!string.IsNullOrEmpty(nickName))
                {
                    ((GH_ActiveObject)scriptCompObject).NickName = nickName;
                }

                // Put the connection string into the component's tooltip
                string connectionInfo = string.Join(Environment.NewLine,
                    ScriptComponentContainerNode.ConnectionStringSubstring, connString);

                // For a description "Makes a box", the tooltip reads "Makes a box", a blank line,
                // the connection marker line, and then the connection string. Without a
                // description, only the last two lines appear. The tooltip is set through dynamic
                // because it is a member of the plugin type.
                string description = string.IsNullOrEmpty(scriptDescription)
                    ? connectionInfo
                    : string.Join(Environment.NewLine, scriptDescription, Environment.NewLine + connectionInfo);

                ((dynamic)scriptCompObject).Tooltip = description;

                // Add to the document
                doc.AddObject((IGH_DocumentObject)scriptCompObject, true, int.MaxValue);

                // Reinserting the guid into each recorded group puts the new component back into
                // the same groups.
                if (groupsContainingComponent != null && groupsContainingComponent.Any())
                {
                    foreach (GH_Group group in groupsContainingComponent)
                    {
                        group.AddObject(scriptCompObject.InstanceGuid);
                    }
                }

                // Keys are recomputed with the same helper and flags used for the old inputs, so
                // that matching parameters produce identical keys.
                if (scriptCompObject.Params.Input != null && scriptCompObject.Params.Input.Any())
                {
                    // Restore input connections
                    // Iterate using a copy of the Input collection:
                    foreach (var input in scriptCompObject.Params.Input.Cast<IGH_Param>().ToList())
                    {
                        // Need to know whether it's a Python or C# component to know how to get type names...
                        var typeStr = isRhino8 ? TypeStr_r8(input, isPython, true) : TypeStr_r7(input, isPython);

                        // Use a tuple of the parameter name and type string as the key
                        Tuple<string, string> nameType_Tuple = new Tuple<string, string>(input.Name, typeStr);

                        if (floatingParamReconnectionGraph.ContainsKey(nameType_Tuple))
                        {
                            foreach (var guid in floatingParamReconnectionGraph[nameType_Tuple])
                            {
                                var upstreamParam = FindParameterByGuid(guid, doc);
                                // Sources that no longer exist in the document are skipped, and a
                                // source already wired is not added a second time.
                                if (upstreamParam != null && !input.Sources.Contains(upstreamParam))
                                {   
                                    input.AddSource(upstreamParam);
                                }
                            }
                        }
                    }
                }

                if (scriptCompObject.Params.Output != null && scriptCompObject.Params.Output.Any())
                {
                    // Restore output connections
                    // Iterate using a copy of the Output collection:
                    foreach (var output in scriptCompObject.Params.Output.Cast<IGH_Param>().ToList())
                    {
                        // Outputs are matched by name only, so a changed type hint on an output
                        // does not prevent reconnection.
                        if (floatingRecipientReconnectionGraph.ContainsKey(output.Name))
                        {
                            foreach (var guid in floatingRecipientReconnectionGraph[output.Name])
                            {
                                var downstreamParam = FindParameterByGuid(guid, doc);
                                if(downstreamParam != null)
                                {
                                    // A recipient's existing source with the same name as this
                                    // output is dropped before the new output is wired. For
                                    // example, a recipient still linked to a stale output named
                                    // "a" ends up with one wire from the new "a".
                                    var existingConnection = downstreamParam.Sources.FirstOrDefault(s => s.Name == output.Name);
                                    if(existingConnection != null)
                                    {
                                        downstreamParam.RemoveSource(existingConnection);
                                    }
                                    downstreamParam.AddSource(output);
                                }
                            }
                        }
                    }
                }

                // Data is cleared and collected after rewiring, so that the inputs read from their
                // restored sources.
                scriptCompObject.ClearData();
                scriptCompObject.CollectData();

                // Return the instance GUID of the newly created script component
                newInstanceGuid = scriptCompObject.InstanceGuid;

                // Expiring with recompute set to true makes the document solve the new component
                // right away.
                scriptCompObject.ExpireSolution(true);
            }
            catch (Exception ex)
            {
                // Exceptions from reflection, invocation or document calls all end up here and
                // become a failure result carrying the exception message.
                logger?.Log($"Error in CreateOrUpdateScriptComponent", ex);
                return new Tuple<bool, string>(false, ex.Message);
            }
            finally
            {
                UpdatingScriptComponents = false;
            }
            // Reached only when the try block ran to its end without an early return.
            return new Tuple<bool, string>(true, null);
        }

        /// <summary>
        /// Swaps a component's script text by serializing it to a Grasshopper archive, editing the
        /// XML and reading it back into the same object. This runs on the UI thread under a shared
        /// archive lock. Returns (true, null) on success or (false, message) on failure. Any
        /// exception, such as a malformed archive, becomes a failure result.
        /// </summary>
        public static Tuple<bool, string> SetSourceCode_r8(this GH_Component scriptComponentObject,
                                                            string code,
                                                            string compName)
        {
            // RunOnUiThread passes the lambda's tuple back to the caller.
            return Helper.RunOnUiThread(() =>
            {
                // Serializing and deserializing are serialized with other archive work through
                // this shared lock.
                lock (Helper.archiveLock)
                {
                    try
                    {
                        // Create a new Grasshopper archive
                        GH_Archive archive = new GH_Archive();
                        // The key "Obj" has to match the one used by ExtractObject further down.
                        archive.AppendObject(scriptComponentObject, "Obj");

                        // Serialize the archive to an XML string
                        string xmlString =archive.Serialize_Xml();
                        XDocument xmlDoc = XDocument.Parse(xmlString);

                        // The script is stored as base64 of its UTF-8 bytes. For example, the code
                        // "x" is stored as "eA==".
                        var base64Code = Convert.ToBase64String(Encoding.UTF8.GetBytes(code));

                        // Find the 'Script' chunk and update the 'Text' item inside it
                        XElement scriptChunk = xmlDoc.Descendants("chunk")
                                                     .FirstOrDefault(e => e.Attribute("name")?.Value == "Script");

                        // The first chunk named Script anywhere in the document tree is used.
                        if (scriptChunk == null)
                        {
                            return Tuple.Create(false, "Unable to find Script chunk");
                        }

                        // Find the 'Text' item within the 'Script' chunk and update its value
                        XElement scriptTextItem = scriptChunk.Descendants("item")
                                                        .FirstOrDefault(e => e.Attribute("name")?.Value == "Text");

                        // The Text item is searched for only inside that chunk, so a Text item
                        // elsewhere in the archive is never changed.
                        if (scriptTextItem == null)
                        {
                            return Tuple.Create(false, "Unable to find \'Text\' item inside the \'Script\' chunk");
                        }

                        scriptTextItem.Value = base64Code;


                        bool usesForgeRhinoCode = code.Contains("def RunScript(");

                        // Convert the updated XML back to string
                        xmlString = xmlDoc.ToString();

                        // Create a new Grasshopper archive from the updated XML string
                        archive = new GH_Archive();
                        // A new archive is built from the edited XML, so the extraction reads the
                        // replaced script text.
                        archive.Deserialize_Xml(xmlString);

                        // Extract the updated script component object from the archive
                        archive.ExtractObject((GH_IO.GH_ISerializable)scriptComponentObject, "Obj");

                        // Success is reported only after the edited state has been read back into
                        // the original component object.
                        return Tuple.Create(true, (string)null);
                    }
                    catch (Exception ex)
                    {
                        // Handle exceptions (e.g., invalid input)
                        return Tuple.Create(false, ex.Message);
                    }
                }

            });
        }
        
    }
}
