/*
 * Contract for a hierarchy rooted at a canvas document node, offering duplication, grouping into
 * action groups, depth and leaf queries, and whole-tree traversal operations.
 */
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{
    public interface IHierarchy
    {
        ICanvasDocumentNode RootDocumentNode { get;  }
        void Disentangle(IDocumentNode documentNode);
        IHierarchy DuplicateHierarchy();
        /// <summary>
        /// The out parameters return the document id and the guids as they were before cloning.
        /// </summary>
        IHierarchy DuplicateHierarchyWithCloning(IFileLogger logger, out Guid documentIdBeforeCloning, out List<Guid> guidsBeforeCloning);
        /// <summary>
        /// The new() constraint lets the implementation construct groups of whichever concrete type
        /// the caller names.
        /// </summary>
        List<V> GetContainerActionGroups<V>(IEnumerable<string> distinctSlugs, List<IContainerNode> startNodesOverride =null) where V : IContainerActionGroup, new();
        List<U> GetDocumentActionGroups<U>(List<IDocumentNode> startNodesOverride = null) where U : IDocumentActionGroup, new();
        List<IDocumentNode> GetDocumentNodesByDepth(int specifiedDepth);
        bool GetEntangledSet(IContainerNode selectedContainerNode, out List<IDocumentNode> entangledDocumentNodeSet, out List<IContainerNode> entangledContainerSet);
        List<IDocumentNode> GetLeafDocumentNodes();
        void TraverseAndInternalise();
        void TraverseAndRemoveNullNodesWithCopies(IDocumentNode nodeOverride = null);
        void TraverseAndSetSlugVersionHopsPaths();
    }

}
