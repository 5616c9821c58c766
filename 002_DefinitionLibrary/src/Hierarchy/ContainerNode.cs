/*
 * Base class for nodes that stand for a canvas object holding a nested definition, such as a
 * cluster, Hops, snippet or script component. Each node links the object's InstanceId in
 * ParentDocumentNode to the child DocumentNode it contains. The Grasshopper object itself is not
 * stored; Component finds it by InstanceId in the canvas document node on every access, so the
 * name, description, pivot and file properties read the current canvas state. GetHostDocumentNode
 * and GetCanvasDocumentNode climb the ParentContainers and ParentDocumentNode links upward, and
 * Traversals turns the ancestor container paths into readable name lists.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DefinitionLibrary.Hierarchy
{
    public abstract class ContainerNode : NodeBase, IContainerNode
    {
        public abstract string ContainerTypeStr { get; }
        public abstract string FilePath { get; }
        /// <summary>
        /// May be null; the cluster subclass logs through it with a null-conditional call.
        /// </summary>
        public IFileLogger logger { get; }

        /// <summary>
        /// The nested definition inside this container, whereas ParentDocumentNode is the
        /// definition the container object sits in. The constructor does not set it, so it stays
        /// null until assigned.
        /// </summary>
        public IDocumentNode DocumentNode { get; set; }

        public IDocumentNode ParentDocumentNode { get; set; }
        public Guid InstanceId { get; private set; }

        /// <summary>
        /// Any non-empty file path counts as externalised, URLs included.
        /// </summary>
        public virtual bool IsExternalised => !string.IsNullOrEmpty(FilePath);
        /// <summary>
        /// Only externalised, non-URL paths containing '/' are passed to Extensions.IsPlaceHolder.
        /// Any other path is never a placeholder.
        /// </summary>
        public virtual bool HasPlaceholder => IsExternalised && !FilePath.IsUrl() && FilePath.Contains('/') && Extensions.IsPlaceHolder(FilePath);

        public virtual string Name => Component.Name;
        public virtual string NickName
        {
            get
            {
                return ((IGH_InstanceDescription)Component).NickName;
            }
            set
            {
                ((IGH_InstanceDescription)Component).NickName = value;
            }
        }
        public abstract string Description { get; protected set; }
        /// <summary>
        /// The canvas caches are cleared before the component description is written.
        /// </summary>
        public virtual void SetDescription(string description)
        {
            GetCanvasDocumentNode().ClearCachedData();
            ((IGH_InstanceDescription)Component).Description = description;
        }
        /// <summary>
        /// Uses a strict lookup, so a stale cached index is rebuilt rather than trusted. Returns
        /// null when the object is no longer in the canvas document.
        /// </summary>
        public virtual IGH_DocumentObject Component => ((DocumentNode)GetCanvasDocumentNode())?.GetObjectByInstanceId(InstanceId, true);

        public virtual string DisplayName
        {
            get
            {
                // Falls back to Name only when NickName is null or empty.
                if (!string.IsNullOrEmpty(NickName))
                {
                    return NickName;
                }
                return Name;
            }
        }

        public abstract bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string filePath = null);

        public virtual bool IsNavigable
        {
            get
            {
                // With no ancestor containers, the node is always navigable.
                List<IContainerNode> containerPath = ParentDocumentNode.AncestorContainerNodes?.ToList();
                if (containerPath is null || containerPath.Count == 0)
                {
                    return true;
                }
                // After reversing, the first Hops container met decides the result. It is
                // navigable only if that Hops is externalised to a non-URL path. Non-Hops
                // ancestors never block navigation.
                containerPath.Reverse();
                foreach (var containerNode in containerPath)
                {
                    if (containerNode is HopsContainerNode)
                    {
                        return containerNode.IsExternalised && !containerNode.FilePath.IsUrl();
                    }
                }
                return true;
            }
        }

        public virtual float ComponentPivotX
        {
            get
            {
                // Returns 0 when the component is missing, has no attributes, or has zero width.
                if (!(this.Component is IGH_DocumentObject documentObject) || documentObject.Attributes is null) { return 0; }
                var bounds = documentObject.Attributes.Bounds;
                if (documentObject.Attributes.Bounds.Width > 0)
                {
                    // The centre of the attribute bounds. For example, X 100 and Width 40 give
                    // 120.
                    return documentObject.Attributes.Bounds.X + documentObject.Attributes.Bounds.Width / 2;
                }
                return 0;
            }
        }
        public virtual float ComponentPivotY
        {
            get
            {
                // Same fallbacks as ComponentPivotX, using Y and Height.
                if (!(this.Component is IGH_DocumentObject documentObject) || documentObject.Attributes is null) { return 0; }
                var bounds = documentObject.Attributes.Bounds;
                if (documentObject.Attributes.Bounds.Height > 0)
                {
                    return documentObject.Attributes.Bounds.Y + documentObject.Attributes.Bounds.Height / 2;
                }
                return 0;
            }
        }

        /// <summary>
        /// The base part only strips definition-library revisions from a concrete DocumentNode
        /// child. Subclasses add their own detaching, and the result is always true.
        /// </summary>
        public virtual bool Disconnect(bool disentangle = true)
        {
            if (this.DocumentNode is DocumentNode documentNode)
            {
                documentNode.RemoveDefinitionLibraryRevisions();
            }
            return true;
        }

        /// <summary>
        /// Climbs from this container's own child document. It returns the first document that has
        /// no parent containers, or the child document of an externalised Hops parent whose
        /// document is loaded.
        /// </summary>
        public virtual IDocumentNode GetHostDocumentNode()
        {
            IDocumentNode currentNode = this.DocumentNode;
            while (currentNode != null)
            {
                List<IContainerNode> parentContainers = currentNode.ParentContainers;
                if (parentContainers is null || parentContainers.Count == 0)
                {
                    // Check this before the Hops call, because some Hops containers lose their DocumentNode address when DefinitionLibrary checks for duplicate document assets.
                    return currentNode as DocumentNode;
                }
                foreach (var container in parentContainers)
                {
                    if (container is HopsContainerNode hopsContainer && hopsContainer.IsExternalised && !container.DocumentNode.DocumentIsNull && container.DocumentNode is DocumentNode documentNode)
                    {
                        return documentNode;
                    }
                }
                // When a document has several parent containers, only the first is followed
                // upward.
                currentNode = parentContainers.First().ParentDocumentNode;
            }
            return currentNode as DocumentNode;
        }

        /// <summary>
        /// Starts from the document this container sits in and returns it directly if it is top
        /// level. Otherwise it climbs until a Hops or cluster parent container is found and returns
        /// that container's DocumentNode, or until a top-level document is reached.
        /// </summary>
        public virtual IDocumentNode GetCanvasDocumentNode()
        {
            IDocumentNode rootNode = this.ParentDocumentNode;
            if (rootNode.ParentContainers == null || rootNode.ParentContainers.Count == 0)
            {
                return rootNode;
            }
            while (rootNode != null)
            {
                List<IContainerNode> parentContainers = rootNode.ParentContainers;
                if (parentContainers is null || parentContainers.Count == 0)
                {
                    return rootNode as DocumentNode;
                }
                foreach (IContainerNode container in parentContainers)
                {
                    if (container is HopsContainerNode || container is ClusterContainerNode)
                    {
                        return (DocumentNode)container.DocumentNode;
                    }
                }
                rootNode = parentContainers.First().ParentDocumentNode;
            }
            return rootNode as DocumentNode;
        }

        //     """Gets a list of container traversals for all containers that are ancestors of this one
        //     Returns:
        //         The user-friendly name of a component, as a list of strings, ordered by top down.
        //     """
        public List<List<string>> Traversals
        {
            get
            {
                List<List<string>> traversals = new List<List<string>>();
                // Each path from AncestorContainerPaths runs from the nearest parent to the root.
                // It is turned into names and reversed at the end.
                foreach (List<IContainerNode> traversal in DocumentNode.AncestorContainerPaths)
                {
                    // ParentsToRoot
                    List<string> strTraversal = new List<string>();
                    foreach (IContainerNode parent in traversal)
                    {
                        // Clusters and Hops with an empty or default nickname fall back to
                        // DisplayName, and use a placeholder if that is empty too. Snippets and
                        // script components go straight to a placeholder. Containers of any other
                        // type add no entry to the path.
                        if (parent is ClusterContainerNode)
                        {
                            if (parent.NickName.Eq(CanvasContext.DefaultClusterName) || string.IsNullOrEmpty(parent.NickName))
                            {
                                if (string.IsNullOrEmpty(parent.DisplayName))
                                {
                                    strTraversal.Add("(unnamed cluster)");
                                }
                                else
                                {
                                    strTraversal.Add(parent.DisplayName);
                                }
                            }
                            else
                            {
                                strTraversal.Add(parent.NickName);
                            }
                        }
                        else if (parent is HopsContainerNode)
                        {
                            if (parent.NickName.Eq(CanvasContext.DefaultHopsNickName) || string.IsNullOrEmpty(parent.NickName))
                            {
                                if (string.IsNullOrEmpty(parent.DisplayName))
                                {
                                    strTraversal.Add("(unnamed Hops)");
                                }
                                else
                                {
                                    strTraversal.Add(parent.DisplayName);
                                }
                            }
                            else
                            {
                                strTraversal.Add(parent.NickName);
                            }
                        }
                        else if (parent is SnippetContainerNode)
                        {
                            if (parent.NickName.Eq(CanvasContext.DefaultGroupNickName) || string.IsNullOrEmpty(parent.NickName))
                            {
                                strTraversal.Add("(unnamed group)");
                            }
                            else
                            {
                                strTraversal.Add(parent.NickName);
                            }
                        }
                        else if (parent is ScriptComponentContainerNode)
                        {
                            // this currently does not work because the nickname of a script component is always the
                            // component type. We must check when assembling the parent trees whether the nickname contains
                            // the default nickname
                            var defaultNickName = ((ScriptComponentContainerNode)parent).DefaultNickName();

                            if (parent.NickName.Eq(defaultNickName) || string.IsNullOrEmpty(parent.NickName))
                            {
                                strTraversal.Add("(unnamed script component)");
                            }
                            else
                            {
                                strTraversal.Add(parent.NickName);
                            }
                        }
                    }
                    // Reversed so the list reads from the root down.
                    strTraversal.Reverse();
                    traversals.Add(strTraversal);
                }
                return traversals;
            }
        }

        public virtual bool IsUpToDate => true;

        protected ContainerNode(Guid instanceId, IDocumentNode parentDocumentNode, IFileLogger logger)
        {
            this.InstanceId = instanceId;
            this.ParentDocumentNode = parentDocumentNode;
            this.logger = logger;
        }
    }
}
