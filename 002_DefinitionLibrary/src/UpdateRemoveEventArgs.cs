/*
 * Holds event data for updates or removals: a list of tuples, each a Guid, a SlugNameVersion, an
 * int and a string, plus optional ancestor instance ids.
 */
using DefinitionLibrary.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary
{
    public class UpdateRemoveEventArgs : EventArgs
    {
        private readonly List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo;
        private readonly List<Guid> ancestorInstanceIds;

        public List<Tuple<Guid, SlugNameVersion, int, string>> UpdateInfo => this.updateInfo;
        public List<Guid> AncestorInstanceIds => this.ancestorInstanceIds;

        /// <summary>
        /// The list is stored as given, not copied; ancestor ids with none passed become an empty
        /// list.
        /// </summary>
        public UpdateRemoveEventArgs(List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo, params Guid[] ancestorInstanceIds)
        {
            this.updateInfo = updateInfo;
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
        }

        /// <summary>
        /// Wraps one SlugNameVersion in a single tuple with Guid.Empty, 0 and null;
        /// AncestorInstanceIds stays null here.
        /// </summary>
        public UpdateRemoveEventArgs(SlugNameVersion snv)
        {
            this.updateInfo = new List<Tuple<Guid, SlugNameVersion, int, string>>() { new Tuple<Guid, SlugNameVersion, int, string>(Guid.Empty, snv, 0, null) };
        }
    }
}
