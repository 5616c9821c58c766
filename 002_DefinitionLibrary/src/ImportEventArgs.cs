/*
 * Carries an import's data to event handlers: the revision to display, nested revisions for
 * logging, instance ids, ancestor ids and the container node type. The constructor copies each
 * sequence into a new list, so later changes to the caller's collections don't show through.
 */
using DefinitionLibrary.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary
{
    public class ImportEventArgs : EventArgs
    {
        private readonly Revision topRevisionForDisplay;
        private readonly List<Revision> nestedRevisionsForLogging;
        private readonly List<Guid> instanceIds;
        private readonly int versionDiff;
        private readonly List<Guid> ancestorInstanceIds;
        private readonly Type containerNodeType;

        public Revision Revision => this.topRevisionForDisplay;
        public List<Revision> NestedRevisions => this.nestedRevisionsForLogging;
        public List<Guid> InstanceIds => this.instanceIds;
        public List<Guid> AncestorInstanceIds => this.ancestorInstanceIds;

        public Type ContainerNodeType => this.containerNodeType;


        /// <summary>
        /// Null sequences stay null; because ancestor ids are params, calling with none gives an
        /// empty list rather than null.
        /// </summary>
        public ImportEventArgs(Revision topRevisionForDisplay, IEnumerable<Revision> nestedRevisionsForLogging, IEnumerable<Guid> instanceIds, Type containerNodeType, params Guid[] ancestorInstanceIds)
        {
            this.topRevisionForDisplay = topRevisionForDisplay;
            this.nestedRevisionsForLogging = nestedRevisionsForLogging != null ? nestedRevisionsForLogging.ToList() : null;
            this.instanceIds = instanceIds != null ? instanceIds.ToList() : null;
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
            this.containerNodeType = containerNodeType;
        }
    }
}
