/*
 * Models a node in a graph that links Grasshopper documents through container nodes: each document
 * node lists its child containers (containers it holds) and its parent containers (containers that
 * hold it). Each container points back up through ParentDocumentNode and down through
 * DocumentNode. The properties walk this graph to list ancestors, descendants, paths and depths,
 * and visited sets stop cycles and repeated nodes. The class also fingerprints the document's
 * content and removes the library's own revision records from the document. Subclasses supply the
 * document, the revision, the object lookups and the cache clearing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary;
using Extensions = DefinitionLibrary.Extensions;

namespace DefinitionLibrary.Hierarchy
{
    /// <summary>
    /// Holds the container links in both directions and builds every traversal on them; subclasses
    /// must supply Document, which most members read without a null check.
    /// </summary>
    public abstract class DocumentNodeBase : NodeBase, IDocumentNode
    {
        public abstract GH_Document Document { get; }
        public abstract Revision Revision { get; }
        public abstract string FilePath { get; }

        public virtual ContentFormat ContentFormat => ContentFormat.Definition;
        /// <summary>
        /// May be null; it is only passed on to the document helpers.
        /// </summary>
        public IFileLogger logger { get; protected set; }

        protected byte[] _lastDocBytesHash;
        public List<IContainerNode> ChildContainers { get; } = new List<IContainerNode>();
        public List<IContainerNode> ParentContainers { get; } = new List<IContainerNode>();

        protected string _sha1;
        /// <summary>
        /// A document with no objects is identified by its DocumentID, and that value is not
        /// cached. Any other document is hashed once and the result is kept in _sha1 until the
        /// field is reset, so later edits do not show until then.
        /// </summary>
        public virtual string Sha1
        {
            get
            {
                var doc = Document;

                if (doc.Objects == null || doc.ObjectCount == 0)
                    return doc.DocumentID.ToString();

                if (string.IsNullOrEmpty(_sha1))
                {
                    var valueToFingerprint = doc.CalculateTreeSha1(logger);
                    _sha1 = valueToFingerprint;
                }
                return _sha1;
            }
        }

        public bool IsModified { get; set; }
        public virtual Guid? DocumentId => Document?.DocumentID;
        public string DisplayName => Document?.DisplayName;
        public virtual bool IsClusterable => Document?.Clusterable() ?? false;
        public virtual bool IsHopable => Document?.Hopable() ?? false;

        public virtual List<NameVersion> PluginsUsed => Document?.GetPluginsUsed(logger);

        public abstract IGH_DocumentObject GetObjectByInstanceId(Guid instanceId, bool strict);
        public virtual bool HasObjects => Document.Objects is { } && Document.Objects.Any();
        public abstract List<GH_Group> GetGroupsObjectIsMemberOf(Guid instanceId);
        public abstract List<IGH_DocumentObject> GetTreeObjects();
        public virtual string GroupId => Document.GroupId();
        /// <summary>
        /// Returns null both for an empty description and for one equal to
        /// CanvasContext.DefaultDocumentDescription, so the placeholder text is never reported.
        /// </summary>
        public virtual string Description => !string.IsNullOrEmpty(Document.Properties.Description) &&
                                             !Document.Properties.Description.Eq(CanvasContext.DefaultDocumentDescription)
            ? Document.Properties.Description
            : null;

        #region IDocumentNode

        public List<IContainerNode> AncestorContainerNodes
        {
            get
            {
                var ancestors = new HashSet<IContainerNode>();
                CollectAncestorContainers(this, ancestors);
                return ancestors.ToList();
            }
        }

        /// <summary>
        /// Lists every upward route as a separate path, ordered from the nearest container to a
        /// top-level one. For example, if this node sits in container C1 inside document D1, and D1
        /// sits in C2 inside root R, which has no parents, the result is [[C1, C2]].
        /// </summary>
        public List<List<IContainerNode>> AncestorContainerPaths
        {
            get
            {
                var allPaths = new List<List<IContainerNode>>();

                void TraverseUp(IDocumentNode node, List<IContainerNode> currentPath)
                {
                    if (node == null)
                        return;

                    foreach (var parentContainer in node.ParentContainers)
                    {
                        // Each branch copies the path it was given, so sibling routes never share
                        // or change one list.
                        var newPath = new List<IContainerNode>(currentPath) { parentContainer };

                        // Check if this is the top-level node (no additional parents)
                        var hasMoreParents = parentContainer.ParentDocumentNode.ParentContainers.Any();

                        if (!hasMoreParents)
                        {
                            allPaths.Add(newPath);
                        }
                        else
                        {
                            TraverseUp(parentContainer.ParentDocumentNode, newPath);
                        }
                    }
                }

                TraverseUp(this, []);
                return allPaths;
            }
        }

        // DescendantContainerPaths property
        public List<List<IContainerNode>> DescendantContainerPaths
        {
            // Lists each downward route from one of this node's direct child containers to a leaf
            // container, one whose DocumentNode is null or holds no containers. For example, if
            // child A's document holds B and C, the result is [A, B] and [A, C].
            get
            {
                var descendantPaths = new List<List<IContainerNode>>();

                void Traverse(IContainerNode currentContainer, List<IContainerNode> currentPath)
                {
                    // The list being added to is always a fresh copy made by the caller, so this
                    // append stays local to the branch.
                    currentPath.Add(currentContainer);

                    if (currentContainer.DocumentNode?.ChildContainers == null || !currentContainer.DocumentNode.ChildContainers.Any())
                    {
                        // Leaf container: add the full path
                        descendantPaths.Add(new List<IContainerNode>(currentPath));
                        return;
                    }

                    foreach (var child in currentContainer.DocumentNode.ChildContainers)
                    {
                        Traverse(child, [..currentPath]);
                    }
                }

                foreach (var child in ChildContainers)
                {
                    Traverse(child, []);
                }

                return descendantPaths;
            }
        }

        /// <summary>
        /// Every parent container must be a ContainerNode, because the foreach cast throws
        /// otherwise. The set is both the result and the visited guard: a container is expanded
        /// only when Add succeeds, so shared or cyclic ancestry ends.
        /// </summary>
        protected void CollectAncestorContainers(IDocumentNode node, HashSet<IContainerNode> ancestors)
        {
            foreach (ContainerNode parentContainer in node.ParentContainers)
            {
                if (ancestors.Add(parentContainer))
                {
                    CollectAncestorContainers(parentContainer.ParentDocumentNode, ancestors);
                }
            }
        }

        /// <summary>
        /// Returns each reachable child container once, in no guaranteed order.
        /// </summary>
        public List<IContainerNode> DescendantContainerNodes
        {
            get
            {
                var descendants = new HashSet<IContainerNode>();
                CollectDescendantContainers(this, descendants);
                return descendants.ToList();
            }
        }

        /// <summary>
        /// Looks at descendants only; this node's own IsModified flag is not part of the result.
        /// </summary>
        public bool HasModifiedDescendants
        {
            get
            {
                var visitedNodes = new HashSet<IDocumentNode>();
                return CheckModifiedDescendants(this, visitedNodes);
            }
        }

        /// <summary>
        /// Tries three names in order: the revision stored in the document, then the file name
        /// without its extension, then the display name of the first parent container. Returns null
        /// when none of these exists.
        /// </summary>
        public virtual string DefaultName
        {
            get
            {
                var revision = Document?.ExtractRevision();
                if (revision != null) return revision.Name;

                //File Name
                if (!string.IsNullOrEmpty(Document?.FilePath))
                {
                    return Path.GetFileNameWithoutExtension(Document.FilePath);
                }

                //Group Title
                return ParentContainers?.FirstOrDefault()?.DisplayName;
            }
        }

        /// <summary>
        /// Makes the same call as PluginsUsed but cannot be overridden.
        /// </summary>
        public List<NameVersion> Plugins => Document?.GetPluginsUsed(logger);

        /// <summary>
        /// Collects every level reached while climbing through all parents. In the C1/D1/C2/R
        /// example the levels are 0 for this node, 1 for D1 and 2 for R, giving [0, 1, 2].
        /// </summary>
        public List<int> Depths
        {
            get
            {
                var depths = new HashSet<int>();
                CalculateDepth(this, 0, depths);
                return depths.ToList();
            }
        }

        /// <summary>
        /// Depth-first and pre-order; each ancestor document node appears once, at its first
        /// discovery.
        /// </summary>
        public List<IDocumentNode> AncestorDocumentNodes
        {
            get
            {
                var parentContainers = new List<IDocumentNode>();
                var visitedNodes = new HashSet<IDocumentNode>();
                TraverseAncestors(this, parentContainers, visitedNodes);
                return parentContainers.Cast<IDocumentNode>().ToList();
            }
        }

        public List<IDocumentNode> DescendantDocumentNodes
        {
            get
            {
                var parentContainers = new List<IDocumentNode>();
                var visitedNodes = new HashSet<IDocumentNode>();
                TraverseDescendants(this, parentContainers, visitedNodes);
                return parentContainers.Cast<IDocumentNode>().ToList();
            }
        }


        //DFS traversal
        public List<IContainerNode> DescendantCanvasContainers
        {
            // Steps into a child document only through snippet containers. Other containers, such
            // as Hops containers, are listed but their documents are not explored. The visited set
            // is keyed on document nodes, so a document reached twice adds its containers only
            // once.
            get
            {
                var results = new List<IContainerNode>();
                var visited = new HashSet<IDocumentNode>();

                void Traverse(IDocumentNode node)
                {
                    if (node == null || visited.Contains(node))
                        return;
                    visited.Add(node);

                    foreach (var child in node.ChildContainers)
                    {
                        results.Add(child);

                        // Only snippets "step in" and keep traversing
                        if (child is SnippetContainerNode && child.DocumentNode != null)
                        {
                            Traverse(child.DocumentNode);
                        }

                        // Hops boundaries: child itself is collected,
                        // but we do NOT recurse into its documentNode.
                    }
                }

                Traverse(this);
                return results;
            }
        }

        public virtual byte[] DocContentCopyForSha1
        {
            get
            {
                // Passes the revision's original document id along with the logger when building
                // the copy; with no document the result is null.
                var docCopy = Document?.ContentCopyForSha1(Revision?.OriginalDocumentId, logger);
                if (docCopy == null) return null;
                return docCopy;
            }
        }

        public bool DocumentIsNull => Document == null;

        /// <summary>
        /// These are plain list operations: duplicates are accepted, and Remove drops only the
        /// first matching entry.
        /// </summary>
        public void AddChildContainer(IContainerNode containerNode) => ChildContainers.Add(containerNode);
        public void AddParentContainer(IContainerNode containerNode) => ParentContainers.Add(containerNode);
        public void RemoveChildContainer(IContainerNode containerNode) => ChildContainers.Remove(containerNode);
        public void RemoveParentContainer(IContainerNode containerNode) => ParentContainers.Remove(containerNode);



        public virtual void ApplyRevision(Revision revision)
        {
            // The cache is cleared before the document changes, so values derived from the old
            // content are not served afterward.
            ClearCachedData();
            Document.ApplyRevision(revision);
        }

        #endregion

        public abstract void ClearCachedData();
        public abstract void ClearCachedDocument();
        public bool Disconnect()
        {
            return RemoveDefinitionLibraryRevisions();
        }

        /// <summary>
        /// Returns false when the document has no revisions. Otherwise it removes only the revision
        /// entries that deserialise into the library's Revision type, and reports whether at least
        /// one removal succeeded.
        /// </summary>
        public bool RemoveDefinitionLibraryRevisions()
        {
            if ((Document?.Properties?.Revisions?.Count ?? 0) == 0)
                return false;

            // Runs as soon as any revision exists, even if none of them belongs to the library.
            ClearCachedData();

            var serializer = new DataContractJsonSerializer(typeof(Revision));
            var removals = new List<GH_Revision>();
            var didRemove = false;

            foreach (var revision in Document.Properties.Revisions)
            {
                // Entries that do not deserialise as a Revision are left in the document.
                if (revision.Deserialise(serializer) is null) continue;
                removals.Add(revision);
            }

            // The matches are gathered first so the Revisions collection is not changed while it
            // is being enumerated. They are then removed from last to first.
            removals.Reverse();
            foreach (var r in removals)
                if (Document.Properties.Revisions.Remove(r))
                    didRemove = true;

            return didRemove;
        }

        public void GenerateNewDocumentId()
        {
            var newId = System.Guid.NewGuid();
            // Does nothing when there is no document.
            Document?.AssignDocumentId(newId);
        }

        public abstract void InformAncestorContainers(HashSet<IDocumentNode> processedNodes, HashSet<string> savedClusters,
            HashSet<string> savedHops);

        #region Helper Methods
        /// <summary>
        /// Returns true as soon as any reachable descendant document is modified. The visited set
        /// keeps each document from being checked twice and ends cycles.
        /// </summary>
        protected bool CheckModifiedDescendants(IDocumentNode node, HashSet<IDocumentNode> visitedNodes)
        {
            // Check if this node has already been visited
            if (visitedNodes.Contains(node))
                return false;

            visitedNodes.Add(node);

            var descendantContainers = node.ChildContainers.Where(c => c.DocumentNode is {});

            //Check if any of the descendant document nodes are modified
            foreach (var descendantContainer in descendantContainers)
            {
                // An externalised Hops container is skipped entirely: neither it nor anything
                // below it counts.
                if (descendantContainer is HopsContainerNode hopsContainer && hopsContainer.IsExternalised)
                    continue;

                var descendantNode = descendantContainer.DocumentNode;

                if (descendantNode.IsModified)
                    return true;

                // Recur into children
                if (CheckModifiedDescendants(descendantNode, visitedNodes))
                    return true;
            }

            return false;
        }

        // Helper method to calculate depth
        protected void CalculateDepth(IDocumentNode node, int currentDepth, HashSet<int> depths)
        {
            // Records the current level and then climbs every parent, so a node reached by routes
            // of different lengths adds each of those levels. There is no visited guard here.
            depths.Add(currentDepth);

            foreach (var parentContainer in node.ParentContainers)
            {
                if (parentContainer.ParentDocumentNode != null)
                {
                    CalculateDepth(parentContainer.ParentDocumentNode, currentDepth + 1, depths);
                }
            }
        }

        /// <summary>
        /// Adds each parent document on first sight before climbing further. The visited set also
        /// makes a node that appears by several routes be listed once.
        /// </summary>
        protected void TraverseAncestors(IDocumentNode node, List<IDocumentNode> ancestors, HashSet<IDocumentNode> visitedNodes)
        {
            foreach (var parentContainer in node.ParentContainers)
            {
                var parentDocumentNode = parentContainer.ParentDocumentNode;
                if (parentDocumentNode != null && !visitedNodes.Contains(parentDocumentNode))
                {
                    ancestors.Add(parentDocumentNode);
                    visitedNodes.Add(parentDocumentNode);
                    TraverseAncestors(parentDocumentNode, ancestors, visitedNodes);
                }
            }
        }

        /// <summary>
        /// Mirrors TraverseAncestors going down. Containers with no document node are skipped.
        /// </summary>
        protected void TraverseDescendants(IDocumentNode node, List<IDocumentNode> descendants, HashSet<IDocumentNode> visitedNodes)
        {
            foreach (var childContainer in node.ChildContainers)
            {
                var childDocumentNode = childContainer.DocumentNode;
                if (childDocumentNode != null && !visitedNodes.Contains(childDocumentNode))
                {
                    descendants.Add(childDocumentNode);
                    visitedNodes.Add(childDocumentNode);
                    TraverseDescendants(childDocumentNode, descendants, visitedNodes);
                }
            }
        }

        /// <summary>
        /// A container with no document node is still collected; there is simply nothing below it
        /// to expand.
        /// </summary>
        protected void CollectDescendantContainers(IDocumentNode node, HashSet<IContainerNode> descendants)
        {
            foreach (var childContainer in node.ChildContainers)
            {
                if (descendants.Add(childContainer) && childContainer.DocumentNode != null)
                {
                    CollectDescendantContainers(childContainer.DocumentNode, descendants);
                }
            }
        }

        #endregion
    }
}
