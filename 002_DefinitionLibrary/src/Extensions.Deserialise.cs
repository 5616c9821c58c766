/*
 * Reads Grasshopper data back out of archives and components. Script components are classified by
 * language, and their revision record is recovered from the code header, description or tooltip.
 * Revisions and other objects are turned into JSON, optionally Base64-encoded. Document queries
 * list clusters and Hops objects by kind, and ClearAndOrderRevisions keeps only the newest
 * revision that deserialises. The DeserialiseToGhDocument overloads parse an XML or binary
 * GH_Archive on the UI thread under Helper.archiveLock, optionally swap in caller-supplied
 * instance guids, then hand off to DeserialiseArchiveToGhDocument, which blanks unusable Hops
 * paths before extraction and restores them afterwards.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        /// <summary>
        /// Maps a component's type full name to a script language. The two legacy prefixes decide
        /// on their own, while RhinoCodePluginGH types are told apart by their class-name suffix.
        /// Null, any other prefix, or a RhinoCodePluginGH type with another suffix gives Unknown.
        /// </summary>
        public static ContentFormat GetContentFormat(this GH_Component component)
        {
            if (component == null)
                return ContentFormat.Unknown;

            string compTypeFullName = component.GetType()?.FullName;
            if (compTypeFullName.StartsWith("ScriptComponents"))
                return ContentFormat.CSharp;
            else if (compTypeFullName.StartsWith("GhPython"))
                return ContentFormat.IronPython;
            else if (compTypeFullName.StartsWith("RhinoCodePluginGH"))
            {
                if (compTypeFullName.EndsWith("CSharpComponent"))
                    return ContentFormat.CSharp;
                else if (compTypeFullName.EndsWith("IronPython2Component"))
                    return ContentFormat.IronPython;
                else if (compTypeFullName.EndsWith("Python3Component"))
                    return ContentFormat.Python3;
            }
            return ContentFormat.Unknown;
        }

        /// <summary>
        /// Where the serialised revision lives depends on Rhino version and language. In Rhino 7
        /// IronPython it is the connection string in the code header, in Rhino 7 C# the component
        /// description, and in Rhino 8 the Tooltip read through dynamic. Other Rhino 7 languages,
        /// or a Python component whose code cannot be extracted, give no text and therefore null.
        /// </summary>
        public static Revision ExtractRevision(this GH_Component scriptComponent)
        {
            string description = null;
            ContentFormat contentFormat = scriptComponent.GetContentFormat();

            bool isRhino8 = Extensions.IsRhino8(scriptComponent);

            if (!isRhino8 && contentFormat == ContentFormat.IronPython)
            {
                var codeExtracted = ScriptComponentUtilities.ExtractPythonCode_r7(scriptComponent, out string code);
                if (codeExtracted.Item1 && !string.IsNullOrEmpty(code))
                {
                    description = PythonHeaderUtils.ReadConnectionString(code);
                    // This branch returns directly and skips the last-line handling applied to
                    // descriptions and tooltips.
                    return DeserialiseToRevision(description);
                }
            }
            else if (!isRhino8 && contentFormat == ContentFormat.CSharp)
            {
                description = scriptComponent.Description;                
            }
            else if (isRhino8)
            {
                description = ((dynamic)scriptComponent).Tooltip;
            }

            if (string.IsNullOrEmpty(description))
                return null;

            string descLastLine = null;
            // When the text contains ConnectionStringSubstring, only its final line is
            // deserialised; for example, a two-line description ending in the revision line passes
            // just that line. Text without the marker is passed whole.
            if (description.IndexOf(ScriptComponentContainerNode.ConnectionStringSubstring) < 0)
                descLastLine = description;
            else
                descLastLine = description.Split(Environment.NewLine).Last();

            return DeserialiseToRevision(descLastLine);
        }

        /// <summary>
        /// Serialises a revision with DataContractJsonSerializer (a new one per call unless one is
        /// supplied) and Base64-encodes the JSON through Base64Encode; returns null if nothing was
        /// written.
        /// </summary>
        public static string ToEncodedJsonString(this Revision revision, DataContractJsonSerializer serialiser = null)
        {
            if (serialiser == null)
                serialiser = new DataContractJsonSerializer(typeof(Revision));

            string json = null;
            using (var memoryStream = new MemoryStream())
            {
                serialiser.WriteObject(memoryStream, revision);
                memoryStream.Position = 0;
                string output = "";
                using (var reader = new StreamReader(memoryStream))
                {
                    // DataContractJsonSerializer writes '/' as '\/', and this undoes that escape,
                    // so "a\/b" becomes "a/b".
                    output = reader.ReadToEnd().Replace("\\/", "/");
                }
                if (!string.IsNullOrEmpty(output))
                    json = Base64Encode(output);
            }
            return json;
        }

        /// <summary>
        /// Follows the same JSON path as ToEncodedJsonString for any data-contract type T,
        /// returning the plain JSON instead of Base64.
        /// </summary>
        public static string ToJsonString<T>(this T obj, DataContractJsonSerializer serialiser = null)
        {
            if (serialiser == null)
                serialiser = new DataContractJsonSerializer(typeof(T));

            string json = null;
            using (var memoryStream = new MemoryStream())
            {
                serialiser.WriteObject(memoryStream, obj);
                memoryStream.Position = 0;
                string output = "";
                using (var reader = new StreamReader(memoryStream))
                {
                    output = reader.ReadToEnd().Replace("\\/", "/");
                }
                if (!string.IsNullOrEmpty(output))
                    json = output;
            }
            return json;
        }

        /// <summary>
        /// Returns null for a missing or empty document, or one with no clusters at all, but an
        /// empty list when clusters exist and none has a FilePath, so callers must handle both
        /// cases.
        /// </summary>
        public static List<GH_Cluster> FileClusters(this GH_Document doc)
        {
            if (doc == null || doc.Objects == null || doc.ObjectCount == 0)
                return null;

            var clusters = doc.Objects.Where(o => o != null && o is GH_Cluster);
            if (!clusters.Any())
                return null;

            return clusters.Cast<GH_Cluster>().Where(c => !string.IsNullOrEmpty(c.FilePath)).ToList();
        }

        /// <summary>
        /// For a cluster, searches the document returned by its Document method; any other object
        /// gives null.
        /// </summary>
        public static List<GH_Cluster> FileClusters(this IGH_DocumentObject o)
        {
            if (o is GH_Cluster cluster)
                return cluster.Document(null).FileClusters();

            return null;
        }

        /// <summary>
        /// Keeps Hops objects whose path can be read and is non-empty and not a URL; null versus
        /// empty list follows the same pattern as FileClusters.
        /// </summary>
        public static List<IGH_DocumentObject> FileHops(this GH_Document doc)
        {
            if (doc == null || doc.Objects == null || doc.ObjectCount == 0)
                return null;

            var hopsObjectsSet = doc.Objects.Where(o => o != null && o.IsHops());
            if (!hopsObjectsSet.Any())
                return null;

            var retval = new List<IGH_DocumentObject>();
            foreach (var hop in hopsObjectsSet)
            {
                if (hop.GetHopsPath(out string path) && !string.IsNullOrEmpty(path) && !path.IsUrl())
                    retval.Add(hop);
            }
            return retval;
        }

        /// <summary>
        /// Only clusters whose attributes are GH_ClusterAttributes are returned, with null when the
        /// document is empty or has none.
        /// </summary>
        public static List<GH_Cluster> Clusters(this GH_Document doc)
        {
            if (doc == null || doc.Objects == null || doc.ObjectCount == 0)
                return null;

            var clusters = doc.Objects.Where(o => o != null && o is GH_Cluster && o.Attributes is GH_ClusterAttributes);
            if (!clusters.Any())
                return null;

            return clusters.ToList().Cast<GH_Cluster>().ToList().Where(c => { var docId = c.DocumentId; return true; }).ToList();
        }

        /// <summary>
        /// Unlike the other queries, this returns an empty list rather than null when objects exist
        /// but none qualifies; clusters need GH_ClusterAttributes, while Hops objects only need
        /// IsHops.
        /// </summary>
        public static List<IGH_DocumentObject> ClustersOrHops(this GH_Document doc)
        {
            if (doc == null || doc.Objects == null || doc.ObjectCount == 0)
                return null;

            var retval = new List<IGH_DocumentObject>();
            var objectsSet = doc.Objects.Where(o => o != null);
            foreach (var obj in objectsSet)
            {
                if (obj is GH_Cluster cluster)
                {
                    _ = cluster.DocumentId;
                    if (obj.Attributes is GH_ClusterAttributes)
                        retval.Add(cluster);
                }
                else if (obj.IsHops())
                    retval.Add(obj);
            }

            return retval;
        }

        /// <summary>
        /// A saved document is identified by its file path and an unsaved one by its DocumentID
        /// string; null gives an empty string.
        /// </summary>
        public static string GroupId(this GH_Document doc)
        {
            if (doc != null)
            {
                if (!string.IsNullOrEmpty(doc.FilePath))
                    return doc.FilePath;
                else
                    return doc.DocumentID.ToString();
            }
            return "";
        }

        /// <summary>
        /// Among the revisions that Deserialise accepts, keeps the one with the latest DateTag and
        /// removes the rest; revisions Deserialise rejects are left in place. Example: accepted
        /// revisions at indices 1, 3 and 4, with 3 newest, remove 4 and then 1.
        /// </summary>
        public static void ClearAndOrderRevisions(this GH_Document doc)
        {
            List<int> foundArtIndices = new List<int>();
            for (int i = 0; i < doc.Properties.Revisions.Count; i++)
            {
                if (Deserialise(doc.Properties.Revisions[i]) != null)
                    foundArtIndices.Add(i);
            }

            if (foundArtIndices.Any())
            {
                Dictionary<int, DateTime> dateIndices = foundArtIndices.ToDictionary(i => i, i => doc.Properties.Revisions[i].DateTag);
                DateTime currentMaxDate = new DateTime();
                int latestIndex = -1;
                foreach (int key in dateIndices.Keys)
                {
                    // Strict greater-than means that when several revisions share the newest date,
                    // the first index wins.
                    if (dateIndices[key] > currentMaxDate)
                    {
                        currentMaxDate = doc.Properties.Revisions[key].DateTag;
                        latestIndex = key;
                    }
                }

                if (dateIndices.Keys.Count > 1)
                {
                    var indicesToRemove = dateIndices.Keys.Where(k => k != latestIndex).ToList();
                    // Indices were collected in ascending order, so reversing them removes from
                    // the end first and the indices still waiting to be removed do not shift.
                    indicesToRemove.Reverse();
                    foreach (var index in indicesToRemove)
                        doc.Properties.Revisions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Walks Definition/DefinitionObjects in the archive. For each object named Hops whose
        /// container holds an instance guid and a non-empty remote location that is not an existing
        /// local or network file, it records the location by instance guid and writes an empty
        /// location back into the archive. Returns false only when reading the archive throws, with
        /// the exception message.
        /// </summary>
        private static bool GetOriginalHopsPathsByInstanceId(GH_IO.Serialization.GH_Archive archive, out Dictionary<Guid, string> originalHopsPathsByInstanceId, out string errorMessage)
        {
            originalHopsPathsByInstanceId = null;
            errorMessage = null;
            var originalHopsPathsByInstanceIdLocal = new Dictionary<Guid, string>();
            try
            {
                GH_IO.Serialization.GH_IReader defObjectsChunk = archive.GetRootNode.FindChunk(DefinitionChunkName).FindChunk(DefinitionObjectsChunkName);

                int objCount = defObjectsChunk.FindItem(ObjectCountItemName)._int32;
                for (int i = 0; i < objCount; i++)
                {
                    if (defObjectsChunk.ChunkExists(ObjectChunkName, i))
                    {
                        GH_IO.Serialization.GH_IReader objChunk = defObjectsChunk.FindChunk(ObjectChunkName, i);

                        if (objChunk.ItemExists("Name") && objChunk.FindItem("Name")._string.Equals("Hops"))
                        {
                            if (objChunk.ChunkExists(ContainerChunkName))
                            {
                                GH_IO.Serialization.GH_IReader objContainerChunk = objChunk.FindChunk(ContainerChunkName);
                                if (objContainerChunk is GH_IO.Serialization.GH_Chunk gH_Chunk && gH_Chunk.ItemExists(InstanceGuidItemName) && gH_Chunk.ItemExists(RemoteDefinitionLocationItemName))
                                {
                                    GH_IO.Types.GH_Item gH_Item = objContainerChunk.FindItem(RemoteDefinitionLocationItemName);
                                    if (!string.IsNullOrEmpty(gH_Item._string))
                                    {
                                        if (!gH_Item._string.IsLocalOrNetworkPath() || !File.Exists(gH_Item._string))
                                        {
                                            Guid guid = objContainerChunk.FindItem(InstanceGuidItemName)._guid;
                                            originalHopsPathsByInstanceIdLocal[guid] = gH_Item._string;

                                            // The location is emptied in the archive so the object
                                            // is extracted without it;
                                            // DeserialiseArchiveToGhDocument puts the recorded
                                            // string back after extraction.
                                            gH_Chunk.RemoveItem(RemoteDefinitionLocationItemName);

                                            gH_Chunk.RemoveItem(InstanceGuidItemName);
                                            gH_Chunk.SetGuid(InstanceGuidItemName, guid);

                                            gH_Chunk.SetString(RemoteDefinitionLocationItemName, "");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                originalHopsPathsByInstanceId = originalHopsPathsByInstanceIdLocal;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Parses XML archive text and builds a document from it. The body runs on the UI thread
        /// under Helper.archiveLock; results are gathered in locals and copied to the out
        /// parameters afterwards because a lambda cannot assign out parameters.
        /// </summary>
        public static GH_Document DeserialiseToGhDocument(this string contentStr, DocumentIdsAction documentIdsAction, HopsParamsGuidsAction hopsParamsGuidsAction, IFileLogger logger, out Guid? originalDocumentIdArg, out List<string> messagesArg)
        {
            Guid? originalDocumentId = null;
            List<string> messages = null;

            var retval = Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        originalDocumentId = null;
                        GH_IO.Serialization.GH_Archive archive = new GH_IO.Serialization.GH_Archive();
                        // If Deserialize_Xml returns false, execution falls through to null with
                        // messages left null; only a thrown exception produces a message.
                        if (archive.Deserialize_Xml(contentStr))
                            return DeserialiseArchiveToGhDocument(archive, documentIdsAction, hopsParamsGuidsAction, logger, out originalDocumentId, out messages);
                    }
                    catch (Exception ex)
                    {
                        messages = new List<string>() { "Unable to deserialise file" };
                        logger?.Log("DeserialiseArchiveToGhDocument error", ex);
                    }
                }
                return null;
            });

            originalDocumentIdArg = originalDocumentId;
            messagesArg = messages;
            return retval;
        }

        /// <summary>
        /// Binary counterpart of the XML overload, with the same threading, locking and
        /// out-parameter handling.
        /// </summary>
        public static GH_Document DeserialiseToGhDocument(this byte[] contentBytes, DocumentIdsAction documentIdsAction, HopsParamsGuidsAction hopsParamsGuidsAction, IFileLogger logger, out Guid? originalDocumentIdArg, out List<string> messagesArg)
        {
            Guid? originalDocumentId = null;
            List<string> messages = null;

            var retval = Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        originalDocumentId  = null;
                        GH_IO.Serialization.GH_Archive archive = new GH_IO.Serialization.GH_Archive();
                        if (archive.Deserialize_Binary(contentBytes))                        
                            return DeserialiseArchiveToGhDocument(archive, documentIdsAction, hopsParamsGuidsAction, logger, out originalDocumentId, out messages);
                    }
                    catch (Exception ex)
                    {
                        messages = new List<string>() { "Unable to deserialise file" };
                        logger?.Log("DeserialiseArchiveToGhDocument error", ex);
                    }
                }
                return null;
            });

            originalDocumentIdArg = originalDocumentId;
            messagesArg = messages;
            return retval;
        }

        /// <summary>
        /// Binary overload that first overwrites instance guids in cluster objects with origGuids,
        /// consumed in order by ReplaceInstanceGuids; if that step fails, its message is returned
        /// and no document is built.
        /// </summary>
        public static GH_Document DeserialiseToGhDocument(this byte[] contentBytes, DocumentIdsAction documentIdsAction, HopsParamsGuidsAction hopsParamsGuidsAction, List<Guid> origGuids, IFileLogger logger, out Guid? originalDocumentIdArg, out List<string> messagesArg)
        {
            Guid? originalDocumentId = null;
            List<string> messages = null;

            var retval = Helper.RunOnUiThread<GH_Document>(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        GH_IO.Serialization.GH_Archive archive = new GH_IO.Serialization.GH_Archive();
                        originalDocumentId = null;
                        if (archive.Deserialize_Binary(contentBytes))
                        {
                            var replaceGuidsRes = ReplaceInstanceGuids(archive, new Queue<Guid>(origGuids));
                            if (replaceGuidsRes.Item1)
                                return DeserialiseArchiveToGhDocument(archive, documentIdsAction, hopsParamsGuidsAction, logger, out originalDocumentId, out messages);
                            else if (!string.IsNullOrEmpty(replaceGuidsRes.Item3))
                                messages = new List<string>() { replaceGuidsRes.Item3 };
                        }
                    }
                    catch (Exception ex)
                    {
                        messages = new List<string>() { "Unable to deserialise file" };
                        logger?.Log("DeserialiseArchiveToGhDocument error", ex);
                    }
                    return null;
                }
            });
            
            messagesArg = messages;
            originalDocumentIdArg = originalDocumentId;
            return retval;
        }
        /// <summary>
        /// Overwrites InstanceGuid values in the archive's cluster objects, meaning those whose
        /// Container chunk has a ClusterDocument item. Guids are taken from newGuids in order: the
        /// cluster itself, then each input parameter, then each output parameter, with matching
        /// ParamMap keys remapped. Item1 is success, Item2 whether any guid was used, Item3 an
        /// error message. Example: four guids and a cluster with two inputs and two outputs set the
        /// cluster, both inputs and the first output.
        /// </summary>
        public static Tuple<bool, bool, string> ReplaceInstanceGuids(GH_IO.Serialization.GH_Archive archive, Queue<Guid> newGuids)
        {
            bool newGuidsUsed = false;
            try
            {
                GH_IO.Serialization.GH_Chunk root = archive.GetRootNode;
                GH_IO.Serialization.GH_Chunk objectsChunk = FindFirstChunkByName(root, "DefinitionObjects");
                // An archive without a DefinitionObjects chunk fails with a message and nothing is
                // changed.
                if (objectsChunk == null)
                    return new Tuple<bool, bool, string>(false, newGuidsUsed, "Could not find any objects in definition");

                // A missing ObjectCount item counts as zero objects, so nothing is replaced and
                // the result is success with Item2 false.
                int objectCount = (int)(objectsChunk.FindItem("ObjectCount")?.InternalData ?? 0);

                for (int i = 0; i < objectCount; i++)
                {
                    GH_IO.Serialization.GH_Chunk obj = (GH_IO.Serialization.GH_Chunk)objectsChunk.FindChunk("Object", i);
                    GH_IO.Types.GH_Item libItem = obj.ItemExists("Lib") ? obj.FindItem("Lib") : null;
                    GH_IO.Types.GH_Item guidItem = obj.ItemExists("GUID") ? obj.FindItem("GUID") : null;
                    bool isHopsObject = libItem != null && libItem.InternalData.ToString().Eq(HopsLibId) && (guidItem != null && guidItem.InternalData.ToString().Eq(HopsComponentId));

                    GH_IO.Serialization.GH_Chunk container = obj.ChunkExists("Container") ? (GH_IO.Serialization.GH_Chunk)obj.FindChunk("Container") : null;
                    if (container != null && container.ItemExists("ClusterDocument"))
                    {
                        // Running out of guids ends the walk as a success, leaving every later
                        // object and parameter unchanged.
                        if (newGuids.Count == 0)
                            return new Tuple<bool, bool, string>(true, newGuidsUsed, null);

                        var currNewGuid = newGuids.Dequeue();
                        container.RemoveItem("InstanceGuid");
                        container.SetGuid("InstanceGuid", currNewGuid);
                        newGuidsUsed = true;

                        GH_IO.Serialization.GH_Chunk paramData = FindFirstChunkByName(container, "ParameterData");
                        if (paramData != null)
                        {
                            GH_IO.Serialization.GH_Chunk paramMap = FindFirstChunkByName(container, "ParamMap");
                            int paramMapCount = paramMap?.GetInt32("Count") ?? 0;

                            if (paramData.ItemExists("InputCount"))
                            {
                                int inputCount = paramData.GetInt32("InputCount");
                                if (inputCount > 0)
                                {
                                    for (int j = 0; j < inputCount; j++)
                                    {
                                        GH_IO.Serialization.GH_Chunk inputParam = (GH_IO.Serialization.GH_Chunk)paramData.FindChunk("InputParam", j);
                                        if (inputParam != null)
                                        {
                                            if (newGuids.Count == 0)
                                                return new Tuple<bool, bool, string>(true, newGuidsUsed, null);

                                            currNewGuid = newGuids.Dequeue();
                                            var origGuid = inputParam.GetGuid("InstanceGuid");
                                            inputParam.RemoveItem("InstanceGuid");
                                            inputParam.SetGuid("InstanceGuid", currNewGuid);
                                            newGuidsUsed = true;

                                            if (paramMap != null && paramMapCount > 0)
                                            {
                                                for (int k = 0; k < paramMapCount; k++)
                                                {
                                                    // Every ParamMap key equal to the parameter's old
                                                    // guid is rewritten, so the map keeps referring to
                                                    // that parameter under its new guid.
                                                    if (paramMap.ItemExists("Key", k) && paramMap.GetGuid("Key", k) == origGuid)
                                                    {
                                                        paramMap.RemoveItem("Key", k);
                                                        paramMap.SetGuid("Key", k, currNewGuid);                                                        
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                }
                            }

                            if (paramData.ItemExists("OutputCount"))
                            {
                                int outputCount = paramData.GetInt32("OutputCount");
                                if (outputCount > 0)
                                {
                                    for (int j = 0; j < outputCount; j++)
                                    {
                                        GH_IO.Serialization.GH_Chunk outputParam = (GH_IO.Serialization.GH_Chunk)paramData.FindChunk("OutputParam", j);
                                        if (outputParam != null)
                                        {                                            
                                            if (newGuids.Count == 0)
                                                return new Tuple<bool, bool, string>(true, newGuidsUsed, null);

                                            currNewGuid = newGuids.Dequeue();
                                            var origGuid = outputParam.GetGuid("InstanceGuid");
                                            outputParam.RemoveItem("InstanceGuid");
                                            outputParam.SetGuid("InstanceGuid", currNewGuid);
                                            newGuidsUsed = true;

                                            if (paramMap != null && paramMapCount > 0)
                                            {
                                                for (int k = 0; k < paramMapCount; k++)
                                                {
                                                    if (paramMap.ItemExists("Key", k) && paramMap.GetGuid("Key", k) == origGuid)
                                                    {
                                                        paramMap.RemoveItem("Key", k);
                                                        paramMap.SetGuid("Key", k, currNewGuid);
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                }
                            }
                        }
                    }
                }
                return new Tuple<bool, bool, string>(true, newGuidsUsed, null);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, bool, string>(false, newGuidsUsed, ex.Message);
            }
        }

        /// <summary>
        /// Turns a parsed archive into a GH_Document with events off. Order matters: Hops locations
        /// are blanked in the archive, and Hops parameter guids optionally replaced, before
        /// ExtractObject. The recorded locations are restored on the extracted objects afterwards,
        /// matched by instance guid. Document ids are reassigned last, after originalDocumentId has
        /// captured the stored id.
        /// </summary>
        private static GH_Document DeserialiseArchiveToGhDocument(GH_IO.Serialization.GH_Archive archive, DocumentIdsAction documentIdsAction, HopsParamsGuidsAction hopsParamsGuidsAction, IFileLogger logger, out Guid? originalDocumentId, out List<string> messages)
        {
            originalDocumentId = null;
            GH_Document doc = new GH_Document() { RaiseEvents = false };
            bool deserialised = false;
            Dictionary<Guid, string> originalHopsPathsByInstanceId = null;
            string errorMessage = null;
            // The result reports whether the archive could be read, not whether any Hops object
            // was found; only a read failure stops here, carrying its message.
            var anyHopsPaths = GetOriginalHopsPathsByInstanceId(archive, out originalHopsPathsByInstanceId, out errorMessage);
            if (!anyHopsPaths)
            {
                messages = new List<string>() { errorMessage };
                return null;
            }

            int nestedLevels = 1; // Adjust the number here if you need further nesting levels. 
            if (hopsParamsGuidsAction != HopsParamsGuidsAction.Unchanged)
            {
                // Runs only when the action is not Unchanged, with the flag set exactly when the
                // action is CreateNewReal.
                ReplaceNestedHopsInputParamsInstanceIds(archive, ref  nestedLevels, hopsParamsGuidsAction == HopsParamsGuidsAction.CreateNewReal);
            }            

            try
            {
                // Exceptions from extraction are swallowed and treated as a failed extraction,
                // which is reported by the message below.
                deserialised = archive.ExtractObject(doc, "Definition");
                if (deserialised)
                {
                    originalDocumentId = doc.DocumentID;
                }
            }
            catch
            { }            
            
            if (!deserialised)
            {
                messages = new List<string>() { "Could not extract definition object from archive" };
                return null;
            }

            // Only error-type archive messages are kept: an archive with no messages gives null,
            // and one with only non-error messages gives an empty list.
            messages = archive.Messages != null && archive.Messages.Any() ? archive.Messages.Where(m => m.Type == GH_IO.Serialization.GH_Message_Type.error)?.Select(m => m.Message)?.ToList() : null;

            try
            {
                if (doc.Properties != null)
                    doc.Properties.ProjectFileName = null;

                if (originalHopsPathsByInstanceId != null && originalHopsPathsByInstanceId.Any())
                {
                    foreach (Guid guid in originalHopsPathsByInstanceId.Keys)
                    {
                        // A recorded guid with no matching object in doc.Objects is skipped.
                        var obj = doc.Objects.FirstOrDefault(o => o.InstanceGuid == guid);
                        if (obj != null)
                            SetHopsPath(obj, originalHopsPathsByInstanceId[guid]);
                    }
                }

                if (documentIdsAction != DocumentIdsAction.Unchanged)
                    AssignTopAndClusterDocumentIds(doc, documentIdsAction, originalDocumentId, logger);

                return doc;
            }
            catch (Exception ex)
            {
                messages = new List<string>() { "Unable to deserialise file" };
                logger?.Log("DeserialiseArchiveToGhDocument error", ex);
            }
            return null;
        }
    }
}
