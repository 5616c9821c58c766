/*
 * Builds a tree of a Grasshopper group by resolving its object IDs through a shared GUID-to-object
 * dictionary. Non-group objects become direct members, and nested groups are wrapped recursively
 * with one shared set holding the current ancestor chain. A nested wrapper is kept only if it is
 * not disqualified and has content somewhere below it.
 */
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Hierarchy
{
	public class GroupWrapper
	{
		public GH_Group Group { get; }

		public Guid InstanceGuid => Group.InstanceGuid;

		public List<GroupWrapper> NestedGroupWrappers { get; } = new List<GroupWrapper>();

		public HashSet<IGH_DocumentObject> ValidMembers { get; } = new HashSet<IGH_DocumentObject>();

		public bool IsDisqualified => DisqualificationReason != null;

		public string DisqualificationReason { get; private set; }

		public bool HasValidContent => (ValidMembers?.Count ?? 0) > 0 || NestedGroupWrappers?.Any(w => w.HasValidContent) == true;

		/// <summary>
		/// Only a group with direct members, no nested groups and a nickname starting with "rh_"
		/// plus more characters; "rh_" alone has length 3 and fails.
		/// </summary>
		public bool IsRhGroup => 
			ValidMembers.Any() && 
			!NestedGroupWrappers.Any() &&
			!string.IsNullOrEmpty(Group.NickName) &&
			Group.NickName.Length > 3 &&
			Group.NickName.Substring(0, 3).Eq("rh_");

		private readonly Dictionary<Guid, IGH_DocumentObject> _docObjects;

		public GroupWrapper(GH_Group group, Dictionary<Guid, IGH_DocumentObject> docObjects)
			: this(group, docObjects, new HashSet<Guid>())
		{
		}

		private GroupWrapper(GH_Group group, Dictionary<Guid, IGH_DocumentObject> docObjects, HashSet<Guid> path)
		{
			Group = group ?? throw new ArgumentNullException(nameof(group));
			_docObjects = docObjects ?? throw new ArgumentNullException(nameof(docObjects));

			BuildValidMembers(path);
		}

		private void BuildValidMembers(HashSet<Guid> path)
		{
			// Detect circular references
			if (path.Contains(Group.InstanceGuid))
			{
				// Returns before adding to path, so the caller's ancestor chain stays unchanged.
				DisqualificationReason = "Circular reference detected";
				return;
			}

			// Removed again after the loop, so a group reached through two sibling branches is not
			// taken for a cycle.
			path.Add(Group.InstanceGuid);

			// Process all members
			foreach (var objId in Group.ObjectIDs)
			{
				// IDs missing from the dictionary or mapped to null are skipped.
				if (!_docObjects.TryGetValue(objId, out var docObj) || docObj is null)
					continue;

				if (docObj is GH_Group nestedGroup)
				{
					var wrapper = new GroupWrapper(nestedGroup, _docObjects, path);
					if (!wrapper.IsDisqualified && wrapper.HasValidContent)
					{
						NestedGroupWrappers.Add(wrapper);
					}
				}
				else
				{
					ValidMembers.Add(docObj);
				}
			}

			// Post-process disqualification
			if (!HasValidContent && DisqualificationReason == null)
			{
				// Also set when every nested group was dropped and there are no direct members.
				DisqualificationReason = "No valid members after resolving nested groups";
			}

			// Remove self from branch before returning
			path.Remove(Group.InstanceGuid);
		}
	}
}
