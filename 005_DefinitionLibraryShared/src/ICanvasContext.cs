/*
 * Contract for a canvas context that prepares and carries out publish and change work. Each
 * workflow pairs a candidate list with an async Create method that reports success as a bool, plus
 * an action that takes an int index; downloads take a location index and a SlugNameVersion.
 * Candidates link to each other through Upstream and Downstream lists and carry a Depth, and their
 * progress is tracked with the enums declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared
{
    public interface ICanvasContext
    {
        /// <summary>
        /// Set-only, so implementations receive a log sink but callers cannot read it back.
        /// </summary>
        Action<string> LogCallback { set; }

        List<IPublishCandidate> PublishCandidates { get; }
        Task<bool> CreatePublishCandidates();
        Task<bool> Publish(int index);

        List<IChangeCandidate> ChangeCandidates { get; }
        Task<bool> CreateChangeCandidates();
        /// <summary>
        /// Returns a list of Guid and Revision pairs rather than a bool, unlike Publish.
        /// </summary>
        Task<List<Tuple<Guid, Revision>>> Change(int index, MetaData newMetaData);

        Task<IDownloadSourceCodeResult> DownloadSourceCode(ContentFormat cf, int locationIndex, SlugNameVersion r);
        Task<IDownloadHierarchyResult> DownloadHierarchy(int locationIndex, SlugNameVersion r, bool saveTopToFile);
    }

    public enum ChangeType { None, Available }
    public enum ChangeProgress { NotStarted, InProgress, Completed, Errored }
    public enum PublishType { None, New, Fork, Update }
    public enum PublishProgress { NotStarted, InProgress, Completed, Errored }

    public interface IPublishCandidate
    {
        PublishType PublishType { get; }
        MetaData NewMetaData { get; set; }
        MetaData LatestMetaData { get; set; }
        string NewDescriptionMarkdown { get; set; }
        string LatestDescriptionMarkdown{ get; set; }
        string ExistingRepoUrl { get; } // either existing url, or blank in whichcase we deal with setting default upstream
        /// <summary>
        /// Nullable, so besides true and false this and UsingExistingBranch have an unset state.
        /// </summary>
        bool? HasExistingBranchPermissions { get; set; }
        bool? UsingExistingBranch { get; set; }
        PublishProgress PublishProgress { get; set; }
        string NewUrl { get; set; }
        bool AddTag(string t); 
        bool AddTags(params string[] t);
        bool SetNote(string cn); 
        /// <summary>
        /// Each conversion has a matching Can property to check first, and the conversion itself
        /// reports success as a bool.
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
        void SetUrls(string defaultNewRepoUrl, string existingRepoUrl = null);
        void SetRevisionAndInformAncestors(Revision revision, IEnumerable<IDocumentNode> nodesToSetOverride = null);
    }

    public interface IChangeCandidate
    { 
        MetaData LatestMetaData { get; set; }
        string LatestDescriptionMarkdown { get; set; }
        ChangeProgress ChangeProgress { get; set; }
        ChangeType ChangeType { get; set; }
        string Label { get; set; }
        string Platform { get; set; }
        string Owner { get; set; }
        List<IContainerNode> ContainerNodes { get; }
        List<IChangeCandidate> Downstream { get; }
    }
}
