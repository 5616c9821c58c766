/*
 * Builds a new script component from published source code and puts it in the place of an existing
 * one, or adds it fresh. First it works out the content format, language and host version, from
 * explicit library and type strings, from a content format plus version, or from the existing
 * component. It then parses the parameters from the source and records the old component's groups,
 * wire sources and wire recipients. It builds a blank component, swaps in the parsed parameters
 * and a description carrying the connection string, and replaces the old component, keeping its
 * position and instance guid. Finally it copies the component's state into a clone through a
 * binary archive, adds the clone, and restores groups and wires by parameter name.
 */
using DefinitionLibrary.Shared;

using Eto.Forms;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;

using Rhino.Runtime.InteropWrappers;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;

using static DefinitionLibrary.Document.CanvasContext;

using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System.Runtime.CompilerServices;

using static DefinitionLibrary.Hierarchy.ScriptComponentUtilities;

namespace DefinitionLibrary.Hierarchy
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Create a script component from scratch with the given source code, add it to the document,
        /// determine free repositioning unless x and y both specified, and finally restore the connections of the existing component
        /// by parameter name.
        /// </summary>
        public static Tuple<bool, string> CreateOrUpdateScriptComponent
        (
            this GH_Document doc,
            string publishedSourceCode,
            string scriptDescription,
            string connString,
            IFileLogger logger,
            out Guid? newInstanceGuid,
            string libName = null,
            string compType = null,
            bool? isRhino8Arg = null,
            ContentFormat cf = ContentFormat.Unknown,
            GH_Component existingComponent = null,
            string nickName = null,
            float x = 0,
            float y = 0
        )
        {

            // On every early failure, newInstanceGuid stays null. Each branch below either
            // overwrites these language and version defaults or returns.
            newInstanceGuid = null;
            bool isRhino8 = true;
            bool isPython = false;
            string code = null;
            string lib = null;
            string namespa = null;

            try
            {
                // The guid is read before the old component is removed, so the replacement can
                // take it over later and anything that refers to it by id keeps working.
                var existingInstanceGuid = existingComponent?.InstanceGuid;

                // Handle required blank inputs
                if (string.IsNullOrEmpty(connString))
                {
                    // Both blank-input checks return before anything in the document changes.
                    var msg = "Empty connection string";
                    return Tuple.Create(false, msg);
                }
                if (string.IsNullOrEmpty(publishedSourceCode))
                {
                    var msg = "Empty source code";
                    return Tuple.Create(false, msg);
                }

                // Determine component type
                // Check if given format and versions are consistent
                if (cf == ContentFormat.Unknown && !string.IsNullOrEmpty(libName) && !string.IsNullOrEmpty(compType))
                {
                    // Inputs are tried in a fixed order: library and component type strings when
                    // no format is given, then a format with an explicit version, then the
                    // existing component. For example, with cf Undefined and both strings set, the
                    // first branch runs even when an existing component is passed.
                    if (!ComponentTypeToContentFormatIsPython(libName, compType, out cf, out isPython, out isRhino8) || cf == ContentFormat.Unknown)
                    {
                        var msg = "Unrecognized library name and component type";
                        return new Tuple<bool, string>(false, msg);
                    }
                }
                // get the rest from given content format
                else if (cf != ContentFormat.Unknown && isRhino8Arg != null)
                {
                    isRhino8 = isRhino8Arg.Value;

                    // Only the two Py3 formats count as Python, so Csharp leaves isPython false.
                    isPython = cf == ContentFormat.IronPython || cf == ContentFormat.Python3;

                    // Here libName and compType are overwritten with the values derived from the
                    // format and version, whatever the caller passed.
                    if (!ContentFormatToLibNameCompType(cf, isRhino8Arg.Value, out libName, out compType))
                    {
                    }
                }
                // If we are updating a existing component, get all the output
                else if (existingComponent != null)
                {
                    // An update with no other hints reads format, language, version and type
                    // strings from the component being replaced, so it keeps its language and host
                    // version.
                    if (!InfoFromScriptComponent(existingComponent, out cf, out isPython, out isRhino8, out libName, out compType))
                    {
                    }
                }
                // Indeterminate situation: require input of content and rhino version, or an existing component
                else
                {
                    var msg = "Invalid combination of inputs to determine platform and language";
                    return new Tuple<bool, string>(false, msg);
                }

                // We've gotten enough info at this point, only one argument is necessary to make libName, compType

                if (string.IsNullOrEmpty(compType))
                {
                    // Every branch that did not return must leave compType filled, because the
                    // blank component and the Rhino 8 parsers are built from it.
                    var msg = "Unexpected invalid component type string";
                    return new Tuple<bool, string>(false, msg);
                }

                // Only take over the existing nickname if it is not a default one

                if (string.IsNullOrEmpty(nickName))
                {
                    // An explicit nickname wins. Otherwise the old nickname is carried over only
                    // if it differs from the default for this format; Py3Rh7 rejects both the
                    // Rhino 7 Python and Rhino 8 IronPython defaults. Because && binds tighter
                    // than ||, each line of the condition is one whole alternative.
                    if (existingComponent != null && !string.IsNullOrEmpty(existingComponent.NickName))
                    {
                        if (cf == ContentFormat.CSharp && !existingComponent.NickName.Eq(DefaultCSharpNickName) ||
                            cf == ContentFormat.IronPython && !existingComponent.NickName.Eq(DefaultRhino7PythonNickName) && !existingComponent.NickName.Eq(DefaultRhino8IronPythonNickName) ||
                            cf == ContentFormat.Python3 && !existingComponent.NickName.Eq(DefaultRhino8Python3NickName))
                        {
                            nickName = existingComponent.NickName;
                        }

                    }
                }

                // Parse inputs and outputs
                // Do this before compiling the source code so we avoid extra work if the param types can't be figured out automatically

                List<IGH_Param> first_param = null;
                // The Rhino 7 parsers need only the language flag, while the Rhino 8 parsers also
                // need the component type string and the logger.
                List<IGH_Param> last_param = null;

                if (!isRhino8)
                {
                    first_param = ParseInputs_r7(publishedSourceCode, isPython);
                    last_param = ParseOutputs_r7(publishedSourceCode, isPython);
                }
                else
                {
                    first_param = ParseInputs_r8(publishedSourceCode, compType, logger);
                    last_param = ParseOutputs_r8(publishedSourceCode, compType, logger);
                }

                // Get the groups before we cannibalize existingComponent's guts
                List<GH_Group> groups = new List<GH_Group>();
                if (existingComponent != null)
                {
                    // Groups are matched by the old instance guid while the old component is still
                    // in the document. When there is no existing component, the list stays empty.
                    groups = doc.Objects.OfType<GH_Group>()?.Cast<GH_Group>().Where(g => g.ObjectIDs.Contains(existingComponent.InstanceGuid)).ToList();
                }

                Tuple<bool, string> cscode;

                // Prepare Python source code

                if (isPython)
                {
                    // Each preparer returns success plus a message, and a failure message is
                    // passed back unchanged while the canvas is still untouched. The Rhino 7 C#
                    // preparer also yields lib and namespa, which are used when the code is set.
                    cscode = PreparePythonSourceCodeForScriptComponent(publishedSourceCode, out code);
                    if (!cscode.Item1)
                    {
                        return Tuple.Create(cscode.Item1, cscode.Item2);
                    }
                }

                // Prepare C# source code
                else if (!isRhino8)
                {
                    cscode = PrepareCSharpSourceCodeForScriptComponent_r7(publishedSourceCode, out code, out lib, out namespa);
                    if (!cscode.Item1)
                    {
                        return Tuple.Create(cscode.Item1, cscode.Item2);
                    }
                }
                else
                {
                    var cscoder8 = PrepareCSharpSourceCodeForScriptComponent_r8(publishedSourceCode);
                    if (!cscoder8.Item1)
                    {
                        return Tuple.Create(cscoder8.Item1, cscoder8.Item2);
                    }
                    code = cscoder8.Item3;
                }

                // Preserve original instance guids inputs and outputs if this is an existing script component so that we can repair
                // most (R8 Python) or all (C#) connections
                Dictionary<Tuple<string, string>, List<Guid>> inputMapping = new Dictionary<Tuple<string, string>, List<Guid>>();
                // Inputs are keyed by name plus the type as written in source, and outputs by name
                // alone. Guids are stored rather than objects because the old component is
                // removed. For example, input x saved as ("x","double") is not rewired if the new
                // source declares x as int.
                Dictionary<string, List<Guid>> outputMapping = new Dictionary<string, List<Guid>>();

                if (existingComponent != null)
                {
                    var prev_inputs = existingComponent.Params.Input.Cast<IGH_Param>().ToList();
                    var prev_outputs = existingComponent.Params.Output.Cast<IGH_Param>().ToList();

                    foreach (var pin in prev_inputs)
                    {
                        string codePin = isRhino8 ?
                            TypeStr_r8(pin, isPython, false) :
                            TypeStr_r7(pin, isPython);


                        // Tuple item1 is the input's name, item2 is the input's type as written in source code
                        var tup = Tuple.Create(pin.Name, codePin);

                        // The key is assigned through the indexer, so if two old inputs produce
                        // the same key, the later one's sources win.
                        inputMapping[tup] = pin.Sources.Select(s => s.InstanceGuid).ToList();
                    }

                    foreach (var pout in prev_outputs)
                    {
                        outputMapping[pout.Name] = pout.Recipients.Select(r => r.InstanceGuid).ToList();
                    }
                }


                // The flag stays raised for the whole rebuild. It is lowered only around the final
                // add and in the finally block.
                UpdatingScriptComponents = true;

                CreateBlankScriptComponentObject(libName, compType, logger, out GH_Component newObj);

                var inputs = newObj.Params.Input.ToList();

                var outputs = newObj.Params.Output.ToList();

                // The copied lists are reversed so that parameters are unregistered from last to
                // first. Because the loops iterate the copies, the live collections are never
                // changed while being enumerated.
                inputs.Reverse();
                outputs.Reverse();

                foreach (var input in inputs)
                {
                    newObj.Params.UnregisterInputParameter(input);
                }
                foreach(var output in outputs)
                {
                    // Only an output named "out" survives, so the parsed outputs are registered
                    // after it; all other default parameters are removed.
                    if (!output.Name.Eq("out"))
                    {
                        newObj.Params.UnregisterOutputParameter(output);
                    }
                }

                if (!string.IsNullOrEmpty(nickName))
                {
                    newObj.NickName = nickName;
                }

                if (!isRhino8 && cf == ContentFormat.CSharp)
                {
                    // For Rhino 7 C#, the connection string goes into Description below the marker
                    // line. TooltipDesc is resolved at run time through dynamic, so if that member
                    // is missing the exception is caught below.
                    newObj.Description = ScriptComponentContainerNode.ConnectionStringSubstring + Environment.NewLine + connString;
                    ((dynamic)newObj).TooltipDesc = scriptDescription;
                }
                else if (isRhino8)
                {
                    // For Rhino 8, the tooltip holds the marker line and then the connection
                    // string. For example, a description "Sorts" gives "Sorts", a blank line, the
                    // marker line, then the connection string. Rhino 7 Python gets neither; its
                    // connection string goes into the code instead.
                    var generatedDescription =
                        string.Join(Environment.NewLine, new string[] { ScriptComponentContainerNode.ConnectionStringSubstring, connString });

                    var genScriptComponentDescription =
                        string.IsNullOrEmpty(scriptDescription) ?
                        generatedDescription :
                        scriptDescription + Environment.NewLine + Environment.NewLine + generatedDescription;
                    ((dynamic)newObj).Tooltip = genScriptComponentDescription;
                }

                // Create inputs/outputs
                foreach (var param in first_param ?? new List<IGH_Param>())
                {
                    // Parameters are registered in the order they were parsed from the source.
                    newObj.Params.RegisterInputParam(param);
                }

                foreach (var param in last_param ?? new List<IGH_Param>())
                {
                    newObj.Params.RegisterOutputParam(param);
                }

                if (newObj.Attributes == null)
                {
                    // Attributes must exist before Pivot is read or set below.
                    newObj.CreateAttributes();
                }

                if (existingComponent == null)
                {
                    // A position of (0,0) means no position was given, so the free-spot search
                    // runs on the target document, with 200 and SpaceFindingIncrement as
                    // arguments.
                    if (x == 0 && y == 0)
                    {
                        Helper.ApplyFreeSpotRepositioning(doc, newObj, 200, SpaceFindingIncrement);
                    }
                    else
                    {
                        newObj.Attributes.Pivot = new PointF(x, y);
                    }
                }
                else
                {
                    // An update keeps the old pivot, and x and y are ignored.
                    if (existingComponent.Attributes?.Pivot != null)
                    {
                        newObj.Attributes.Pivot = existingComponent.Attributes.Pivot;
                    }
                }

                if (existingComponent != null)
                {
                    // The old component leaves the document before the new one is added. Its
                    // wiring was already captured as guids.
                    doc.RemoveObject(existingComponent, true);
                }

                doc.AddObject(newObj, true);

                // A fresh component records its own guid, while an update takes over the old one.
                // Either way the clone below can receive that guid.
                if (existingInstanceGuid == null)
                {
                    existingInstanceGuid = newObj.InstanceGuid;
                }
                else
                {
                    newObj.NewInstanceGuid(existingInstanceGuid.Value);
                }

                if (!isRhino8)
                {
                    if (isPython)
                    {
                        // Rhino 7 Python carries its description and connection string in the
                        // source header, so they are inserted before the code is set.
                        code = PythonHeaderUtils.InsertMarkdown(code, scriptDescription);
                        code = PythonHeaderUtils.InsertConnectionString(code, connString);
                        SetPythonSourceCode_r7(newObj, code);
                    }
                    else
                    {
                        SetCSharpSourceCode_r7(newObj, code, lib, namespa);
                    }
                }
                else
                {
                    SetSourceCode_r8(newObj, code, compType);
                }

                // The clone is taken after the code is set, but it is only filled from the archive
                // inside the lock.
                var cloneObj = newObj.CloneGhObject(logger);

                Helper.RunOnUiThread(() =>
                {
                    // Tested on a Grasshopper Script component. This is the only way to do it
                    lock (Helper.archiveLock)
                    {
                        // Under archiveLock, the configured component is written to an archive
                        // under the key "obj" and removed from the document. The clone gets the
                        // saved guid and is filled from a fresh archive made by a binary round
                        // trip. The document therefore ends up holding the clone, with the full
                        // persisted state, and not the instance that was configured.
                        var ars = new GH_Archive();
                        ars.AppendObject(newObj, "obj");

                        // Remove the new and final element, which is in an intermediate state (it has original files, but containing a new write time
                        // which causes a host of issues when trying to update)
                        doc.RemoveObject(newObj, true);
                        newObj = (GH_Component)cloneObj;

                        if (existingInstanceGuid != null)
                        {
                            newObj.NewInstanceGuid(existingInstanceGuid.Value);
                        }


                        var archive = new GH_Archive();
                        archive.Deserialize_Binary(ars.Serialize_Binary());
                        archive.ExtractObject(newObj, "obj");
                    }
                }, true);

                // Data is cleared before the add, so the clone enters the document with no stale
                // values.
                newObj.ClearData();

                // The flag is lowered only for this add, then raised again for regrouping and
                // rewiring.
                UpdatingScriptComponents = false;

                doc.AddObject(newObj, true);

                UpdatingScriptComponents = true;

                // Things look to be looking pretty OK, but restore references to groups
                // if they contained the older instance of this component
                if (groups != null && groups.Any())
                {
                    foreach (var group in groups)
                    {
                        // For an update, the new guid equals the old one, so each group gets back
                        // the same id it held before.
                        group.AddObject(newObj.InstanceGuid);
                    }
                }

                if (newObj.Params.Input != null && newObj.Params.Input.Any())
                {
                    var inps = newObj.Params.Input.Cast<IGH_Param>().ToList();
                    foreach (var inp in inps)
                    {
                        // The type string is computed exactly as for the old inputs, so equal name
                        // and type give an equal key.
                        string codeInp = isRhino8 ?
                            TypeStr_r8(inp, isPython, false) :
                            TypeStr_r7(inp, isPython);
                        var tup = Tuple.Create(inp.Name, codeInp);
                        if (inputMapping.ContainsKey(tup))
                        {
                            foreach (Guid guid in inputMapping[tup])
                            {
                                var param = FindParameterByGuid(guid, doc);
                                // Sources no longer in the document are skipped, and existing
                                // connections are not duplicated.
                                if (param != null && !inp.Sources.Contains(param))
                                {
                                    inp.AddSource(param);
                                }
                            }
                        }
                    }
                }
                if (newObj.Params.Output != null && newObj.Params.Output.Any())
                {
                    foreach (var outp in newObj.Params.Output.Cast<IGH_Param>().ToList())
                    {
                        if (outputMapping.ContainsKey(outp.Name))
                        {
                            foreach (Guid guid in outputMapping[outp.Name])
                            {
                                var param = FindParameterByGuid(guid, doc);
                                if (param != null)
                                {
                                    // A recipient's source with the same name as this output is
                                    // dropped before the new output is added. For example, a stale
                                    // source "a" is replaced by the new output "a".
                                    var remove = param.Sources.FirstOrDefault(s => s.Name == outp.Name);
                                    if (remove != null)
                                    {
                                        param.RemoveSource(remove);
                                    }

                                    param.AddSource(outp);
                                }
                            }
                        }
                    }
                }


                // IMPORTANT gh objects have to be cleared of data or else they'll keep that data forever instead of rerunning (might not be that bad but better to delay)
                newObj.ClearData();

                // Recollect data (by default probably also asks for a solution)
                newObj.CollectData();

                // Don't return the object, because we don't want want to further couple logic to affect a GH or RH SDK object

                newInstanceGuid = newObj.InstanceGuid;
                
                // A successful result carries a null message, and the new guid comes back only
                // through the out parameter.
                return new Tuple<bool, string>(true, null);

            }
            catch (Exception ex)
            {
                // Any exception is logged and its message returned, while newInstanceGuid keeps
                // whatever value it had when the throw happened.
                logger?.Log("Error in CreateOrUpdateScriptComponent", ex);
                return new Tuple<bool, string>(false, ex.Message);
            }
            finally
            {
                // This runs on every exit, early returns included, so the flag is never left
                // raised.
                UpdatingScriptComponents = false;
            }
        }
    }
}
