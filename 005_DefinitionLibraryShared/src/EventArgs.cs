/*
 * Event payload classes that snapshot their inputs at construction and then expose them through
 * read-only properties. Incoming sequences are copied into new lists with ToList, so later changes
 * to the caller's source sequence do not show through the event, though the properties hand out
 * the stored lists themselves. ImportEventArgs and UpdateRemoveEventArgs turn a null sequence into
 * a null list, while PublishSetEventArgs copies its sequences with no null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Shared
{
    public class ImportEventArgs : EventArgs
    {
        /// <summary>
        /// ancestorInstanceIds is a params array, so leaving it out yields an empty list; only an
        /// explicit null leaves AncestorInstanceIds null.
        /// </summary>
        public ImportEventArgs(Revision topRevisionForDisplay, IEnumerable<Revision> nestedRevisionsForLogging, IEnumerable<Guid> instanceIds, Type containerNodeType, params Guid[] ancestorInstanceIds)
        {
            this.topRevisionForDisplay = topRevisionForDisplay;
            this.nestedRevisionsForLogging = nestedRevisionsForLogging != null ? nestedRevisionsForLogging.ToList() : null;
            this.instanceIds = instanceIds != null ? instanceIds.ToList() : null;
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
            this.containerNodeType = containerNodeType;

        }

        public Revision Revision { get => topRevisionForDisplay; }
        public List<Revision> NestedRevisions { get => nestedRevisionsForLogging; }
        public List<Guid> InstanceIds { get => instanceIds; }
        public List<Guid> AncestorInstanceIds { get => ancestorInstanceIds; }
        public Type ContainerNodeType { get => containerNodeType; }

                private readonly Revision topRevisionForDisplay;
        private readonly List<Revision> nestedRevisionsForLogging;
        private readonly List<Guid> instanceIds; // list of instances referred to by selected definition node which need to be brought in
        private readonly List<Guid> ancestorInstanceIds;
        private readonly Type containerNodeType;
    }

    public class PublishSetEventArgs : EventArgs
    {
        /// <summary>
        /// Both sequences must be non-null, because ToList throws ArgumentNullException on null,
        /// unlike the null checks in the other two classes.
        /// </summary>
        public PublishSetEventArgs(int originalIndex, IEnumerable<Guid> instanceIds, IEnumerable<string> groupIds)
        {
            this.originalIndex = originalIndex;
            this.instanceIds = instanceIds.ToList();
            this.documentIds = groupIds.ToList();

        }

        public int OriginalIndex { get => originalIndex; }
        public List<Guid> InstanceIds { get => instanceIds; }
        /// <summary>
        /// GroupIds is backed by the documentIds field, which holds the groupIds constructor
        /// argument.
        /// </summary>
        public List<string> GroupIds { get => documentIds; }

        private int originalIndex;
        private readonly List<Guid> instanceIds;
        private readonly List<string> documentIds;
    }

    public class UpdateRemoveEventArgs : EventArgs
    {
        public UpdateRemoveEventArgs(List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo, params Guid[] ancestorInstanceIds)
        {
            // The list is stored as given, not copied, so the caller and the event share it.
            this.updateInfo = updateInfo;
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
        }
        public UpdateRemoveEventArgs(SlugNameVersion snv) 
        {
            // Wraps a single SlugNameVersion in a one-entry list with Guid.Empty, 0 and null in
            // the other slots; AncestorInstanceIds stays null with this constructor.
            this.updateInfo = new List<Tuple<Guid, SlugNameVersion, int, string>> { new Tuple<Guid, SlugNameVersion, int, string>(Guid.Empty, snv, 0, null) };
        }

        public List<Tuple<Guid, SlugNameVersion, int, string>> UpdateInfo { get => updateInfo; }
        public List<Guid> AncestorInstanceIds { get => ancestorInstanceIds; }
        private readonly List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo;
        private readonly List<Guid> ancestorInstanceIds;
    }


}
