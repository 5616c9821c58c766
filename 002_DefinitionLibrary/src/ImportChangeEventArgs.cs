/*
 * Carries one import change: a SlugNameVersion, the affected instance ids, a version difference
 * that defaults to zero, and optional ancestor ids, all fixed at construction. The second
 * constructor wraps a single id into a one-element list.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary
{
    public class ImportChangeEventArgs : EventArgs
    {
        readonly SlugNameVersion snv;
        readonly List<Guid> instanceIds;
        readonly int versionDiff;
        readonly List<Guid>? ancestorInstanceIds;

        public SlugNameVersion Snv { get => snv; }
        public List<Guid> InstanceIds { get => instanceIds; }
        public List<Guid>? AncestorInstanceIds { get => ancestorInstanceIds; }
        public int VersionDiff { get => versionDiff; }
        public ImportChangeEventArgs(SlugNameVersion snv, List<Guid> instanceIds, int versionDiff = 0, params Guid[] ancestorInstanceIds)
        {
            this.snv = snv;
            // The caller's list is kept by reference, so later changes to it show through
            // InstanceIds.
            this.instanceIds = instanceIds;
            this.versionDiff = versionDiff;
            // With no ancestor arguments, params passes an empty array, giving an empty list; null
            // results only when null is passed explicitly.
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
        }

        public ImportChangeEventArgs(SlugNameVersion snv, Guid instanceId, int versionDiff = 0, params Guid[] ancestorInstanceIds)
        {
            this.snv = snv;
            this.instanceIds = [instanceId];
            this.versionDiff = versionDiff;
            this.ancestorInstanceIds = ancestorInstanceIds != null ? ancestorInstanceIds.ToList() : null;
        }
    }
}
