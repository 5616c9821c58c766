/*
 * Declares a group of container nodes at a depth with a settable list of downstream groups. The
 * group is set up by Initialise with a logger, the depth and the nodes.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System.Collections.Generic;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Hierarchy
{
    public interface IContainerActionGroup
    {
        List<IContainerNode> ContainerNodes { get; }

        List<IContainerActionGroup> Downstream { get; set; }

        int Depth { get; }

        void Initialise(IFileLogger logger, int depth, params IContainerNode[] containerNodes);
    }
}
