/*
 * Treats one Grasshopper group on a canvas as a document node of its own. SnippetObjects gathers
 * the group's objects from the canvas document node, which it reaches through the parent
 * SnippetContainerNode. Document builds a standalone GH_Document from those objects, and Sha1,
 * IsClusterable, IsHopable, GetTreeObjects and DocContentCopyForSha1 all derive from that object
 * list or that document. Results are cached in doc, _sha1, isClusterable and isHopable until
 * ClearCachedData or ClearCachedDocument resets them. Revision is extracted from the group, and
 * ApplyRevision writes the revision back into the group's description text.
 */
using DefinitionLibrary;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace DefinitionLibrary.Hierarchy
{
    public class DocumentNodeForSnippet : DocumentNodeBase
    {
        /// <summary>
        /// Cached flags where null means not yet computed; only ClearCachedData resets them,
        /// ClearCachedDocument leaves them.
        /// </summary>
        private bool? isClusterable;
        private bool? isHopable;
        /// <summary>
        /// Standalone document built from the snippet objects, kept until one of the ClearCached
        /// methods sets it back to null.
        /// </summary>
        private GH_Document? doc;

        public override string Sha1
        {
            get
            {
                // Computed lazily from the serialised group bytes of SnippetObjects, so setting
                // _sha1 to null in ClearCachedData or ClearCachedDocument forces a rehash on the
                // next read.
                if (string.IsNullOrEmpty(_sha1))
                {
                    _sha1 = Extensions.GetGhGroupBytes(this.SnippetObjects, logger).CalculateGitSha1();
                }

                return _sha1;
            }
        }

        public override string? DefaultName
        {
            get
            {
                var revision = this.Revision;
                // With no revision on the group, the name falls back to the display name of the
                // first parent container, or null if there is none.
                if (revision == null)
                {
                    return ParentContainers?.FirstOrDefault()?.DisplayName;
                }
                else
                {
                    return revision.Name;
                }
            }
        }

        public override string? Description
        {
            get
            {
                // The container description is returned only when it is non-empty and differs from
                // CanvasContext.DefaultGroupDescription, so a group still carrying the default
                // text reports no description.
                if (!String.IsNullOrEmpty(parentContainer.Description))
                {
                    if (!parentContainer.Description.Eq(CanvasContext.DefaultGroupDescription))
                    {
                        return parentContainer.Description;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The snippet's identity is the instance guid of its group component, and it is null when
        /// the container or its component is missing.
        /// </summary>
        public override Guid? DocumentId => parentContainer?.Component?.InstanceGuid;

        /// <summary>
        /// When DocumentId is null, ToString on an empty Nullable&lt;Guid&gt; yields an empty
        /// string rather than null.
        /// </summary>
        public override string? GroupId => this.DocumentId.ToString();
        public override bool IsClusterable
        {
            get
            {
                // Computed once and cached: true only if at least one snippet object is a
                // GH_ClusterHook, and false for a null or empty list.
                isClusterable ??= (
                    this.SnippetObjects is not null &&
                    this.SnippetObjects.Any() &&
                    this.SnippetObjects.Any(o => o is GH_ClusterHook)
                );

                return (bool)isClusterable;
            }
        }
        public override bool IsHopable
        {
            get
            {
                if (isHopable is null)
                {
                    var snippetObjects = this.SnippetObjects;
                    // A null or empty object list returns false without caching, so the check runs
                    // again on the next read.
                    if (snippetObjects is null || snippetObjects.Count == 0)
                    {
                        return false;
                    }

                    // ToDictionary throws on a duplicate key, so this step relies on each snippet
                    // object having a distinct InstanceGuid.
                    var objectsByGuids = snippetObjects.ToDictionary(o => o.InstanceGuid, o => o);

                    // An output group counts only if its nickname starts with "RH_OUT", it has
                    // exactly one member, and that member is an IGH_Param that is itself inside
                    // the snippet.
                    var hopOutParamGroups = snippetObjects.Where(o =>
                        o is GH_Group &&
                        ((GH_Group)o).NickName.StartsWith("RH_OUT") &&
                        ((GH_Group)o).ObjectIDs.Count == 1 &&
                        objectsByGuids.ContainsKey(((GH_Group)o).ObjectIDs.First()) &&
                        objectsByGuids[((GH_Group)o).ObjectIDs.First()] is IGH_Param
                    );

                    // The second route matches objects purely by the full name of their runtime
                    // type, against the two ContextualComponents types.
                    var contextualOutput = snippetObjects.Where(o =>
                        o is GH_DocumentObject &&
                        (
                            o.GetType().FullName.Eq("ContextualComponents.ContextPrintComponent") ||
                            o.GetType().FullName.Eq("ContextualComponents.ContextBakeComponent")
                        )
                    );

                    // Because && binds tighter than ||, the snippet is hopable when either at
                    // least one output group or at least one contextual print or bake component is
                    // present.
                    isHopable =
                        hopOutParamGroups != null && hopOutParamGroups.Any() ||
                        (contextualOutput != null ? contextualOutput.Any() : false);
                }

                return (bool)isHopable;
            }
        }

        /// <summary>
        /// Assumes the first parent container is a SnippetContainerNode; First throws on an empty
        /// list and the cast throws for any other container type.
        /// </summary>
        private SnippetContainerNode parentContainer => (SnippetContainerNode)ParentContainers.First();

        public List<IGH_DocumentObject>? SnippetObjects
        {
            get
            {
                // Without a canvas document node that is a DocumentNodeBase with a loaded
                // Document, the snippet yields an empty list rather than null.
                if (
                    parentContainer.GetCanvasDocumentNode() is var canvasDocNode &&
                    canvasDocNode is null ||
                    (
                        !(canvasDocNode is DocumentNodeBase) ||
                        (canvasDocNode as DocumentNodeBase)?.Document is null
                    )
                )
                {
                    return new List<IGH_DocumentObject>();
                }

                var canvasDoc = (canvasDocNode as DocumentNodeBase)?.Document;

                // Only a container whose component is a GH_Group can supply member ids.
                if (
                    parentContainer.Component is not GH_Group parentGroup
                )
                {
                    return new List<IGH_DocumentObject>();
                }

                // The set removes duplicate member ids, and the set of objects below also removes
                // duplicate objects.
                var groupObjIds = new HashSet<Guid>(parentGroup.ObjectIDs);

                var snippetObjects = new HashSet<IGH_DocumentObject>();

                foreach (var objId in groupObjIds)
                {
                    // Non-strict lookup on the canvas; ids that do not resolve are skipped
                    // silently.
                    var obj = canvasDocNode.GetObjectByInstanceId(objId, false);

                    if (obj is not null)
                    {
                        snippetObjects.Add(obj);
                    }
                }

                // Collects the other groups that share a non-group member with the snippet; a
                // member whose only group is the snippet group adds nothing.
                HashSet<GH_Group> membersGroupsOutsideSnippet = new HashSet<GH_Group>();
                foreach (var objId in groupObjIds)
                {
                    if (!(canvasDocNode.GetObjectByInstanceId(objId, false) is GH_Group))
                    {
                        var groupsObjectIsMemberOf = canvasDocNode.GetGroupsObjectIsMemberOf(objId);

                        if (
                            groupsObjectIsMemberOf is not null &&
                            groupsObjectIsMemberOf.Any()
                        )
                        {
                            if (
                                !(
                                    groupsObjectIsMemberOf.Count == 1 &&
                                    groupsObjectIsMemberOf[0] == parentGroup
                                )
                            )
                            {
                                foreach (var groupObjectIsMemberOf in groupsObjectIsMemberOf
                                    .Where(g => g != parentGroup))
                                {
                                    membersGroupsOutsideSnippet.Add(groupObjectIsMemberOf);
                                }
                            }
                        }
                    }
                }

                if (
                    membersGroupsOutsideSnippet is not null &&
                    membersGroupsOutsideSnippet.Any()
                )
                {
                    foreach (var memberGroupOutside in membersGroupsOutsideSnippet)
                    {
                        // An outside group is pulled in only when every non-group member that
                        // resolves on the canvas is also a member of the snippet. For example,
                        // with snippet ids {A, B, C}, a group of {A, B} is added and a group of
                        // {A, D} is not. Groups whose members are all groups or all unresolved are
                        // skipped.
                        if (
                            memberGroupOutside.ObjectIDs?
                                .Select(id => canvasDocNode.GetObjectByInstanceId(id, false))?
                                .Where(o => o != null && !(o is GH_Group))?
                                .ToList()
                                is var groupCandidateMembers &&
                            groupCandidateMembers != null && groupCandidateMembers.Any()
                        )
                        {
                            if (
                                groupCandidateMembers.Select(o => o.InstanceGuid).ToHashSet().IsSubsetOf(
                                    groupObjIds
                                )
                            )
                            {
                                // Group only contains objects ids that are in our snippet
                                snippetObjects.Add(memberGroupOutside);
                            }
                        }
                    }
                }

                // Nested snippet containers are merged recursively: each child's group component
                // and all of its own SnippetObjects are added, but only when the child has at
                // least one object.
                if (
                    this.ChildContainers is var dc &&
                    dc?.Where(cn => cn is SnippetContainerNode)?.Cast<SnippetContainerNode>() is var snippetChildContainers &&
                    snippetChildContainers != null && snippetChildContainers.Any()
                )
                {
                    foreach (SnippetContainerNode snippetCN in snippetChildContainers)
                    {
                        if (snippetCN.DocumentNode is not null &&
                            snippetCN.DocumentNode is DocumentNodeForSnippet)
                        {
                            if (
                                ((DocumentNodeForSnippet)snippetCN.DocumentNode).SnippetObjects is var innerObjs &&
                                innerObjs is not null && innerObjs.Any()
                            )
                            {
                                // CN itself is an object that is both the container & group and there's 1-1 mapping between the two, at least when this tool created it
                                snippetObjects.Add(snippetCN.Component);
                                foreach (var obj in innerObjs)
                                {
                                    snippetObjects.Add(obj);
                                }
                            }
                        }
                    }
                }

                // The order follows enumeration of the HashSet, not the group's member order.
                return snippetObjects.ToList();
            }
        }

        public override GH_Document? Document
        {
            get
            {
                // Returns the cached document; when there are no snippet objects, nothing is built
                // and the null field is returned.
                if (this.doc is not null)
                {
                    return this.doc;
                }

                if (
                    this.SnippetObjects is var snippetObjs &&
                    snippetObjs != null && snippetObjs.Any()
                )
                {
                    Tuple<bool, string?>? success = null;

                    GH_Document? creationResult = null;
                    creationResult = new GH_Document();
                    // The new document takes the group's instance guid as its id; the cast throws
                    // if DocumentId is null.
                    creationResult.AssignDocumentId((Guid)this.DocumentId);
                    // Copies the snippet objects into the new document with the parent group as
                    // reference, returning a success flag and an optional error message.
                    success = SnippetUtilities.FillDocumentWithSnippetObjects(
                        originalObjects: snippetObjs,
                        targetDoc: creationResult,
                        referenceGroup: (GH_Group)parentContainer.Component,
                        logger: logger); ;

                    if (this.Revision is not null)
                    {
                        // Align date with timestamp in the revision, otherwise hashin the serialisation will result in different values after de-serialisation
                        creationResult.Properties.DateTag = this.Revision.Date;
                    }

                    // Only a successful build is cached; a failure is logged and leaves doc null,
                    // so the next read tries again.
                    if (success.Item1)
                    {
                        if (creationResult is null)
                        {
                            logger?.Log("Document creation from objects appeared to be successful but the resulting object is null");
                        }
                        else
                        {
                            this.doc = creationResult;
                        }
                    }
                    else
                    {
                        logger?.Log("Unable to create document from snippet objects",
                            new object[] {
                                "CreationError", string.IsNullOrEmpty(success.Item2) ? "(empty)" : success.Item2
                            });
                    }
                }

                return doc;
            }
        }

        public override bool HasObjects
        {
            get
            {
                // Checks the group's own member ids directly instead of building SnippetObjects,
                // so it avoids the nested and outside-group merging.
                GH_Group? snippetGroup = parentContainer.Component as GH_Group;

                var canvasDocNode = parentContainer.GetCanvasDocumentNode();

                if (
                    snippetGroup is null ||
                    (
                        snippetGroup.ObjectIDs is null ||
                        !snippetGroup.ObjectIDs.Any()
                    )
                )
                {
                    return false;
                }

                foreach (var objId in snippetGroup.ObjectIDs)
                {
                    var obj = canvasDocNode.GetObjectByInstanceId(objId, false);

                    if (obj is not null)
                    {
                        if (!(obj is GH_Group))
                        {
                            // We need at least one object that is not another group
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Serialises the built document and deserialises it again, keeping the original document
        /// ids and nullifying Hops parameter guids. It then restores the original instance guids
        /// and the revision date before producing the hash content. An empty array is returned if
        /// any step yields null.
        /// </summary>
        public override byte[] DocContentCopyForSha1
        {
            get
            {
                GH_Document? doc = this.Document;
                if (doc == null)
                {
                    return [];
                }

                var docBytes = doc.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, logger);
                var deserialisedDoc = docBytes is null
                    ? null
                    : docBytes.DeserialiseToGhDocument(DefinitionLibrary.Extensions.DocumentIdsAction.UseOriginal, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Nullify, logger, out var documentId, out var warnings);

                if (deserialisedDoc is null)
                {
                    return [];
                }

                var revision = this.Revision;
                // The original document id stored in the revision takes precedence; without a
                // revision, the deserialised document's own id is used.
                var canvasDocId = revision is null ? deserialisedDoc.DocumentID : revision.OriginalDocumentId;

                var originalGuids = this.parentContainer.OriginalGuids;
                if (
                    originalGuids != null && originalGuids.Any()
                )
                {
                    // Reapplies the instance guids recorded on the container, so the hashed
                    // content carries those guids instead of the ones from the rebuilt document.
                    deserialisedDoc.Objects.ApplyInstanceGuids(originalGuids);
                }

                if (revision is not null)
                {
                    // A default (unset) revision date is not copied, so the deserialised document
                    // keeps its own date tag.
                    if (revision.Date != default)
                    {
                        // Align date with timestamp in the revision, otherwise hashin the serialisation will result in different values after de-serialisation
                        deserialisedDoc.Properties.DateTag = revision.Date;
                    }
                }

                return deserialisedDoc.ToContentForGitSha1(originalDocumentId: canvasDocId, Logger: logger);
            }
        }

        /// <summary>
        /// A snippet lives inside a canvas document and has no file path of its own.
        /// </summary>
        public override string? FilePath => default;

        /// <summary>
        /// The cast throws if the container component is not a GH_Group; the null-conditional
        /// operator guards only a null component.
        /// </summary>
        public override Revision? Revision => ((GH_Group)parentContainer.Component)?.ExtractRevision();

        /// <summary>
        /// Applies the revision to the cached document if one exists, then rewrites the group
        /// description. The new text is the current description, the connection marker, the encoded
        /// revision JSON and, when original guids exist, a blank line, the original-info marker and
        /// one guid per line. For example, description "Foo" with guids g1 and g2 becomes Foo,
        /// marker, json, blank line, marker, g1, g2 on separate lines.
        /// </summary>
        public override void ApplyRevision(Revision revision)
        {
            if (this.doc != null)
            {
                this.doc.ApplyRevision(revision);
            }

            GH_Group snippetGroup = (GH_Group)this.parentContainer.Component;

            var serialisedRevision = revision.ToEncodedJsonString();
            var description = this.parentContainer.Description;
            var origInstanceGuids = this.parentContainer.OriginalGuids;

            var desc = "";

            // With an empty description, the text still begins with a newline before the
            // connection marker.
            if (!string.IsNullOrEmpty(description))
            {
                desc += description;
            }

            desc += Environment.NewLine + string.Join(
                Environment.NewLine,
                [
                    ScriptComponentContainerNode.ConnectionStringSubstring,
                    serialisedRevision
                ]);

            if (origInstanceGuids != null && origInstanceGuids.Any())
            {
                desc += Environment.NewLine + Environment.NewLine +
                    string.Join(
                        Environment.NewLine,
                        [
                            ScriptComponentContainerNode.OriginalInfoSubstring,
                            string.Join(Environment.NewLine, origInstanceGuids)
                        ]
                    );
            }

            snippetGroup.Description = desc;
        }

        public DocumentNodeForSnippet(IFileLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Resets every cache, including the clusterable and hopable flags, whereas
        /// ClearCachedDocument keeps those flags.
        /// </summary>
        public override void ClearCachedData()
        {
            this.doc = null;
            this._sha1 = null;

            this.isClusterable = null;
            this.isHopable = null;
        }

        public override void ClearCachedDocument()
        {
            this.doc = null;
            this._sha1 = null;
        }

        /// <summary>
        /// Walks upward through the hierarchy: the processedNodes set stops a node from being
        /// handled twice, which also ends cycles. Each visited node clears its caches before the
        /// call is forwarded to the parent document node of every parent container. savedClusters
        /// and savedHops are passed through unchanged.
        /// </summary>
        public override void InformAncestorContainers(
            HashSet<IDocumentNode> processedNodes,
            HashSet<string> savedClusters,
            HashSet<string> savedHops)
        {
            if (processedNodes.Contains(this))
            {
                return;
            }

            this.ClearCachedData();
            processedNodes.Add(this);

            if (
                this.ParentContainers is var parentContainers &&
                parentContainers is null ||
                !parentContainers.Any()
            )
            {
                // A snippet without a parent container cannot reach its ancestors, so the walk
                // stops here after logging.
                logger?.Log("Snippet document node in the hierarchy was found to have no parent containers");
                return;
            }

            foreach (var container in this.ParentContainers)
            {
                if (
                    container.ParentDocumentNode is not null
                )
                {
                    container.ParentDocumentNode
                        ?.InformAncestorContainers(processedNodes, savedClusters, savedHops);
                }
            }
        }

        /// <summary>
        /// Delegates to the canvas document node and returns null when no loaded canvas document is
        /// reachable.
        /// </summary>
        public override IGH_DocumentObject? GetObjectByInstanceId(Guid instanceId, bool strict)
        {
            var canvasDocNode = parentContainer.GetCanvasDocumentNode();
            if (
                canvasDocNode is null ||
                !(canvasDocNode is DocumentNodeBase) ||
                (canvasDocNode as DocumentNodeBase)?.Document is null
            )
            {
                return null;
            }

            return canvasDocNode.GetObjectByInstanceId(instanceId, strict);
        }

        /// <summary>
        /// Returns null under the same conditions as GetObjectByInstanceId; otherwise the canvas
        /// node answers for the whole canvas, not only the snippet.
        /// </summary>
        public override List<GH_Group>? GetGroupsObjectIsMemberOf(Guid instanceId)
        {
            var canvasDocNode = parentContainer.GetCanvasDocumentNode();
            if (
                canvasDocNode is null ||
                !(canvasDocNode is DocumentNodeBase) ||
                (canvasDocNode as DocumentNodeBase)?.Document is null
            )
            {
                return null;
            }

            return canvasDocNode.GetGroupsObjectIsMemberOf(instanceId);
        }

        /// <summary>
        /// Keeps only the snippet objects that are clusters, Hops components or scripting
        /// components, as reported by IsHops and IsScriptingComponent.
        /// </summary>
        public override List<IGH_DocumentObject>? GetTreeObjects()
        {
            return this.SnippetObjects
                .Where(o => o is GH_Cluster || o.IsHops() || o.IsScriptingComponent())
                .ToList();
        }
    }
}
