/*
 * Places Grasshopper objects from one document onto a canvas and keeps an enclosing "overarching"
 * group around them. ApplySnippet swaps a set of canvas objects for the objects of an incoming
 * document. It uses the hierarchy builder to choose which incoming items become direct children of
 * the enclosing group, and a caller-supplied function to shift them to that group's position.
 * FillDocumentWithSnippetObjects clones objects into a target document. It then uses
 * BuildParameterMapping and UpdateClonedConnections to rebuild wires between the clones, and
 * ApplyRepositioning to make positions relative to a reference group.
 * CreateOverarchingGroupStorageStr, CreateOverarchingGroup and UpdateOverarchingGroup build the
 * group and the Description text it carries, and the public UpdatingSnippet flag is raised while
 * ApplySnippet runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Linq;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Hierarchy
{
    /// <summary>
    /// Stateless apart from the reflection cache and the UpdatingSnippet flag, both static and
    /// shared by every caller.
    /// </summary>
    public static class SnippetUtilities
    {
        /// <summary>
        /// Keyed by the runtime param type, so each type is reflected on only once; a type without
        /// InstantiateT is stored with a null value and is not looked up again.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, MethodInfo> _instantiateTCache =
            new ConcurrentDictionary<Type, MethodInfo>();

        /// <summary>
        /// Single shared flag, set by ApplySnippet before its try block and cleared in its finally,
        /// so it is false again after both success and failure.
        /// </summary>
        public static bool UpdatingSnippet = false;
        /// <summary>
        /// Returns (true, null) on success or (false, message) when any step throws, since the
        /// exception is caught rather than passed on. Old groups are removed before old non-group
        /// objects. New non-group objects are added before new groups, so each group's member IDs
        /// already point at objects in the document when the group arrives.
        /// </summary>
        public static Tuple<bool, string> ApplySnippet(
            GH_Document canvasDoc,
            List<IGH_DocumentObject> existingObjects,
            GH_Document incomingDoc,
            string storageStr,
            Action<GH_Document, List<IGH_DocumentObject>, float, float> repositionFn,
            GH_Group overarchingGroup,            // may be null
            out List<Guid> otherAddedGroupInstanceGuids)
        {
            // Must be assigned on every path; it stays null when the incoming document has no
            // groups, or when an exception is thrown before step 7 sets it.
            otherAddedGroupInstanceGuids = null;

            // Set before the try so the finally block always clears it, even when an early step
            // throws.
            UpdatingSnippet = true;
            try
            {
                // -------- 1. cache the stuff currently on canvas ----------
                var existingGroups = existingObjects?.OfType<GH_Group>().ToList();

                // -------- 2. read incoming doc objects --------------------
                var incomingObjects = incomingDoc.Objects.ToList();
                // Built from a snapshot of the incoming objects, so later additions to canvasDoc
                // do not change what is iterated here.
                var incomingGroups = incomingObjects.OfType<GH_Group>().ToList();

                // -------- 3. decide what is truly added vs. updated -------
                // 3a. If there are NO incoming groups at all, every incoming
                //     object is added directly.
                List<IGH_DocumentObject> addedObjs = new List<IGH_DocumentObject>();

                // With no groups to nest anything, every incoming object becomes a direct child of
                // the overarching group.
                if (incomingGroups == null || !incomingGroups.Any())
                {
                    addedObjs.AddRange(incomingObjects);
                }
                else
                {
                    // 3c. Do a diff of incoming vs. existing
                    NewGroupsForSnippetsHierarchyBuilder.BuildGroupTreeFromDocument(
                            incomingObjects,
                            out var roots,
                            out var ungroupedNodes,
                            out var replacementNodesForBrokenUmbrellas,
                            out var dummyNodes,
                            out var leftovers);

                    // Only top-level items go into addedObjs: the builder's leftovers, its dummy
                    // nodes and the group of each root tree; objects nested in those groups are
                    // reached through them.
                    if (leftovers != null && leftovers.Any())
                        addedObjs.AddRange(leftovers);

                    if (roots != null && roots.Any())
                        addedObjs.AddRange(roots.Select(tr => tr.Group));

                    if (dummyNodes != null && dummyNodes.Any())
                        addedObjs.AddRange(dummyNodes);
                }

                // -------- 4. position the incoming docs around the blob ----
                repositionFn(canvasDoc, incomingObjects, overarchingGroup?.Attributes?.Bounds.X ?? 0, overarchingGroup?.Attributes?.Bounds.Y ?? 0);

                // -------- 5. empty the existing blob (if present) ----------
                if (overarchingGroup != null)
                {
                    // ObjectIDs is copied first because RemoveObject changes the collection being
                    // looped over.
                    foreach (Guid id in overarchingGroup.ObjectIDs.ToList())
                        overarchingGroup.RemoveObject(id);
                }

                // -------- 6. delete cached existing stuff ------------------
                // 6a. remove groups first
                if (existingGroups != null && existingGroups.Any())
                {
                    // Groups are removed first, so the second pass below only needs to handle
                    // non-group objects.
                    foreach (IGH_DocumentObject g in existingGroups)
                        canvasDoc.RemoveObject(g, false);
                }

                // 6b. remove non-group objects (file objects & blob is always non-group)
                if (existingObjects != null && existingObjects.Any())
                {
                    // The filter skips groups, which were already removed in the previous loop.
                    foreach (IGH_DocumentObject o in existingObjects.Where(o => !(o is GH_Group)))
                        canvasDoc.RemoveObject(o, false);
                }

                // -------- 7. add incoming docs to canvas -------------------
                foreach (IGH_DocumentObject o in incomingObjects.Where(o => !(o is GH_Group)))
                    canvasDoc.AddObject(o, false);

                // Groups are added only after every non-group incoming object is on the canvas.
                if (incomingGroups != null && incomingGroups.Any())
                {
                    // add incoming groups
                    foreach (GH_Group g in incomingGroups)
                        canvasDoc.AddObject(g, false);

                    // Holds the InstanceGuid of every incoming group, nested ones included, not
                    // just the roots that were given to the overarching group.
                    otherAddedGroupInstanceGuids = incomingGroups.Select(g => g.InstanceGuid).ToList();
                }

                // -------- 8. re-apply overarching blob --------------------
                if (overarchingGroup != null)
                    UpdateOverarchingGroup(overarchingGroup, addedObjs, null, storageStr);

                // -------- 9. final layout / solution ----------------------
                foreach (var obj in incomingObjects)
                {
                    // Each incoming object recomputes its layout after the move and expires its
                    // solution so the canvas redraws and recomputes.
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                    obj.ExpireSolution(true);
                }

                // No error message on success.
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception ex)
            {
                // Only the exception message is passed back; the objects already added or removed
                // by then stay as they are.
                return new Tuple<bool, string>(false, ex.Message);
            }
            finally
            {
                // Runs on both paths, so the flag cannot stay raised.
                UpdatingSnippet = false;
            }
        }
        /// <summary>
        /// Extension method that adds clones of originalObjects to targetDoc, wires the clones the
        /// way the originals are wired, and optionally places them relative to referenceGroup. It
        /// returns (true, null) or (false, reason), and exceptions such as duplicate InstanceGuids
        /// in ToDictionary are logged and returned as failures.
        /// </summary>
        public static Tuple<bool, string> FillDocumentWithSnippetObjects(
            this IEnumerable<IGH_DocumentObject> originalObjects, 
            GH_Document targetDoc, 
            GH_Group referenceGroup,
            IFileLogger logger)
        {
            try
            {
                // Null inputs are reported through the returned tuple instead of throwing.
                if (originalObjects == null)
                    return Tuple.Create(false, "originalObjects cannot be null.");
                if (targetDoc == null) 
                    return Tuple.Create(false, "targetDoc cannot be null.");

                // ─────────────────────────────────────────────────
                // 1) Clone everything
                // ─────────────────────────────────────────────────
                var origList = originalObjects.ToList();

                // The helper returns the originals and the clones as parallel lists, so index i in
                // origListAgain pairs with index i in cloneList; everything below relies on that
                // pairing.
                if (!Extensions.CloneGhObjects(
                        origList,
                        logger,
                        out List<IGH_DocumentObject> origListAgain,
                        out List<IGH_DocumentObject> cloneList,
                        out var debug))
                {
                    return Tuple.Create(false, "Cloning count mismatch.");
                }
                // The helper's order replaces the caller's, so the index pairing holds from here
                // on.
                origList = origListAgain;
                // Guards the index pairing: unequal lengths would pair objects with the wrong
                // clones or run past the end of cloneList.
                if (origList.Count != cloneList.Count)
                    return Tuple.Create(false, "Cloning count mismatch.");

                // ─────────────────
                //  Build lookup maps
                // ─────────────────
                var origMapping = origList
                    .ToDictionary(o => o.InstanceGuid, o => o);

                // ToDictionary throws if two clones share an InstanceGuid, and the catch turns
                // that into a failure result.
                var cloneMapping = cloneList
                    .ToDictionary(o => o.InstanceGuid, o => o);

                // Keyed by original InstanceGuid; for originals [A, B] and clones [A', B'] this
                // becomes {A.guid: A', B.guid: B'}.
                var orgToClone = new Dictionary<Guid, IGH_DocumentObject>();

                // origMapping.Count equals origList.Count here, because ToDictionary would already
                // have thrown on a duplicate guid.
                for (int i = 0; i < origMapping.Count; i++)
                    orgToClone[origList[i].InstanceGuid] = cloneList[i];

                // Maps original param guids to clone params so wires can be redirected from
                // original sources to cloned ones.
                var paramMapping = BuildParameterMapping(origList, orgToClone);

                // ─────────────────
                //  Split clones
                // ─────────────────
                var clonedNonGroupClones = cloneList
                    .Where(o => !(o is GH_Group))
                    .ToList();

                // Groups are added after the non-group clones, matching the order used in
                // ApplySnippet.
                var clonedGroups = cloneList
                    .OfType<GH_Group>()
                    .ToList();

                // ─────────────────
                //  Add to target doc
                // ─────────────────
                foreach (IGH_DocumentObject obj in clonedNonGroupClones)
                    targetDoc.AddObject(obj, false);
                foreach (GH_Group g in clonedGroups)
                    targetDoc.AddObject(g, false);

                // Wiring runs after the clones are in targetDoc, so the new sources are document
                // members when they are attached.
                UpdateClonedConnections(origList, orgToClone, paramMapping, logger);

                // ─────────────────
                //  Reposition
                // ─────────────────
                if (referenceGroup != null)
                    ApplyRepositioning(orgToClone, origList, referenceGroup);

                // ─────────────────
                //  Finish layout / solution
                // ─────────────────
                foreach (IGH_DocumentObject obj in cloneList)
                {
                    // Every clone, groups included, is laid out and expired once it has its final
                    // position.
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                    obj.ExpireSolution(true);
                }
                return Tuple.Create(true, (string)null);
            }
            catch (Exception ex)
            {
                // The null-conditional allows a null logger in this path.
                logger?.Log($"FillDocumentWithSnippetObjects error", ex);
                return Tuple.Create(false, ex.Message);
            }
        }
        // ───────────────────────────────────────────────────────────────────
        //  HELPER: Return all input params on any GH_DocumentObject
        //  (components yield their inputs; a param yields itself)
        // ───────────────────────────────────────────────────────────────────
        public static IEnumerable<IGH_Param> GetAllInputParams(IGH_DocumentObject obj)
        {
            // Lazy iterator: nothing runs until the result is enumerated, and an object that is
            // neither a component nor a param yields nothing.
            if (obj is IGH_Component comp)
            {
                foreach (var param in comp.Params.Input)
                    yield return param;
            }
            else if (obj is IGH_Param single)
            {
                // A standalone param counts as its own input.
                yield return single;
            }
        }

        // ───────────────────────────────────────────────────────────────────
        //  HELPER: Return all output params on any GH_DocumentObject
        // ───────────────────────────────────────────────────────────────────
        public static IEnumerable<IGH_Param> GetAllOutputParams(IGH_DocumentObject obj)
        {
            // Same shape as GetAllInputParams; a standalone param is returned as its own output.
            if (obj is IGH_Component comp)
            {
                foreach (var param in comp.Params.Output)
                    yield return param;
            }
            else if (obj is IGH_Param single)
            {
                yield return single;
            }
        }
        /// <summary>
        /// Returns true when the group lists no IDs, or when none of its IDs is found in doc. For
        /// example, IDs [g1, g2] whose objects were both deleted give realCount 0, so the group
        /// counts as empty.
        /// </summary>
        private static bool IsGroupEmpty(GH_Group group, GH_Document doc)
        {
            if (group.ObjectIDs.Count == 0) return true;

            // Optional: double-check the IDs actually exist.
            int realCount = 0;
            foreach (var id in group.ObjectIDs)
            {
                if (doc.FindObject(id, false) != null) realCount++;
            }
            return realCount == 0;
        }
        // --- snippet data containers --------------------------------------
        public class ParamWire
        {
            public Guid SourceParentId { get; set; }   // InstanceGuid of component that owns the output param
            public Guid SourceParamId { get; set; }   // InstanceGuid of the output param
            public Guid RecipientParentId { get; set; }   // InstanceGuid of component that owns the input param
            public Guid RecipientParamId { get; set; }   // InstanceGuid of the input param
        }
        /// Build a map of original‐InstanceGuid → cloned‐param.
        /// Walks components and top‐level params in origList.
        public static Dictionary<Guid, IGH_Param> BuildParameterMapping(
            IEnumerable<IGH_DocumentObject> origList,
            Dictionary<Guid, IGH_DocumentObject> cloneMapping)
        {
            // Expects each cloned component to have at least as many input and output params as
            // its original, because params are paired by position, not by name or guid.
            var paramMapping = new Dictionary<Guid, IGH_Param>();

            // The component check comes first, so a component's own params are mapped through its
            // Params lists and never through the top-level branch.
            foreach (var o in origList)
            {

                // 1) If it’s a component, find its clone, then iterate over its input & output params
                if (o is GH_Component origComp)
                {
                    // Originals with no entry in cloneMapping, or whose clone is not a
                    // GH_Component, add nothing to the map.
                    if (cloneMapping.TryGetValue(origComp.InstanceGuid, out var cloneObj) &&
                        cloneObj is GH_Component cloneComp)
                    {
                        // — Map each original input param → clone input param by index
                        for (int i = 0; i < origComp.Params.Input.Count; i++)
                        {
                            var origInParam = origComp.Params.Input[i];
                            var cloneInParam = cloneComp.Params.Input[i];
                            // For example, input 0 of original component A maps to input 0 of A's
                            // clone, keyed by the original input's InstanceGuid.
                            paramMapping[origInParam.InstanceGuid] = cloneInParam;
                        }

                        // — Map each original output param → clone output param by index
                        for (int i = 0; i < origComp.Params.Output.Count; i++)
                        {
                            var origOutParam = origComp.Params.Output[i];
                            var cloneOutParam = cloneComp.Params.Output[i];
                            paramMapping[origOutParam.InstanceGuid] = cloneOutParam;
                        }
                    }
                    // Components are fully handled above, so the param branch below is skipped.
                    continue;
                }

                // 2) For non‐component objects, if it is an IGH_Param, map it directly (but must be top‐level)
                //    Avoid mapping any param that is also a component’s input (already handled above).
                if (o is IGH_Param topParam)
                {
                    // Find which clone corresponds to this top‐level param:
                    if (cloneMapping.TryGetValue(topParam.InstanceGuid, out var cloneObj) &&
                        cloneObj is IGH_Param cloneTopParam)
                    {
                        // If this param was already added as a component input, skip it here:
                        if (!paramMapping.ContainsKey(topParam.InstanceGuid))
                        {
                            // For top-level params an existing key wins, unlike the component
                            // branch above, which overwrites.
                            paramMapping[topParam.InstanceGuid] = cloneTopParam;
                        }
                    }
                    continue;
                }

                // 3) Groups themselves do not have parameters to map, so skip them.
            }

            // Any source whose guid is missing from this map is dropped when the clones are
            // rewired.
            return paramMapping;
        }

        /// <summary>
        /// Wires are rebuilt only from the recipient side, through each param's Sources. The first
        /// pass covers component inputs and the second covers standalone params that have sources.
        /// Outputs need no pass of their own, because each wire is recorded on the input that
        /// receives it.
        /// </summary>
        public static void UpdateClonedConnections(
            List<IGH_DocumentObject> origList,
            Dictionary<Guid, IGH_DocumentObject> cloneMapping,
            Dictionary<Guid, IGH_Param> paramMapping,
            IFileLogger logger)
        {
            // ─── 1) First: wire up every component-to-component connection ───
            foreach (var o in origList)
            {
                // Skips non-components here, since standalone params are handled in the second
                // pass.
                if (!(o is GH_Component origComp)) continue;
                if (!cloneMapping.TryGetValue(origComp.InstanceGuid, out var cloneObj) ||
                    !(cloneObj is GH_Component cloneComp))
                    continue;

                // Walk each input‐param on the original component
                for (int i = 0; i < origComp.Params.Input.Count; i++)
                {
                    // Inputs are paired by index, the same pairing BuildParameterMapping used.
                    var origInput = origComp.Params.Input[i];
                    var cloneInput = cloneComp.Params.Input[i];

                    RewireParam(origInput, cloneInput, paramMapping, logger);
                }
            }

            // ─── 2) Finally: wire up any top-level params ───
            var topParams = origList
                .Where(o => o is IGH_Param && !(o is GH_Component))
                .Cast<IGH_Param>()
                .Where(p => p.Sources != null && p.Sources.Any())
                .ToList();

            // Only standalone params with at least one source reach this loop.
            foreach (var origTop in topParams)
            {

                // Originals without a param clone are left unwired.
                if (!cloneMapping.TryGetValue(origTop.InstanceGuid, out var cloneTopObj) ||
                    !(cloneTopObj is IGH_Param cloneTopParam))
                    continue;


                RewireParam(origTop, cloneTopParam, paramMapping, logger);
            }
        }
        /// <summary>
        /// Replaces the clone's sources with the mapped versions of the original's sources. Sources
        /// outside the cloned set are not in paramMapping, so a wire from an object that was not
        /// copied is lost on the clone. The clone is left untouched when the original has no
        /// sources or when CanInstantiateParam says no.
        /// </summary>
        private static void RewireParam(
            IGH_Param orig,
            IGH_Param clone,
            Dictionary<Guid, IGH_Param> paramMapping,
            IFileLogger logger)
        {
            // only if something is hooked into orig.Sources and the clone can accept one
            if (!orig.Sources.Any() || !CanInstantiateParam(clone, logger))
                return;

            // clear out any existing (stub) wires on the clone
            foreach (var old in clone.Sources.ToList())
                clone.RemoveSource(old);

            // re-add for each original source
            foreach (var src in orig.Sources)
            {
                // For example, if the original input has sources [S1, S2] and only S1 was cloned,
                // the clone ends up with the single source S1'.
                if (paramMapping.TryGetValue(src.InstanceGuid, out var newSrc))
                    clone.AddSource(newSrc);
            }
        }

        /// <summary>
        /// Uses reflection to check that the param's data type can be created. A type with no
        /// matching InstantiateT method, or one whose method is not declared on a
        /// GH_Param&lt;T&gt;, is allowed. Otherwise T must be a concrete class with a public
        /// parameterless constructor. Any exception, such as GetMethod throwing
        /// AmbiguousMatchException for overloads, makes the result false.
        /// </summary>
        private static bool CanInstantiateParam(IGH_Param param, IFileLogger logger)
        {
            // always initialize typeName so it’s assigned in every code path
            string typeName = "unknown";
            try
            {
                var rtType = param.GetType();
                typeName = rtType.Name;

                // Searches non-public instance members of the runtime type.
                var instMethod = _instantiateTCache.GetOrAdd(
                    rtType,
                    t => t.GetMethod(
                        "InstantiateT",
                        BindingFlags.NonPublic | BindingFlags.Instance
                    )
                );

                // Nothing to check, so the param is allowed.
                if (instMethod == null)
                    return true;

                var declType = instMethod.DeclaringType;
                // Only a method declared on the open type GH_Param<> is checked; one declared on
                // any other type is allowed.
                if (!declType.IsGenericType ||
                    declType.GetGenericTypeDefinition() != typeof(GH_Param<>))
                {
                    return true;
                }

                // For a method declared on GH_Param<X>, tType is X.
                var tType = declType.GetGenericArguments()[0];
                // GetConstructor with EmptyTypes finds only a public parameterless instance
                // constructor.
                bool ok = !tType.IsInterface
                       && !tType.IsAbstract
                       && tType.GetConstructor(Type.EmptyTypes) != null;

                if (!ok && logger != null)
                    logger.Log("Can't instantiate param", "typeName", typeName);

                return ok;
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Log($"CanInstantiateParam error", ex, "typeName", typeName);
                return false;
            }
        }
        /// <summary>
        /// Sets each clone's bounds and pivot to the original's position minus the top-left corner
        /// of referenceGroup. The clone's own position is overwritten, not shifted. For example, a
        /// group at (100, 50) and original bounds at (130, 70) give clone bounds at (30, 20).
        /// </summary>
        public static void ApplyRepositioning(
            Dictionary<Guid, IGH_DocumentObject> cloneMapping,
            List<IGH_DocumentObject> origList,
            GH_Group referenceGroup)
        {
            _ = referenceGroup.Attributes.Bounds;
            // Only the group's top-left corner is used; its size plays no part.
            var refLoc = referenceGroup.Attributes.Bounds.Location;
            // now iterate:
            foreach (var orig in origList)
            {
                // Objects without attributes have no position and are skipped.
                if (orig.Attributes == null) continue;

                _ = orig.Attributes.Bounds;
                float xOffsetLocal = orig.Attributes.Bounds.Location.X - refLoc.X;
                float yOffsetLocal = orig.Attributes.Bounds.Location.Y - refLoc.Y;
                // The pivot is rounded but the bounds are not. Math.Round uses banker's rounding,
                // so an offset of 30.6 becomes 31 and 30.5 becomes 30.
                float pivotXOffset = (float)Math.Round((double)(orig.Attributes.Pivot.X - refLoc.X));
                float pivotYOffset = (float)Math.Round((double)(orig.Attributes.Pivot.Y - refLoc.Y));

                // Originals with no clone are ignored.
                if (cloneMapping.TryGetValue(orig.InstanceGuid, out var cloneObj))

                {
                    cloneObj.Attributes.Bounds = new RectangleF(xOffsetLocal, yOffsetLocal, orig.Attributes.Bounds.Width, orig.Attributes.Bounds.Height);
                    cloneObj.Attributes.Pivot = new PointF(pivotXOffset, pivotYOffset);

                }
            }
        }
        /// <summary>
        /// Shifts each object in place by (refX, refY), the reverse of the overload above; bounds
        /// at (30, 20) with a reference of (100, 50) move to (130, 70). The pivot is shifted
        /// without rounding.
        /// </summary>
        public static void ApplyRepositioning(
            List<IGH_DocumentObject> objs,
            float refX,
            float refY
        )
        {
            foreach (var orig in objs)
            {
                // Objects without attributes are skipped.
                if (orig.Attributes == null) continue;

                _ = orig.Attributes.Bounds;
                orig.Attributes.Bounds = new RectangleF(orig.Attributes.Bounds.X + refX, orig.Attributes.Bounds.Y + refY, orig.Attributes.Bounds.Width, orig.Attributes.Bounds.Height);
                orig.Attributes.Pivot = new PointF(orig.Attributes.Pivot.X + refX, orig.Attributes.Pivot.Y + refY);
            }
        }
        /// <summary>
        /// Builds the Description text for the overarching group. Where C is
        /// ConnectionStringSubstring, an empty description gives C, a newline, then connStr. A
        /// description with an empty connStr gives just the description. With both, the description
        /// is followed by three line breaks, because the middle element is itself a newline between
        /// two join separators, then C, a newline and connStr.
        /// </summary>
        public static string CreateOverarchingGroupStorageStr(List<Guid> origGuids, string description = null, string connStr = null)
        {
            string storageStr =
                string.IsNullOrEmpty(description) ?
                    string.Join(
                        Environment.NewLine,
                        ScriptComponentContainerNode.ConnectionStringSubstring,
                        connStr
                    ) : (string.IsNullOrEmpty(connStr) ?
                    description
                      : string.Join(
                            Environment.NewLine, description,
                            Environment.NewLine,
                            ScriptComponentContainerNode.ConnectionStringSubstring, connStr
                      )
                    );

            // Guids are appended only when the list has at least one entry.
            if (origGuids != null && origGuids.Any())
            {
                // append one newline if there's already text
                if (storageStr.Length > 0)
                    storageStr += Environment.NewLine + Environment.NewLine;

                // A blank line, then OriginalInfoSubstring, then one guid per line; for two guids
                // that is the marker and two lines after it.
                storageStr += String.Join(
                    Environment.NewLine,
                    ScriptComponentContainerNode.OriginalInfoSubstring,
                    string.Join(Environment.NewLine, origGuids)
                );
            }

            return storageStr;
        }
        /// <summary>
        /// Creates a group holding every object in objsToAdd, groups included, so callers should
        /// pass only top-level items. Members are added to ObjectIDs directly. The group is added
        /// to targetDoc last, after its attributes and members are set.
        /// </summary>
        public static GH_Group CreateOverarchingGroup(
            List<IGH_DocumentObject> objsToAdd,
            GH_Document targetDoc,
            string nickName,
            string storageStr
        )
        {
            // Non-group objects and groups are split only so they can be registered in two steps;
            // both end up in ObjectIDs.
            var addedObjs = objsToAdd.Where(o => !(o is GH_Group)).ToList();
            var otherAddedGroups = objsToAdd.OfType<GH_Group>().ToList();
            // ────────────────────────────────────────
            //  CREATE TOP‐LEVEL UmbrellaGroup
            // ────────────────────────────────────────
            var overarchingGroup = new GH_Group();
            overarchingGroup.NickName = nickName;

            // The Description is left unset when storageStr is empty or equal to the default
            // description.
            if (!string.IsNullOrEmpty(storageStr) &&
                !DefinitionLibrary.Shared.Extensions.Eq(storageStr, CanvasContext.DefaultGroupDescription))
            {
                overarchingGroup.Description = storageStr;
            }
            // Attributes must exist before the group is added and before UpdateOverarchingGroup
            // calls Attributes.ExpireLayout on it.
            overarchingGroup.CreateAttributes();

            // 2) Make it visibly distinct
            //    a soft lavender for the umbrella:
            overarchingGroup.Colour = Color.FromArgb(120, 129, 108, 226);

            // 3) Register all “added” group’s children inside the umbrella
            foreach (var o in addedObjs)
                overarchingGroup.ObjectIDs.Add(o.InstanceGuid);

            // 4) Register all incoming‐document groups as children of the umbrella
            foreach (var g in otherAddedGroups)
                overarchingGroup.ObjectIDs.Add(g.InstanceGuid);
            // The group is added after all its member IDs are registered.
            targetDoc.AddObject(overarchingGroup, false);
            return overarchingGroup;
        }
        /// <summary>
        /// Extension method that appends members and may rename and re-describe the group. It never
        /// removes existing members, so ApplySnippet empties the group first. It always returns
        /// true, and exceptions pass to the caller.
        /// </summary>
        public static bool UpdateOverarchingGroup(this GH_Group overarchingGroup, IEnumerable<IGH_DocumentObject> objsToEndUpWith, string nickName, string storageStr)
        {
            var addedObjs = objsToEndUpWith.Where(o => !(o is GH_Group)).ToList();
            var rootGroups = objsToEndUpWith.OfType<GH_Group>().ToList();
            // 1) Update the Umbrella’s NickName if needed
            if (!string.IsNullOrEmpty(nickName) &&
                !DefinitionLibrary.Shared.Extensions.Eq(nickName, CanvasContext.DefaultGroupNickName))
            {
                // The nickname changes only when it is non-empty, not the default and different
                // from the current one; ApplySnippet passes null, which keeps the current
                // nickname.
                if (!DefinitionLibrary.Shared.Extensions.Eq(nickName, overarchingGroup.NickName ?? ""))
                {
                    overarchingGroup.NickName = nickName;
                }
            }
            // A null or empty storageStr leaves the existing Description unchanged.
            if (!string.IsNullOrEmpty(storageStr))
            {
                overarchingGroup.Description = storageStr;
            }

            // 2) Register all newly added non‐group objects as children
            foreach (var o in addedObjs)
                overarchingGroup.AddObject(o.InstanceGuid);

            // 3) Register all root‐level sub‐groups as children
            foreach (var subG in rootGroups)
                overarchingGroup.AddObject(subG.InstanceGuid);

            // 4) Let Grasshopper recalc layout and expire the solution
            overarchingGroup.Attributes.ExpireLayout();
            // The layout is recomputed after membership changes, so the group's outline follows
            // its new members.
            overarchingGroup.Attributes.PerformLayout();
            overarchingGroup.ExpireSolution(true);

            // No path returns false.
            return true;
        }
    }
}
