/*
 * Models a tree of Grasshopper groups, where each node wraps one group with its object Guids,
 * canvas bounds and parent and child links. Callers fill most properties after construction;
 * Children, UnaddedObjects and DuplicateGroups may stay null, and the queries treat null as empty.
 * The tree is walked recursively to list descendants, to find the deepest node whose bounds hold a
 * canvas point, and to report the deepest nodes made invalid by unadded objects or duplicate
 * groups.
 */
using Grasshopper;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DefinitionLibrary.Hierarchy
{
    public class UmbrellaNode
    {
        public GH_Group Group { get; set; }
        public HashSet<Guid> ObjectGuids { get; set; }
        public UmbrellaNode Parent { get; set; }
        public List<UmbrellaNode> Children { get; set; }
        public HashSet<GH_Group> AssociatedGroups { get; set; }
        public string NickName { get; set; }
        public RectangleF Bounds { get; set; }
        public HashSet<Guid> UnaddedObjects { get; set; }
        //groups that have the same set of objects as another group
        public HashSet<GH_Group> DuplicateGroups { get; set; }

        /// <summary>
        /// A node is invalid if it has any unadded object or any duplicate group; either set being
        /// null counts as empty.
        /// </summary>
        public bool IsValid => !HasUnaddedObjects && !HasDuplicateGroups;

        public bool HasUnaddedObjects => UnaddedObjects != null && UnaddedObjects.Any();
        public bool HasDuplicateGroups => DuplicateGroups != null && DuplicateGroups.Any();

        public UmbrellaNode(GH_Group maximalGroup, string nickName, RectangleF bounds)
        {
            Group = maximalGroup;
            NickName = nickName;
            Bounds = bounds;
        }

        public IEnumerable<UmbrellaNode> Descendants
        {
            get
            {
                if (Children == null)
                {
                    yield break;
                }
                foreach (var child in Children)
                {
                    yield return child;
                    // Recursing right after yielding each child gives pre-order, depth-first
                    // output.
                    foreach (var descendant in child.Descendants)
                    {
                        yield return descendant;
                    }
                }
            }
        }

        public IEnumerable<UmbrellaNode> Ancestors
        {
            get
            {
                var current = Parent;
                while (current != null)
                {
                    yield return current;
                    current = current.Parent;
                }
            }
        }

        public UmbrellaNode GetLowestNodeContainingPoint(PointF point)
        {
            if (Bounds.ContainsPoint(point))
            {
                if (Children == null || Children.Count == 0)
                {
                    return this;
                }
                // When several children contain the point, the later one in Children wins, since
                // each non-null result overwrites lowest.
                UmbrellaNode lowest = null;
                foreach (var child in Children)
                {
                    var lowestChild = child.GetLowestNodeContainingPoint(point);
                    if (lowestChild != null)
                    {
                        lowest = lowestChild;
                    }
                }
                // If no child contains the point, this node itself is the answer; null comes back
                // only when this node's own bounds miss the point.
                return lowest ?? this;
            }
            return null;
        }

        public IEnumerable<UmbrellaNode> GetLowestInvalidNodes()
        {
            if (IsValid)
            {
                yield break;
            }
            // An invalid node is reported only if nothing below it is invalid; otherwise the
            // search descends, valid children yield nothing, and so only the deepest invalid nodes
            // come out.
            if (Children == null || Children.Count == 0 || Children.All(c => c.IsValid))
            {
                yield return this;
            }

            else
            {
                foreach (var child in Children)
                {
                    foreach (var invalidGroup in child.GetLowestInvalidNodes())
                    {
                        yield return invalidGroup;
                    }
                }
            }
        }
    }
}
