/*
 * Represents a Grasshopper cluster on the canvas as a container node, looking up the live
 * GH_Cluster through the base Component lookup each time it is needed. Some methods push content
 * into the cluster, either from a file with CreateFromFilePath or from an in-memory document with
 * CreateFromDocument. Others read its file path, names, description and sync state.
 * ReplaceDocumentNode repoints the node at a different child document node, keeps the
 * parent-container links on both document nodes consistent, and undoes those links if a step
 * throws. Copies lists further cluster nodes that DocumentNode.InformAncestorContainers reloads
 * and propagates through after this cluster is saved.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary.Shared;
using System.Collections.Generic;
using Rhino.UI;
using Rhino;
using DefinitionLibrary.Document;
using System.ComponentModel;
using Rhino.Geometry;
using System;

namespace DefinitionLibrary.Hierarchy
{
    public class ClusterContainerNode : ContainerNode
    {
        public override string ContainerTypeStr => "cluster";
        /// <summary>
        /// Null when the component cannot be resolved or is not a GH_Cluster, which the base
        /// IsExternalised treats as an internal cluster.
        /// </summary>
        public override string FilePath => (Component as GH_Cluster)?.FilePath;
        /// <summary>
        /// Read by DocumentNode.InformAncestorContainers, which reloads each copy and informs that
        /// copy's own ancestors.
        /// </summary>
        public HashSet<ClusterContainerNode> Copies { get; } = new HashSet<ClusterContainerNode>();
        public override string NickName => (Component as IGH_InstanceDescription).NickName;
        public ClusterContainerNode(Guid instanceId, IDocumentNode parentDocumentNode, IFileLogger logger) : base(instanceId, parentDocumentNode, logger) { }

        /// <summary>
        /// Re-reads the cluster content from its own file path. It returns early for an internal
        /// cluster, which has no file to read.
        /// </summary>
        public void Reload()
        {
            if (!IsExternalised) return;
            var cluster = (GH_Cluster)Component;
            cluster.CreateFromFilePath(cluster.FilePath);
        }
        /// <summary>
        /// Rebuilds the cluster's inner definition from the given document.
        /// InformAncestorContainers does not call this for clusters; ReplaceDocumentNode uses it
        /// for internal ones.
        /// </summary>
        public void UpdateDocument(GH_Document document)
        {
            var cluster = (GH_Cluster)Component;
            cluster.CreateFromDocument(document);
        }
        /// <summary>
        /// The set keeps one propagation pass from writing the same file twice. With a set, each
        /// file path is written at most once. With null, the file is written every time.
        /// </summary>
        public void Save(HashSet<string> savedClusters = null)
        {
            var cluster = (GH_Cluster)Component;
            if (savedClusters == null || (!savedClusters.Contains(cluster.FilePath)))
            {
                cluster.WriteGhClusterFile(cluster.FilePath);
                savedClusters?.Add(cluster.FilePath);
            }
        }

        public override string DisplayName
        {
            get
            {
                // Name is preferred unless it is empty or still the default cluster name. For
                // example, with the default Name and NickName "Mesh tools*", the result is "Mesh
                // tools", because trailing asterisks are stripped.
                var candidate = string.IsNullOrEmpty(this.Name) || this.Name.Eq(CanvasContext.DefaultClusterName) ? this.NickName : this.Name;
                return candidate.TrimEnd('*');
            }
        }

        public override bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string filePathOverride = null)
        {
            var cluster = (GH_Cluster)Component;
            // Captured before the swap so the error log can report the old group id even after the
            // links are restored.
            var oldDocumentGroupId = DocumentNode?.GroupId;
            var oldDocumentNode = DocumentNode;
            try
            {
                // Links are moved first, before the cluster content changes, so the new document
                // node already lists this container as a parent when the cluster is reloaded.
                this.DocumentNode.RemoveParentContainer(this);
                this.DocumentNode = newDocumentNode;
                newDocumentNode.AddParentContainer(this);
                // IsExternalised still reflects the cluster's current file path here.
                // Internalising first detaches an externalised cluster from its file when the
                // replacement is internal.
                if (this.IsExternalised && !newIsExternalised)
                {
                    cluster.Internalise();
                }
                if (newIsExternalised)
                {
                    // The cast to DocumentNode throws if the new node is another IDocumentNode
                    // type. The catch block below then restores the old links.
                    cluster.CreateFromFilePath(filePathOverride ?? ((DocumentNode)newDocumentNode).FilePath);
                }
                else if (newDocumentNode is DocumentNode documentNode)
                {
                    this.UpdateDocument(documentNode.Document);
                }
                // Default or empty values are skipped, so the cluster keeps its existing nickname
                // rather than being reset to the placeholder.
                if (!string.IsNullOrEmpty(nickName) && !nickName.Eq(CanvasContext.DefaultClusterName))
                {
                    (Component as IGH_InstanceDescription).NickName = nickName;
                }
                if (!string.IsNullOrEmpty(description) && !description.Eq(CanvasContext.DefaultClusterDescription))
                {
                    this.SetDescription(description);
                }
                // The canvas document's object-index caches and hash may no longer match after the
                // cluster content changes, so they are dropped.
                this.GetCanvasDocumentNode().ClearCachedData();
                return true;
            }
            catch (Exception ex)
            {
                // Links are restored only if DocumentNode was already reassigned. If the exception
                // came from removing the old parent link, nothing is rolled back. Changes already
                // made to the cluster content are not undone.
                if (!ReferenceEquals(this.DocumentNode, oldDocumentNode))
                {
                    newDocumentNode.RemoveParentContainer(this);
                    this.DocumentNode = oldDocumentNode;
                    oldDocumentNode?.AddParentContainer(this);
                }
                logger?.Log("Error when replacing document node in cluster container", ex, new object[]
                {
                    "OldDocumentGroupId", oldDocumentGroupId,
                    "NewDocumentGroupId", newDocumentNode.GroupId,
                    "InstanceId", InstanceId
                });
                return false;
            }
        }

        /// <summary>
        /// Loads the cluster content from the given file path.
        /// </summary>
        public void SetFilePath(string filePath)
        {
            var cluster = (GH_Cluster)Component;
            cluster.CreateFromFilePath(filePath);
        }

        /// <summary>
        /// Returns null for an empty description or the default cluster description, so callers can
        /// treat both as unset. The setter does nothing; SetDescription writes to the component
        /// instead.
        /// </summary>
        public override string Description
        {
            get
            {
                var cluster = (GH_Cluster)Component;
                if (!string.IsNullOrEmpty(cluster.Description) && !cluster.Description.Eq(CanvasContext.DefaultClusterDescription))
                {
                    return cluster.Description;
                }
                return null;
            }
            protected set { }
        }

        public void Internalise()
        {
            if (this.Component is GH_Cluster cluster)
            {
                cluster.Internalise();
            }
        }

        /// <summary>
        /// The base call strips definition-library revisions from the child document. The cluster
        /// is then internalised, and with disentangle it gets a fresh DocumentId. Names and
        /// description are reset to the defaults, which DisplayName and Traversals then treat as
        /// unnamed.
        /// </summary>
        public override bool Disconnect(bool disentangle = true)
        {
            base.Disconnect();
            var cluster = (GH_Cluster)Component;
            if (this.IsExternalised)
            {
                cluster.Internalise();
            }
            if (disentangle)
            {
                cluster.DocumentId = System.Guid.NewGuid();
            }
            cluster.Name = CanvasContext.DefaultClusterName;
            cluster.NickName = CanvasContext.DefaultClusterName;
            cluster.Description = CanvasContext.DefaultClusterDescription;
            return true;
        }

        /// <summary>
        /// Internal clusters, and clusters that cannot be resolved (their FilePath is null), always
        /// count as up to date. Only an externalised cluster consults Grasshopper's synchronisation
        /// state.
        /// </summary>
        public override bool IsUpToDate
        {
            get
            {
                var cluster = (GH_Cluster)Component;
                if (!this.IsExternalised || cluster == null)
                {
                    return true;
                }
                else
                {
                    return cluster.Synchronisation == GH_Synchronisation.UpToDate;
                }
            }
        }
    }
}
