/*
 * Contracts for document nodes in a graph of documents linked through container nodes, and for
 * groups of such nodes. Because ParentContainers and Depths are lists, one document node can sit
 * under several containers and so at several depths. Links are held on both sides, with separate
 * add and remove methods for child and parent containers, and ancestor and descendant views are
 * exposed both as flat node lists and as container paths.
 */
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{

    public interface IDocumentActionGroup
    {
        List<IDocumentNode> Nodes { get; }
        List<IDocumentActionGroup> Downstream { get; set; }
        List<IDocumentActionGroup> Upstream { get; set; }
        int Depth { get; }
        int MaxDescendantsLength { get; }

        void Initialise(IFileLogger logger, int depth, int maxNumDescendants);
    }

    public interface IDocumentNode : INodeBase
    {
        ContentFormat ContentFormat { get; }
        string GroupId { get; }    // for open arch these will likely be different
        string Sha1 { get; }

        // see GetDefaultNameIndex in DocumentNode for details
        string Description { get; }
        /// <summary>
        /// Nullable, so a node may have no document id.
        /// </summary>
        Guid? DocumentId { get; }

        Revision Revision { get; }

        string DisplayName { get; }

        bool DocumentIsNull { get; }

        bool IsModified { get; set; }
        bool IsClusterable { get; }
        bool IsHopable { get; }
        bool HasModifiedDescendants { get; }
        List<NameVersion> PluginsUsed { get; }
        List<IContainerNode> ChildContainers { get; }
        List<IContainerNode> ParentContainers { get; }
        List<int> Depths { get; }

        List<IDocumentNode> AncestorDocumentNodes { get; }
        /// <summary>
        /// A list of paths, each path itself a list of container nodes, unlike the flat
        /// AncestorContainerNodes.
        /// </summary>
        List<List<IContainerNode>> AncestorContainerPaths { get; }
        List<List<IContainerNode>> DescendantContainerPaths { get; }

        List<IDocumentNode> DescendantDocumentNodes { get; }

        List<IContainerNode> AncestorContainerNodes { get; }

        List<IContainerNode> DescendantContainerNodes { get; }

        List<IContainerNode> DescendantCanvasContainers { get; }

        object GetObjectByInstanceId(Guid instanceId, bool strict);
        List<object> GetGroupsObjectIsMemberOf(Guid instanceId);

        byte[] DocContentCopyForSha1 { get; }

        void AddChildContainer(IContainerNode containerNode);
        void AddParentContainer(IContainerNode containerNode);

        void RemoveChildContainer(IContainerNode containerNode);
        void RemoveParentContainer(IContainerNode containerNode);

        void ApplyRevision(Revision revision);

        /// <summary>
        /// The three sets come from the caller, so the same sets can be passed along to each node
        /// in a single pass.
        /// </summary>
        void InformAncestorContainers(HashSet<IDocumentNode> processedNodes, HashSet<string> savedClusters, HashSet<string> savedHops);

        bool Disconnect();

        void ClearCachedData();

        string DefaultName { get; }
    }
}
