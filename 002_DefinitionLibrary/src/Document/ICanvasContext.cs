/*
 * Declares the canvas operations: build change candidates and apply one by index with chosen
 * metadata, build publish candidates and publish one by index, and download source code or a
 * nested definition hierarchy. Index arguments refer to the candidate lists exposed here, and
 * LogCallback receives progress messages.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Octokit;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Document
{
    public interface ICanvasContext
    {
        #region COMMON_METHODS
        Task<bool> CreateChangeCandidates();
        Task<List<Tuple<Guid, Revision>>> Change(int index, MetaData selectedMetaData);

        Task<bool> CreatePublishCandidates();
        Task<bool> Publish(int index);

        Task<IDownloadSourceCodeResult> DownloadSourceCode(ContentFormat cf, int locationIndex, SlugNameVersion r);

        Task<IDownloadHierarchyResult> DownloadHierarchy(int locationIndex, SlugNameVersion r, bool saveTopToFile);
        #endregion

        #region COMMON_PROPERTIES
        List<IPublishCandidate> PublishCandidates { get; }
        List<IChangeCandidate> ChangeCandidates { get; }
        Action<string> LogCallback { get; set; }

        #endregion
    }
}
