/*
 * Holds a change entry's metadata together with two lists, downstream candidates and container
 * nodes, and exposes them through both IChangeCandidate and IContainerActionGroup. Initialise sets
 * the logger and depth and appends the given nodes.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Document
{
    public class ChangeCandidate : IContainerActionGroup, IChangeCandidate
    {
        IFileLogger _logger;

        public ChangeType ChangeType { get; set; }
        public ChangeProgress ChangeProgress { get; set; }
        public MetaData LatestMetaData { get; set; }

        public string Label { get; set; }
        public string Platform { get; set; }
        public string Owner { get; set; }

        List<IChangeCandidate> IChangeCandidate.Downstream
        {
            // Returns a new list on each read, so adding to the result does not change downstream.
            get { return downstream.Cast<IChangeCandidate>().ToList(); }
        }
        List<IContainerActionGroup> IContainerActionGroup.Downstream
        {
            get 
            {
                return downstream.Cast<IContainerActionGroup>().ToList(); 
            }
            set
            {
                // A list that holds anything other than ChangeCandidate is ignored without error,
                // leaving downstream as it was.
                if (value.All(v => v is ChangeCandidate))
                {
                    downstream = value.Cast<ChangeCandidate>().ToList();
                }
            }
        }

        private List<ChangeCandidate> downstream = new List<ChangeCandidate>();
        public string LatestDescriptionMarkdown { get; set; }

        private List<IContainerNode> containerNodes = new List<IContainerNode>();
        /// <summary>
        /// Both interfaces return the same list instance, so a change made through one shows
        /// through the other.
        /// </summary>
        List<IContainerNode> IContainerActionGroup.ContainerNodes => containerNodes;
        List<IContainerNode> IChangeCandidate.ContainerNodes => containerNodes;

        public int Depth { get; set; } = 0;
        public ChangeCandidate()
        {

        }
        public void Initialise(IFileLogger logger, int depth, params IContainerNode[] containerNodes)
        {
            this._logger = logger;
            // Nodes are appended rather than replaced, so calling Initialise twice accumulates
            // nodes.
            this.Depth = depth;
            ((IContainerActionGroup)this).ContainerNodes.AddRange(containerNodes);
        }
    }
}
