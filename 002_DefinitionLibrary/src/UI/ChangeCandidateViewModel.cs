/*
 * A view model for one change candidate, picked by its index in the canvas context's candidate
 * list, drives a row that shows the candidate's version history and lets the user update, roll
 * back or revert it. Load must run first. It reads the current revision, fetches the published
 * metadata history from the storage location and registers the candidate's container nodes with
 * the canvas positioner under the index's string form. Assigning MetaDataHistory preselects a
 * target version. The Change command then warns, asks the context to perform the change, runs the
 * owner's update callback and raises Changed_CandidateToWindow with per-node update records.
 */
namespace DefinitionLibrary.UI
{
    using DefinitionLibrary.Document;
    using DefinitionLibrary.Shared;
    using Eto.Forms;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;

    public class ChangeCandidateViewModel : BaseViewModel
    {
        public event EventHandler Changed_CandidateToWindow;

        /// <summary>
        /// Resolved from the context's list on every access, so each property reflects whatever
        /// candidate currently sits at this index.
        /// </summary>
        internal IChangeCandidate Cand => cc.ChangeCandidates[index];

        #region Event Raisers

        #region Changed

        /// <summary>
        /// Packs the update tuples and ancestor instance ids into UpdateRemoveEventArgs for the
        /// window; the ids are copied into an array.
        /// </summary>
        private void RaiseChanged_CandidateToWindow(List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo, List<Guid> ancestorInstanceIds = null)
        {
            Changed_CandidateToWindow?.Invoke(this,
                new UpdateRemoveEventArgs(updateInfo, ancestorInstanceIds.ToArray()));
        }

        #endregion

        #endregion
        #region Fields

        private readonly ICanvasContext cc;
        private readonly ICanvasPositioner cp;
        /// <summary>
        /// Position of the candidate in cc.ChangeCandidates; its string form is also the key for
        /// every call to the positioner.
        /// </summary>
        private readonly int index;

        /// <summary>
        /// Revision version captured in Load before any change, shown later as "Changed from N"
        /// once the change has completed.
        /// </summary>
        private int originalVersion;
        private readonly bool originallyChanged;

        /// <summary>
        /// Awaited after a successful change, before the window event is raised.
        /// </summary>
        private readonly Func<ChangeCandidateViewModel, Task> UpdateViewModelCallback;
        private readonly Action NavigationCallback;

        private bool displayAtlatest = false;
        #endregion
        #region Properties



        #region ViewModel Properties

        private IRemoteStorageLocation location;
        private string changeLog;
        private List<MetaDataViewModel> metaDataHistory;
        private MetaDataViewModel selectedMetaData;
        private bool showNested;

        /// <summary>
        /// Largest version in the loaded history, or 0 before a history is loaded; versions 1, 2
        /// and 5 give 5.
        /// </summary>
        private int highestVersion => metaDataHistory?.Max(h => h.Version) ?? 0;

        public System.Windows.Input.ICommand PreviousLocationCommand { get; }
        public System.Windows.Input.ICommand NextLocationCommand { get; }
        public System.Windows.Input.ICommand ChangeCommand { get; }
        public System.Windows.Input.ICommand OpenDocumentCommand { get; }
        

        #region Visibility

        private bool displayUpdatesAvailable = true;
        /// <summary>
        /// Sets the two filters that decide whether this row is shown, then re-evaluates
        /// Visibility.
        /// </summary>
        public void UpdateVisibility(bool displayUpdatesAvailable, bool displayAtlatest)
        {
            this.displayUpdatesAvailable = displayUpdatesAvailable;
            this.displayAtlatest = displayAtlatest;
            OnPropertyChanged(nameof(Visibility));
        }

        /// <summary>
        /// Compares the first non-null revision's version with the newest published one; a current
        /// version of 3 against a highest of 5 is true, and no revision counts as version 0.
        /// </summary>
        public bool UpdatesAvailable
        {
            get
            {
                return (Cand.ContainerNodes?.Select(x => 
                x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.FirstOrDefault()?.Version ?? 0) < highestVersion;
            }
        }

        /// <summary>
        /// Visible when updates exist and that filter is on, or when the candidate is already at
        /// the latest version and the "at latest" filter is on; otherwise collapsed.
        /// </summary>
        public Visibility Visibility
        {
            get
            {
                if (UpdatesAvailable && displayUpdatesAvailable || !UpdatesAvailable && displayAtlatest)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prefers the file path of the first externalised container node and falls back to the
        /// first node's display name.
        /// </summary>
        public string FilePath => Cand.ContainerNodes?.Where(cn => cn.IsExternalised)?.FirstOrDefault()?.FilePath ?? Cand.ContainerNodes?.FirstOrDefault()?.DisplayName;

        public ChangeType ChType => Cand.ChangeType;

        /// <summary>
        /// Name of the first non-null revision among the container nodes, or an empty string when
        /// there is none.
        /// </summary>
        public string Name => Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.Any() == true ? Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.FirstOrDefault()?.Name : "";

        /// <summary>
        /// Version of the first non-null revision, or 0 when no node carries a revision.
        /// </summary>
        public int Version => Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.Any() == true ? Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.FirstOrDefault()?.Version ?? 0 : 0;

        /// <summary>
        /// An asterisk when any container node, or anything beneath it, has unsaved modifications.
        /// </summary>
        public string ModifiedMarker => Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants) ? "*" : "";

        public string DisplayName => Cand.ContainerNodes
            ?.FirstOrDefault(cn => !string.IsNullOrEmpty(cn.DisplayName))
            ?.DisplayName;

        public string Label => Cand.Label;

        public string Platform => Cand.Platform;

        public string Owner => Cand.Owner;

        /// <summary>
        /// The column separators are hidden when the platform or owner text is empty, so no empty
        /// cell is framed.
        /// </summary>
        public Visibility VisibilityBorderColumn01 => string.IsNullOrEmpty(Cand.Platform) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility VisibilityBorderColumn12 => string.IsNullOrEmpty(Cand.Owner) ? Visibility.Collapsed : Visibility.Visible;

        public string ChangeLog
        {
            get => changeLog;
            set
            {
                // Notifies only on a real change, which avoids redundant UI refreshes while the
                // library streams log lines.
                if (value != changeLog)
                {
                    changeLog = value;
                    OnPropertyChanged(nameof(ChangeLog));
                }
            }
        }

        #endregion
        #region Multiple Location Candidates (when no visualiser)


        public Visibility DefinitionNameVisibility => Visibility.Visible;


        public string LeftLocationButtonText => "< Previous";

        /// <summary>
        /// With no positioner the text is empty. Otherwise it depends on the registered location
        /// count: 0 gives "", 1 gives "Locate  &gt;" and 2 or more gives "Next Location  &gt;".
        /// </summary>
        public string RightLocationButtonText => cp != null ? (cp.GetNumNavigations(index.ToString()) != 0 ? (cp.GetNumNavigations(index.ToString()) == 1 ? "Locate" : "Next Location") + "  >" : "") : "";

        /// <summary>
        /// Shows the count in brackets, such as "(3)", only when more than one location is
        /// registered.
        /// </summary>
        public string NumInSet => cp.GetNumNavigations(index.ToString()) > 1 ? $"({cp.GetNumNavigations(index.ToString())})" : "";

        /// <summary>
        /// Unlike the right button, the left button stays visible when there is no positioner; with
        /// a positioner it needs at least two locations.
        /// </summary>
        public Visibility LeftLocationButtonVisibility => cp != null ? (cp.GetNumNavigations(index.ToString()) >= 2 ? Visibility.Visible : Visibility.Collapsed) : Visibility.Visible;

        public Visibility RightLocationButtonVisibility => cp != null ? (cp.GetNumNavigations(index.ToString()) != 0 ? Visibility.Visible : Visibility.Collapsed) : Visibility.Collapsed;

        #endregion
        #region Nested Information

        /// <summary>
        /// Each non-empty traversal from the container nodes becomes one line with its steps joined
        /// by arrows, and duplicates are dropped; with no traversals the result is null.
        /// </summary>
        public string NestedPath => Cand.ContainerNodes.SelectMany(cn => cn.Traversals)
            .Where(t => t != null && t.Count > 0).GetDistinct()
            is var paths && paths.Any() ? String.Join("\n", paths.Select(t => String.Join(" → ", t))) : null;

        #endregion
        #region Versions

        public List<MetaDataViewModel> MetaDataHistory
        {
            get => metaDataHistory;
            // Besides storing the list, the setter picks the default target. It takes the version
            // just above the current one, so current 3 and highest 5 select version 4. It selects
            // nothing when the list has one entry, when the current version is already the
            // highest, or when no entry holds current+1.
            set
            {
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();
                
                var currVersion = revisions?.FirstOrDefault()?.Version ?? 0;

                metaDataHistory = value;


                // A modified candidate keeps its current version selectable, so the user can pick
                // it to revert the local edits.
                if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants))
                {
                    SelectedMetaData = metaDataHistory.Count == 1 ? null : currVersion == highestVersion ? null : metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == currVersion + 1);
                }
                else
                {
                    // When unmodified, the entry for the current version is disabled, because
                    // choosing it would change nothing.
                    var currentMetaData = metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == (revisions?.FirstOrDefault()?.Version ?? 0));
                    if (currentMetaData != null)
                        currentMetaData.IsEnabled = false;
                    SelectedMetaData = metaDataHistory.Count == 1 ? null : currVersion == highestVersion ? null : metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == currVersion + 1);
                }

                OnPropertyChanged(nameof(MetaDataHistory));
                OnPropertyChanged(nameof(SelectedMetaData));
            }
        }

        public MetaDataViewModel SelectedMetaData
        {
            get => selectedMetaData;
            // Setting the selection also refreshes the button state, text and explanation that
            // depend on it.
            set
            {
                selectedMetaData = value;
                OnPropertyChanged(nameof(ActionEnabled));
                OnPropertyChanged(nameof(SelectedMetaData));
                OnPropertyChanged(nameof(ChangeButtonExplanation));
                OnPropertyChanged(nameof(ChangeButtonText));
                OnPropertyChanged(nameof(MetaDataHistory));
            }
        }

        /// <summary>
        /// Signed distance from the current revision to the selected version; selected 2 with
        /// current 4 gives -2. It is 0 when nothing is selected or no revision exists.
        /// </summary>
        private int versionSelectedToCurrDiff
        {
            get
            {
                if (selectedMetaData == null)
                    return 0;

                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();

                if (revisions == null || !revisions.Any())
                    return 0;

                return selectedMetaData.Version - revisions.First().Version;
            }
        }
        #endregion
        #region Change Action

        /// <summary>
        /// The change button is hidden while a change is in progress, and the progress display
        /// takes its place.
        /// </summary>
        public Visibility ChangeVisibility => Cand.ChangeProgress != ChangeProgress.InProgress ? Visibility.Visible : Visibility.Collapsed;

        public bool ActionEnabled => selectedMetaData != null && Cand.ChangeProgress != ChangeProgress.InProgress;

        /// <summary>
        /// With no selection the text reflects the overall state: "Update" when newer versions
        /// exist, otherwise "Roll back". With a selection the sign of the version difference
        /// decides. At difference 0, a completed candidate shows nothing and a modified one offers
        /// "Revert".
        /// </summary>
        public string ChangeButtonText
        {
            get
            {
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();

                var currVersion = revisions?.FirstOrDefault()?.Version ?? 0;

                if (selectedMetaData is null)
                    if (currVersion != highestVersion) return "Update";
                    else return "Roll back";
                else if (versionSelectedToCurrDiff < 0) return "Roll back";
                else if (versionSelectedToCurrDiff > 0) return "Update";
                else if (Cand.ChangeProgress == ChangeProgress.Completed) return "";
                else if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants)) return "Revert";
                return "";
            }
        }

        public string ChangeButtonExplanationToolTip
        {
            get
            {
                // Lists one line per downstream candidate, naming its first node, then "at" and
                // the first traversal of the first node that has traversals. Nothing is listed
                // unless at least one downstream candidate has a non-empty traversal.
                if ((Cand.Downstream?.Count ?? 0) > 0)
                    if (Cand.Downstream.Any(d => d.ContainerNodes?.Any(cn => cn.Traversals?.Any(t => t?.Any() == true) == true) == true))
                        return String.Join("\n", Cand.Downstream.Select(d => (d.ContainerNodes?.FirstOrDefault()?.DisplayName ?? null) + " at " + String.Join(" → ", d.ContainerNodes?.FirstOrDefault(cn => cn.Traversals?.Any() == true)?.Traversals?.First())));
                return "";
            }
        }

        public string ChangeButtonExplanation
        {
            get
            {
                // A suffix appended to every explanation, for example " (2 dependent other
                // clusters)" when two downstream candidates exist.
                string downstream = (Cand.Downstream?.Count ?? 0) > 0 ? $" ({Cand.Downstream.Count} dependent other clusters)" : "";
                // The magnitude drives both the number and the plural; a difference of -1 gives
                // "Roll back 1 version".
                var verDiff = Math.Abs(versionSelectedToCurrDiff);
                var verDiffPlural = verDiff == 1 ? "" : "s";

                if (selectedMetaData == null)
                    return "";
                else if (versionSelectedToCurrDiff < 0)
                    return $"Roll back {verDiff} version{verDiffPlural}" + downstream;
                else if (versionSelectedToCurrDiff > 0)
                    return $"Roll forward {verDiff} version{verDiffPlural}" + downstream;
                else if (Cand.ChangeProgress == ChangeProgress.Completed)
                    return $"Changed from {originalVersion}{(originallyChanged ? "*" : "")}" + downstream;
                else if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants))
                    return "Revert to published repository version" + downstream;
                return "" + downstream;
            }
        }

        /// <summary>
        /// The tooltip is only active when a version is selected and dependents exist to list.
        /// </summary>
        public bool ToolTipEnabled => selectedMetaData != null ? (Cand.Downstream?.Count ?? 0) > 0 : false;
        public Visibility ChangeProgressVisibility => ChangeVisibility.Not();
        public Visibility ShowNestedCheckboxVisibility => Visibility.Visible;

        public bool ShowNested
        {
            get => showNested;
            set
            {
                showNested = value;
                OnPropertyChanged(nameof(ShowNested));
                OnPropertyChanged(nameof(NestedPathVisibility));
            }
        }

        public Visibility NestedPathVisibility => !showNested ? Visibility.Collapsed : Visibility.Visible;

        #endregion
        #region Document Navigation

        public Visibility OpenDocumentVisibility => Visibility.Collapsed;
        public Visibility OpenDocumentProgressVisibility => Visibility.Collapsed;


        #endregion

        #endregion

        #endregion

        public ChangeCandidateViewModel(ICanvasContext cc, ICanvasPositioner cp, int index, Func<ChangeCandidateViewModel, Task> updateViewModelCallback, Action navigationCallback, IRemoteStorageLocation location)
        {
            this.cc = cc;
            this.cp = cp;
            this.index = index;
            this.location = location;
            this.UpdateViewModelCallback = updateViewModelCallback;
            this.NavigationCallback = navigationCallback;

            // The async Change is wrapped so the synchronous command can start it without waiting
            // for it to finish.
            ChangeCommand = new RelayCommand(async () => await Change());

            PreviousLocationCommand = new RelayCommand(PreviousLocation);
            NextLocationCommand = new RelayCommand(NextLocation);
        }


        #region Asynchronous Methods

        /// <summary>
        /// Reads the first revision and the first node's content format; history is fetched only
        /// when both are present, so a node without a format gets no version list.
        /// </summary>
        public async Task Load()
        {
            var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();
            var fileFormat = Cand.ContainerNodes?.FirstOrDefault()?.DocumentNode?.ContentFormat ?? default;

            if (revisions != null && revisions.Any() && revisions.First() != null && fileFormat != default)
            {
                var rev = revisions.First();
                // Recorded before the history is assigned, so the "Changed from" text keeps the
                // pre-change version.
                originalVersion = rev.Version;
                var metaDataList = await location.GetMetaDataHistory(rev.Slug, fileFormat);
                if (metaDataList != null)
                    MetaDataHistory = metaDataList.Where(md => md != null).Select(md => new MetaDataViewModel(md)).ToList();
            }

            // Repeated instances within the same document are reduced before registration, so the
            // navigation count covers each document once.
            var multipleDefCandidateContainerNodes = Cand.ContainerNodes.RemoveMultipleInstancesInSameDocuments();
            cp.RegisterComponentNavigations(index.ToString(), multipleDefCandidateContainerNodes.ToArray());
            // The navigation properties are computed from the positioner, so they must be
            // re-notified after registration changes the count.
            OnPropertyChanged(nameof(LeftLocationButtonText)); // Ensure the navigation buttons visibility is appropriate
            OnPropertyChanged(nameof(LeftLocationButtonVisibility));
            OnPropertyChanged(nameof(RightLocationButtonText));
            OnPropertyChanged(nameof(RightLocationButtonVisibility));
            OnPropertyChanged(nameof(NumInSet));
        }
        #endregion

        #region Synchronous Methods

        private void NextLocation()
        {
            // The positioner moves to the next registered location for this index, then the
            // callback lets the owner react to the move.
            cp.NavigateToNext(index.ToString());
            NavigationCallback();
        }

        private void PreviousLocation()
        {
            cp.NavigateToPrevious(index.ToString());
            NavigationCallback();
        }

        private async Task Change()
        {
            var warningMessageLines = new List<string>();

            // Warns when the candidate's own nodes hold unsaved modifications.
            if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified))
                warningMessageLines.AddRange(new[]
                {
                    "Proceeding with this action might cause un-published and/or un-saved " +
                    "changes. Consider publishing before proceeding.",
                    ""
                });

            // Only the first container node of each downstream candidate is checked for
            // modifications.
            var downstreamContainerNodes = Cand.Downstream.Select(d => d.ContainerNodes?.FirstOrDefault())
                .Where(cn => cn?.DocumentNode?.IsModified ?? false)
                ?.ToList();

            if (downstreamContainerNodes != null && downstreamContainerNodes.Any())
            {
                warningMessageLines.AddRange(new[]
                {
                    "Proceeding with this action might cause un-published and/or un-saved changes in these nested " +
                    "clusters below to potentially be lost.  Consider publishing these before proceeding:", ""
                });

                // Each non-empty traversal of a modified downstream node adds one line, with the
                // file path in brackets when it has one.
                foreach (var cn in downstreamContainerNodes)
                {
                    foreach (var t in cn.Traversals.Where(t => t != null && t.Any()))
                    {
                        var s = String.Join(" → ", t);
                        warningMessageLines.Add(cn.DisplayName + " at " + s + (String.IsNullOrEmpty(cn.FilePath) ? "" : " (" + cn.FilePath + ")"));
                    }
                }
            }

            if (warningMessageLines.Count > 0)
            {
                var warningMessage = String.Join("\n", warningMessageLines);
                // Any answer other than Yes aborts before the progress state or the library is
                // touched.
                if (System.Windows.MessageBox.Show(warningMessage, "Do you want to proceed?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }


            var changeType = Cand.ChangeType;
            // A candidate with no change type is marked completed without calling the library.
            if (changeType == ChangeType.None)
            {
                Cand.ChangeProgress = ChangeProgress.Completed;
                return;
            }

            // The prior progress is kept so it can be restored if the library reports no changed
            // revisions.
            var previousProgress = Cand.ChangeProgress;
            Cand.ChangeProgress = ChangeProgress.InProgress;
            ChangeLog = "Communicating with library to change this cluster";
            // Yields so the caller regains control and the new progress and log text can be shown
            // before the library call starts.
            await Task.Yield();
            OnPropertyChanged(nameof(ChangeButtonExplanation));
            OnPropertyChanged(nameof(ChangeVisibility));
            OnPropertyChanged(nameof(ChangeProgressVisibility));

            Action<string> updateLogOnUi = l =>
            {
                ChangeLog = l;
            };

            // Library log messages are routed through the UI-thread helper so ChangeLog is only
            // set from there.
            cc.LogCallback = l => DefinitionLibrary.Helper.RunOnUiThread(() => updateLogOnUi(l), true);

            // Ancestor instance ids are gathered before cc.Change runs, so they reflect the nodes
            // as they stood before the change.
            var ancestralInstanceIds = Cand.ContainerNodes
            ?.Where(cn => cn.ParentDocumentNode?.AncestorContainerNodes != null)
            .SelectMany(cn => cn.ParentDocumentNode.AncestorContainerNodes)
            .Select(cn => cn.InstanceId)
            .Distinct()
            .ToList();

            // Returns one (id, revision) pair per changed node; a null or empty result is treated
            // as failure.
            var changedGuidRevisions = await cc.Change(index, selectedMetaData.MetaData);

            if (changedGuidRevisions != null && changedGuidRevisions.Any())
            {
                await UpdateViewModelCallback(this);

                var path = Cand.ContainerNodes?.First()?.DocumentNode?.Revision?.Url;

                // The first record carries highestVersion minus the selected version, read after
                // the update callback has run; with highest 5 and selected 3 that is 2. All
                // further records carry 0.
                var updateItems = new List<Tuple<Guid, SlugNameVersion, int, string>>
                {
                    new Tuple<Guid, SlugNameVersion, int, string>(changedGuidRevisions[0].Item1, changedGuidRevisions[0].Item2, highestVersion - selectedMetaData.MetaData.Version, changedGuidRevisions[0].Item2.Url)
                };

                if (changedGuidRevisions.Count > 1)
                for (int i = 1; i < changedGuidRevisions.Count; i++)
                {
                    var updateItem = new Tuple<Guid, SlugNameVersion, int, string>(changedGuidRevisions[i].Item1, changedGuidRevisions[i].Item2, 0, changedGuidRevisions[i].Item2.Url);
                    updateItems.Add(updateItem);
                }

                RaiseChanged_CandidateToWindow(updateItems, ancestralInstanceIds
                    );
            }
            else
            {
                // On failure the previous progress is restored and the action controls are
                // re-notified so the user can try again.
                ChangeLog = "Unable to change the cluster";
                Cand.ChangeProgress = previousProgress;
                OnPropertyChanged(nameof(ChangeVisibility));
                OnPropertyChanged(nameof(ChangeProgressVisibility));
                OnPropertyChanged(nameof(ActionEnabled));
                OnPropertyChanged(nameof(ChangeButtonExplanation));
            }
        }

        #endregion
    }
}
