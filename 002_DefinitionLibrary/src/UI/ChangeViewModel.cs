/*
 * Drives a window that lists change candidates from the canvas context, with one
 * ChangeCandidateViewModel for each candidate whose first document node has a revision the remote
 * storage manager can locate. Load builds the list through a callback that is also handed to every
 * candidate, so a candidate can trigger a rebuild that updates the list in place. Two filter flags
 * are pushed to each candidate to show or hide those with and without updates, and the summary
 * texts count both groups. The canvas position at construction is stored as home, and a command
 * returns there.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class ChangeViewModel : BaseViewModelCloseWindows
    {
        private IRemoteStorageManager rsm;
        private ICanvasContext cc;
        private ICanvasPositioner cp;
        public event EventHandler Changed_WindowToLoader;
        /// <summary>
        /// Forwards a candidate's event to window listeners with this view model as sender; the
        /// cast requires candidates to raise UpdateRemoveEventArgs, and any other EventArgs throws
        /// InvalidCastException.
        /// </summary>
        private void OnChanged_WindowToLoader(object sender, EventArgs e)
        {
            var e2 = (UpdateRemoveEventArgs)e;
            Changed_WindowToLoader?.Invoke(this, e2);
        }

        private MetaDataViewModel selectedMetaData;
        /// <summary>
        /// This flag stays true until the first Load completes and drives the loading message
        /// visibility.
        /// </summary>
        private bool isLoading = true;
        ObservableCollection<ChangeCandidateViewModel> candidates = new ObservableCollection<ChangeCandidateViewModel>();
        internal ChangeViewModel(IRemoteStorageManager rsm, ICanvasContext cc, ICanvasPositioner cp)
        {
            this.rsm = rsm;
            this.cc = cc;
            this.cp = cp;
            this.ReturnToOriginalViewCommand = new RelayCommand(ReturnToHome);
            // Marks the current canvas position as home; ReturnToHomeVisibility reads cp.IsHome.
            cp.SetCurrentAsHome();
        }
        public async Task Load()
        {
            if (this.Candidates != null)
            {
                this.Candidates.Clear();
            }
            // Each candidate is given this callback so it can make the window re-read
            // ReturnToHomeVisibility.
            Action navigationCallback = () =>
            {
                this.OnPropertyChanged(nameof(this.ReturnToHomeVisibility));
            };

            // The callback is declared before it is assigned so the lambda can pass itself to each
            // candidate it creates.
            Func<ChangeCandidateViewModel, Task> updateViewModelCallback = null;
            updateViewModelCallback = async currCcvm =>
            {
                // If CreateChangeCandidates reports false or yields no candidates, the existing
                // list is left unchanged.
                if (await cc.CreateChangeCandidates())
                {
                    if (cc.ChangeCandidates != null && cc.ChangeCandidates.Any())
                    {
                        var first = cc.ChangeCandidates.FirstOrDefault();
                        var ancestorNodes = first.ContainerNodes.FirstOrDefault().DocumentNode.AncestorDocumentNodes; // Note: not great that we explicitly access [0]!
                        if (ancestorNodes != null && ancestorNodes.Any())
                        {
                            var first1 = ancestorNodes.First();  // Note: not great that we explicitly access [0]!
                        }
                        else
                        {
                            var first1 = first.ContainerNodes.FirstOrDefault().DocumentNode;  // Note: not great that we explicitly access [0]!
                        }
                        var candidateViewModels = new List<ChangeCandidateViewModel>();

                        for (var i = 0; i < cc.ChangeCandidates.Count; i++)
                        {
                            // Candidates without a revision on their first container node, or
                            // whose revision URL the storage manager cannot resolve, are skipped,
                            // so positions in the new list can differ from i.
                            var rev = cc.ChangeCandidates[i].ContainerNodes?.FirstOrDefault()?.DocumentNode?.Revision;
                            if (rev != null)
                            {
                                var rsl = rsm.GetLocationByUrl(rev.Url);
                                if (rsl != null)
                                {
                                    var cvm = new ChangeCandidateViewModel(cc, cp, i, updateViewModelCallback, navigationCallback, rsl);
                                    await cvm.Load();
                                    // The new candidate gets the current filter flags before it is
                                    // shown.
                                    cvm.UpdateVisibility(this.displayUpdatesAvailable, this.displayAtlatest);
                                    candidateViewModels.Add(cvm);
                                }
                            }
                        }

                        // remove any difference
                        for (var i = Candidates.Count - 1; i >= candidateViewModels.Count; i--)
                        {
                            Candidates.RemoveAt(i);
                        }

                        // Together with the trimming loop, this updates the list in place: with 5
                        // shown and 3 new, indices 4 and 3 are removed and 0 to 2 are replaced;
                        // with 2 shown and 3 new, 0 and 1 are replaced and one is appended.
                        for (var i = 0; i < candidateViewModels.Count; i++)
                        {
                            if (i < Candidates.Count)
                            {
                                Candidates[i] = candidateViewModels[i];
                            }
                            else
                            {
                                Candidates.Add(candidateViewModels[i]);
                            }
                        }
                        foreach (var cvm in this.Candidates)
                        {
                            // Every entry is a freshly built view model at this point, so each one
                            // is subscribed once.
                            cvm.Changed_CandidateToWindow += this.OnChanged_WindowToLoader;
                        }
                        // A non-null argument means a candidate triggered the rebuild; on the
                        // first call from Load, the texts are refreshed after loading instead.
                        if (currCcvm != null)
                        {
                            this.OnPropertyChanged(nameof(this.DisplayUpdatesAvailableText));
                            this.OnPropertyChanged(nameof(this.DisplayAtLatestText));
                        }
                    }
                }
            };

            await updateViewModelCallback(null);
            // The loading flag is cleared after the first build, even when that build produced no
            // candidates.
            this.isLoading = false;
            this.OnPropertyChanged(nameof(this.LoadingMessageVisibility));
            this.OnPropertyChanged(nameof(this.CandidatesVisibility));
            this.OnPropertyChanged(nameof(this.DisplayUpdatesAvailableText));
            this.OnPropertyChanged(nameof(this.DisplayAtLatestText));
        }

        public ICommand ReturnToOriginalViewCommand { get; }

        private void ReturnToHome()
        {
            this.cp.ReturnToHome();
            this.OnPropertyChanged(nameof(this.ReturnToHomeVisibility));
        }

        public ObservableCollection<ChangeCandidateViewModel> Candidates
        {
            get { return this.candidates; }
            set
            {
                this.candidates = value;
                this.OnPropertyChanged(nameof(this.Candidates));
                this.OnPropertyChanged(nameof(this.FilterVisibility));
                this.OnPropertyChanged(nameof(this.DisplayUpdatesAvailableText));
                this.OnPropertyChanged(nameof(this.DisplayAtLatestText));
            }
        }
        public Visibility FilterVisibility
        {
            get
            {
                return this.Candidates == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string DisplayUpdatesAvailableText
        {
            get 
            {
                // Both counts split Candidates by UpdatesAvailable: 5 candidates, 3 of them with
                // updates, give "Updates available (3)" and "Based on latest version (2)".
                return this.Candidates == null ? "" : $"Updates available ({this.Candidates.Where(c => c.UpdatesAvailable).Count()})";
            }
        }
        public string DisplayAtLatestText
        {
            get 
            {
                return this.Candidates == null ? "" : $"Based on latest version ({this.Candidates.Where(c => !c.UpdatesAvailable).Count()})";
            }
        }
        private bool displayUpdatesAvailable = true;
        public bool DisplayUpdatesAvailable
        {
            get { return this.displayUpdatesAvailable; }
            set
            {
                // The setter has no equality check, so assigning the same value still re-applies
                // both flags to every candidate.
                this.displayUpdatesAvailable = value;
                foreach (var c in this.candidates)
                {
                    c.UpdateVisibility(this.displayUpdatesAvailable, this.displayAtlatest);
                }
                this.OnPropertyChanged(nameof(this.DisplayUpdatesAvailable));
            }
        }
        private bool displayAtlatest = true;
        public bool DisplayAtLatest
        {
            get 
            { 
                return this.displayAtlatest;
            }
            set
            {
                this.displayAtlatest = value;
                foreach (var c in this.candidates)
                {
                    c.UpdateVisibility(this.displayUpdatesAvailable, this.displayAtlatest);
                }
                this.OnPropertyChanged(nameof(this.DisplayAtLatest));
            }
        }
        public MetaDataViewModel SelectedMetaData
        {
            get { return selectedMetaData; }
            set
            {
                if (selectedMetaData != value)
                {
                    selectedMetaData = value;
                    OnPropertyChanged(nameof(this.SelectedMetaData));
                }
            }
        }

        public Visibility ReturnToHomeVisibility
        {
            get
            {
                // The return button is shown only when cp reports that the canvas is not at the
                // home position set in the constructor.
                return this.cp.IsHome ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility LoadingMessageVisibility
        {
            get
            {
                return this.isLoading ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public Visibility CandidatesVisibility
        {
            get
            {
                return this.LoadingMessageVisibility.Not();
            }
        }

        protected override void CloseWindow()
        {
            // Closing is handed to whatever handler the base class exposes as Close, and nothing
            // happens if it is unset.
            Close?.Invoke();
        }
    }
}
