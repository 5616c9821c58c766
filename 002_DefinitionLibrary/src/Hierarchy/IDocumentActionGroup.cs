/*
 * Declares a group of document nodes linked both upstream and downstream to other groups.
 * Initialise sets it up with a logger, its depth and a maximum number of descendants.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System.Collections.Generic;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Hierarchy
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
}
