/*
 * Holds event data for a publish set: an index plus instance ids and group ids, each copied into a
 * new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary
{
    public class PublishSetEventArgs : EventArgs
    {
        int originalIndex;
        private readonly List<Guid> instanceIds;
        private readonly List<string> documentIds;

        public int OriginalIndex => this.originalIndex;
        public List<Guid> InstanceIds => this.instanceIds;
        public List<string> GroupIds => this.documentIds;

        /// <summary>
        /// Both sequences are required: a null one makes ToList throw ArgumentNullException.
        /// </summary>
        public PublishSetEventArgs(int originalIndex, IEnumerable<Guid> instanceIds, IEnumerable<string> groupIds)
        {
            this.originalIndex = originalIndex;
            this.instanceIds = instanceIds.ToList();
            this.documentIds = groupIds.ToList();
        }
    }
}
