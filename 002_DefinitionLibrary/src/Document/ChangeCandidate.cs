/*
 * Groups the container nodes that hold the same published content so they can be changed together,
 * and keeps the latest metadata and description for display. DisplayContentFormat is read from the
 * first container's document node.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Octokit;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Document
{
    public class ChangeCandidate : SourceAction, IChangeCandidate
    {
        public List<IContainerNode> ContainerNodes { get; }
        public string LatestDescriptionMarkdown { get; set; }
        public MetaData LatestMetaData { get; set; }
        public ContentFormat? DisplayContentFormat { get { return ContainerNodes?.FirstOrDefault()?.DocumentNode?.ContentFormat; } }

        public ChangeCandidate(IEnumerable<IContainerNode> containers)
        {
            ContainerNodes = containers?.ToList();
        }

    }
}
