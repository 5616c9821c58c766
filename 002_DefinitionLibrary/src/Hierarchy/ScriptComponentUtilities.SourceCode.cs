/*
 * Moves source code in and out of Grasshopper script components and builds output parameters from
 * code. The _r7 methods read and write code through dynamic member access and report success, or
 * the exception message, in a Tuple instead of throwing. ExtractCode_r8 instead serialises the
 * component into a GH_Archive on the UI thread under a shared lock, then decodes the base64 text
 * of its Script chunk. ParseOutputs_r8 matches the outputs declared in code against a
 * per-component-type template table, clones the matching template parameters and configures each
 * clone from its spec.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Hierarchy
{
	public static partial class ScriptComponentUtilities
	{
		/// <summary>
		/// Returns null on an exception, an unknown component type, or when no declared output type
		/// has a template; otherwise it returns new parameter clones in declaration order.
		/// </summary>
		public static List<IGH_Param> ParseOutputs_r8(this string code, string componentType, IFileLogger logger)
		{
			var result = new List<IGH_Param>();
			try
			{
				// Called before any lookup into templateOutputs so the template table is
				// available.
				PopulateFromTemplateIfNecessary(logger);
				if (!templateOutputs.ContainsKey(componentType) || 
					!templateOutputs.ContainsKey(componentType))
				{
					return null;
				}
				// Python components are recognised only by the suffix of their type name, and
				// every other type is parsed as non-Python.
				var isPython = componentType.EndsWith("IronPython2Component") || 
					componentType.EndsWith("Python3Component");
				// Only the output specs from the signature are kept, and these are merged with the
				// outputs declared in comments.
				var signatureParamSpecs = ExtractSignatureParamSpecs(code, isPython)
					.Where(s => s.IsOutput).ToList();
				var commentParamSpecs = ExtractOutputParamSpecs(code, signatureParamSpecs, isPython);
				var key = MergeSignatureAndCommentSpecs(signatureParamSpecs, commentParamSpecs);
				var outputParamsStored = new List<string>();
				var storedParamSpecs = new List<ParamSpec>();
				foreach (var paramSpec in key)
				{
					// A missing type or "object" maps to "System.Object" before Pascal-casing. A
					// spec whose type has no template is dropped without a log entry.
					var typeNamePascal = (string.IsNullOrEmpty(paramSpec.ParamType) || 
						paramSpec.ParamType.Eq("object") ? 
						"System.Object" : paramSpec.ParamType).ToPascalCase();
					if (templateOutputs[componentType].ContainsKey(typeNamePascal))
					{
						outputParamsStored.Add(typeNamePascal);
						storedParamSpecs.Add(paramSpec);
						result.Add(templateOutputs[componentType][typeNamePascal]);
					}
				}
				// key now holds only the kept specs, so key[i] lines up with result[i] and with
				// the clones below.
				key = storedParamSpecs;
				if (result != null && result.Any())
				{
					// The template parameters are cloned rather than returned, so the shared
					// templates are never renamed. The clones are paired with key by index, so
					// they must keep the order of result.
					var newOutputs = CloneEachTemplateParam(result, logger);
					for (int i = 0; i < newOutputs.Count; i++)
					{
						// A new instance Guid keeps each clone distinct from its template and from
						// the other clones.
						newOutputs[i].NewInstanceGuid();
						newOutputs[i].Name = key[i].Name;
						newOutputs[i].NickName = key[i].Name;
						newOutputs[i].Simplify = key[i].Simplify;
						newOutputs[i].Reverse = key[i].Reverse;
						if (key[i].Flatten)
						{
							// Flatten or Graft replaces the mapping the clone already carries,
							// and Graft is kept when both are requested.
							newOutputs[i].DataMapping = GH_DataMapping.Flatten;
						}
						if (key[i].Graft)
						{
							newOutputs[i].DataMapping = GH_DataMapping.Graft;
						}
						newOutputs[i].Name = key[i].Name;
					}
					return newOutputs;
				}
			}
			catch (Exception exc)
			{
				logger?.Log("Error in ParseOutputs_r8", exc,
					"ComponentType", componentType);
			}
			return null;
		}


        /// <summary>
        /// Assigns the three C# code sections through dynamic binding, so a component without
        /// ScriptSource fails at run time. Item1 is true only if all three assignments succeed, and
        /// an assignment that succeeded before a failure stays applied.
        /// </summary>
        public static Tuple<bool, string> SetCSharpSourceCode_r7(this GH_Component scriptComponentObject, string scriptCode, string additionalCode, string usingsCode)
        {
            try
            {
                ((dynamic)scriptComponentObject).ScriptSource.ScriptCode = scriptCode;
                ((dynamic)scriptComponentObject).ScriptSource.AdditionalCode = additionalCode;
                ((dynamic)scriptComponentObject).ScriptSource.UsingCode = usingsCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception exc)
            {
                return new Tuple<bool, string>(false, exc.Message);
            }
        }

        /// <summary>
        /// Python components hold their code in a single Code member, so there is only one
        /// assignment.
        /// </summary>
        public static Tuple<bool, string> SetPythonSourceCode_r7(this GH_Component scriptComponentObject, string scriptCode)
        {
            try
            {
                ((dynamic)scriptComponentObject).Code = scriptCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception exc)
            {
                return new Tuple<bool, string>(false, exc.Message);
            }
        }

        public static Tuple<bool, string> ExtractCSharpCode_r7(
			this GH_Component scriptComponentObject, 
            out string scriptCode, out string additionalCode, out string usingsCode)
        {
            // The outputs are cleared first, so any part not read before a failure comes back as
            // null.
            scriptCode = null;
            additionalCode = null;
            usingsCode = null;
            try
            {
                scriptCode = ((dynamic)scriptComponentObject)?.ScriptSource?.ScriptCode;
                additionalCode = ((dynamic)scriptComponentObject)?.ScriptSource?.AdditionalCode;
                usingsCode = ((dynamic)scriptComponentObject)?.ScriptSource?.UsingCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception exc)
            {
                return new Tuple<bool, string>(false, exc.Message);
            }
        }

        public static Tuple<bool, string> ExtractPythonCode_r7(
            this GH_Component scriptComponentObject, out string scriptCode)
        {
            scriptCode = null;
            try
            {
                scriptCode = ((dynamic)scriptComponentObject).Code;
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception exc)
            {
                return new Tuple<bool, string>(false, exc.Message);
            }
        }

        /// <summary>
        /// Reads the code of newer script components from their serialised archive rather than
        /// through members.
        /// </summary>
        public static Tuple<bool, string> ExtractCode_r8(this GH_Component scriptComponentObject, out string scriptCode)
        {
            scriptCode = null;

            if (scriptComponentObject == null)
            {
                return new Tuple<bool, string>(false, "Component object to extract code from is null");
            }

            // The archive work runs on the UI thread and under Helper.archiveLock, so it does not
            // interleave with other code holding that lock.
            var result = Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        var archive = new GH_IO.Serialization.GH_Archive();
                        archive.AppendObject(scriptComponentObject, "Obj");
                        var serializedString = archive.Serialize_Xml();
                        var doc = System.Xml.Linq.XDocument.Parse(serializedString);
                        // find first descendant element "chunk" that has an attribute "name" with value "Script"
                        var scriptChunk = doc.Descendants("chunk").FirstOrDefault(e => e.Attribute("name")?.Value == "Script");
                        if (scriptChunk != null)
                        {
                            var textItem = scriptChunk.Descendants("item").FirstOrDefault(e => e.Attribute("name")?.Value == "Text");
                            if (textItem != null)
                            {
                                // The Text item holds the script as base64-encoded UTF-8, and
                                // surrounding whitespace is trimmed before decoding.
                                var base64 = textItem.Value.Trim();
                                var code = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                                return new Tuple<bool, string, string>(true, null, code);
                            }
                        }

                        return new Tuple<bool, string, string>(false, "Unable to find script item in the serialised XML form", null);
                    }
                    catch (Exception exc)
                    {
                        return new Tuple<bool, string, string>(false, exc.Message, null);
                    }
                }
            });
            
            // scriptCode stays null when extraction failed or the decoded code is empty, while
            // Item1 and Item2 pass on the outcome.
            if (result != null && !string.IsNullOrEmpty(result.Item3)) 
            {
                scriptCode = result.Item3;
            }


            return new Tuple<bool, string>(result.Item1, result.Item2);
        }
    }
}
