/*
 * Declares a change candidate through two enums and an interface. The enums say whether a change
 * is available and how far it has progressed. The interface holds the latest metadata, description
 * markdown and the container nodes involved.
 */
using System.Collections.Generic;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Document
{
    public enum ChangeType
    {
        None,
        Available
    }

    public enum ChangeProgress
    {
        NotStarted, InProgress, Completed, Errored
    }

    public interface IChangeCandidate
    {
        MetaData LatestMetaData { get; set; }
        string LatestDescriptionMarkdown { get; set; }

        ChangeProgress ChangeProgress {get; set;}

        ChangeType ChangeType { get; set; }

        string Label { get; set; }

        // invariable description of latest definition
        string Platform { get; set; }
        string Owner { get; set; }

        List<IContainerNode> ContainerNodes { get; }
        /// <summary>
        /// Downstream holds further change candidates of the same type, so candidates can nest into
        /// a tree.
        /// </summary>
        List<IChangeCandidate> Downstream { get; }
    }
}
