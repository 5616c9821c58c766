/*
 * Converts Grasshopper documents into binary archives, XML text or a content copy for hashing, and
 * reads Definition Library revision records and plug-in versions out of them. ToByteArray,
 * ToXmlString and GetPluginsUsed build a GH_Archive inside Helper.RunOnUiThread while holding
 * Helper.archiveLock. Before binary serialisation, Hops parameter instance GUIDs can be rewritten:
 * the rewrite recurses into cluster sub-documents stored as byte arrays, and input Source
 * references that pointed at replaced output GUIDs are remapped. Library revisions are
 * Base64-encoded UTF-8 JSON of Shared.Revision held in GH_Revision descriptions, and the helpers
 * here decode, list, clear or strip inherited ones. Plug-in names and versions come from
 * GHALibraries chunks, including those inside clusters.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static DefinitionLibrary.Document.CanvasContext;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using GH_IO.Types;
using GH_IO.Serialization;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Document;

namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        /// <summary>
        /// Compares two GUIDs by value with the Guid equality operator, matching the Eq style used
        /// elsewhere in this class.
        /// </summary>
        public static bool Eq(this Guid g1, Guid g2) => g1 == g2;

        /// <summary>
        /// Two revisions are equal when both are null, or when both are present with the same
        /// DateTag and Eq-equal Description; a null and a non-null revision are never equal.
        /// </summary>
        public static bool Eq(this GH_Revision r1, GH_Revision r2)
        {
            if (r1 == null && r2 == null)
            {
                return true;
            }

            // The XOR is true when exactly one side is null, so past this check both are non-null
            // and can be dereferenced.
            if (r1 == null ^ r2 == null)
            {
                return false;
            }

            return DateTime.Compare(r1.DateTag, r2.DateTag) == 0 && r1.Description.Eq(r2.Description);
        }

        /// <summary>
        /// Appends <paramref name="item"/> to an <see cref="IEnumerable{T}"/>
        /// </summary>
        /// <typeparam name="T">Type of the enumerable</typeparam>
        /// <param name="l">List to which item should be added</param>
        /// <param name="item">Item which should be added</param>
        /// <returns>List with the added item</returns>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> l, T item)
        {
            // ToList copies the source into a new list, so the original sequence is not modified
            // and is enumerated once, eagerly.
            var a = l.ToList();
            a.Add(item);
            return a;
        }

        /// <summary>
        /// Prepends item to an <see cref="IEnumerable{T}"/>
        /// </summary>
        /// <typeparam name="T">Type of the enumerable</typeparam>
        /// <param name="l">Item which should be prepended</param>
        /// <param name="items">List to which <paramref name="l"/> should be added</param>
        /// <returns>List with the added item</returns>
        public static IEnumerable<T> Concat<T>(this T l, IEnumerable<T> items)
        {
            // Wraps the single item in a one-element array so that it comes first, ahead of every
            // element of items.
            return new T[] { l }.Concat(items);
        }
        /// <summary>
        /// Turns a null sequence into an empty one so callers can enumerate or query it without a
        /// null check.
        /// </summary>
        public static IEnumerable<T> Safe<T>(this IEnumerable<T> l)
        {
            return l ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Chooses what ToByteArray does with Hops parameter instance GUIDs: Unchanged skips the
        /// rewrite, CreateNewReal assigns Guid.NewGuid values, and Nullify passes replaceWithReal
        /// as false, so counter-based GUIDs from ToGuid are used.
        /// </summary>
        public enum HopsParamsGuidsAction
        {
            Unchanged,
            CreateNewReal,
            Nullify
        }

        /// <summary>
        /// Returns null for a null document, when AppendObject fails, or when an exception occurs
        /// (which is logged); the archive is built on the UI thread under archiveLock.
        /// </summary>
        public static byte[] ToByteArray(this GH_Document ghDoc, HopsParamsGuidsAction hopsParamsGuidsAction, IFileLogger logger)
        {
            if (ghDoc == null)
            {
                return null;
            }

            try
            {
                return Helper.RunOnUiThread(() =>
                {
                    lock (Helper.archiveLock)
                    {
                        var archive = new GH_Archive();
                        if (archive.AppendObject(ghDoc, "Definition"))
                        {
                            if (hopsParamsGuidsAction != HopsParamsGuidsAction.Unchanged)
                            {
                                // The counter starts at 1 for each serialisation and is shared by
                                // reference with nested clusters, so synthetic GUIDs come out as
                                // ToGuid(1), ToGuid(2) and so on in traversal order, giving the
                                // same bytes for the same document.
                                int guidCounter = 1;
                                ReplaceNestedHopsInputParamsInstanceIds(archive, ref guidCounter, hopsParamsGuidsAction == HopsParamsGuidsAction.CreateNewReal);
                            }
                            
                            // The binary bytes are taken while the lock is still held; the archive
                            // is then dropped and the bytes returned through RunOnUiThread.
                            var result = archive.Serialize_Binary().ToArray();
                            archive = null;
                            return result;
                        }
                    }
                    return null;
                });
            }
            catch (Exception ex)
            {
                // Any exception from the UI-thread call is logged with the document's file path
                // (empty when unavailable), and the method falls through to return null.
                logger?.Log("Error in converting document to byte array", ex, "DocumentFilePath", ghDoc?.FilePath ?? "");
            }

            return null;
        }

        /// <summary>
        /// Reassigns new GUIDs to input params
        /// </summary>
        /// <param name="archive">The archive to process</param>
        /// <param name="guidCounter">A counter passed by reference that gets incremented for each new GUID assigned, can be used to create synthetic GUIDs</param>
        /// <param name="replaceWithReal">If true replaces with real GUID, otherwise with synthetic GUID</param>
        public static bool ReplaceNestedHopsInputParamsInstanceIds(this GH_Archive archive, ref int guidCounter, bool replaceWithReal)
        {
            // Works in two passes over the DefinitionObjects chunk. The first pass assigns new
            // InstanceGuids to Hops output and input params, records old-to-new output mappings,
            // and recurses into cluster documents. The second pass rewrites Source entries that
            // point at a replaced output. The return value tells the caller whether anything
            // changed, which decides whether a nested cluster is re-serialised.
            bool replacementMade = false;
            // The depth-first search finds DefinitionObjects whether it sits directly under the
            // root or under a Definition chunk; without it there is nothing to rewrite.
            var root = FindFirstChunkByName(archive.GetRootNode, "DefinitionObjects");
            if (root == null) return false;

            // A missing ObjectCount item gives 0, so both passes are skipped and false is
            // returned.
            int objectCount = (int)(root.FindItem("ObjectCount")?.InternalData ?? 0);

            // Map: OldGuid -> NewGuid
            var replacementMap = new Dictionary<Guid, Guid>();

            // PHASE 1: Identify targets and Clusters
            for (var i = 0; i < objectCount; i++)
            {
                var objectChunk = root.FindChunk("Object", i);
                // An object counts as Hops only when both its Lib and its GUID items exist and
                // their string forms match the Hops library and component ids.
                bool isHops = objectChunk.ItemExists("Lib") && objectChunk.FindItem("Lib").InternalData.ToString().Eq(HopsLibId) &&
                              objectChunk.ItemExists("GUID") && objectChunk.FindItem("GUID").InternalData.ToString().Eq(HopsComponentId);

                var container = objectChunk.ChunkExists("Container") ? objectChunk.FindChunk("Container") : null;

                // Handle Cluster
                if (container != null && container.ItemExists("ClusterDocument"))
                {
                    var clusterData = container.GetByteArray("ClusterDocument");
                    var clusterArchive = new GH_Archive();

                    // The nested call gets its own replacement map, so only sources inside that
                    // cluster are remapped to its outputs, but it shares guidCounter so the
                    // numbering continues across clusters.
                    if (clusterArchive.Deserialize_Binary(clusterData))
                    {
                        if (ReplaceNestedHopsInputParamsInstanceIds(clusterArchive, ref guidCounter, replaceWithReal))
                        {
                            var newData = clusterArchive.Serialize_Binary();
                            // The stored cluster bytes are replaced only when the nested call
                            // changed something and re-serialisation produced data; the old item
                            // is removed first, then the new bytes are written under the same
                            // name.
                            if (newData != null && newData.Length > 0)
                            {
                                container.RemoveItem("ClusterDocument");
                                container.SetByteArray("ClusterDocument", newData);
                                replacementMade = true;
                            }
                        }
                    }
                }
                // Handle Hops Input Params
                else if (isHops)
                {
                    // ParameterData may be nested anywhere under the object chunk, so it is
                    // located by depth-first name search.
                    var parameterData = FindFirstChunkByName(objectChunk, "ParameterData");
                    if (parameterData != null)
                    {
                        if (parameterData.ItemExists("OutputCount"))
                        {
                            // OutputCount gives the number of OutputParam chunks, addressed by
                            // index 0 to count-1.
                            int count = parameterData.GetInt32("OutputCount");
                            for (int j = 0; j < count; j++)
                            {
                                var paramChunk = parameterData.FindChunk("OutputParam", j);
                                if (paramChunk != null && paramChunk.ItemExists("InstanceGuid"))
                                {
                                    Guid oldGuid = paramChunk.GetGuid("InstanceGuid");
                                    // With replaceWithReal false and guidCounter at 3, this
                                    // assigns ToGuid(3) and leaves the counter at 4 for the next
                                    // parameter.
                                    Guid newGuid = replaceWithReal ? Guid.NewGuid() : ToGuid(guidCounter++);
                                    // Output GUIDs are recorded because other objects' inputs
                                    // reference them as Source items; a later entry with the same
                                    // old GUID overwrites the earlier mapping.
                                    replacementMap[oldGuid] = newGuid;

                                    paramChunk.RemoveItem("InstanceGuid");
                                    paramChunk.SetGuid("InstanceGuid", newGuid);
                                    replacementMade = true;
                                }
                            }
                        }
                        // Hops input params also get new GUIDs but are not added to the map, so
                        // sources pointing at them stay as they were in pass 2.
                        if (parameterData.ItemExists("InputCount"))
                        {
                            int count = parameterData.GetInt32("InputCount");
                            for (int j = 0; j < count; j++)
                            {
                                var paramChunk = parameterData.FindChunk("InputParam", j);
                                if (paramChunk == null) continue;

                                if (paramChunk.ItemExists("InstanceGuid"))
                                {
                                    Guid newGuid = replaceWithReal ? Guid.NewGuid() : ToGuid(guidCounter++);

                                    paramChunk.RemoveItem("InstanceGuid");
                                    paramChunk.SetGuid("InstanceGuid", newGuid);
                                    replacementMade = true;
                                }
                            }
                        }
                    }
                }
            }

            // PHASE 2: Update Connections & Cluster Inputs
            for (var i = 0; i < objectCount; i++)
            {
                // Pass 2 revisits every object, Hops or not, because any downstream input can be
                // wired to a replaced Hops output.
                var objectChunk = root.FindChunk("Object", i);
                var parameterData = FindFirstChunkByName(objectChunk, "ParameterData");

                // Ordinary components expose InputParam chunks, each with SourceCount indexed
                // Source items holding the GUIDs of the upstream params.
                if (parameterData != null && parameterData.ItemExists("InputCount"))
                {
                    int count = parameterData.GetInt32("InputCount");
                    for (int j = 0; j < count; j++)
                    {
                        var paramChunk = parameterData.FindChunk("InputParam", j);
                        if (paramChunk != null && paramChunk.ItemExists("SourceCount"))
                        {
                            int sources = paramChunk.GetInt32("SourceCount");
                            for (int k = 0; k < sources; k++)
                            {
                                if (paramChunk.FindItem("Source", k) != null)
                                {
                                    Guid currentSource = paramChunk.GetGuid("Source", k);
                                    if (replacementMap.ContainsKey(currentSource))
                                    {
                                        // The source is replaced at the same index k, so the order
                                        // of sources on the input is preserved.
                                        paramChunk.RemoveItem("Source", k);
                                        paramChunk.SetGuid("Source", k, replacementMap[currentSource]);
                                        replacementMade = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Potential Cluster Input
                    var container = FindFirstChunkByName(objectChunk, "Container");
                    // Objects without an InputCount are checked for a Container, which is where
                    // cluster inputs keep their sources.
                    if (container != null)
                    {
                        // If the container itself carries SourceCount it is treated as the single
                        // input; otherwise its direct child chunks named param_input are
                        // collected.
                        var inputParams = container.ItemExists("SourceCount") ? new List<GH_IO.Serialization.GH_Chunk> { container } : container.Chunks.OfType<GH_IO.Serialization.GH_Chunk>().Where(c => c.Name.Eq("param_input")).ToList();
                        if (inputParams.Count == 0)
                        {
                            // When no direct param_input child exists, the depth-first search adds
                            // at most one deeper match, the first found.
                            var firstInputParam = FindFirstChunkByName(container, "param_input");
                            if (firstInputParam != null) inputParams.Add(firstInputParam);
                        }
                        foreach (var inputParam in inputParams)
                        {
                            // Each collected input's Source items are remapped in place in the
                            // same way as for ordinary component inputs.
                            int sources = inputParam.GetInt32("SourceCount");
                            for (int k = 0; k < sources; k++)
                            {
                                if (inputParam.FindItem("Source", k) != null)
                                {
                                    Guid currentSource = inputParam.GetGuid("Source", k);
                                    if (replacementMap.ContainsKey(currentSource))
                                    {
                                        inputParam.RemoveItem("Source", k);
                                        inputParam.SetGuid("Source", k, replacementMap[currentSource]);
                                        replacementMade = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // True if any GUID, Source or nested cluster was changed at this level or below.
            return replacementMade;
        }

        /// <summary>
        /// Depth-first search: the chunk matches itself by name, then a direct child with that name
        /// is returned, then children are searched recursively in order. The first hit wins, and
        /// null is returned when nothing matches.
        /// </summary>
        public static GH_IO.Serialization.GH_Chunk FindFirstChunkByName(this GH_IO.Serialization.GH_Chunk currentChunk, string chunkName)
        {
            if (currentChunk.Name.Eq(chunkName))
            {
                return currentChunk;
            }
            
            if (currentChunk.ChunkExists(chunkName))
            {
                return currentChunk.FindChunk(chunkName);
            }

            foreach (GH_IO.Serialization.GH_Chunk subChunk in currentChunk.Chunks)
            {
                GH_IO.Serialization.GH_Chunk result = FindFirstChunkByName(subChunk, chunkName);
                if (result != null)
                {
                    return result;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Builds a deterministic GUID from an int by writing its BitConverter bytes in reverse
        /// into the last bytes of a zeroed 16-byte array.
        /// </summary>
        public static Guid ToGuid(this int number)
        {
            byte[] numberBytes = BitConverter.GetBytes(number);
            byte[] bytes = new byte[16];
            for (int i = 0; i < numberBytes.Length; i++)
            {
                // On a little-endian machine, 258 gives bytes 02 01 00 00, stored at indices 15
                // and 14, which yields 00000000-0000-0000-0000-000000000102; 0 gives Guid.Empty.
                bytes[15 - i] = numberBytes[i];
            }
            return new Guid(bytes);
        }
    
        /// <summary>
        /// Follows the same UI-thread and lock pattern as ToByteArray, but catches exceptions
        /// inside the lock; it logs them and returns null, as it also does when AppendObject fails.
        /// </summary>
        public static string ToXmlString(this GH_Document ghDoc, IFileLogger logger)
        {
            return Helper.RunOnUiThread(() => {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        var archive = new GH_Archive();
                        if (archive.AppendObject(ghDoc, "Definition"))
                        {
                            var result = archive.Serialize_Xml();
                            archive = null;
                            return result;
                        }

                    }
                    catch (Exception ex)
                    {
                        logger?.Log("Error in converting document to XML string", ex, "DocumentFilePath", ghDoc?.FilePath ?? "");
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Returns one NameVersion per distinct plug-in name. It returns null when AppendObject
        /// fails or no plug-in qualifies, because the list is created only on the first entry;
        /// after an exception, whatever list was built so far is returned.
        /// </summary>
        public static List<NameVersion> GetPluginsUsed(this GH_Document ghDoc, IFileLogger logger)
        {
            return Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    List<NameVersion> result = null;
                    try
                    {
                        var archive = new GH_Archive();
                        if (!archive.AppendObject(ghDoc, "Definition"))
                        {
                            return null;
                        }

                        // The dictionary is keyed by plug-in name, so each name appears once, with
                        // the version found first.
                        var pluginDict = new Dictionary<string, string>();
                        if (!ProcessArchiveForPluginsAndVersions(archive, pluginDict))
                        {
                            return null;
                        }

                        foreach (var key in pluginDict.Keys)
                        {
                            if (result == null)
                            {
                                result = new List<NameVersion>();
                            }
                            result.Add(new NameVersion(key, pluginDict[key]));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Log("Unable to determine plug-ins used", ex);
                    }
                    return result;
                }
            });
        }

        /// <summary>
        /// Creates a representation of this Grasshopper Document object with no identifiers that looks exactly the same as the original and should contain the equivalence of
        /// that of a Document Set + Document being committed under the Definition Library Revision scheme. Only the plain contents are taken into account, i.e. so revision history
        /// and document description are ignored.
        /// Note: The Id of the Document passed as parameter remains unchanged. 
        /// </summary>
        /// <param name="originalDocumentId">Id of the Document Set root, to be used in computing synthetic GUIDs for Hops inputs that would otherwise be null.
        /// Or if null then cluster inputs and Hops inputs are set to null. If not Nullable and this parameter is null then an ArgumentNullException is raised.</param>
        /// <returns>Byte representation of the <see cref="GH_Document"/></returns>
        public static byte[] ContentCopyForSha1(this GH_Document doc, Guid? originalDocumentId, IFileLogger logger)
        {
            if (doc == null)
            {
                return (new byte[0]);
            }

            // The document is serialised unchanged and then rebuilt from those bytes with original
            // ids and Hops params nullified, so the revision clearing below acts on the rebuilt
            // document, not on doc.
            GH_Document fauxDocument = doc.ToByteArray(HopsParamsGuidsAction.Unchanged, logger)
                                            ?.DeserialiseToGhDocument(DocumentIdsAction.UseOriginal, HopsParamsGuidsAction.Nullify, logger, out _, out _);

            // Library revisions are removed from the rebuilt document, and its DateTag is set to
            // the newest removed revision date, so the hashed content does not depend on the
            // revision list itself.
            if (fauxDocument.ClearAllDefinitionLibraryRevisions(out DateTime? latestDefLibDateUtc))
            {
                fauxDocument.Properties.DateTag = latestDefLibDateUtc.Value;
            }
            // A null originalDocumentId is passed through unchanged to the hashing content
            // routine.
            return fauxDocument.ToContentForGitSha1(originalDocumentId, logger);
        }

        /// <summary>
        /// Collects plug-in name and version pairs into pluginDict, recursing into cluster
        /// documents so that plug-ins used only inside clusters are also listed.
        /// </summary>
        private static bool ProcessArchiveForPluginsAndVersions(GH_Archive archive,Dictionary<string, string> pluginDict)
        {
            GH_IO.Serialization.GH_IReader ghaLibraries = null;
            GH_IO.Serialization.GH_IReader definitionObjects = null;

            // Archives built by AppendObject with the name Definition nest their chunks under
            // Definition; archives deserialised from cluster bytes are searched at the root
            // instead.
            if (archive.GetRootNode.ChunkExists("Definition"))
            {
                var definition = archive.GetRootNode.FindChunk("Definition");
                if (definition.ChunkExists("GHALibraries"))
                {
                    ghaLibraries = definition.FindChunk("GHALibraries");
                }
                if (definition.ChunkExists("DefinitionObjects"))
                {
                    definitionObjects = definition.FindChunk("DefinitionObjects");
                }
            }
            else
            {
                if (archive.GetRootNode.ChunkExists("GHALibraries"))
                {
                    ghaLibraries = archive.GetRootNode.FindChunk("GHALibraries");
                }
                if (archive.GetRootNode.ChunkExists("DefinitionObjects"))
                {
                    definitionObjects = archive.GetRootNode.FindChunk("DefinitionObjects");
                }
            }

            if (ghaLibraries != null)
            {
                for (int i = 0; i < ghaLibraries.ChunkCount; i++)
                {
                    // The first name seen keeps its version, and libraries missing a name or a
                    // version are skipped; the outer document is scanned before its clusters, so
                    // its versions take precedence.
                    if (GetLibraryNameAndVersion(ghaLibraries, i, out string name, out string version) && !string.IsNullOrEmpty(name) &&
                        !string.IsNullOrEmpty(version) && !pluginDict.ContainsKey(name))
                    {
                        pluginDict[name] = version;
                    }
                }
            }

            if (definitionObjects != null)
            {
                for (int i = 0; i < definitionObjects.ChunkCount; i++)
                {
                    // Indices run up to ChunkCount, and each index is tested for an Object chunk
                    // before it is read.
                    if (definitionObjects.ChunkExists("Object", i))
                    {
                        var definitionChunk = definitionObjects.FindChunk("Object", i);
                        if (definitionChunk != null && definitionChunk.ChunkExists("Container"))
                        {
                            var container = definitionChunk.FindChunk("Container");
                            if (container.ItemExists("ClusterDocument"))
                            {
                                byte[] clusterBytes = (byte[])container.FindItem("ClusterDocument").InternalData;
                                // The cluster bytes are deserialised into their own archive and
                                // scanned recursively into the same dictionary; the
                                // Deserialize_Binary result is not checked.
                                Helper.RunOnUiThread(() =>
                                {
                                    lock (Helper.archiveLock)
                                    {
                                        var clusterArchive = new GH_Archive();
                                        _ = clusterArchive.Deserialize_Binary(clusterBytes);
                                        ProcessArchiveForPluginsAndVersions(clusterArchive, pluginDict);
                                    }
                                });
                            }

                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the Library chunk at index i. It returns false only when that chunk is missing or
        /// has no Name item; otherwise it returns true, even if name or version ends up null.
        /// </summary>
        public static bool GetLibraryNameAndVersion(GH_IReader libRoot, int i, out string name, out string version)
        {
            GH_Item libVersionItem = null;
            GH_Item asmVersionItem = null;
            GH_Item nameItem = null;
            GH_Item fullNameVersionItem = null;

            name = null;
            version = null;

            if (!libRoot.ChunkExists("Library", i))
            {
                return false;
            }
            var libraryChunk = libRoot.FindChunk("Library", i);
            if (libraryChunk == null || !libraryChunk.ItemExists("Name"))
            {
                return false;
            }

            var nameTI = libraryChunk.FindItem("Name");
            if (nameTI.IsValidItem())
            {
                nameItem = nameTI;
            }
            if (libraryChunk.ItemExists("Version"))
            {
                var versionTI = libraryChunk.FindItem("Version");
                if (versionTI.IsValidItem())
                {
                    libVersionItem = versionTI;
                }
            }
            if (libraryChunk.ItemExists("AssemblyFullName"))
            {
                var asmFullNameTI = libraryChunk.FindItem("AssemblyFullName");
                if (asmFullNameTI.IsValidItem())
                {
                    fullNameVersionItem = asmFullNameTI;
                }
            }
            if (libraryChunk.ItemExists("AssemblyVersion"))
            {
                var asmVersionTI = libraryChunk.FindItem("AssemblyVersion");
                if (asmVersionTI.IsValidItem())
                {
                    asmVersionItem = asmVersionTI;
                }
            }

            string fullNameValue = fullNameVersionItem.ExtractItemValue();
            string fullNameName = null;
            string fullNameVersion = null;
            if (!string.IsNullOrEmpty(fullNameValue))
            {
                var fullNameSplit = fullNameValue.Split(',');
                fullNameName = fullNameSplit[0].Trim();
                // The version is taken only from the second comma segment, and only when it
                // contains "version" (any case) and an equals sign; the text after the last '=' is
                // used.
                if (fullNameSplit.Length > 1 && fullNameSplit[1].ToLower().Contains("version") && fullNameSplit[1].Contains("="))
                {
                    fullNameVersion = fullNameSplit[1].Split('=').Last().Trim();
                }
            }

            string nameValue = nameItem.ExtractItemValue();
            // The Name item wins; the assembly name from AssemblyFullName is the fallback, and
            // null results when both are blank.
            name = !string.IsNullOrEmpty(nameValue) ? nameValue : !string.IsNullOrEmpty(fullNameName) ? fullNameName : null;
            version = ChooseVersion(libVersionItem, asmVersionItem, fullNameVersion);

            return true;
        }

        /// <summary>
        /// Picks among the library Version, the AssemblyVersion and the version parsed from
        /// AssemblyFullName, treating null and empty alike.
        /// </summary>
        private static string ChooseVersion(GH_Item libVersionItem, GH_Item asmVersionItem, string fullNameVersionAsm)
        {
            string libVersion = libVersionItem.ExtractItemValue();
            string asmVersion = asmVersionItem.ExtractItemValue();

            // If there are no, or blank, version values but the fullname version is given, use that
            if (string.IsNullOrEmpty(libVersion) && string.IsNullOrEmpty(asmVersion) && !string.IsNullOrEmpty(fullNameVersionAsm))
            {
                return fullNameVersionAsm;
            }

            // Otherwise ignore the fullname version
            if (string.IsNullOrEmpty(libVersion) || !string.IsNullOrEmpty(asmVersion))
            {
                if (!string.IsNullOrEmpty(libVersion) || string.IsNullOrEmpty(asmVersion)) {
                    if (!string.IsNullOrEmpty(asmVersion) && !asmVersion.StartsWith(libVersion))
                    {
                        return (string.Compare(libVersion, asmVersion) <= 0) ? asmVersion : libVersion;
                    }
                }
                else
                {
                    return asmVersion;
                }
            }

            // Also reached when all three inputs are blank, in which case the blank library value
            // is returned.
            return libVersion;
        }

        /// <summary>
        /// An item is valid only when it exists, has data, and that data's string form is
        /// non-empty.
        /// </summary>
        private static bool IsValidItem(this GH_Item ghi)
        {
            return ghi != null && ghi.InternalData != null && !string.IsNullOrEmpty(ghi.InternalData.ToString());
        }

        /// <summary>
        /// Being an extension method, this can be called on a null item; missing and blank items
        /// both give null.
        /// </summary>
        private static string ExtractItemValue(this GH_Item ghi)
        {
            if (!ghi.IsValidItem())
            {
                return null;
            }
            return ghi.InternalData.ToString();
        }

        public static string SerialiseSettingsToJson<T>(this T settings)
        {
            // The serialiser is built for the static type T, so a settings object whose runtime
            // type differs from T is written as T.
            var serialiser = new DataContractJsonSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serialiser.WriteObject(ms, settings);
                // The stream is rewound after writing so that the reader starts at the beginning
                // of the JSON.
                ms.Position = 0;
                using (var sr = new StreamReader(ms))
                {
                     // DataContractJsonSerializer escapes forward slashes as \/; the replace turns
                     // them back into plain slashes.
                     return sr.ReadToEnd().Replace(@"\/", "/");
                }
            }          
        }

        // https://stackoverflow.com/questions/4985216/jsonserializer-removes-space-character for reason to deserialise
        // to a concrete type rather than a generic object

        /// <summary>
        /// If possible interpret this <see cref="GH_Revision"/>'s Description as a <see cref="Shared.Revision"/> object.
        /// </summary>
        /// <param name="ghr">This <see cref="GH_Revision"/></param>
        /// <param name="serialiserOverride">This parameter should only be used if required for the Unit Tests (without deserialisation buggy behaviour)</param>
        /// <returns>If successful the <see cref="Shared.Revision"/>, otherwise null</returns>     
        public static Shared.Revision Deserialise(this GH_Revision ghr, DataContractJsonSerializer serialiserOverride = null)
        {
            // A revision is a library revision only if its Description is Base64 of UTF-8 JSON
            // that deserialises to Shared.Revision; every other case gives null.
            if (ghr == null || string.IsNullOrEmpty(ghr.Description))
            {
                return null;
            }

            // Callers that loop over revisions pass one serialiser in so it is not rebuilt for
            // each item.
            var serialiser = serialiserOverride ?? new DataContractJsonSerializer(typeof(Shared.Revision));

            // Need to test whether this is one of our revisions - so catch any exception that may arise if it is not and simply return null
            try
            {
                string decoded = Base64Decode(ghr.Description);
                if (string.IsNullOrEmpty(decoded))
                {
                    return null;
                }
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(decoded)))
                {
                    var rev = (Shared.Revision)serialiser.ReadObject(ms);
                    // The date stored on the GH_Revision replaces any date held in the JSON.
                    rev.Date = ghr.Date;
                    return rev;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same decoding as Deserialise but for a bare string, without a GH_Revision date to copy.
        /// </summary>
        public static Shared.Revision DeserialiseToRevision(this string str, DataContractJsonSerializer serialiserOverride = null)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            var serialiser = serialiserOverride ?? new DataContractJsonSerializer(typeof(Shared.Revision));

            // Need to test whether this is one of our revisions - so catch any exception that may arise if it is not and simply return null
            try
            {
                string decoded = Base64Decode(str);
                if (string.IsNullOrEmpty(decoded))
                {
                    return null;
                }
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(decoded)))
                {
                    return (Shared.Revision)serialiser.ReadObject(ms);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes all Definition Library Revisions from thisr <see cref="GH_Document"/>, and optionally returns the latest Revision Date found in UTC time.
        /// </summary>
        /// <param name="doc">This document to clear</param>
        /// <param name="latestDefLibDateUtc">Populated with the latest Date (UTC) of a cleared Revision if the return value is true</param>
        /// <returns>True if any Definition Library Revisions were cleared, otherwise false</returns>
        public static bool ClearAllDefinitionLibraryRevisions(this GH_Document doc, out DateTime? latestDefLibDateUtc)
        {
            // The list is walked backwards so RemoveAt does not shift indices not yet visited:
            // with three revisions, removing index 2 leaves 1 and 0 in place.
            latestDefLibDateUtc = null;
            if (doc == null || doc.Properties == null || (doc.Properties.Revisions?.Count ?? 0) == 0)
            {
                return false;
            }

            var serialiser = new DataContractJsonSerializer(typeof(Shared.Revision));

            bool anyRemoved = false;
            if (doc.Properties.Revisions != null && doc.Properties.Revisions.Count > 0)
            {
                for (int i = doc.Properties.Revisions.Count - 1; i >= 0; i--)
                {
                    var defLibRev = doc.Properties.Revisions[i].Deserialise(serialiser);
                    if (defLibRev != null)
                    {
                        // Tracks the latest date among removed revisions; it stays null when none
                        // decode.
                        if (!latestDefLibDateUtc.HasValue || defLibRev.Date > latestDefLibDateUtc.Value)
                        {
                            latestDefLibDateUtc = defLibRev.Date;
                        }
                        doc.Properties.Revisions.RemoveAt(i);
                        anyRemoved = true;
                    }
                }
            }
            return anyRemoved;
        }

        /// <summary>
        /// Base64 encode given string
        /// </summary>
        /// <param name="plainText">The string to encode</param>
        /// <returns>The base64 encoded string</returns>
        public static string Base64Encode(this string plainText)
        {
            // Encodes the UTF-8 bytes of the text; a null argument makes Encoding.GetBytes throw.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(this string base64EncodedData)
        {
            // Rejects empty input, any whitespace, and characters outside the Base64 alphabet
            // before attempting to decode.
            if (string.IsNullOrEmpty(base64EncodedData))
            {
                return null;
            }
            if (base64EncodedData.Any(c => char.IsWhiteSpace(c))) {
                return null;
            }

            Regex isBase64 = new Regex("^[A-Za-z0-9\\+\\/\\=]+$");
            if (!isBase64.IsMatch(base64EncodedData))
            {
                return null;
            }


            // A length that is not a multiple of 4 must end in the matching run of '=': length 6
            // needs "==", while lengths divisible by 4 skip this check.
            int mod4 = base64EncodedData.Length % 4;
            if (mod4 > 0)
            {
                string expectedPostfix = new string('=', 4 - mod4);
                if (!base64EncodedData.EndsWith(expectedPostfix))
                {
                    return null;
                }
            }

            try
            {
                // Exceptions from FromBase64String reach the caller; Deserialise and
                // DeserialiseToRevision catch them and return null.
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static List<Shared.Revision> ExtractDefinitionLibraryRevisions(this GH_Document doc)
        {
            // Returns null when there are no revisions at all, but an empty list when revisions
            // exist and none decode.
            if (doc == null || (doc.Properties?.Revisions?.Count ?? 0) == 0)
            {
                return null;
            }

            var serialiser = new DataContractJsonSerializer(typeof(Shared.Revision));
            // Revisions are ordered newest first by GH_Revision Date, decoded, and the non-library
            // ones are dropped.
            return (from r in doc.Properties.Revisions
                    orderby r.Date descending
                    select r.Deserialise(serialiser) into rev
                    where rev != null
                    select rev).ToList();
        }

        /// <summary>
        /// Extracts the latest Revision from the document Revisions list, if any exist.
        /// </summary>
        /// <param name="doc">This document from which to extract the Revision</param>
        /// <returns>The latest Revision, or null if none exists</returns>
        public static Shared.Revision ExtractRevision(this GH_Document doc)
        {
            if (doc == null || (doc.Properties?.Revisions?.Count ?? 0) == 0)
            {
                return null;
            }

            // Because the list is sorted newest first, its first element is the most recent
            // library revision.
            var revisions = doc.ExtractDefinitionLibraryRevisions();

            if (revisions == null || revisions.Count == 0)
            {
                return null;
            }

            return (from rev in revisions
                    where rev != null
                    select rev).FirstOrDefault();
        }

        /// <summary>
        /// Attempts to extract a Revision from a group
        /// </summary>
        /// <param name="group">This group object</param>
        /// <returns>The Revision (if any) stored with the group</returns>
        public static Shared.Revision ExtractRevision(this GH_Group group)
        {
            // The revision text is read from the group description, after the connection-string
            // marker.
            if (string.IsNullOrEmpty(group?.Description))
            {
                return null;
            }

            string connectionString = null;
            int indexConnectionString = group.Description.IndexOf(ScriptComponentContainerNode.ConnectionStringSubstring);
            int indexOriginalInfo = group.Description.IndexOf(ScriptComponentContainerNode.OriginalInfoSubstring);

            if (indexConnectionString < 0 && indexOriginalInfo < 0)
            {
                return null;
            }

            // With only the connection-string marker present, the last non-blank line of the
            // description is taken as the encoded revision.
            if (indexConnectionString >= 0 && indexOriginalInfo < 0)
            {
                connectionString = group.Description.Split(Environment.NewLine).Where(l => !string.IsNullOrEmpty(l?.Trim())).Last();
            }
            else if (indexConnectionString >= 0 && indexOriginalInfo > indexConnectionString)
            {
                // Example: marker at index 10 with length 5 and original-info marker at 40 gives a
                // 25-character string starting at 15, then trimmed of CR and LF.
                var connectionStringLength = indexOriginalInfo - indexConnectionString - ScriptComponentContainerNode.ConnectionStringSubstring.Length;
                connectionString = group.Description.Substring(indexConnectionString + ScriptComponentContainerNode.ConnectionStringSubstring.Length, connectionStringLength);
                // Remove newlines
                connectionString = connectionString.Trim(new char[] { '\r', '\n' });
            }
            else
            {
                // An original-info marker appearing before the connection-string marker, or
                // without it, yields no revision.
                return null;
            }

            return connectionString.DeserialiseToRevision();
        }

        public static Shared.Revision ExtractRevision(this GH_Cluster cluster)
        {
            // Reads the revision from the document the cluster returns, through the document
            // overload.
            return cluster.Document(null).ExtractRevision();
        }

        /// <summary>
        /// Attempts to remove any parent Revisions from this <see cref="GH_Document"/>'s Revisions.
        /// Only applies the removal to Revisions which can be deserialised to our Definition Library revision info.
        /// Required because Rhino/Grasshopper/RhinoCommon aggregates Revisions from Opened libraries, which includes
        /// Opened parents and any of their Opened dependencies and their parents etc. We cannot stop Rhino from behaving like this,
        /// and our Revision only includes hashes of the current Document only.
        /// </summary>
        /// <param name="doc">This <see cref="GH_Document"/></param>
        /// <param name="parentRevisions">List of Revisions to be removed</param>
        /// <returns>Count of Definition Library revisions remaining</returns>
        public static int RemoveParentData(this GH_Document doc, List<GH_Revision> parentRevisions, string parentDescription)
        {
            // Removes library revisions that are Eq-equal to one of parentRevisions, leaving other
            // revisions untouched, and returns how many library revisions remain.
            if (doc == null || doc.Properties == null || (doc.Properties.Revisions?.Count ?? 0) == 0)
            {
                return 0;
            }

            // An empty description or the default description counts as none, so it is never reset
            // below.
            string currentDescription = string.IsNullOrEmpty(doc.Properties?.Description) || doc.Properties.Description.Eq(DefaultDocumentDescription) ? null : doc.Properties.Description;

            var serialiser = new DataContractJsonSerializer(typeof(Shared.Revision));

            bool anyRemoved = false;
            // Counts library revisions that are kept; revisions that do not decode are neither
            // removed nor counted.
            int remainingNonDefinitionLibraryRevsCount = 0;

            for (int i = doc.Properties.Revisions.Count - 1; i >= 0; i--)
            {
                if (doc.Properties.Revisions[i].Deserialise(serialiser) != null)
                {
                    // Matching uses the GH_Revision Eq, so DateTag and Description must both match
                    // a parent revision.
                    if (parentRevisions != null && parentRevisions.Any(pr => doc.Properties.Revisions[i].Eq(pr)))
                    {
                        doc.Properties.Revisions.RemoveAt(i);
                        anyRemoved = true;
                    }
                    else
                    {
                        remainingNonDefinitionLibraryRevsCount++;
                    }
                }
            }

            // The description is reset to the default only when something was removed and the
            // current description equals parentDescription, meaning it was carried over from the
            // parent.
            if (anyRemoved && !string.IsNullOrEmpty(currentDescription) && !currentDescription.Eq(DefaultDocumentDescription) && currentDescription.Eq(parentDescription))
            {
                doc.Properties.Description = DefaultDocumentDescription;
            }

            return remainingNonDefinitionLibraryRevsCount;
        }


        public static bool IsRhino8(this GH_Component component)
        {
            // Detection relies on the runtime type's full name starting with RhinoCodePluginGH; a
            // null component gives false.
            return component?.GetType()?.FullName?.StartsWith("RhinoCodePluginGH") ?? false;
        }
    }
}
