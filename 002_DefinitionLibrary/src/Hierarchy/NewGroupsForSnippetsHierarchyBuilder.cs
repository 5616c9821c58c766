/*
 * Turns a Grasshopper document's groups into a forest of UmbrellaNode trees and sorts out what
 * does not fit into them. Objects are keyed by InstanceGuid and each GH_Group is wrapped in a
 * GroupWrapper. Groups with equal member sets and Rhino groups are set aside, and every remaining
 * group that no other inspected group partly overlaps becomes an umbrella whose box spans its
 * members. Umbrellas are then nested through their disjoint nested groups, leftover groups and
 * ungrouped objects are hung on the nodes that hold them, and roots with invalid descendants are
 * split. Results come back through out parameters, with a success flag and error message in the
 * returned tuple.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using UmbrellaNode = DefinitionLibrary.Hierarchy.UmbrellaNode;

namespace DefinitionLibrary.Hierarchy;

public static class NewGroupsForSnippetsHierarchyBuilder
{
    // uses GroupWrapper
    public static Tuple<bool, string> BuildGroupTreeFromDocument(
        IEnumerable<IGH_DocumentObject> docObjects, out List<UmbrellaNode> trunkRoots,
        out List<IGH_DocumentObject> unaddedObjects, out List<List<GH_Group>> duplicateGroups,
        out List<GH_Group> groupsNotInUmbrellas, out List<IGH_DocumentObject> objectsNotInUmbrellas, 
        GH_Group? groupToInspectOverride = null)
    {
        // Every out parameter is nulled first so all are assigned even when the catch path returns
        // early. Lists that never receive an item, such as unaddedObjects and
        // groupsNotInUmbrellas, also stay null on success, so callers must null-check them.
        trunkRoots = null;
        unaddedObjects = null;
        groupsNotInUmbrellas = null;
        duplicateGroups = null;
        objectsNotInUmbrellas = null;

        // Any exception inside is turned into a false result carrying the exception message, with
        // the out parameters holding whatever was assigned before the failure.
        try
        {
            // Build dictionaries and initialize collections
            Dictionary<Guid, IGH_DocumentObject> refDictionaryGuidToIGHDocObj 
                = new Dictionary<Guid, IGH_DocumentObject>();
            
            foreach (var o in docObjects)
            {
                // Repeated InstanceGuids are dropped, keeping the first object seen, so Add cannot
                // throw and each later lookup by Guid gives one object.
                if(!refDictionaryGuidToIGHDocObj.ContainsKey(o.InstanceGuid))
                    refDictionaryGuidToIGHDocObj.Add(o.InstanceGuid, o);
            }
            
            var groups = refDictionaryGuidToIGHDocObj.Values.OfType<GH_Group>().ToList();
            // Holds every non-group object, whether or not some group lists it; membership is only
            // tested later by GetUngroupedObjects.
            var ungroupedObjects = refDictionaryGuidToIGHDocObj.Values.Except(groups).ToList();
            
            var grouplessRefDictionaryGuidToIGHDocObj 
                = refDictionaryGuidToIGHDocObj.Values.ToDictionary(o => o.InstanceGuid, o => o);

            Dictionary<GH_Group, GroupWrapper> groupWrappersByGroup 
                = new Dictionary<GH_Group, GroupWrapper>();
            
            // Create group wrappers for each group
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    // The wrapper receives the full Guid-to-object dictionary; its ValidMembers,
                    // NestedGroupWrappers and flags drive every later decision in this method.
                    GroupWrapper gw = new GroupWrapper(g, refDictionaryGuidToIGHDocObj);
                    groupWrappersByGroup[g] = gw;
                }
            }

            // Find duplicate groups
            Dictionary<HashSet<Guid>, HashSet<GH_Group>> duplicateGroupWrapperSets 
                = new Dictionary<HashSet<Guid>, HashSet<GH_Group>>(new GuidSetComparer());
            
            foreach (GH_Group g in groupWrappersByGroup.Keys)
            {
                // Groups are bucketed by their valid member Guids through GuidSetComparer, so
                // groups whose member sets the comparer treats as equal share one entry, and a
                // bucket with two or more groups marks duplicates.
                var gwMemberGuids = groupWrappersByGroup[g].ValidMembers.Select(r => r.InstanceGuid).ToHashSet();
                
                if (duplicateGroupWrapperSets.ContainsKey(gwMemberGuids))
                {
                    duplicateGroupWrapperSets[gwMemberGuids]!.Add(g);
                }
                else
                {
                    duplicateGroupWrapperSets[gwMemberGuids] = new HashSet<GH_Group>() { g };
                }
            }

            // Identify duplicate groups to exclude from umbrellas
            HashSet<GH_Group>? dupGroupsToAddBackIn = new HashSet<GH_Group>();
            foreach (var gwMemberGuids in duplicateGroupWrapperSets.Keys)
            {
                if (duplicateGroupWrapperSets[gwMemberGuids] != null && duplicateGroupWrapperSets[gwMemberGuids].Count >= 2)
                {
                    // One group of each duplicate bucket stays in play and the rest are excluded;
                    // which one stays follows the HashSet's enumeration order, not document order.
                    foreach (var gw in duplicateGroupWrapperSets[gwMemberGuids].Skip(1))
                    {
                        dupGroupsToAddBackIn.Add(gw);
                    }
                }
            }
            
            // Groups whose wrapper reports IsRhGroup are excluded from umbrella building the same
            // way as the surplus duplicates.
            var rhinoGroups = groupWrappersByGroup.Keys.Where(g => groupWrappersByGroup[g].IsRhGroup).ToList();

            if (rhinoGroups != null && rhinoGroups.Any())
            {
                if(dupGroupsToAddBackIn == null)
                    dupGroupsToAddBackIn = new HashSet<GH_Group>();
            
                foreach (var rg in rhinoGroups)
                {
                    dupGroupsToAddBackIn.Add(rg);
                }
            }
            
            // groupsToInspect is both the candidate list and the set used for the partial-overlap
            // test below, so excluded groups can neither become umbrellas nor block one.
            var groupsToInspect = dupGroupsToAddBackIn != null && dupGroupsToAddBackIn.Any() 
                ? groupWrappersByGroup.Keys.Except(dupGroupsToAddBackIn).ToList() 
                : groupWrappersByGroup.Keys.ToList();

            // Process groups in umbrellas
            var groupsToIterate = groupsToInspect;
            // An override group is processed alone but is still tested against the full
            // groupsToInspect list, even if it was itself excluded as a duplicate or Rhino group.
            // It must be a key of groupWrappersByGroup, or the indexer throws into the catch.
            if(groupToInspectOverride != null)
            {
                groupsToIterate = new List<GH_Group>();
                groupsToIterate.Add(groupToInspectOverride);
            }
            var cleanChildrenByUmbrellas = new Dictionary<UmbrellaNode, HashSet<GH_Group>>();
            
            foreach (var currGrp in groupsToIterate)
            {
                if (!groupWrappersByGroup[currGrp].IsDisqualified)
                {
                    bool toContinue = true;
                    
                    HashSet<IGH_DocumentObject>? withinBoundsIGHObjectSet = groupWrappersByGroup[currGrp].ValidMembers.ToHashSet();
                
                    // Handle nested groups
                    HashSet<GH_Group>? cleanChildGroups = null;
                    var scNestedGW = groupWrappersByGroup[currGrp].NestedGroupWrappers?.ToList();
                
                    if (scNestedGW != null && scNestedGW.Any())
                    {
                        // A nested group counts as a clean child only when none of its valid
                        // members is also a valid member of the current group; with current
                        // members {A,B}, a nested group {C,D} is clean while {B,C} is not.
                        cleanChildGroups = scNestedGW.Where(sgw => groupWrappersByGroup[sgw.Group].ValidMembers.All(subGrpObj => !groupWrappersByGroup[currGrp].ValidMembers.Contains(subGrpObj)))
                            .Select(sgw => sgw.Group)
                            .ToHashSet();
                    }
                    
                    if (cleanChildGroups != null && cleanChildGroups.Any())
                    {
                        foreach (var scg in cleanChildGroups)
                        {
                            if (groupWrappersByGroup.ContainsKey(scg) && groupWrappersByGroup[scg].HasValidContent) // shouldn't ever be missing outright, but a safety guard
                            {
                                foreach (var o in groupWrappersByGroup[scg].ValidMembers)
                                {
                                    // Clean children's members are folded into the umbrella's
                                    // object set, so they count for both the overlap test and the
                                    // bounding box.
                                    withinBoundsIGHObjectSet.Add(o);
                                }
                            }
                        }

                    }
                    
                    // Every other inspected group except the clean children is checked. One whose
                    // members lie wholly inside this set is fine, but one that shares some members
                    // and not all of them rejects the current group.
                    var testGroups = groupsToInspect.Where(k => k != currGrp && (cleanChildGroups == null || !cleanChildGroups.Any(ptcg => k == ptcg))).ToList();
                
                    // Identify further child groups
                    foreach (var k in testGroups)
                    {
                        var innerWBIGHObjectSet = groupWrappersByGroup[k].ValidMembers;

                        if (innerWBIGHObjectSet != null && innerWBIGHObjectSet.Any())
                        {
                            // intersecting grp is a child
                            var intersect = withinBoundsIGHObjectSet.Intersect(innerWBIGHObjectSet);
                            if (intersect != null && intersect.Any())
                            {
                                var intersectCt = intersect.Count();

                                // With the set {A,B,C}, a group {B,C} gives a count of 2, equal to
                                // its size, and passes, while {C,D} gives 1 < 2 and stops the loop
                                // with toContinue false.
                                if (intersectCt < groupWrappersByGroup[k].ValidMembers.Count)
                                {
                                    toContinue = false;
                                    break;
                                }
                            }
                        }
                    }
                    
                    if (toContinue)
                    {
                        // Calculate umbrella bounds
                        var clobjsByBounds = new Dictionary<IGH_DocumentObject, RectangleF>();

                        // Bounds is a RectangleF and Pivot a PointF, both value types, so this
                        // filter drops only objects whose Attributes is null.
                        foreach (var gw in withinBoundsIGHObjectSet.Where(o => o.Attributes?.Bounds != null && o.Attributes?.Pivot != null))
                        {
                            clobjsByBounds.Add(gw, gw.Attributes.Bounds);
                        }
                    
                        var groupBounds = currGrp.Attributes.Bounds;

                        float? minX = null;
                        float? minY = null;
                        float? maxX = null;
                        float? maxY = null;
                    
                        float width = 0, height = 0;
                    
                        // Find boundaries for all objects within group
                        foreach (var o in clobjsByBounds.Keys)
                        {
                            // Builds the union of member rectangles; for (10,20,30,40) and
                            // (50,5,10,10) this gives minX 10, minY 5, maxX 60 and maxY 60.
                            if(minX == null || clobjsByBounds[o].X < minX)
                                minX = clobjsByBounds[o].X;
                        
                            if(minY == null || clobjsByBounds[o].Y < minY)
                                minY = clobjsByBounds[o].Y;
                        
                            if(maxX == null || clobjsByBounds[o].X + clobjsByBounds[o].Width > maxX)
                                maxX = clobjsByBounds[o].X + clobjsByBounds[o].Width;
                        
                            if(maxY == null || clobjsByBounds[o].Y + clobjsByBounds[o].Height > maxY)
                                maxY = clobjsByBounds[o].Y + clobjsByBounds[o].Height;
                        }
                    
                        
                        // That example yields width 50 and height 55. With no measurable member
                        // all four stay null, giving a zero-size box that the constructor below
                        // places at (50,50).
                        width = Math.Abs((maxX == null ? 0 : maxX.Value) - (minX == null ? 0 : minX.Value));
                        height = Math.Abs((maxY == null ? 0 : maxY.Value) - (minY == null ? 0 : minY.Value));

                        // Create umbrella node
                        // Upsert the umbrella node and associate it with the list of child groups
                        
                        var currUmbrella 
                            = new UmbrellaNode(currGrp, currGrp.NickName,
                            new RectangleF(minX == null ? 50 : minX.Value, minY == null ? 50 : minY.Value, width, height));

                        // ObjectGuids is assigned only for a non-empty object set; otherwise it
                        // keeps whatever the UmbrellaNode constructor gives it, and later steps
                        // read it when matching groups and objects.
                        if (withinBoundsIGHObjectSet != null && withinBoundsIGHObjectSet.Any())
                        {
                            currUmbrella.ObjectGuids = withinBoundsIGHObjectSet.Select(r => r.InstanceGuid)
                                .ToHashSet();
                        }
                    
                        // Each accepted group adds one node, mapped to its clean child groups or
                        // to null when it has none; that mapping drives the nesting step.
                        cleanChildrenByUmbrellas.Upsert(currUmbrella, cleanChildGroups?.ToHashSet());
                    }
                }
            }
        
            // Nest umbrellas under the umbrella whose clean child groups hold their group
            if (cleanChildrenByUmbrellas != null && cleanChildrenByUmbrellas.Count > 1)
            {
                // Runs only with two or more umbrellas. An umbrella adopts every other umbrella
                // whose group is one of its clean child groups, and each adopted node gets it as
                // Parent; nodes without clean children keep their Children as they were.
                foreach (var un in cleanChildrenByUmbrellas.Keys.Where(un => cleanChildrenByUmbrellas[un] != null && cleanChildrenByUmbrellas[un].Any()))
                {
                    var cn = cleanChildrenByUmbrellas.Keys.Where(u => u != un)
                        .ToHashSet()
                        .Where(ou => cleanChildrenByUmbrellas[un].Contains(ou.Group))
                        .ToList();

                    if (cn != null && cn.Any())
                    {
                        un.Children = cn;

                        foreach (var c in un.Children)
                        {
                            c.Parent = un;
                        }
                    }
                }
            }
            
            // Handle unassociated groups
            IEnumerable<GH_Group> unassociatedGroups = null;
            if (cleanChildrenByUmbrellas != null && cleanChildrenByUmbrellas.Keys.Count != 0)
            {
                // Groups that did not yield an umbrella, including excluded duplicates and Rhino
                // groups, become candidates when their wrapper has valid content; with no
                // umbrellas at all this stays null and the step is skipped.
                unassociatedGroups = groupWrappersByGroup.Keys.Except(cleanChildrenByUmbrellas.Keys.Select(un => un.Group))?.Where(grp => groupWrappersByGroup[grp].HasValidContent);
            }

            if (unassociatedGroups != null && unassociatedGroups.Any())
            {
                foreach (var g in unassociatedGroups)
                {
                    // Associate the group with the first umbrella whose objects contain all of the group's members
                    
                    foreach (var un in cleanChildrenByUmbrellas.Keys)
                    {
                        var umbrellaNodeGuids = un.ObjectGuids;

                        // A group is attached to the first umbrella, in dictionary order, whose
                        // ObjectGuids cover all of its valid members, and the break keeps it off
                        // any later umbrella.
                        if (groupWrappersByGroup[g].ValidMembers.All(o => umbrellaNodeGuids.Contains(o.InstanceGuid)))
                        {
                            if (un.AssociatedGroups == null)
                                un.AssociatedGroups = new HashSet<GH_Group>();
                        
                            un.AssociatedGroups.Add(g);
                            break;
                        }
                    }
                }
            }

            // Make trunkRoots a List<UmbrellaNode>
            var trt = cleanChildrenByUmbrellas.Keys.Where(u => u.Parent == null);

            // Roots are the umbrellas left without a Parent after nesting.
            if (trt == null)
                trunkRoots = null;
            else
                trunkRoots = trt.ToList();
            
            // Candidates are non-group objects whose Guid no group lists in ObjectIDs, read
            // straight from the GH groups, so duplicate and Rhino groups count here as well.
            var ungroupedGrped = GetUngroupedObjects(groups, ungroupedObjects);

            if (ungroupedGrped != null && ungroupedGrped.Any())
            {
                foreach (var to in trunkRoots)
                {
                    GH_Group scg = (GH_Group)to.Group;

                    if (scg != null && scg != null)
                    {
                        foreach (var u in ungroupedGrped)
                        {
                            // Each such object is placed by its pivot in the node
                            // GetLowestNodeContainingPoint returns for this root, and is recorded
                            // both on that node's UnaddedObjects and in the unaddedObjects output.
                            var papaInHood = to.GetLowestNodeContainingPoint(u.Attributes.Pivot);
                            if (papaInHood != null)
                            {
                                if (papaInHood.UnaddedObjects == null)
                                    papaInHood.UnaddedObjects = new HashSet<Guid>();
                                
                                papaInHood.UnaddedObjects.Add(u.InstanceGuid);

                                if (unaddedObjects == null)
                                    unaddedObjects = new List<IGH_DocumentObject>();
                                
                                unaddedObjects.Add(u);
                            }
                        }
                    }
                }
            }
            
            // Attach duplicate groups to the trunk root whose group they duplicate
            if (duplicateGroupWrapperSets != null && duplicateGroupWrapperSets.Any())
            {
                // Only trunk roots are matched: a root whose group sits in a bucket of two or more
                // gets the other groups of that bucket, so a bucket {G1,G2,G3} leaves G2 and G3 in
                // G1's DuplicateGroups.
                foreach (var to in trunkRoots)
                {
                    // Process only groups that, as identical wrapper object sets, have more than 1 members, as we check each for set equality between each group's candidate member set
                    foreach (var dupSetToInspect in duplicateGroupWrapperSets.Keys.Where(s => duplicateGroupWrapperSets[s] != null && duplicateGroupWrapperSets[s].Count() >= 2))
                    {
                        var dupSet = duplicateGroupWrapperSets[dupSetToInspect];

                        if (dupSet.Any(g => g == to.Group))
                        {
                            to.DuplicateGroups = dupSet.Where(g => g != to.Group).ToHashSet();
                        }
                    }
                }
            }
            
            List<UmbrellaNode>? dummy3 = new List<UmbrellaNode>();
            List<UmbrellaNode>? dummy4 = new List<UmbrellaNode>();
            
            // Roots with an invalid node below them are collected first and changed after the
            // loop, because adding to or removing from trunkRoots while enumerating it would
            // throw.
            foreach (var næv in trunkRoots)
            {
                var lowestInvalidNodes = næv.GetLowestInvalidNodes();
                var test = lowestInvalidNodes != null ? lowestInvalidNodes.ToList() : null;
                
                if(test != null && test.Any())
                {
                    dummy3.Add(næv);
                    
                    foreach (var t in test)
                    {
                        // The children of each lowest invalid node are lifted out to become roots
                        // of their own, while the root that held them is dropped.
                        if(t.Children != null)
                            dummy4.AddRange(t.Children);
                    }
                }
            }
            
            if(dummy3 != null && dummy3.Any())
            {
                foreach (var v in dummy3)
                {
                    trunkRoots.Remove(v);
                }
            }
            
            if(dummy4 != null && dummy4.Any())
            {
                foreach (var q in dummy4)
                {
                    // Parent is cleared so the promoted node meets the same rule as other roots,
                    // which have no Parent.
                    q.Parent = null;
                    trunkRoots.Add(q);
                }
            }
            
            // From here on only validity decides, so a valid node under a removed root still
            // counts as an umbrella.
            var validUmbrellaNodes
                = cleanChildrenByUmbrellas.Keys.Where(u => u.IsValid).ToList();
            
            foreach (var g in groupWrappersByGroup.Keys)
            {
                bool toAddToUngroupedGrps = false;
                
                foreach(var vun in validUmbrellaNodes)
                {
                    // toAddToUngroupedGrps is set once some valid umbrella has g as its own group
                    // or among its AssociatedGroups; groups left unset go to groupsNotInUmbrellas.
                    if (vun.Group != g && (vun.AssociatedGroups == null
                                           || !vun.AssociatedGroups.Any(ag => ag == g)))
                        continue;

                    toAddToUngroupedGrps = true;
                    break;
                }

                if (!toAddToUngroupedGrps)
                {
                    if(groupsNotInUmbrellas == null)
                        groupsNotInUmbrellas = new List<GH_Group>();
                    
                    groupsNotInUmbrellas.Add(g);
                }
            }

            if (cleanChildrenByUmbrellas != null && cleanChildrenByUmbrellas.Keys != null && cleanChildrenByUmbrellas.Keys.Any())
            {
                // A non-group object is outside the umbrellas when no valid umbrella's ObjectGuids
                // holds its Guid; nodes without ObjectGuids are skipped rather than dereferenced.
                objectsNotInUmbrellas = ungroupedObjects.Where(o => validUmbrellaNodes.All(un => un.ObjectGuids == null || !un.ObjectGuids.Contains(o.InstanceGuid)))
                    .ToList();
            }
            else
            {
                // With no umbrellas at all, every non-group object is reported.
                objectsNotInUmbrellas = ungroupedObjects;
            }
            
            return new Tuple<bool, string>(true, null);
        }
        catch (Exception e)
        {
            
            return new Tuple<bool, string>(false, e.Message);
        }
    }
    
    /// <summary>
    /// Determines which IGH_DocumentObjects are not contained within any of the given groups.
    /// </summary>
    /// <param name="allGroups">The full list of groups in the Grasshopper document.</param>
    /// <param name="objs">The list of document objects to check.</param>
    /// <returns>A set of IGH_DocumentObjects that are in none of the groups.</returns>
    public static HashSet<IGH_DocumentObject> GetUngroupedObjects(List<GH_Group> allGroups, IEnumerable<IGH_DocumentObject> objs)
    {
        // Extract all object IDs contained within the provided groups into a HashSet.
        HashSet<Guid> groupedObjs = new HashSet<Guid>();
        
        // Uses each group's raw ObjectIDs rather than resolved members, so the IDs of nested
        // groups and of objects absent from objs are collected too.
        foreach(GH_Group g in allGroups)
        {
            foreach(Guid pid in g.ObjectIDs)
            {
                groupedObjs.Add(pid);
            }
        }

        // Find objects in the document that are not contained within any group.
        HashSet<IGH_DocumentObject> ungroupedObjs = new HashSet<IGH_DocumentObject>();
        foreach(IGH_DocumentObject o in objs)
        {
            // Objects are matched only by InstanceGuid; with groups listing {A,B} and objects A
            // and C, only C is returned.
            if (!groupedObjs.Contains(o.InstanceGuid))
            {
                ungroupedObjs.Add(o);
            }
        }

        return ungroupedObjs;
    }
}
