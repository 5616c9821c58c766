/*
 * Declares what a canvas context offers. Candidate lists for publishing and changing are built by
 * asynchronous calls that return a bool. A single candidate is then acted on by an integer index.
 * Source code or a hierarchy can be downloaded from a location index plus a SlugNameVersion.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Document
{
    public interface ICanvasContext
    {
        Action<string> LogCallback { set; }

        List<IPublishCandidate> PublishCandidates { get; }
        Task<bool> CreatePublishCandidates();
        Task<bool> Publish(int index);

        List<IChangeCandidate> ChangeCandidates { get; }
        Task<bool> CreateChangeCandidates();
        /// <summary>
        /// The task result is declared nullable, so null is a possible outcome apart from an empty
        /// list.
        /// </summary>
        Task<List<Tuple<Guid, Revision>>?> Change(int index, MetaData newMetaData);

        Task<IDownloadSourceCodeResult> DownloadSourceCode(ContentFormat cf, int locationIndex, SlugNameVersion r);
        Task<IDownloadHierarchyResult> DownloadHierarchy(int locationIndex, SlugNameVersion r, bool saveTopToFile);
    }
}
