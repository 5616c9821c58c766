/*
 * Holds one Grasshopper definition in the hierarchy. The definition is either a GH_Document given
 * to the constructor or, when none is stored, the definition extracted from its first parent
 * container's component on each access. Two lookup caches are built in one pass over the
 * document's objects: each object's index by instance guid, and for each non-group object the
 * indices of groups listing it. GetObjectByInstanceId rebuilds these caches when the object count
 * changes or a strict check fails, and ClearCachedData empties them. InformAncestorContainers
 * propagates an edit upward by saving or updating containers and recursing into parent documents.
 * Shared sets stop it from revisiting a document or writing a file twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace DefinitionLibrary.Hierarchy
{
    public class DocumentNode : DocumentNodeBase
    {
        /// <summary>
        /// Null for nodes built with the logger-only constructor or after ClearCachedDocument, in
        /// which case Document falls back to the parent container.
        /// </summary>
        protected GH_Document _document;

        public override GH_Document Document
        {
            get
            {
                if (_document is null)
                {
                    // This result is not stored, so every access extracts the document from the
                    // component again.
                    return ((ContainerNode)ParentContainers?.FirstOrDefault())?.Component?.GetDocument(logger, Grasshopper.Instances.DocumentServer);
                }
                return _document;
            }
        }

        public override string FilePath => Document?.FilePath;

        public override Revision Revision
        {
            get
            {
                var gh_doc = Document;
                if (gh_doc is null)
                {
                    return null;
                }
                else
                {
                    return gh_doc.ExtractRevision();
                }
            }
        }

        /// <summary>
        /// Filled by PopulateLocalIndicesCaches. The second map keys a non-group object's guid to
        /// the document indices of the groups that list it.
        /// </summary>
        public Dictionary<Guid, int> objectIndexByGuid = new Dictionary<Guid, int>();
        public Dictionary<Guid, List<int>> groupGuidsByObjectGuid = new Dictionary<Guid, List<int>>();

        /// <summary>
        /// Builds the lookup caches immediately from the given document.
        /// </summary>
        public DocumentNode(GH_Document document, IFileLogger logger)
        {
            this.logger = logger;
            this._document = document;
            PopulateLocalIndicesCaches();
        }
        /// <summary>
        /// Caches start empty and are filled on the first lookup.
        /// </summary>
        public DocumentNode(IFileLogger logger)
        {
            this.logger = logger;
        }

        public override void ClearCachedData()
        {
            // _sha1 is held by the base class and is recomputed after being reset here.
            _sha1 = null;
            objectIndexByGuid.Clear();
            groupGuidsByObjectGuid.Clear();
        }

        public override IGH_DocumentObject GetObjectByInstanceId(Guid instanceId, bool strict)
        {
            var doc = Document;
            if (doc?.Objects == null || doc.ObjectCount == 0)
            {
                return null;
            }

            // A count mismatch means objects were added or removed, so the whole index is rebuilt
            // before the lookup.
            if (objectIndexByGuid.Count != doc.ObjectCount)
            {
                PopulateLocalIndicesCaches();
            }
            else if (strict)
            {
                if (!objectIndexByGuid.ContainsKey(instanceId)
                    || objectIndexByGuid[instanceId] >= doc?.ObjectCount
                    || doc?.Objects[objectIndexByGuid[instanceId]]?.InstanceGuid != instanceId)
                {
                    PopulateLocalIndicesCaches();
                }
            }

            // The final check makes a stale or missing entry return null rather than a different
            // object.
            if (!objectIndexByGuid.ContainsKey(instanceId)
                || doc?.Objects[objectIndexByGuid[instanceId]]?.InstanceGuid != instanceId)
            {
                return null;
            }

            return doc.Objects[objectIndexByGuid[instanceId]];
        }

        /// <summary>
        /// Returns null, not an empty list, for an empty document, an unknown object or an object
        /// in no group.
        /// </summary>
        public override List<GH_Group> GetGroupsObjectIsMemberOf(Guid instanceId)
        {
            GH_Document doc = Document;
            if (doc?.Objects == null || doc.ObjectCount == 0)
            {
                return null;
            }

            // The non-strict lookup also rebuilds the caches when the object count has changed, so
            // the group map below is current.
            if (this.GetObjectByInstanceId(instanceId, false) is null)
            {
                return null;
            }

            if (!groupGuidsByObjectGuid.ContainsKey(instanceId) || groupGuidsByObjectGuid[instanceId] == null || !groupGuidsByObjectGuid[instanceId].Any())
            {
                return null;
            }

            var goodIndices = new List<int>();
            // Indices can be stale after edits, so only those still pointing at a GH_Group are
            // kept.
            foreach (var groupIndex in groupGuidsByObjectGuid[instanceId])
            {
                if (doc.Objects[groupIndex] is GH_Group)
                {
                    goodIndices.Add(groupIndex);
                }
            }

            if (goodIndices != null && goodIndices.Any())
            {
                var casted = goodIndices.Select(i => doc.Objects[i]) as IEnumerable<IGH_DocumentObject>;
                return casted?.Cast<GH_Group>().ToList();
            }

            return null;
        }

        /// <summary>
        /// Collects clusters, Hops components and scripting components, which are the object kinds
        /// treated as containers. Document is assumed to be non-null here.
        /// </summary>
        public override List<IGH_DocumentObject> GetTreeObjects()
        {
            var objects = new List<IGH_DocumentObject>();
            var doc = Document;
            var objectCount = doc.ObjectCount;
            for (var i = 0; i < objectCount; i++)
            {
                var obj = doc.Objects[i];
                if (obj is GH_Cluster || obj.IsHops() || obj.IsScriptingComponent())
                {
                    objects.Add(obj);
                }
            }
            return objects;
        }

        public override void ClearCachedDocument()
        {
            _document = null;
        }

        /// <summary>
        /// Snippet containers are yielded and then descended into through their child document.
        /// Every other container is yielded without descending, so containers inside snippets are
        /// included but those inside clusters, Hops or scripts are not.
        /// </summary>
        public IEnumerable<IContainerNode> GetLocalContainers()
        {
            foreach (var child in ChildContainers)
            {
                foreach (var c in Review(child))
                {
                    yield return c;
                }
            }

            IEnumerable<IContainerNode> Review(IContainerNode container)
            {
                if (container is SnippetContainerNode snippetContainer)
                {
                    yield return container;
                    if (container.DocumentNode != null && container.DocumentNode.ChildContainers != null)
                    {
                        foreach (var c in container.DocumentNode.ChildContainers)
                        {
                            foreach (var cc in Review(c))
                            {
                                yield return cc;
                            }
                        }
                    }
                }
                else
                {
                    yield return container;
                }
            }
        }

        public override void InformAncestorContainers(HashSet<IDocumentNode> processedNodes, HashSet<string> savedClusters, HashSet<string> savedHops)
        {
            // The shared processedNodes set stops cycles and repeat visits within one propagation
            // pass.
            if (processedNodes.Contains(this))
            {
                return;
            }
            ClearCachedData();
            processedNodes.Add(this);

            // A top-level document has no container to inform, so only its own file is saved, and
            // only when it has a path.
            if (ParentContainers == null || !ParentContainers.Any())
            {
                // The definition is not externalized, but the file itself might be stored externally. Hence, we must check and the save file if necessary
                if (!string.IsNullOrEmpty(FilePath))
                {
                    Save();
                }
                return;
            }
            foreach (var parentContainer in ParentContainers)
            {
                var informParent = true;
                var group = parentContainer.ParentDocumentNode.DefaultName;

                // An externalised Hops is written to its file and propagation stops there. An
                // internal Hops receives this document and propagation continues to its parent.
                if (parentContainer is HopsContainerNode hopsContainer)
                {
                    if (hopsContainer.IsExternalised)
                    {
                        hopsContainer.Save(savedHops);
                        informParent = false;
                    }
                    else
                    {
                        hopsContainer.UpdateDocument(this.Document);
                    }
                }
                else if (parentContainer is ClusterContainerNode clusterContainer)
                {
                    // An externalised cluster is saved and reloaded. Copies are then reloaded and
                    // informed, and their descendant documents are marked processed so the pass
                    // does not visit them again.
                    if (clusterContainer.IsExternalised)
                    {
                        // always save the original cluster, which is being edited
                        clusterContainer.Save(savedClusters);
                        clusterContainer.Reload();
                    }
                    foreach (var copy in clusterContainer.Copies)
                    {
                        copy.Reload();
                        copy.DocumentNode?.InformAncestorContainers(processedNodes, savedClusters, savedHops);
                        if (copy.DocumentNode?.ChildContainers?.Any() == true)
                        {
                            foreach (var node in copy.DocumentNode?.DescendantDocumentNodes)
                            {
                                processedNodes.Add(node);
                            }
                        }
                    }
                }
                // Recurses into the document that holds this container.
                if (informParent && parentContainer.ParentDocumentNode is not null)
                {
                    ((DocumentNodeBase)parentContainer.ParentDocumentNode)?.InformAncestorContainers(processedNodes, savedClusters, savedHops);
                }
            }
        }

        public void Save(string? path = null, DefinitionLibrary.Extensions.HopsParamsGuidsAction hopsParamsGuidsAction = DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged)
        {
            // Without a path, only a top-level document with an existing file path is saved in
            // place; otherwise nothing is written.
            if (string.IsNullOrEmpty(path))
            {
                if (ParentContainers == null || !ParentContainers.Any())
                {
                    if (!string.IsNullOrEmpty(FilePath))
                    {
                        new GH_DocumentIO(Document).Save();
                        return;
                    }
                }
            }
            // With a path, the document is written there, either quietly through GH_DocumentIO or
            // as serialised bytes when Hops parameter guids must be changed. Its FilePath then
            // points at the new file.
            if (!string.IsNullOrEmpty(path))
            {
                if (hopsParamsGuidsAction == DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged)
                {
                    GH_DocumentIO docIO = new GH_DocumentIO(this.Document);
                    docIO.SaveQuiet(path);
                }
                else
                {
                    byte[] array = this.Document.ToByteArray(hopsParamsGuidsAction, logger);
                    File.WriteAllBytes(path, array);
                }
                this.Document.FilePath = path;
            }
        }

        public int RemoveParentData(List<GH_Revision> parentRevisions, string parentDescription)
        {
            // Delegates to the document extension, which returns a count.
            return Document.RemoveParentData(parentRevisions, parentDescription);
        }

        private void PopulateLocalIndicesCaches()
        {
            var doc = Document;
            // An empty document returns before the clear below, so any existing entries stay in
            // place.
            if (doc?.Objects == null || doc.Objects.Count == 0)
            {
                return;
            }

            objectIndexByGuid.Clear();
            groupGuidsByObjectGuid.Clear();

            var groupGuids = new HashSet<Guid>();
            var objectGuids = new HashSet<Guid>();

            for (var i = 0; i < doc.Objects.Count; i++)
            {
                var obj = doc.Objects[i];
                if (obj is GH_Group)
                {
                    groupGuids.Add(obj.InstanceGuid);
                }
                else
                {
                    objectGuids.Add(obj.InstanceGuid);
                }
                // Dictionary.Add throws if two objects share an instance guid.
                objectIndexByGuid.Add(obj.InstanceGuid, i);
            }

            if (!groupGuids.Any()) { return; }

            foreach (var groupGuid in groupGuids)
            {
                var group = doc.Objects[objectIndexByGuid[groupGuid]];
                if (group is GH_Group ghGroup)
                {
                    foreach (var obj in ((GH_Group)group).ObjectIDs)
                    {
                        // Only non-group members are recorded, so a group nested in another group
                        // gets no entry.
                        if (objectGuids.Contains(obj))
                        {
                            if (!groupGuidsByObjectGuid.ContainsKey(obj))
                            {
                                groupGuidsByObjectGuid.Add(obj, new List<int>());
                            }
                            groupGuidsByObjectGuid[obj].Add(objectIndexByGuid[groupGuid]);
                        }
                    }
                }
            }
        }
    }
}
