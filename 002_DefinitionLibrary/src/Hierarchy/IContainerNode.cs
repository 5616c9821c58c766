/*
 * Declares a container node, which extends INodeBase. It links a container to the document node it
 * holds and to the parent document node it sits in. It adds lookups for host and canvas documents,
 * display and description data, pivot coordinates, navigability and disconnection.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Hierarchy
{
    public interface IContainerNode : INodeBase
    {
        string ContainerTypeStr { get; }
        string FilePath { get; }
        bool HasPlaceholder { get; }
        string Description { get; }
        string? NickName { get; set; }
        bool IsExternalised { get; }
        Guid InstanceId { get; }
        /// <summary>
        /// DocumentNode is declared nullable while ParentDocumentNode is not, so only the held
        /// document may be absent.
        /// </summary>
        IDocumentNode? DocumentNode { get; set; }
        IDocumentNode ParentDocumentNode { get; set; }
        IDocumentNode? GetHostDocumentNode();
        IDocumentNode? GetCanvasDocumentNode();
        /// <summary>
        /// Swaps in a new document node together with its nickname, description and externalised
        /// flag; filePath is optional and defaults to null.
        /// </summary>
        bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string? filePath = null);
        void SetDescription(string description);

        string DisplayName { get; }

        bool IsNavigable { get; }
        float ComponentPivotX { get; }
        float ComponentPivotY { get; }

        bool Disconnect(bool disentangle = true);

        List<List<string>> Traversals { get; }

        bool IsUpToDate { get; }
    }
}
