/*
 * Links a definition hierarchy on the Grasshopper canvas to the remote storage locations reached
 * through an IRemoteStorageManager, so nodes can be published to those locations or swapped for
 * other published versions. Publishing takes two steps: CreatePublishCandidates marks which
 * tracked nodes differ from their remote copies, groups nodes into candidates and fills their
 * latest and new metadata, and Publish(index) then uploads one candidate and refreshes the others.
 * Changing has the same shape: CreateChangeCandidates gathers container groups per slug with their
 * remote history, and Change(index, metadata) downloads the chosen version and places it into each
 * container. DownloadHierarchy and GetNestedHierarchy fetch a definition and recursively graft
 * externalised Hops documents into it, caching them by slug and version. The two candidate lists
 * and the manager's LogCallback are state shared across these calls, so each Create call must come
 * before the matching index-based call.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Forwarder.AzureAppInsights;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Microsoft.ApplicationInsights.DataContracts;
using Octokit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Forms;
using System.Net.Http;
using System.Collections;
using System.Windows.Documents;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using System.Xml.Linq;
using System.Security.Policy;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using Grasshopper.Kernel.Parameters;
using Eto.Forms;

namespace DefinitionLibrary.Document
{
    public class CanvasContext : ICanvasContext
    {
        /// <summary>
        /// Some of these stock nicknames are compared in SetLatestAndNewMetaData against container
        /// nicknames, so a container that still has its stock name does not supply the published
        /// NickName. DefaultClusterDescription is likewise checked in Change so that the stock
        /// cluster text is not written onto a container as its description.
        /// </summary>
        public static string DefaultClusterName = "Cluster";
        public static string DefaultHopsNickName = "Hops";
        public static string DefaultGroupNickName = "Group";
        public static string DefaultCSharpNickName = "C#";
        public static string DefaultRhino7PythonNickName = "Python";
        public static string DefaultRhino8IronPythonNickName = "IPy2";
        public static string DefaultRhino8Python3NickName = "Py3";
        public static string DefaultGroupDescription = "A group of Grasshopper objects";
        public static string DefaultClusterDescription = "Contains a cluster of Grasshopper components";
        public static string DefaultDocumentDescription = "";
        public static string DefaultRhino7CSharpDescription = "A C#.NET scriptable component";
        public static string DefaultRhino7PythonDescription = "Provides a scripting component.\r\n    Inputs:\r\n        x: The x script variable\r\n        y: The y script variable\r\n    Output:\r\n        a: The a output variable";
        public static string DefaultRhino8CSharpDescription = "C# scripting component";
        public static string DefaultRhino8IronPythonDescription = "IronPython 2 scripting component";
        public static string DefaultRhino8Python3Tooltip = "Python 3 scripting component";
        public static float SpaceFindingIncrement = 20f;
        public static float GroupEdgeMargin = 10f;
        /// <summary>
        /// Filled by CreatePublishCandidates and read by position in Publish. An index passed to
        /// Publish refers to this list as it was built by the latest CreatePublishCandidates call.
        /// </summary>
        public List<IPublishCandidate> PublishCandidates { get; private set; }
        /// <summary>
        /// Built by CreateChangeCandidates and indexed by Change, which clears the list when it
        /// finishes. A new CreateChangeCandidates call is needed before each Change.
        /// </summary>
        public List<IChangeCandidate> ChangeCandidates { get; private set; }
        /// <summary>
        /// Progress callback for the UI. Publish and Change hand it to rsm.LogCallback for the
        /// length of the operation and set rsm.LogCallback back to null on the exit paths.
        /// </summary>
        public Action<string> LogCallback { get; set; }
        private readonly IRemoteStorageManager rsm;
        /// <summary>
        /// Source hierarchy for publish and change work. It stays null when the second constructor
        /// is used, and then CreatePublishCandidates, CreateChangeCandidates and Change return at
        /// their first check.
        /// </summary>
        readonly DefinitionLibrary.Hierarchy.Hierarchy dh;
        private readonly string defaultSaveDirectory;
        private readonly IFileLogger logger;
        /// <summary>
        /// When set, publish grouping starts from these nodes instead of the whole hierarchy, and
        /// CreatePublishCandidates keeps only the candidates tied to this set.
        /// </summary>
        private List<IDocumentNode> entangledDocumentNodeSetOverride = null; 
        /// <summary>
        /// When non-empty, the root document node's revision is also tracked in
        /// CreateChangeCandidates, and the list is passed through to GetContainerActionGroups.
        /// </summary>
        private List<IContainerNode> containerNodesOverride = null;
        private readonly SlugNameVersion hostOverride;
        /// <summary>
        /// Errors is assigned only when at least one error string is passed, so it can be null on
        /// failure; callers test for null before calling Any, as DownloadHierarchy does.
        /// </summary>
        public class DownloadHierarchyResult : IDownloadHierarchyResult
        {
            public bool Success { get; set; }
            public DefinitionLibrary.Hierarchy.Hierarchy Hierarchy { get; set; }
            public string FilePath { get; set; }
            public List<string> Errors { get; set; }
            public DownloadHierarchyResult(bool success, params string[] errors)
            {
                Success = success;
                if (errors?.Any() ?? false)
                {
                    Errors = errors?.ToList();
                }
            }
        }

        /// <summary>
        /// Same shape as DownloadHierarchyResult: Errors stays null unless error strings are given,
        /// and SourceCode is set by the caller only on success.
        /// </summary>
        public class DownloadSourceCodeResult : IDownloadSourceCodeResult
        {
            public bool Success { get; set; }
            public string SourceCode { get; set; }
            public List<string> Errors { get; set; }
            public DownloadSourceCodeResult(bool success, params string[] errors)
            {
                Success = success;
                if (errors?.Any() ?? false)
                {
                    Errors = errors?.ToList();
                }
            }
        }

        /// <summary>
        /// Full constructor for publish and change work. The two override lists are optional and
        /// narrow which nodes and containers take part.
        /// </summary>
        public CanvasContext(DefinitionLibrary.Hierarchy.Hierarchy definitionHierachy, IRemoteStorageManager rsm, string defaultSaveDirectory, IFileLogger logger, List<IDocumentNode> entangledDocumentNodeSetOverride = null, List<IContainerNode> containerNodesOverride = null)
        {
            dh = definitionHierachy;
            this.rsm = rsm;
            this.defaultSaveDirectory = defaultSaveDirectory;
            this.logger = logger;
            this.entangledDocumentNodeSetOverride = entangledDocumentNodeSetOverride;
            this.containerNodesOverride = containerNodesOverride;
        }
        /// <summary>
        /// Download-only constructor. Because dh stays null, the candidate methods and Change leave
        /// at their guard clauses, while DownloadSourceCode and DownloadHierarchy still work.
        /// </summary>
        public CanvasContext(IRemoteStorageManager rsm, string defaultSaveDirectory, IFileLogger logger)
        {
            this.rsm = rsm;
            this.defaultSaveDirectory = defaultSaveDirectory;
            this.logger = logger;
        }

        /// <summary>
        /// Returns true when the node should count as modified. A node without a revision is
        /// untracked and counts as unchanged. A revision with no URL has never been stored
        /// remotely, so it counts as changed. An unknown location counts as unchanged. Modified
        /// descendants count as changed without a network call. Otherwise the result is a shallow
        /// compare of the node's SHA-1 content copy against the remote slug and version.
        /// </summary>
        private async Task<bool> CompareWithRemote(IDocumentNode node)
        {
            var revision = node.Revision;
            if (revision == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(revision.Url))
            {
                return true;
            }

            var location = rsm.GetLocationByUrl(revision.Url);

            if (location == null)
            {
                return false;
            }

           if (node.HasModifiedDescendants)
            {
                return true;
            }

            return (await location.ShallowCompareWithRemote(node.DocContentCopyForSha1, revision.Slug, revision.Version, node.ContentFormat)).Changed;
        }

        public async Task<bool> CreatePublishCandidates()
        {
            if (dh == null || dh.RootDocumentNode == null) { return false; }
            try
            {
                 // The modified flags must be fresh before grouping, because
                 // SetLatestAndNewMetaData reads IsModified and HasModifiedDescendants to decide
                 // whether a new version is needed.
                 await CompareAndMarkTreeNodesAsModified();

                PublishCandidates = new List<IPublishCandidate>();

                // A candidate can only target a publishable location. With none available there is
                // nothing to offer, so PublishCandidates is left as an empty list and false is
                // returned.
                List <int> publishableIndices = rsm.GetPublishableIndices();

                if (publishableIndices == null || !publishableIndices.Any())
                {
                    logger?.Log("No publishable locations");
                    return false;
                }

                List<IDocumentNode> nodesForPublishGrouping = null;
                // Builds the grouping roots from the override set. Ordinary nodes are added as
                // they are. Snippet nodes are replaced by the canvas document node of their first
                // parent container, each at most once, so a group snippet is grouped with the
                // document that holds it.
                if (entangledDocumentNodeSetOverride != null)
                {
                    nodesForPublishGrouping = new List<IDocumentNode>();

                    foreach (IDocumentNode dn in entangledDocumentNodeSetOverride)
                    {
                        if (dn is DocumentNodeForSnippet)
                        {
                            IDocumentNode topDn = dn.ParentContainers?.Any() ?? false ? dn.ParentContainers?.First()?.GetCanvasDocumentNode() : null;

                            if (topDn != null && !nodesForPublishGrouping.Contains(topDn))
                            {
                                nodesForPublishGrouping.Add(topDn);
                            }
                        }
                        else
                        {
                            nodesForPublishGrouping.Add(dn);
                        }
                    }

                }

                // nodesForPublishGrouping is null when no override is set. Each returned group
                // becomes one candidate whose Nodes share a publish target.
                List<IPublishCandidate> pcs = dh.GetDocumentActionGroups<PublishCandidate>(nodesForPublishGrouping)
                    ?.Cast<IPublishCandidate>()
                    .ToList();

                List<IPublishCandidate> publishCandidates = new();

                foreach (var publishCandidate in pcs)
                {
                    
                    // The first node's revision decides where the candidate came from. Its URL is
                    // mapped to a location index, and -1 stands for untracked or unknown.
                    var r = publishCandidate.Nodes?.FirstOrDefault()?.Revision;

                    int urlToLocationIndex;
                    if (r != null && !string.IsNullOrEmpty(r.Url))
                    {
                        urlToLocationIndex = rsm.GetLocationIndex(r.Url);
                    }
                    else
                    {
                        urlToLocationIndex = -1;
                    }

                    // Example: a revision whose URL maps to index 2, with publishable indices [0,
                    // 2], republishes to location 2 and also loads that location's current
                    // description. With publishable indices [0, 1], the default target falls back
                    // to the URL of index 0.
                    bool fromPublishableUrl = urlToLocationIndex >= 0 && publishableIndices.Contains(urlToLocationIndex);

                    IRemoteStorageLocation fromLocation = null;
                    if (fromPublishableUrl)
                    {
                        fromLocation = rsm.GetLocationByIndex(urlToLocationIndex);
                    }

                    string defaultUrlToUse;
                    if (fromPublishableUrl)
                    {
                        defaultUrlToUse = fromLocation.LocationId;

                        publishCandidate.LatestDescriptionMarkdown = await fromLocation.GetDescriptionMarkdown(r.Slug);
                    }
                    else
                    {
                        defaultUrlToUse = rsm.GetUrl(publishableIndices.First());
                    }
                    // Records the default target next to the original URL; the second argument is
                    // null for untracked nodes.
                    publishCandidate.SetUrls(defaultUrlToUse, r?.Url);


                    // Gathers candidate descriptions from parent containers first and then from
                    // the nodes themselves, with duplicates removed, so a container's description
                    // wins over a node's own. The first one becomes the new description only when
                    // it differs from the remote markdown or no remote markdown exists.
                    List<string> propDesciptions = publishCandidate.Nodes.SelectMany(n => n.ParentContainers)?.Where(pc => pc != null && !string.IsNullOrEmpty(pc.Description))?.Select(pc => pc.Description)?.Union(publishCandidate.Nodes.Where(n => !string.IsNullOrEmpty(n.Description))?.Select(n => n.Description))?.Distinct()?.ToList();
                    if (propDesciptions != null && propDesciptions.Any())
                    {
                        string newDescription = propDesciptions.First();
                        if (!string.IsNullOrEmpty(newDescription))
                        {
                            if (string.IsNullOrEmpty(publishCandidate.LatestDescriptionMarkdown) || !newDescription.Eq(publishCandidate.LatestDescriptionMarkdown))
                            {
                                publishCandidate.NewDescriptionMarkdown = newDescription;
                            }
                        }
                    }

                    // The login of the account tied to the target URL is passed on as
                    // defaultLogin, which is checked against the latest maintainer to decide
                    // whether the existing branch can be extended.
                    var origin = rsm.GetAuthenticationContextByUrl(defaultUrlToUse);

                    await SetLatestAndNewMetaData(publishCandidate, origin.UserInfo.Login);

                    publishCandidates.Add(publishCandidate);
                }

                // Filtering step for the override set. A candidate that holds an entangled node is
                // kept, and its upstream links are removed when no upstream node is entangled. A
                // candidate whose upstream holds an entangled node is also kept. Example: with
                // override {A}, a candidate {A} whose upstream is {B} is kept without upstream,
                // and a candidate {C} whose upstream is {A} is kept.
                if (entangledDocumentNodeSetOverride != null)
                {
                    List<IPublishCandidate> removedDisjointEntanglements = new();

                    foreach (IPublishCandidate candidate in publishCandidates)
                    {
                        if (candidate.Nodes.Any(dn => entangledDocumentNodeSetOverride.Any(edn => edn == dn)))
                        {
                            if (candidate.Upstream != null && candidate.Upstream.Any())
                            {
                                HashSet<IDocumentNode> allNodes = new HashSet<IDocumentNode>();

                                foreach (IPublishCandidate up in candidate.Upstream)
                                {
                                    foreach (IDocumentNode dn in up.Nodes)
                                    {
                                        allNodes.Add(dn);
                                    }
                                }

                                if (!allNodes.Any(dn => entangledDocumentNodeSetOverride.Any(edn => edn == dn)))
                                {
                                    candidate.RemoveUpstream();
                                }
                            }

                            removedDisjointEntanglements.Add(candidate);
                        }
                        else if (candidate.Upstream == null || !candidate.Upstream.Any())
                        {
                            // regardless if all of this candidates nodes are part of the entangled set, nothing will get left out
                            // if trivially doesn't have any upstream, so no need to check further
                            if (candidate.Nodes.Any(dn => entangledDocumentNodeSetOverride.Any(edn => edn == dn)))
                            {
                                removedDisjointEntanglements.Add(candidate);
                            }
                        }
                        else
                        {
                            bool isUpstreamEntangled = false;
                            foreach (IPublishCandidate up in candidate.Upstream.Where(p => p.Nodes != null && p.Nodes.Any()))
                            {
                                if (up.Nodes.Any(udn => entangledDocumentNodeSetOverride.Any(edn => edn == udn)))
                                {
                                    isUpstreamEntangled = true;
                                    break;
                                }
                            }

                            if (isUpstreamEntangled)
                            {
                                removedDisjointEntanglements.Add(candidate);
                            }
                            
                        }
                    }

                    PublishCandidates = removedDisjointEntanglements;
                }
                else
                {
                    PublishCandidates = publishCandidates;
                }

                // Runs only after every candidate has its NewMetaData, because each parent lists
                // the new or latest versions of its downstream candidates.
                AssignNewMetaDataNestedSNVs();

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false. PublishCandidates may then hold
                // the empty list created before the failure.
                logger?.Log("CreatePublishCandidates error", ex);
                return false;
            }
        }

        /// <summary>
        /// Nodes are grouped by Sha1 so each distinct content is compared with the remote only
        /// once, and the result is copied to every node in that group. Example: two nodes sharing
        /// one Sha1 and a third with another start two comparisons, and the first result sets
        /// IsModified on both sharing nodes. Nodes without a revision, or in a group with an empty
        /// Sha1, keep their previous flag.
        /// </summary>
        private async Task<bool> CompareAndMarkTreeNodesAsModified()
        {
            // quickly re-evaluate the new sha1 for all nodes
            if (dh == null || dh.RootDocumentNode == null) { return false; }

            List<Tuple<List<IDocumentNode>, Task<bool>>> compareTasks = new();
            List<IDocumentNode> nodesToCompare = new List<IDocumentNode>() { dh.RootDocumentNode };
            nodesToCompare.AddRange(dh.RootDocumentNode.DescendantDocumentNodes);


            Dictionary<string, List<IDocumentNode>> nodesWithUniqueRevisionSha1ToCompare = nodesToCompare.Where(n => n.Revision != null)
                 .ToList()
                 .GroupBy(n => n.Sha1)
                 .ToDictionary(n => n.Key, n => n.ToList());

            if (nodesWithUniqueRevisionSha1ToCompare.Keys?.Where(k => !string.IsNullOrEmpty(k))?.Any() ?? false)
            {
                //Start tasks for comparing unchanged nodes
                foreach (string uniqueSha1 in nodesWithUniqueRevisionSha1ToCompare.Keys.Where(k => !string.IsNullOrEmpty(k)))
                {
                    // Only the first node of each group is passed to CompareWithRemote, so its
                    // revision URL and HasModifiedDescendants decide the result for the whole
                    // group.
                    compareTasks.Add(new Tuple<List<IDocumentNode>, Task<bool>>(nodesWithUniqueRevisionSha1ToCompare[uniqueSha1], CompareWithRemote(nodesWithUniqueRevisionSha1ToCompare[uniqueSha1].First())));
                }
            }



            // The comparisons run concurrently, and all are awaited before Result is read below,
            // so reading Result does not block.
            await Task.WhenAll(compareTasks.Select(ct => ct.Item2));

            foreach (Tuple<List<IDocumentNode>, Task<bool>> businessTask in compareTasks)
            {
                foreach (IDocumentNode dn in businessTask.Item1)
                {
                    dn.IsModified = businessTask.Item2.Result;
                }
            }

            return true;
        }

        /// <summary>
        /// For each candidate that will publish a new version and has downstream candidates, sets
        /// NewMetaData.Nested to one SlugNameVersion per downstream candidate, in downstream order.
        /// Each entry prefers the downstream's new metadata, then its latest metadata, then its
        /// first node's revision. A downstream candidate with none of these is left out.
        /// </summary>
        private void AssignNewMetaDataNestedSNVs()
        {

            foreach (IPublishCandidate pc in PublishCandidates.Where(pc => (pc.Downstream?.Count ?? 0) > 0 && pc.NewMetaData != null))
            {
                List<SlugNameVersion> nestedVersions = new List<SlugNameVersion>();

                foreach (IPublishCandidate dispc in pc.Downstream)
                {
                    if (dispc.NewMetaData != null)
                    {
                        nestedVersions.Add(new SlugNameVersion(dispc.NewMetaData));
                    }
                    else if (dispc.LatestMetaData != null)
                    {
                        nestedVersions.Add(new SlugNameVersion(dispc.LatestMetaData));
                    }
                    else
                    {
                        var rev = dispc.Nodes.FirstOrDefault().Revision;
                        if (rev != null)
                        {
                            nestedVersions.Add(new SlugNameVersion(rev));
                        }
                    }


                }


                pc.NewMetaData.Nested = nestedVersions;



            }
        }
        /// <summary>
        /// Fills publishCandidate.LatestMetaData and NewMetaData. An untracked candidate gets fresh
        /// metadata. An unchanged tracked candidate gets only its latest metadata. A changed
        /// candidate gets either the next version on the existing branch or fresh metadata that
        /// copies the latest tags and lineage.
        /// </summary>
        private async Task SetLatestAndNewMetaData(IPublishCandidate publishCandidate, string defaultLogin)
        {

            Dictionary<string, List<MetaData>> versionHistoryBySlug = new Dictionary<string, List<MetaData>>();
            IRemoteStorageLocation orLocation = null;
            IDocumentNode node = null;
            try
            {
                // The first node stands for the whole candidate; every candidate from grouping is
                // expected to have at least one node.
                node = publishCandidate.Nodes.FirstOrDefault();
                Revision revision = node.Revision;

                // A revision whose URL is empty or maps to no known location is dropped, so the
                // candidate is handled as a first-time publish further down.
                orLocation = string.IsNullOrEmpty(revision?.Url) ? null : rsm.GetLocationByUrl(revision.Url);
                if (orLocation == null)
                {
                    revision = null;
                }

                // The revision of the document that hosts the node's first parent container is
                // recorded as OriginalHost, unless hostOverride is set.
                Revision parentInstanceRevision = node.ParentContainers?.FirstOrDefault()?.DocumentNode?.Revision;

                ContentFormat cf = node.ContentFormat;

                MetaData newMetaData = new(node.DefaultName, defaultLogin, node.IsClusterable, node.IsHopable, node.ContentFormat, null, null)
                {
                    Plugins = node.PluginsUsed,
                    OriginalHost = hostOverride == null ? parentInstanceRevision : hostOverride,
                    ContentFormat = node.ContentFormat
                };

                // True when any node in the candidate, or anything nested in it, differs from the
                // remote; only then is a new version prepared.
                bool publishingNewBranch = publishCandidate.Nodes.Any(dn => dn.IsModified || dn.HasModifiedDescendants);

                // Keeps parent container nicknames that differ from the stock default for their
                // container type, and the first one becomes NickName. Example: a cluster still
                // called "Cluster" is skipped, while one renamed "Walls" supplies "Walls". Script
                // containers are compared against their own default nickname from the Hierarchy
                // extensions.
                List<string> nickNames = publishCandidate.Nodes?.SelectMany(n => n.ParentContainers)?.Where(pc => pc != null && !(pc is ClusterContainerNode && pc.NickName.Eq(CanvasContext.DefaultClusterName)) && !(pc is HopsContainerNode && pc.NickName.Eq(CanvasContext.DefaultHopsNickName)) && !(pc is SnippetContainerNode && pc.NickName.Eq(CanvasContext.DefaultGroupNickName)) && !(pc is ScriptComponentContainerNode && pc.NickName.Eq(DefinitionLibrary.Hierarchy.Extensions.DefaultNickName(pc as ScriptComponentContainerNode)))).Select(pc => pc.NickName)?.Distinct()?.ToList();
                if (nickNames != null && nickNames.Any())
                {
                    newMetaData.NickName = nickNames.FirstOrDefault();
                }



                // With no usable revision there is no history to consult, so a copy of the fresh
                // metadata is the whole result.
                if (revision == null)
                {
                    publishCandidate.NewMetaData = new(newMetaData);
                    return;
                }

                // Unchanged content: the metadata of the exact tracked version is loaded so the UI
                // can show it, and the null NewMetaData marks the candidate as having nothing to
                // publish.
                if (!publishingNewBranch)
                {
                    // nothing modified, so no new version will be published
                    MetaData originalMetaData = await orLocation.GetMetaData(revision.Slug, revision.Version, cf);
                    publishCandidate.LatestMetaData = originalMetaData;
                    publishCandidate.NewMetaData = null;
                    return;
                }

                publishCandidate.PublishProgress = PublishProgress.NotStarted;

                // The history is only stored when it is non-empty, so a null or empty reply ends
                // in the log branch below and leaves LatestMetaData and NewMetaData unset.
                if (!versionHistoryBySlug.ContainsKey(revision.Slug))
                {
                    List<MetaData> versionHistory = await orLocation.GetMetaDataHistory(revision.Slug, cf);

                    if (versionHistory != null && versionHistory.Any())
                    {
                        versionHistoryBySlug.Add(revision.Slug, versionHistory);
                    }
                }

                if (!versionHistoryBySlug.ContainsKey(revision.Slug))
                {
                    logger?.Log("Could not obtain meta data history in SetLatestAndNewMetaData", "Slug", revision.Slug);
                }
                else
                {

                    // The highest version number is compared with the number of entries. Example:
                    // versions 1, 2 and 4 give a maximum of 4 against 3 entries, which is logged
                    // as a gap but does not stop the flow.
                    int globalLatestVersion = versionHistoryBySlug[revision.Slug].Max(md => md.Version);

                    if (globalLatestVersion > versionHistoryBySlug[revision.Slug].Count)
                    {
                        logger?.Log("Version history has at least one missing version", "slug", revision.Slug, "latestVersion", globalLatestVersion, "NumInHistory", versionHistoryBySlug[revision.Slug]?.Count ?? 0);
                    }

                    // The last history entry is taken as the latest metadata.
                    publishCandidate.LatestMetaData = versionHistoryBySlug[revision.Slug].Last();

                    // Permission to extend the existing branch requires that the latest maintainer
                    // matches the login passed in; a missing maintainer means no permission.
                    publishCandidate.HasExistingBranchPermissions = publishCandidate.LatestMetaData?.Maintainer?.Eq(defaultLogin) ?? false;

                    if (publishCandidate.HasExistingBranchPermissions.GetValueOrDefault())
                    {
                        publishCandidate.UsingExistingBranch = true;
                    }

                    // The next version on the same slug is only prepared when the user may use the
                    // branch and the canvas holds its newest version. Example: tracked v3 with a
                    // history maximum of 3 and a matching maintainer gives NewMetaData v4. Tracked
                    // v2 against a maximum of 3, or another maintainer, leads to the else branch.
                    if (publishCandidate.UsingExistingBranch.GetValueOrDefault() && revision.Version == globalLatestVersion)
                    {
                        // editing file in publish directory
                        publishCandidate.NewMetaData = new(publishCandidate.LatestMetaData)
                        {
                            Note = "",
                            Plugins = newMetaData.Plugins,
                            Clusterable = node.IsClusterable,
                            Hopable = node.IsHopable,
                            ContentFormat = node.ContentFormat
                        };

                        publishCandidate.NewMetaData.Version++;

                        publishCandidate.NewMetaData.NickName = newMetaData.NickName;
                    }
                    else
                    {
                        // Fresh metadata for a new branch that keeps the latest tags and takes
                        // lineage from the latest metadata through AssignLineageFromLatestToNew.
                        publishCandidate.NewMetaData = new(newMetaData)
                        {
                            Tags = publishCandidate.LatestMetaData.Tags // To avoid duplicate
                        };
                        publishCandidate.AssignLineageFromLatestToNew();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the group and location, and the candidate keeps
                // whatever fields were set before the exception.
                logger?.Log(ex, "GroupId", node?.GroupId?.ToString() ?? "", "LocationId", orLocation?.LocationId ?? "null");
            }
        }


        /// <summary>
        /// Produces the bytes that a definition is published with. The node's document is
        /// round-tripped with original document IDs and nullified Hops parameter GUIDs, stripped of
        /// library revision data and stamped with the publish date when one is given. For a
        /// snippet, the instance GUIDs of the group's first snippet container are recorded. The
        /// final serialisation uses originalDocumentId when supplied and otherwise the ID read back
        /// from the saved document.
        /// </summary>
        byte[] FinaliseContentForDefinition(DocumentNodeBase dn, DateTime? publishDate, Guid? originalDocumentId)
        {
            GH_Document gh_doc = Extensions.DeserialiseToGhDocument(dn.Document.ToByteArray(Extensions.HopsParamsGuidsAction.Unchanged, logger),
                                                 Extensions.DocumentIdsAction.UseOriginal,
                                                 Extensions.HopsParamsGuidsAction.Nullify,
                                                 logger, out Guid? ghDocSavedId,
                                                 out List<string> _);

            Extensions.ClearAllDefinitionLibraryRevisions(gh_doc, out DateTime? dateForHash);

            if (publishDate != null && publishDate != default(DateTime))
            {
                gh_doc.Properties.DateTag = publishDate.Value;
            }


            if (dn is DocumentNodeForSnippet dnfs)
            {
                SnippetContainerNode grpNode = dnfs.ParentContainers?.OfType<SnippetContainerNode>()?.FirstOrDefault();

                if (grpNode != null)
                {
                    // formalise containers object ids in the group
                    grpNode.OriginalGuids = gh_doc.ExtractInstanceGuids(logger);
                }
            }


            return gh_doc.ToContentForGitSha1(originalDocumentId ?? ghDocSavedId, logger);
        }
        /// <summary>
        /// Script content is produced by the script node itself for the given slug; the publish
        /// date does not enter the bytes here.
        /// </summary>
        byte[] FinaliseContentForCode(DocumentNodeForScriptComponent dn, DateTime? publishDate, string slug)
        {
           return dn.GetDocContentCopyForSha1(slug);

        }

        /// <summary>
        /// Defers building the content until the location's Publish supplies the date. Definition
        /// content needs a DocumentNodeBase and any other format needs a
        /// DocumentNodeForScriptComponent, because the casts inside the lambdas assume those types.
        /// </summary>
        private Func<DateTime, byte[]> CreateFinaliseByteContentFn(IDocumentNode node, DateTime? publishDate, string slug, Guid? originalDocumentId = default)
        {
            if (node.ContentFormat == ContentFormat.Definition)
            {
                return (DateTime dt) => FinaliseContentForDefinition((DocumentNodeBase)node, dt, originalDocumentId);
            }
            else
            {
                return (DateTime dt) => FinaliseContentForCode((DocumentNodeForScriptComponent)node, dt, slug);
            }
        }

        /// <summary>
        /// Uploads the candidate at index, applies the returned revision to its nodes, refreshes
        /// upstream metadata and the other candidates' pending metadata, and returns true on
        /// success. CreatePublishCandidates must have run first so PublishCandidates is filled.
        /// </summary>
        public async Task<bool> Publish(int index)
        {
            if (index >= PublishCandidates.Count)
            {
                logger?.Log("PublishCandidate index is out of range", "index", index);
                return false;
            }
            IPublishCandidate pcToPublish = PublishCandidates[index];
            if (pcToPublish == null)
            {
                logger?.Log("Candidate at index is null", "index", index);
                return false;
            }

            // Give a chance for the publish router to use this as a no-op
           if (pcToPublish.PublishType == PublishType.None)
            {
                rsm.LogCallback = null;
                pcToPublish.PublishProgress = PublishProgress.Completed;
                return true;
            }
            // Without NewMetaData there is no version to publish; unchanged candidates from
            // SetLatestAndNewMetaData land here.
            if (pcToPublish.NewMetaData == null)
            {
                logger?.Log("NewMetaData is null", "index", index);
                return false;
            }
            if (pcToPublish == null)
            {
                logger?.Log("AllNodes collection is null", "index", index);
                return false;
            }
            bool finalOutcome;
            Guid? definitionGroupTrackingIdToUseIfChange = default;

            DateTime nowDateTime = DateTime.Now;
            // Built before the try block so that the catch can log which container types were
            // involved.
            string containerTypes = string.Join(",",
                pcToPublish?.Nodes?.SelectMany(n => n.ParentContainers)
                ?.Where(pc => pc != null)
                ?.Distinct()
                ?.Select(cn => cn.ContainerTypeStr)
                ?.Where(s => !string.IsNullOrEmpty(s)));
                try
            {

                ContentFormat cf = pcToPublish.Nodes.First().ContentFormat;

                pcToPublish.PublishProgress = PublishProgress.InProgress;

                // New and Fork publishes take a slug derived from the metadata Name, and their
                // tracking ID is the first node's DocumentId.
                if (pcToPublish.PublishType == PublishType.New ||
                    pcToPublish.PublishType == PublishType.Fork)
                {
                    pcToPublish.NewMetaData.Slug = pcToPublish.NewMetaData.Name.ToSlug();
                    definitionGroupTrackingIdToUseIfChange = pcToPublish?.Nodes?.First().DocumentId;


                    string displayTypeMessage = pcToPublish.NewMetaData.ContentFormat == ContentFormat.Definition ? "definition" : "script";
                    LogCallback?.Invoke($"Communicating with library to publish this as a {displayTypeMessage}");
                }
                else
                {

                    // For updates, the tracking ID is the first non-empty OriginalDocumentId found
                    // among the nodes' revisions; if none is found it stays null and the
                    // serialised document keeps its own saved ID.
                    foreach (IDocumentNode n in pcToPublish?.Nodes ?? new List<IDocumentNode>())
                    {
                        if (n.Revision.OriginalDocumentId.HasValue && n.Revision.OriginalDocumentId.Value != default(Guid))
                        {
                            definitionGroupTrackingIdToUseIfChange = n.Revision.OriginalDocumentId.Value;
                            break;
                        }
                    }

                    LogCallback?.Invoke($"Communicating with library to publish this update");
                }


                // The local time is stored as UTC in the metadata, while the local value is what
                // gets stamped into the content.
                pcToPublish.NewMetaData.DateTimeUtc = nowDateTime.ToUniversalTime();

                // Routes the manager's messages to this context's callback for the upload; every
                // return path below sets it back to null.
                rsm.LogCallback = LogCallback;


                // A snippet node, when present, is preferred as the content source; otherwise the
                // first node is used.
                DocumentNodeForSnippet exampleSnippetDocumentNode = pcToPublish.Nodes.FirstOrDefault(n => n is DocumentNodeForSnippet) as DocumentNodeForSnippet;
                IDocumentNode exampleNode = exampleSnippetDocumentNode == null ? pcToPublish.Nodes.FirstOrDefault() : exampleSnippetDocumentNode;

                // The target is the candidate's NewUrl, which may differ from the revision's
                // original URL when the user chose another location.
                IRemoteStorageLocation location = rsm.GetLocationByUrl(pcToPublish.NewUrl);

                // The content function and the tracking ID are given to the location, which builds
                // the bytes when it publishes.
                PublishResult result = await location.Publish(CreateFinaliseByteContentFn(exampleNode, nowDateTime, pcToPublish.NewMetaData.Slug, definitionGroupTrackingIdToUseIfChange), pcToPublish.NewMetaData, pcToPublish.NewDescriptionMarkdown, definitionGroupTrackingIdToUseIfChange);

                if (!result.Success)
                {
                    // The location's error text, or a generic message, is shown through
                    // LogCallback, and the candidate is marked Errored.
                    LogCallback?.Invoke(result.Error ?? "Unable to be published");
                    rsm.LogCallback = null;
                    pcToPublish.PublishProgress = PublishProgress.Errored;
                    return false;
                }

                // The new revision is written to the nodes and their ancestors, except when the
                // candidate is a single canvas DocumentNode whose display name contains "Edit".
                if (pcToPublish.Nodes.Count != 1 || !((exampleNode is DocumentNode) && DefinitionLibrary.Hierarchy.Extensions.IsCanvasDocument(((DocumentNode)exampleNode).Document) && exampleNode.DisplayName.Contains("Edit")))
                {
                    pcToPublish.SetRevisionAndInformAncestors(result.Revision, pcToPublish.Nodes);
                }


                // When several snippet nodes share a candidate, only the example node's container
                // received fresh OriginalGuids during content building, so they are copied to the
                // others.
                if (exampleSnippetDocumentNode != null && pcToPublish.Nodes.Count > 1)
                {
                    IEnumerable<DocumentNodeForSnippet> otherGroupNodes = pcToPublish.Nodes.Where(n => n != exampleSnippetDocumentNode && n is DocumentNodeForSnippet)?.Cast<DocumentNodeForSnippet>();

                    if (otherGroupNodes.Any())
                    {
                        // need this to display again when downloaded to other programs
                        List<Guid> exampleGuids = (exampleSnippetDocumentNode.ParentContainers.First() as SnippetContainerNode).OriginalGuids;
                        foreach (DocumentNodeForSnippet otherNode in otherGroupNodes)
                        {
                            (otherNode.ParentContainers.First() as SnippetContainerNode).OriginalGuids = exampleGuids;
                        }
                    }
                }

                // Upstream candidates contain this one, so their latest and new metadata are
                // rebuilt and their Nested lists are reassigned to refer to the version just
                // published.
                if (pcToPublish.Upstream != null && pcToPublish.Upstream.Any())
                {
                    foreach (IPublishCandidate up in pcToPublish.Upstream)
                    {
                        var origin = rsm.GetAuthenticationContextByUrl(up.NewUrl);
                        await SetLatestAndNewMetaData(up, origin.UserInfo.Login);
                    }
                    AssignNewMetaDataNestedSNVs();
                }



                // Moves the candidate forward: the published metadata becomes its latest, pending
                // metadata is cleared, and the stored description is read back from the location.
                pcToPublish.PublishProgress = PublishProgress.Completed;
                pcToPublish.LatestDescriptionMarkdown = await location.GetDescriptionMarkdown(pcToPublish.NewMetaData.Slug);
                pcToPublish.NewDescriptionMarkdown = null;
                pcToPublish.LatestMetaData = pcToPublish.NewMetaData;
                pcToPublish.NewMetaData = null;

                // Other candidates that have no pending metadata get some, so they can still be
                // published. Update candidates copy their latest metadata with the version raised
                // by one, for example latest v5 gives v6. Fork candidates get fresh metadata whose
                // lineage is the latest lineage plus the latest itself, for example [v1] and
                // latest v2 give [v1, v2].
                foreach (IPublishCandidate npc in PublishCandidates.Where(pc => pc != pcToPublish))
                {
                    IDocumentNode doc = npc.Nodes.First();

                    if (npc.PublishType == PublishType.Update && npc.NewMetaData == null)
                    {
                        npc.NewMetaData = new(npc.LatestMetaData)
                        {
                            Note = "",
                            Clusterable = doc.IsClusterable,
                            Hopable = doc.IsHopable
                        };
                        npc.NewMetaData.Version++;
                    }
                    else if (npc.PublishType == PublishType.Fork && npc.NewMetaData == null)
                    {
                        var origin = rsm.GetAuthenticationContextByUrl(npc.NewUrl);
                        MetaData md = new(doc.DefaultName, origin.UserInfo.Login, doc.IsClusterable, doc.IsHopable, doc.ContentFormat, null, null);
                        npc.NewMetaData = new(md)
                        {
                            Tags = npc.LatestMetaData.Tags,
                            Lineage = npc.LatestMetaData.Lineage != null ? npc.LatestMetaData.Lineage.Concat(new[] { npc.LatestMetaData }).ToList() : new List<SlugNameVersion>() { npc.LatestMetaData }
                        };
                    }
                }



                rsm.LogCallback = null;
                // A null message is sent to LogCallback after a successful publish.
                LogCallback?.Invoke(null);

                finalOutcome = true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the publish type and container types, and the candidate
                // is marked Errored.
                logger?.Log(ex, "index", index,
              "pcToPublish.PublishType", pcToPublish?.PublishType,
              "ContainerTypes", containerTypes);
                rsm.LogCallback = null;
                pcToPublish.PublishProgress = PublishProgress.Errored;



                finalOutcome = false;
            }

            return finalOutcome;
        }


        /// <summary>
        /// Builds ChangeCandidates from the tracked nodes. After refreshing modified flags, nodes
        /// are grouped per slug, and each group gets its location details, remote history,
        /// description markdown and ChangeType. Returns false only when there is no hierarchy.
        /// </summary>
        public async Task<bool> CreateChangeCandidates()
        {
            if (dh == null || dh.RootDocumentNode == null) { return false; }

            Dictionary<IDocumentNode, Revision> trackedNodesWithRevisions = new Dictionary<IDocumentNode, Revision>();
            Dictionary<string, ContentFormat> contentFormatsBySlug = new Dictionary<string, ContentFormat>();


            // The root node is tracked only when containers are overridden; otherwise only
            // descendant nodes with revisions are considered.
            if (containerNodesOverride != null && containerNodesOverride.Any())
            {
                Revision rootNodeRevision = dh.RootDocumentNode.Revision;

                if (rootNodeRevision != null)
                {
                    trackedNodesWithRevisions.Add(dh.RootDocumentNode, rootNodeRevision);
                }
            }

            foreach (IDocumentNode child in dh.RootDocumentNode.DescendantDocumentNodes)
            {
                Revision r = child.Revision;
                if (r != null)
                {
                    trackedNodesWithRevisions.Add(child, r);
                }
            }

            foreach (IDocumentNode n in trackedNodesWithRevisions.Keys)
            {
                contentFormatsBySlug[trackedNodesWithRevisions[n].Slug] = n.ContentFormat;
            }



            Dictionary<string, int> urlByVersion = new Dictionary<string, int>();
            foreach (Revision r in trackedNodesWithRevisions.Values)
            {
                if (!urlByVersion.ContainsKey(r.Slug))
                {
                    urlByVersion.Add(r.Slug, rsm.GetLocationIndex(r.Url));
                }
            }

            // Every slug tracked on the canvas, each listed once, is passed to the grouping below.
            IEnumerable<string> distinctSlugs = trackedNodesWithRevisions.Values.Select(r => r.Slug).Distinct();

            // Modified flags are refreshed first because ChangeType below reads IsModified and
            // HasModifiedDescendants.
            await Task.WhenAll(new List<Task<bool>>() { CompareAndMarkTreeNodesAsModified() });

            ChangeCandidates = dh.GetContainerActionGroups<ChangeCandidate>(distinctSlugs, containerNodesOverride).Cast<IChangeCandidate>().ToList();

            // Per-slug caches, so several candidates sharing a slug trigger only one history
            // request and one markdown request.
            Dictionary<string, List<MetaData>> versionHistoryBySlug = new Dictionary<string, List<MetaData>>();
            Dictionary<string, string> markdownBySlug = new Dictionary<string, string>();

            foreach (IChangeCandidate cc in ChangeCandidates)
            {
                // find first instance
                IContainerNode n = cc.ContainerNodes?.FirstOrDefault();
                ContentFormat cf = n.DocumentNode.ContentFormat;
                Revision r = n?.DocumentNode.Revision;
                try
                {
                    IRemoteStorageLocation location = rsm.GetLocationByUrl(r.Url);

                    // A revision whose URL matches no known location is skipped, and its candidate
                    // keeps its default values.
                    if (location == null)
                    {
                        continue;
                    }

                    if (!versionHistoryBySlug.ContainsKey(r.Slug))
                    {
                        List<MetaData> versionHistory = await location.GetMetaDataHistory(r.Slug, cf);

                        if (versionHistory != null && versionHistory.Count > 0)
                        {
                            versionHistoryBySlug.Add(r.Slug, versionHistory);
                        }
                    }

                    if (!markdownBySlug.ContainsKey(r.Slug))
                    {
                        string markdown = await location.GetDescriptionMarkdown(r.Slug);
                        if (!string.IsNullOrEmpty(markdown))
                        {
                            markdownBySlug.Add(r.Slug, markdown);
                        }
                    }

                    // A change is offered when the node or its contents are modified, or when the
                    // slug has any other number of versions than exactly one. Example: an
                    // unmodified node whose slug has only v1 gets None, while history v1 and v2
                    // gives Available.
                    cc.ChangeType = (n.DocumentNode.IsModified ||  n.DocumentNode.HasModifiedDescendants) || versionHistoryBySlug[r.Slug].Count != 1 ? ChangeType.Available : ChangeType.None;
                    cc.Label = location.Label;
                    cc.Platform = location.LocationType;
                    cc.Owner = location.Owner;
                    // Shows the metadata of the version the canvas holds; it is null if that
                    // version is not in the history.
                    cc.LatestMetaData = versionHistoryBySlug[r.Slug].FirstOrDefault(md => md.Version == r.Version);
                    if (markdownBySlug.ContainsKey(r.Slug) && !string.IsNullOrEmpty(markdownBySlug[r.Slug]))
                    {
                        cc.LatestDescriptionMarkdown = markdownBySlug[r.Slug];
                    }
                }
                catch (Exception ex)
                {
                    // Errors for one candidate are logged and the loop moves to the next, so one
                    // bad slug does not stop the rest.
                    logger?.Log(ex, "r.Slug", r.Slug,
                                    "r.Version", r.Version,
                                    "n.Changed", n.DocumentNode?.IsModified ?? false,
                                    "n.HasModifiedDescendants", n.DocumentNode?.HasModifiedDescendants);
                    continue;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the content of every container in the chosen candidate with the selected
        /// version and returns the instance IDs and revisions that were applied. It returns an
        /// empty list when there is no hierarchy and null when the index, candidate, revision or
        /// download is not usable.
        /// </summary>
        public async Task<List<Tuple<Guid, Revision>>> Change(int index, MetaData selectedMetaData)
        {
            List<Tuple<Guid, Revision>> processedRevisionByInstanceIds = new();

            if (dh == null || dh.RootDocumentNode == null) { return processedRevisionByInstanceIds; }
            // The selected metadata only supplies the target version; slug and URL come from the
            // tracked revision.
            int newVersion = selectedMetaData.Version;

            if (index >= ChangeCandidates.Count) { return null; }

            if (ChangeCandidates[index] == null)
            {
                logger?.Log("Candidate at that index is null", "index", index);
                return null;
            }

            if (ChangeCandidates[index].ContainerNodes == null)
            {
                logger?.Log("ContainerNodes are null", "index", index);
                return null;
            }

            Revision detectedSkeletonRevision = ChangeCandidates?[index]?.ContainerNodes?.FirstOrDefault()?.DocumentNode?.Revision;


            if (detectedSkeletonRevision == null)
            {
                logger?.Log("Node's revision is null", "index", index);
                return null;
            }

            DefinitionLibrary.Hierarchy.Hierarchy downloadedHierarchy = null;
            string downloadedSourceCode = null;

            IContainerNode containerNode = ChangeCandidates[index].ContainerNodes?.FirstOrDefault();

            if (containerNode == null)
            {
                return null;
            }

            Revision skeletonRevision = containerNode?.DocumentNode?.Revision;

            ContentFormat cf = containerNode.DocumentNode.ContentFormat;

            if (skeletonRevision == null)
            {
                return null;
            }

            // One revision object, copied from the tracked one with the new version, is shared by
            // every container handled below.
            Revision newRevision = new(skeletonRevision)
            {
                Version = newVersion,
            };
            HashSet<IDocumentNode> processedNodes = new();
            HashSet<string> savedClusterFilePaths = new();
            HashSet<string> savedHopsFilePaths = new();

            string rootHopsFilePath = null;

            try
            {
                rsm.LogCallback = LogCallback;


                // The location is found from the tracked URL, so the new version is fetched from
                // the same location it was published to.
                int locationIndex = rsm.GetLocationIndex(newRevision.Url);

                // Definitions are downloaded as a whole nested hierarchy without saving the top
                // file, while scripts are downloaded as source text.
                if (cf == ContentFormat.Definition)
                {
                    var downloadResult = await DownloadHierarchy(locationIndex, newRevision, false);

                    if (!downloadResult.Success)
                    {
                        rsm.LogCallback = null;
                        return null;
                    }

                    downloadedHierarchy = downloadResult.Hierarchy;

                    //Download container hops file if top document is definition.  Hops downloads direct to file because many can download at once.

                    IEnumerable<HopsContainerNode> newHops = ChangeCandidates[index]?.ContainerNodes?.Where(n => n is HopsContainerNode)?.Cast<HopsContainerNode>();
                    if (newHops != null && newHops.Any() && downloadedHierarchy.RootDocumentNode is DocumentNode)
                    {
                        // need to save all new hops files at once for it to work because two hops containers may have the same location

                        rootHopsFilePath = Extensions.GetDefinitionSaveFilePath(newRevision, defaultSaveDirectory, false, true);
                        (downloadedHierarchy.RootDocumentNode as DocumentNode).Save(rootHopsFilePath, Extensions.HopsParamsGuidsAction.CreateNewReal);

                        foreach (HopsContainerNode newHopsNode in newHops)
                        {
                            newHopsNode.SetFilePath(rootHopsFilePath);
                        }

                        savedHopsFilePaths.Add(rootHopsFilePath.Trim());
                    }

                }
                else
                {
                    var downloadResult = await DownloadSourceCode(cf, locationIndex, newRevision);
                    if (!downloadResult.Success)
                    {
                        rsm.LogCallback = null;
                        return null;
                    }
                    downloadedSourceCode = downloadResult?.SourceCode;
                }

            }
            catch (Exception ex)
            {
                logger?.Log("Error in downloading hierary", ex, "index", index, "Slug", selectedMetaData?.Slug ?? "no slug", "Version", selectedMetaData?.Version ?? 0);
                rsm.LogCallback = null;
                return null;
            }

            // The selected version's nickname, which may be null, is passed to each container
            // replacement.
            string definitionNickname = selectedMetaData.NickName ?? null;

            for (int i = 0; i < ChangeCandidates[index].ContainerNodes.Count; i++)
            {
                IContainerNode cn = ChangeCandidates[index].ContainerNodes[i];
                bool isHopNode = cn is HopsContainerNode;

                bool success = false;
                try
                {
                    string description = ChangeCandidates[index].LatestDescriptionMarkdown;
                    // The candidate's markdown becomes the container description unless it is
                    // empty or the stock cluster text. The raw value is still passed to
                    // ReplaceDocumentNode below.
                    if (!string.IsNullOrEmpty(ChangeCandidates[index].LatestDescriptionMarkdown) && !ChangeCandidates[index].LatestDescriptionMarkdown.Eq(CanvasContext.DefaultClusterDescription))
                    {
                        cn.SetDescription(ChangeCandidates[index].LatestDescriptionMarkdown);
                    }

                    if (cf == ContentFormat.Definition)
                    {
                        DefinitionLibrary.Hierarchy.Hierarchy replacementTree;
                        if (cn is SnippetContainerNode)
                        {
                            // Snippets get a cloned hierarchy with new IDs. The clone's component
                            // IDs, the description and the encoded revision are packed into the
                            // group's storage string, so the snippet can be expanded again later.
                            replacementTree = downloadedHierarchy.DuplicateHierarchyWithCloning(logger, out Guid id, out List<Guid> ghCompIds);
                            // need both to expand snippet in browser 
                            string overarchingStoredStr = SnippetUtilities.CreateOverarchingGroupStorageStr(ghCompIds, description, Extensions.ToEncodedJsonString(newRevision, null));

                            success = cn.ReplaceDocumentNode(replacementTree.RootDocumentNode, definitionNickname, overarchingStoredStr, isHopNode, null);

                            if (!success)
                            {
                                continue;
                            }

                            // Nested snippet groups inside the new content carry their own
                            // revisions, which are added to the result with their component
                            // instance GUIDs.
                            if (cn.DocumentNode.ChildContainers != null && cn.DocumentNode.ChildContainers.Any())
                            {
                                List<SnippetContainerNode> sgcns = cn.DocumentNode.ChildContainers?.Where(c => c is SnippetContainerNode)?.Cast<SnippetContainerNode>()?.ToList();
                                if (sgcns != null && sgcns.Any())
                                {
                                    foreach (SnippetContainerNode sgcn in sgcns)
                                    {
                                        if (sgcn.DocumentNode?.Revision != null)
                                        {
                                            processedRevisionByInstanceIds.Add(new(sgcn.Component.InstanceGuid, sgcn.DocumentNode.Revision));
                                        }
                                    }
                                }


                            }

                            // Because newRevision is shared, the document ID set here is also what
                            // later containers in this loop receive.
                            newRevision.OriginalDocumentId = id;
                            ((SnippetContainerNode)cn).OriginalGuids = ghCompIds;
                            cn.DocumentNode.ApplyRevision(newRevision);
                        }
                        else
                        {
                            // Other definition containers get a plain duplicate of the downloaded
                            // hierarchy, together with the shared Hops file path when one was
                            // written.
                            replacementTree = downloadedHierarchy.DuplicateHierarchy();

                            success = cn.ReplaceDocumentNode(replacementTree.RootDocumentNode, definitionNickname, description, isHopNode, rootHopsFilePath);
                        }

                        // After a successful replacement, the cached document of the duplicated
                        // root is cleared.
                        if (success && replacementTree.RootDocumentNode is DocumentNode)
                        {
                            (replacementTree.RootDocumentNode as DocumentNode).ClearCachedDocument();
                        }
                    }
                    else
                    {
                        // Script containers receive the new revision first, and the container is
                        // refreshed only when UpdateSourceCode reports success.
                        DocumentNodeForScriptComponent sdn = (DocumentNodeForScriptComponent)cn.DocumentNode;

                        sdn.ApplyRevision(newRevision);

                        if (sdn.UpdateSourceCode(downloadedSourceCode))
                        {
                            success = cn.ReplaceDocumentNode(null, definitionNickname, description, false, null);
                        }
                    }

                    if (success)
                    {
                        // Each replaced container is reported with the revision it now holds.
                        processedRevisionByInstanceIds.Add(new(cn.InstanceId, newRevision));
                    }
                }
                catch (Exception ex)
                {
                    // A failing container is logged and skipped, so the other containers are still
                    // processed.
                    logger?.Log(ex, "index", index, "newVersion", newVersion, "ChangeCandidates[index].Node.IsExternalised", isHopNode.ToString());
                    continue;
                }
            }

            dh.TraverseAndRemoveNullNodesWithCopies(null);

            try
            {
                // Ancestors are informed for each replaced container, except where every ancestor
                // path runs through an externalised cluster whose file path is already in
                // savedClusterFilePaths. Externalised Hops containers start from their parent
                // document node. The shared sets are passed through every call.
                foreach (IContainerNode ccn in ChangeCandidates[index].ContainerNodes.Where(cn => cn != null))
                {
                    if (!ccn.DocumentNode.AncestorContainerPaths.All(cp => cp.Any(c => c is ClusterContainerNode && c.IsExternalised && savedClusterFilePaths.Contains(((ClusterContainerNode)c).FilePath))))
                    {
                        if (ccn is HopsContainerNode && ccn.IsExternalised)
                        {
                            ccn.ParentDocumentNode.InformAncestorContainers(processedNodes, savedClusterFilePaths, savedHopsFilePaths);
                        }
                        else
                        {
                            ccn.DocumentNode.InformAncestorContainers(processedNodes, savedClusterFilePaths, savedHopsFilePaths);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error in informing ancestor containers", ex);
            }

            // The candidate list is cleared, so indexes from this round are no longer valid and
            // CreateChangeCandidates must run again.
            ChangeCandidates?.Clear();
            rsm.LogCallback = null;
            return processedRevisionByInstanceIds;
        }


        /// <summary>
        /// Fetches the script text for a slug and version from the location at locationIndex. A
        /// negative index, missing slug or version 0 fails at once. Null bytes or an empty UTF-8
        /// decode fail with a message naming the slug and version, for example "... for my-script
        /// v3". Exceptions are returned as their message instead of being thrown.
        /// </summary>
        public async Task<IDownloadSourceCodeResult> DownloadSourceCode(ContentFormat cf, int locationIndex, SlugNameVersion r)
        {

            if (locationIndex < 0 || r == null || string.IsNullOrEmpty(r.Slug) || r.Version == 0)
            {
                return new CanvasContext.DownloadSourceCodeResult(false);
            }
            try
            {
                byte[] contents = await (rsm.GetLocationByIndex(locationIndex)).GetCodeContents(cf, r.Slug, r.Version, false);

                string errorMessage = null;
                string code = null;

                if (contents == null)
                {
                    errorMessage = "Failed to retrieve document";
                }
                else
                {
                    code = Encoding.UTF8.GetString(contents);
                    if (string.IsNullOrEmpty(code))
                    {
                        errorMessage = "Unable to convert bytes to string";
                    }
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return new CanvasContext.DownloadSourceCodeResult(false, $"{errorMessage} for {r.Slug} v{r.Version}");
                }
                else
                {
                    DownloadSourceCodeResult res = new(true);
                    res.SourceCode = code;
                    return res;
                }
            }
            catch (Exception ex)
            {
                return new CanvasContext.DownloadSourceCodeResult(false, ex.Message);
            }
        }


        /// <summary>
        /// Wraps GetNestedHierarchy for this context's save directory and logger. Failure errors
        /// are joined with ". " and sent to LogCallback. When the root is a DocumentNode, FilePath
        /// is set to that root's file path. A negative location index, or any exception, yields a
        /// failed result without errors.
        /// </summary>
        public async Task<IDownloadHierarchyResult> DownloadHierarchy(int locationIndex, SlugNameVersion r, bool saveTopToFile)
        {
            string topNewSavePath = "";

            try
            {
                if (locationIndex < 0)
                {
                    return new DownloadHierarchyResult(false);
                }



                DownloadHierarchyResult result = await GetNestedHierarchy(r.Slug, r.Version, saveTopToFile, defaultSaveDirectory, rsm, locationIndex, logger);

                if (!result.Success && result.Errors != null && result.Errors.Any())
                {
                    LogCallback?.Invoke(string.Join(". ", result.Errors));
                }

                if (result?.Hierarchy?.RootDocumentNode is DocumentNode)
                {
                    result.FilePath = (result?.Hierarchy?.RootDocumentNode as DocumentNode)?.FilePath;
                }


                return result;
            }

            catch (Exception ex)
            {
                logger?.Log(ex, "r.Slug", r.Slug, "r.Version", r.Version, "saveTopToFile", saveTopToFile, "defaultSaveDirectory", defaultSaveDirectory, "topNewSavePath", topNewSavePath);
                return new DownloadHierarchyResult(false);
            }

        }

        /// <summary>
        /// Resolves externalised Hops containers that do not yet have a document node. Each one's
        /// FilePath holds a "slug/version" reference, which is downloaded, saved to disk and
        /// attached, and then searched the same way for nested references. Results are cached by
        /// slug and version, so a document referenced several times is fetched once and shares one
        /// node. Returns false when any download at any depth fails.
        /// </summary>
        static async Task<bool> GraftSubtrees(DefinitionLibrary.Hierarchy.Hierarchy tree,
                                        string defaultSaveDirectory,
                                        Dictionary<Tuple<string, int>, IDocumentNode> processedNodesCache,
                                        IRemoteStorageManager rsm,
                                        List<string> deserialiseMessages,
                                        IFileLogger logger)
        {
            bool needToInformAncestors = false;

            // Process each HopsContainerNode in the root DocumentNode
            foreach (HopsContainerNode hopsContainerNode in tree.RootDocumentNode.DescendantContainerNodes.Where(n =>
                    n is HopsContainerNode &&
                    n.IsExternalised &&
                    n.DocumentNode == null)
                .Cast<HopsContainerNode>())
            {
                string[] split = hopsContainerNode.FilePath.Split('/');

                // Example: "roof/3" gives slug "roof" and version 3. A path with more or fewer
                // than one '/', or a part after it that is not a number, is logged and skipped.
                if (split.Length != 2 || !int.TryParse(split[1], out int version))
                {
                    logger?.Log("Invalid placeholder string format or version: " + hopsContainerNode.FilePath);
                    continue;
                }

                string slug = split[0];

                Tuple<string, int> cacheKey = Tuple.Create(slug, version);

                // Check if the node has already been processed
                if (processedNodesCache.TryGetValue(cacheKey, out IDocumentNode cachedNode))
                {
                    // Reference the cached node instead of processing it again
                    hopsContainerNode.SetFilePath(((DocumentNode)cachedNode).FilePath);
                    // A cached node gains this container as one more parent instead of being
                    // downloaded again.
                    hopsContainerNode.DocumentNode = cachedNode;

                    // Add the current container as a parent to the cached node
                    cachedNode.ParentContainers.Add(hopsContainerNode);
                    needToInformAncestors = true;
                }
                else
                {


                    // The manager looks up the contents by slug and version and also returns the
                    // index of the location it used; a negative index or missing bytes fails the
                    // whole graft.
                    Tuple<byte[], int> contentWithIndex = await rsm.GetDefinitionContents(slug, version);

                    if (contentWithIndex == null || contentWithIndex.Item1 == null || contentWithIndex.Item1 == null || contentWithIndex.Item2 < 0)
                    {
                        if (rsm.LogCallback != null)
                        {
                            rsm.LogCallback("Error with retrieving definition contents");

                        }
                        return false;
                    }

                    byte[] contents = contentWithIndex.Item1;

                    IRemoteStorageLocation location = contentWithIndex.Item2 >= 0 ? rsm.GetLocationByIndex(contentWithIndex.Item2) : null;


                    // Deserialize content and process as needed
                    GH_Document externalDoc = Extensions.DeserialiseToGhDocument(contents,
                                                              Extensions.DocumentIdsAction.UseOriginal,
                                                              Extensions.HopsParamsGuidsAction.CreateNewReal,
                                                              logger,
                                                              out Guid? _,
                                                              out deserialiseMessages);

                    // Deserialisation messages are forwarded to the manager's callback for the
                    // user.
                    if (deserialiseMessages != null && deserialiseMessages.Any())
                    {
                        foreach (var deserialiseMessage in deserialiseMessages)
                        {
                            rsm.LogCallback?.Invoke(deserialiseMessage);
                        }
                    }

                    if (externalDoc == null)
                    {
                        logger?.Log($"Failed to retrieve document for slug: {slug}, version: {version}");
                        continue;
                    }

                    // The revision is rebuilt from the remote metadata so the grafted document
                    // knows its slug, version and location.
                    Revision currentRevision = new(await location.GetMetaData(slug, version, ContentFormat.Definition), location.LocationId, Shared.Helper.RelPath_Content(ContentFormat.Definition, slug), externalDoc.DocumentID);

                    DefinitionLibrary.Hierarchy.Extensions.ApplyRevision(externalDoc, currentRevision);

                    // Create the new tree based on retrieved content
                    DefinitionLibrary.Hierarchy.Hierarchy subTree = new DefinitionLibrary.Hierarchy.Hierarchy(externalDoc, logger);

                    // Cache the result for future reference
                    IDocumentNode processedNode = subTree.RootDocumentNode;
                    // The node is cached before recursing, so later references to the same slug
                    // and version reuse it.
                    processedNodesCache[cacheKey] = processedNode;

                    string filePath = Extensions.GetDefinitionSaveFilePath(processedNode.Revision, defaultSaveDirectory, false, true);

                    (processedNode as DocumentNode).Save(filePath, Extensions.HopsParamsGuidsAction.Unchanged);
                    hopsContainerNode.SetFilePath(filePath);
                    hopsContainerNode.DocumentNode = processedNode;
                    processedNode.ParentContainers.Add(hopsContainerNode);

                    // Recursive call to handle nested HopsContainerNodes
                    if (!await GraftSubtrees(subTree, defaultSaveDirectory, processedNodesCache, rsm, deserialiseMessages, logger))
                    {
                        return false;
                    }

                    needToInformAncestors = true;
                }

            }

            // Ancestors are informed once, after all grafting at this level, and only when
            // something was attached.
            if (needToInformAncestors)
            {
                tree.RootDocumentNode.InformAncestorContainers(new HashSet<IDocumentNode>(), new HashSet<string>(), new HashSet<string>());
            }

            return true;
        }

        /// <summary>
        /// Downloads a definition and builds its full hierarchy with every Hops reference grafted
        /// in. The root bytes come from the given location. New Hops parameter GUIDs are created
        /// during deserialisation, and the root is given a revision that carries the document's
        /// date. When saveTop is true, the root is written to the default save directory. Clusters
        /// whose FilePath contains '/' are internalised. Fails on missing bytes, an unreadable
        /// document or a failed graft.
        /// </summary>
        public static async Task<DownloadHierarchyResult> GetNestedHierarchy(string rootSlug, int rootVersion, bool saveTop, string defaultSaveDirectory, IRemoteStorageManager rsm, int locationindex, IFileLogger logger)
        {
            IRemoteStorageLocation loc = rsm.GetLocationByIndex(locationindex);
            // Download the content of the hierarchy

            byte[] rootDocContents = await loc.GetDefinitionContents(rootSlug, rootVersion, false);

            if (rootDocContents == null)
            {
                logger?.Log($"Failed to retrieve document for slug: {rootSlug}, version: {rootVersion}");
                return new DownloadHierarchyResult(false);
            }

            List<string> deserialiseMessages;
            // Deserialize content into a GH_Document and create a Hierarchy
            GH_Document rootDocument = Extensions.DeserialiseToGhDocument(rootDocContents,
                                                           Extensions.DocumentIdsAction.UseOriginal,
                                                           Extensions.HopsParamsGuidsAction.CreateNewReal,
                                                           logger,
                                                           out Guid? _,
                                                           out deserialiseMessages);
            if (rootDocument == null)
            {
                // The deserialiser's messages become the result's errors so the caller can show
                // why reading failed.
                return new DownloadHierarchyResult(false, deserialiseMessages.ToArray());
            }

            Revision revision = new(await loc.GetMetaData(rootSlug, rootVersion, ContentFormat.Definition), loc.LocationId, Shared.Helper.RelPath_Content(ContentFormat.Definition, rootSlug), rootDocument.DocumentID);
            revision.Date = rootDocument.Properties.Date;
            DefinitionLibrary.Hierarchy.Extensions.ApplyRevision(rootDocument, revision);

            Dictionary<Tuple<string, int>, IDocumentNode> processedNodesCache = new();
            // Create the document tree from the root document
            DefinitionLibrary.Hierarchy.Hierarchy documentTree = new DefinitionLibrary.Hierarchy.Hierarchy(rootDocument, logger);

            // Start recursively processing and grafting external documents from the root tree node
            if (!await GraftSubtrees(documentTree, defaultSaveDirectory, processedNodesCache, rsm, deserialiseMessages, logger))
            {
                return new DownloadHierarchyResult(false);
            }

            string topFilePath = null;

            IDocumentNode topNode = documentTree.RootDocumentNode;
            if (saveTop && topNode is DocumentNode)
            {
                topFilePath = Extensions.GetDefinitionSaveFilePath(topNode.Revision, defaultSaveDirectory, false, true);
                (topNode as DocumentNode).Save(topFilePath, Extensions.HopsParamsGuidsAction.Unchanged);
            }

            // for top document and all subdocuments
            // update cluster file path
            List<ClusterContainerNode> clusterNodes = documentTree.RootDocumentNode.DescendantContainerNodes?.Where(o => o is ClusterContainerNode)
                                   ?.Cast<ClusterContainerNode>()
                                   ?.Where(cn => !string.IsNullOrEmpty(cn.FilePath) && cn.FilePath.Contains('/'))
                                   ?.ToList();

            if (clusterNodes != null && clusterNodes.Any())
            {
                clusterNodes.ForEach(cn => cn.Internalise());
            }


            return new DownloadHierarchyResult(true)
            {
                Hierarchy = documentTree,
                FilePath = topFilePath
            };
        }



    }
}
