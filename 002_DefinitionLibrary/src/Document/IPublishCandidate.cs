/*
 * Declares a publish candidate and the enums for its publish type and progress. A candidate holds
 * new and latest metadata and description markdown, repository URLs and branch flags. It is linked
 * upstream and downstream to other candidates and holds the document nodes it covers. Its type can
 * be switched to Fork or Update, and a revision set on it is passed on to ancestors.
 */
using System.Collections.Generic;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Document
{
    public enum PublishType
    {
        None, New, Fork, Update
    }
    public enum PublishProgress
    {
        NotStarted, InProgress, Completed, Errored
    }

    public interface IPublishCandidate
    {
        //publishing state
        PublishType PublishType { get; }

        MetaData NewMetaData { get; set; }
        MetaData? LatestMetaData { get; set; }

        string NewDescriptionMarkdown { get; set; }
        string LatestDescriptionMarkdown { get; set; }

        string ExistingRepoUrl { get; }

        /// <summary>
        /// Both branch flags are nullable bools, so each has a third unset state besides true and
        /// false.
        /// </summary>
        bool? HasExistingBranchPermissions { get; set; }
        bool? UsingExistingBranch { get; set; }

        PublishProgress PublishProgress { get; set; }
        string? NewUrl { get; set; }

        bool AddTag(string t);
        bool AddTags(params string[] t);
        bool SetNote(string cn);
        /// <summary>
        /// Each conversion has a matching CanConvert property, so a caller can check before calling
        /// it.
        /// </summary>
        bool CanConvertToFork { get; }
        bool ConvertToFork();
        bool CanConvertToUpdate { get; }
        bool ConvertToUpdate();

        void AssignLineageFromLatestToNew();

        List<IPublishCandidate> Downstream { get; }
        List<IPublishCandidate> Upstream { get; }

        List<IDocumentNode> Nodes { get; }

        void RemoveUpstream();

        List<string> RootDisplayNames { get; }

        int Depth { get; set; }

        /// <summary>
        /// existingRepoUrl defaults to null, so a caller may pass only the default new repository
        /// URL.
        /// </summary>
        void SetUrls(string defaultNewRepoUrl, string existingRepoUrl = null);

        /// <summary>
        /// nodesToSetOverride defaults to null, so the revision can be set without naming
        /// particular nodes.
        /// </summary>
        void SetRevisionAndInformAncestors(Revision revision, IEnumerable<IDocumentNode> nodesToSetOverride = null);
    }
}
