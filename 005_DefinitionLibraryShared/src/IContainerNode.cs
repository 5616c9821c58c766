using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{
    public interface IContainerActionGroup
    {
        List<IContainerNode> ContainerNodes { get; }
        List<IContainerActionGroup> Downstream { get; set; }
        int Depth { get; }

        /// <summary>
        /// depth sets the group's place in the Downstream tree.
        /// </summary>
        void Initialise(IFileLogger logger, int depth, params IContainerNode[] containerNodes);
    }
    public interface IContainerNode : INodeBase
    {
        string ContainerTypeStr { get; }

        /// <summary>
        /// FilePath has no guil marks.
        /// </summary>
        string FilePath { get; }          // instance within pathSet (no guil marks)
        bool HasPlaceholder { get; }

        // versioning of container relationship
        string Description { get; }
        string NickName { get; set; }    // within its host doucment, when the container instance was configured

        bool IsExternalised { get; }     // IsExternalised applies to linked documents as opposed to inline definitions
        Guid InstanceId { get; }

        IDocumentNode DocumentNode { get; set; }
        IDocumentNode ParentDocumentNode { get; set; }

        IDocumentNode GetHostDocumentNode();
        IDocumentNode GetCanvasDocumentNode();

        /// <summary>
        /// Swaps the linked document and also resets nickname, description and externalised state
        /// in one call.
        /// </summary>
        bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string filePath = null);

        void SetDescription(string description);

        string DisplayName { get; }
        bool IsNavigable { get; }

        float ComponentPivotX { get; }
        float ComponentPivotY { get; }
        /// <summary>
        /// disentangle defaults to true.
        /// </summary>
        bool Disconnect(bool disentangle = true);
        /// <summary>
        /// Each inner list is one traversal path of strings.
        /// </summary>
        List<List<string>> Traversals { get; }
        bool IsUpToDate { get; }

    }
}
