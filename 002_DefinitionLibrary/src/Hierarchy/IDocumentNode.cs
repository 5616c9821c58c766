/*
 * Declares a document node, which extends INodeBase. It carries content format, group id, Sha1,
 * revision and modification state. It is linked to parent and child containers and exposes
 * ancestor and descendant nodes and container paths. It also offers lookups of objects and groups
 * by instance id, revision application and cache clearing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using DefinitionLibrary.Shared;
using NameVersion = DefinitionLibrary.Shared.NameVersion;

namespace DefinitionLibrary.Hierarchy
{
    public interface IDocumentNode : INodeBase
    {
        ContentFormat ContentFormat { get; }
        string GroupId { get; }
        string Sha1 { get; }
        string Description { get; }
        /// <summary>
        /// DocumentId is a nullable Guid, so a node can exist without a document id.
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
        List<List<IContainerNode>> AncestorContainerPaths { get; }

        List<List<IContainerNode>> DescendantContainerPaths { get; }

        List<IDocumentNode> DescendantDocumentNodes { get; }
        List<IContainerNode> AncestorContainerNodes { get; }

        /// <summary>
        /// All the descendants.
        /// </summary>
        List<IContainerNode> DescendantContainerNodes { get; }

        /// <summary>
        /// Ony those we would expect to see on the canvas.
        /// </summary>
        List<IContainerNode> DescendantCanvasContainers { get; }

        /// <summary>
        /// The strict flag is passed through to the lookup, and the result is a nullable document
        /// object.
        /// </summary>
        IGH_DocumentObject? GetObjectByInstanceId(Guid instanceId, bool strict);
        List<GH_Group> GetGroupsObjectIsMemberOf(Guid instanceId);

        byte[] DocContentCopyForSha1 { get; }

        /// <summary>
        /// Container links are edited one at a time through these add and remove pairs, for
        /// children and parents alike.
        /// </summary>
        void AddChildContainer(IContainerNode containerNode);
        void AddParentContainer(IContainerNode containerNode);
        void RemoveChildContainer(IContainerNode containerNode);
        void RemoveParentContainer(IContainerNode containerNode);

        void ApplyRevision(Revision revision);
        /// <summary>
        /// The three sets of processed nodes, saved clusters and saved hops are passed in by the
        /// caller, so one set can be shared across several calls.
        /// </summary>
        void InformAncestorContainers(HashSet<IDocumentNode> processedNodes, HashSet<string> savedClusters, HashSet<string> savedHops);
        
        bool Disconnect();
        void ClearCachedData();

        string DefaultName { get; }
    }
}
