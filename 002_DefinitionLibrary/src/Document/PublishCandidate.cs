/*
 * Holds one group of document nodes that are published together. From the nodes' modification
 * flags, the first node's revision and the latest metadata, it decides whether publishing is new,
 * nothing, an update of the existing version or a fork. Candidates link to upstream and downstream
 * candidates and carry a depth that RemoveUpstream rebases. Tags, note, version, original host and
 * lineage are all edited on NewMetaData, so those calls only succeed once it is set. ConvertToFork
 * and ConvertToUpdate switch UsingExistingBranch, which flips later PublishType results between
 * Fork and Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Document
{

    public class PublishCandidate : IDocumentActionGroup, IPublishCandidate
    {
        /// <summary>
        /// The first node decides the revision, group id and publish type, and this same list is
        /// returned by both interface Nodes properties.
        /// </summary>
        protected List<IDocumentNode> nodes = new List<IDocumentNode>();
        private List<PublishCandidate> downstream = new List<PublishCandidate>();
        private List<PublishCandidate> upstream = new List<PublishCandidate>();
        private string existingRepoUrl;
        private IFileLogger _logger;

        public PublishType PublishType
        {
            get
            {
                // True when any node or any of its descendants is flagged modified; a null list
                // counts as no changes.
                bool HasChanges = nodes?.Any(dn => dn.IsModified || dn.HasModifiedDescendants) == true;
                Revision revision = nodes?.FirstOrDefault()?.Revision;
                // if there's no metadata, it's completely new
                if (revision == null || LatestMetaData == null)
                {
                    return PublishType.New;
                }
                // there's previous metadata, check for changes -> if none, there's nothing to do
                if (!HasChanges)
                {
                    return PublishType.None;
                }
                // there are metadata and changes, do follow-on actions still target the same version? If so, we can just update it.
                if (UsingExistingBranch == true && revision.Version == LatestMetaData.Version)
                {
                    return PublishType.Update;
                }
                // if none of the other conditions match, we must fork
                else
                {
                    return PublishType.Fork;
                }
            }
        }

        public PublishProgress PublishProgress { get; set; }
        public bool? HasExistingBranchPermissions { get; set; }
        public bool? UsingExistingBranch { get; set; }
        /// <summary>
        /// Prefers the new metadata's author and falls back to the latest, so at least one of the
        /// two must be set before reading it.
        /// </summary>
        public string Author => (NewMetaData ?? LatestMetaData).Author;
        public string NewUrl { get; set; }
        public string ExistingRepoUrl => existingRepoUrl;
        public MetaData LatestMetaData { get; set; }
        public MetaData NewMetaData { get; set; }
        public string NewDescriptionMarkdown { get; set; }
        public string LatestDescriptionMarkdown { get; set; }

        List<IDocumentNode> IDocumentActionGroup.Nodes { get => nodes; }
        List<IDocumentNode> IPublishCandidate.Nodes { get => nodes; }        
        public int Depth { get; set; }
        public int MaxDescendantsLength { get; private set; }

        public string GroupId => nodes?.First()?.DocumentId.ToString();
        /// <summary>
        /// Each read builds a new list, so adding to or removing from the returned list leaves the
        /// candidate's links unchanged.
        /// </summary>
        List<IPublishCandidate> IPublishCandidate.Downstream { get => downstream.Cast<IPublishCandidate>().ToList(); }
        List<IPublishCandidate> IPublishCandidate.Upstream { get => upstream.Cast<IPublishCandidate>().ToList(); }

        List<IDocumentActionGroup> IDocumentActionGroup.Downstream
        {
            get => downstream.Cast<IDocumentActionGroup>().ToList();
            set 
            {
                // A list holding anything other than PublishCandidate is ignored without error,
                // while an empty list passes All and clears the links.
                if (value.All(v => v is PublishCandidate))
                    downstream = value.Cast<PublishCandidate>().ToList();
            }
        }
        List<IDocumentActionGroup> IDocumentActionGroup.Upstream
        {
            get => upstream.Cast<IDocumentActionGroup>().ToList();
            set 
            {
                if (value.All(v => v is PublishCandidate))
                    upstream = value.Cast<PublishCandidate>().ToList();
            }
        }
        public List<string> RootDisplayNames { get; private set; }        


        public PublishCandidate() { }


        public void RemoveUpstream()
        {
            // Makes this candidate a root by subtracting its depth from each direct downstream
            // candidate, e.g. depth 2 with a child at 3 leaves the child at 1 and this at 0;
            // deeper candidates are not shifted.
            int reduceBy = this.Depth;

            this.upstream.Clear();
            if (this.downstream != null && this.downstream.Any())
            {
                foreach (var downstream in downstream)
                {
                    downstream.Depth -= reduceBy;
                }
            }
            this.Depth = 0;
        }

        public void SetUrls(string defaultNewRepoUrl, string existingRepoUrl = null)
        {
            this.existingRepoUrl = existingRepoUrl;
            NewUrl = defaultNewRepoUrl;
        }

        public void Initialise(IFileLogger logger, int depth, int maxDescendantsLength)
        {
            _logger = logger;
            this.Depth = depth;
            MaxDescendantsLength = maxDescendantsLength;
        }

        /// <summary>
        /// Null or empty tags are rejected, and tags are not checked for duplicates.
        /// </summary>
        public bool AddTag(string t)
        {
            if (NewMetaData == null) return false;
            if (string.IsNullOrEmpty(t)) return false;
            if (NewMetaData.Tags == null) NewMetaData.Tags = new List<string>();
            NewMetaData.Tags.Add(t);
            return true;
        }

        public bool AddTags(params string[] t)
        {
            if (NewMetaData == null) return false;
            if (t == null) return false;
            // An empty array is rejected; an existing tag list is extended, otherwise a new list
            // is built from the array.
            if (t.Count() == 0) return false;

            if (NewMetaData.Tags == null) NewMetaData.Tags = t.ToList();
            else NewMetaData.Tags.AddRange(t);
            return true;
        }

        public bool SetNote(string cn)
        {
            if (string.IsNullOrEmpty(cn) || NewMetaData == null) return false;
            NewMetaData.Note = cn;
            return true;
        }

        public bool CanConvertToFork => PublishType == PublishType.Update;

        public bool ConvertToFork()
        {
            if (!CanConvertToFork)
                return false;

            // A fork restarts at version 1, and its original host is the revision of the first
            // node that has an ancestor node, or null when none does.
            NewMetaData.Version = 1;
            IDocumentNode root = this.nodes.FirstOrDefault(n => n.AncestorDocumentNodes?.FirstOrDefault() != null);
            NewMetaData.OriginalHost = root?.Revision;

            AssignLineageFromLatestToNew();

            // With the flag false, PublishType now reports Fork, which is the state
            // CanConvertToUpdate checks for.
            this.UsingExistingBranch = false;

            return true;
        }

        /// <summary>
        /// Reaching Fork guarantees LatestMetaData and a revision exist, so the later checks can
        /// read them; the -1 fallback makes a missing version fail the match.
        /// </summary>
        public bool CanConvertToUpdate => PublishType == PublishType.Fork
            && HasExistingBranchPermissions == true
            && (nodes.FirstOrDefault()?.Revision?.Version ?? -1) == LatestMetaData.Version;

        public bool ConvertToUpdate()
        {
            if (!CanConvertToUpdate)
                return false;
            var currentRev = nodes.FirstOrDefault()?.Revision;
            // Since the current version equals the latest, the update becomes the next version,
            // e.g. 4 becomes 5; a missing or non-positive version starts at 1.
            NewMetaData.Version = (currentRev?.Version ?? 0) > 0 ? currentRev.Version + 1 : 1;
            NewMetaData.Name = LatestMetaData.Name;
            NewMetaData.OriginalHost = LatestMetaData.OriginalHost;
            // Drops the entry that ConvertToFork appended to the lineage.
            ResetLineage();
            this.UsingExistingBranch = true;
            return true;
        }

        public void AssignLineageFromLatestToNew()
        {
            // Example: latest lineage [A1] with latest B2 gives new lineage [A1, B2]; with no
            // latest lineage the result is just [B2].
            NewMetaData.Lineage = LatestMetaData.Lineage != null
                ? LatestMetaData.Lineage.Concat(new SlugNameVersion[] { LatestMetaData }).ToList()
                : new List<SlugNameVersion> { LatestMetaData };
        }

        public void ResetLineage()
        {
            NewMetaData.Lineage = LatestMetaData.Lineage;
        }

        public void SetRevisionAndInformAncestors(Revision revision, IEnumerable<IDocumentNode> nodesToSetRevisionOverride = null)
        {
            HashSet<IDocumentNode> revisionAncestors = new HashSet<IDocumentNode>();

            // First pass applies the revision to every node, or only to those in the override set,
            // and collects their parent document nodes.
            for (int i = 0; i < nodes.Count; i++)
            {
                IDocumentNode node = nodes[i];

                if (node == null)
                    continue;

                if (nodesToSetRevisionOverride == null || nodesToSetRevisionOverride.Contains(node))
                {
                    // Apply the revision to this node.
                    // Apply will set IsModified to false
                    node.ApplyRevision(revision);
                    // set isModified to false, immediately.
                    node.IsModified = false;

                    // This won't be triggered by the node setting node status to modified, so reset it here.
                    if (node.ParentContainers != null && node.ParentContainers.Any())
                    {
                        foreach (var ancestorNode in node.ParentContainers.Select(pc => pc.ParentDocumentNode))
                        {
                            // This will either be the parent definition (for a publish update) or the node
                            // that has just been used to update its contents (publish completed)
                            if (ancestorNode is null)
                                continue;
                            // The HashSet keeps an ancestor shared by several nodes from being
                            // flagged twice.
                            revisionAncestors.Add(ancestorNode);
                        }
                    }
                }
            }
            if (revisionAncestors != null && revisionAncestors.Any())
            {
                // Ancestors are flagged only after the whole first pass, so one that is also among
                // these nodes ends up modified even though it just received the revision.
                foreach (var a in revisionAncestors)
                {
                    a.IsModified = true;
                }
            }

            // Reset the unique names and GUIDs, now we've updated the changelogs for modified files so their GUIDs apply.
            HashSet<IDocumentNode> modifiedAncestors = new HashSet<IDocumentNode>();
            // The second pass runs on every non-null node, including those left out by the
            // override, and all calls share these three sets, so their contents accumulate across
            // nodes.
            var alteredGuids = new HashSet<string>();
            var alteredNameFileNames = new HashSet<string>();
            for (int i = 0; i < nodes.Count; i++)
            {
                IDocumentNode node = nodes[i];
                if (node == null)
                    continue;
                node.InformAncestorContainers(modifiedAncestors, alteredNameFileNames, alteredGuids);
            }
        }
    }
}
