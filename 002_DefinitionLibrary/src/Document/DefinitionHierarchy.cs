/*
 * Builds a tree of definition nodes from a Grasshopper document and flattens it so each node
 * follows its children and the root comes last. It then groups the flat list by GroupId, so nodes
 * in one group can be fetched together, marked changed, or represented by their first occurrence.
 * The flat list, the distinct group ids in first-seen order and the index map are shared state
 * that Populate rebuilds by calling Flatten and then Condense. Both constructors run Populate, so
 * queries work right after construction.
 */
using DefinitionLibrary.Document;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Plugin;
using Rhino.DocObjects.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Document
{
    public class DefinitionHierarchy : DefinitionHierarchyBase
    {
        public GH_Document TopDoc { get; protected set; }
        public DefinitionHierarchy(GH_Document topDoc)
        {
            TopDoc = topDoc;
            Populate();
        }

        public DefinitionHierarchy(GH_Cluster topCluster)
        {
            // The cluster's inner document becomes the top of the hierarchy.
            TopDoc = topCluster.Document(null);
            Populate();
        }

        public override bool Populate()
        {
            if (TopDoc == null)
            {
                return false;
            }
            Root = new DefinitionNode(TopDoc);
            // Short-circuits, so Condense runs only when flattening produced at least one node.
            created = Root != null && Flatten() && Condense();
            return created;
        }

        public bool AllFileClustersSavedAndUpToDate
        {
            // True when every cluster returned by GetFileClusterHierarchy is UpToDate, and also
            // when it returns none.
            get
            {
                TopDoc.GetFileClusterHierarchy();
                return TopDoc.GetFileClusterHierarchy().TrueForAll(c => c.Synchronisation == GH_Synchronisation.UpToDate);
            }
        }
    }

    public abstract class DefinitionHierarchyBase
    {
        public abstract bool Populate();
        protected bool created;
        public IDefinitionNode Root { get; protected set; }
        protected readonly List<IDefinitionNode> flatList = new List<IDefinitionNode>();
        /// <summary>
        /// Each GroupId appears once here, in the order it first occurs in flatList.
        /// </summary>
        protected readonly List<Guid> orderedDistinctFlatListGroupIds = new List<Guid>();
        /// <summary>
        /// Maps each GroupId to the flatList positions of its nodes, in ascending order.
        /// </summary>
        protected readonly Dictionary<Guid, List<int>> flatListIndicesByGroupId = new Dictionary<Guid, List<int>>();
        protected DefinitionHierarchyBase() { }

        /// <summary>
        /// Returns the group's first node in flat order; an unknown id throws.
        /// </summary>
        protected IDefinitionNode Example(Guid id)
        {
            return flatList[flatListIndicesByGroupId[id].First()];
        }

        protected IEnumerable<IDefinitionNode> All(Guid id)
        {
            return flatListIndicesByGroupId[id].Select(i => flatList[i]).ToList();
        }

        public List<IDefinitionNode> GetFlattenedClusters()
        {
            // The last flat entry is the root, so dropping it leaves only the nested clusters;
            // null when nothing was flattened.
            if (flatList.Count >= 1)
            {
                return flatList.Take(flatList.Count - 1).ToList();
            }
            else
            {
                return null;
            }
        }

        public List<IDefinitionNode> GetFlattened()
        {
            return flatList.ToList();
        }

        public List<IDefinitionNode> GetNodesByGroupId(Guid id)
        {
            return All(id).ToList();
        }

        public List<IDefinitionNode> GetExampleNodes()
        {
            return orderedDistinctFlatListGroupIds.Select(id => Example(id)).ToList();
        }

        public List<Guid> GetLeafGroupIds()
        {
            return orderedDistinctFlatListGroupIds
                .Where(id => Example(id).IsLeaf)
                .ToList();
        }

        public List<Guid> GetGroupIdParentsOf(IEnumerable<Guid> ids)
        {
            // Distinct applies to parent nodes, not to group ids, so two distinct parents in one
            // group each add that group's id.
            return ids
                .SelectMany(id => All(id))
                .Select(n => n.Parent)
                .Where(p => p != null)
                .Distinct()
                .Select(p => p.GroupId)
                .ToList();
        }

        public List<Guid> GetUniqueGroupIds()
        {
            return orderedDistinctFlatListGroupIds.ToList();
        }

        protected bool Flatten()
        {
            if (Root == null)
            {
                return false;
            }
            flatList.Clear();
            FlattenTree(Root);
            return flatList.Count > 0;
        }

        protected void FlattenTree(IDefinitionNode node)
        {
            // Nodes already listed are skipped, so each node appears once.
            if (node == null || flatList.Contains(node))
            {
                return;
            }
            // Children are added before their parent. Example: root R with children A (whose child
            // is C) and B gives [C, A, B, R].
            if ((node.Children?.Count ?? 0) > 0)
            {
                foreach (IDefinitionNode childNode in node.Children)
                {
                    FlattenTree(childNode);
                }
            }
            flatList.Add(node);
        }

        protected bool Condense()
        {
            if ((flatList?.Count ?? 0) == 0)
            {
                return false;
            }
            orderedDistinctFlatListGroupIds.Clear();
            flatListIndicesByGroupId.Clear();
            // Example: for [C, A, B, R] where A and B share group g, the ids are [C's, g, R's] and
            // g maps to [1, 2].
            for (int i = 0; i < flatList.Count; i++)
            {
                if (!flatListIndicesByGroupId.ContainsKey(flatList[i].GroupId))
                {
                    orderedDistinctFlatListGroupIds.Add(flatList[i].GroupId);
                    flatListIndicesByGroupId.Add(flatList[i].GroupId, new List<int>());
                }
                flatListIndicesByGroupId[flatList[i].GroupId].Add(i);
            }
            return true;
        }

        public bool MarkAsChanged(Guid groupId)
        {
            if (!flatListIndicesByGroupId.ContainsKey(groupId))
            {
                return false;
            }
            // Sets Changed on every node of the group; returns false for an unknown id.
            flatListIndicesByGroupId[groupId].ForEach(i => flatList[i].Changed = true);
            return true;
        }

        public List<IDefinitionNode> GetByGroupId(Guid groupId)
        {
            if (!flatListIndicesByGroupId.ContainsKey(groupId))
            {
                return null;
            }
            // Returns null for an unknown id, unlike GetNodesByGroupId, which throws.
            return flatListIndicesByGroupId[groupId].Select(i => flatList[i]).ToList();
        }
    }
}
