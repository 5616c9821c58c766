/*
 * Runs the publish window: Load checks that every connection is authenticated and a publishable
 * location exists, has the canvas context build publish candidates on a worker thread, wraps each
 * one in a candidate row, then fills slug and tag choices from remote metadata. The three Display
 * flags push the same visibility settings to every row. When a row publishes, a confirmation row
 * is inserted above it and Published is raised again to outside listeners. A per-row callback then
 * refreshes slugs and tags on the other rows and re-sends the summary headings.
 */
using DefinitionLibrary.Document;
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
    /// <summary>
    /// Bound from PublishWindow2 instance
    /// </summary>
    public class PublishViewModel : BaseViewModelCloseWindows
    {
        private bool isLoading = true;
        private string loadingMessage = "Loading ...";
        private IFileLogger logger;
        private readonly IRemoteStorageManager rsm;
        private readonly ICanvasContext cc;
        private readonly ICanvasPositioner cp;
        private readonly List<int> publishableRepoUrlIndices;
        private ObservableCollection<BasePublishViewModel> publishItems;
        private string currentTag;
        private string definitionComment;
        private bool displayChanged = true;

        /// <summary> Published event </summary>
        public event EventHandler Published;

        /// <summary>
        /// The event args are cast straight to PublishSetEventArgs. The matching row is found by
        /// OriginalIndex, the position it had in the candidate list. A negative index skips the
        /// confirmation row, but Published is still raised.
        /// </summary>
        private void OnCandidatePublished(object sender, EventArgs e)
        {
            PublishSetEventArgs args = (PublishSetEventArgs)e;

            if (args.OriginalIndex >= 0)
            {
                PublishCandidateViewModel matching =
                    PublishItems?.OfType<PublishCandidateViewModel>()?.Cast<PublishCandidateViewModel>()?.
                    FirstOrDefault(c => args.OriginalIndex == c.OriginalIndex);

                if (matching is not null)
                {
                    int index = PublishItems.IndexOf(matching);
                    // The location shown is the one whose URL matches the row's selected URL under
                    // UrlComparer, not simple string equality.
                    LocationDropDownItem li = matching.LocationInfo.FirstOrDefault(li => UrlComparer.AreUrlsEqual(li.Url, matching.SelectedLocationUrl));
                    // Inserting at the candidate's own index pushes the candidate down one place,
                    // so the confirmation appears directly above it.
                    PublishItems.Insert(index, new PublishConfirmedViewModel(matching.ExampleRevision, li.DisplayValue, li.Platform, li.Owner, matching.IsTopLevelCandidate));
                }
            }

            Published?.Invoke(this, args);
        }

        public ICommand ToggleUnchangedVisibility { get; }
        public ICommand ToggleChangedVisibility { get; }
        public ICommand ReturnToOriginalViewCommand { get; }
        public ObservableCollection<string> RepoSlugs { get; set; }

        public string LoadingMessage
        {
            get => loadingMessage;
            set
            {
                loadingMessage = value;
                OnPropertyChanged(nameof(LoadingMessage));
            }
        }

        /// <summary>
        /// Replacing the collection re-sends every heading that is computed from it. In-place
        /// changes such as Insert or Clear do not run this setter, so the publish callback sends
        /// those notifications itself.
        /// </summary>
        public ObservableCollection<BasePublishViewModel> PublishItems
        {
            get => publishItems;
            set
            {
                publishItems = value;
                OnPropertyChanged(nameof(PublishItems));
                OnPropertyChanged(nameof(FilterVisibility));
                OnPropertyChanged(nameof(DisplayChangedText));
                OnPropertyChanged(nameof(DisplayPotentialSnippetsText));
                OnPropertyChanged(nameof(DisplayUnchangedText));
            }
        }

        /// <summary>
        /// Confirmation rows count here as well, so the total grows by one after each publish.
        /// </summary>
        public int NumDefinitions => PublishItems?.Count() ?? 0;
        public ObservableCollection<string> Tags { get; set; }

        /// <summary>
        /// PropertyChanged is raised even when the value has not changed.
        /// </summary>
        public string CurrentTag
        {
            get { return currentTag; }
            set
            {
                if (value != currentTag)
                {
                    currentTag = value;
                }

                OnPropertyChanged(nameof(CurrentTag));
            }
        }

        public string DefinitionComment
        {
            get { return definitionComment; }
            set
            {
                if (definitionComment != value)
                {
                    definitionComment = value;
                    OnPropertyChanged(nameof(DefinitionComment));
                }
            }
        }

        public Visibility FilterVisibility => PublishItems == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The pattern match yields "" only when PublishItems is null. An existing collection with
        /// no changed rows gives "Publishable (0)", and three changed rows give "Publishable (3)".
        /// </summary>
        public string DisplayChangedText => PublishItems?
            .OfType<PublishCandidateViewModel>()?.Where(c => c.Changed)?.ToList() is List<PublishCandidateViewModel> changed
                ? $"Publishable ({changed.Count()})"
                : "";

        /// <summary>
        /// When some top-level candidate has only potential-snippet nodes, the snippet group is
        /// worded as "Other". For example, such a candidate plus 2 snippet rows gives "Other
        /// potential snippets (2)".
        /// </summary>
        public string DisplayPotentialSnippetsText
        {
            get
            {
                var displayInTopPosition = PublishItems?
                    .OfType<PublishCandidateViewModel>()?.Any(pi => pi.IsTopLevelCandidate && pi.AllNodesArePotentialSnippets) ?? false;

                return PublishItems?
                    .OfType<PublishCandidateViewModel>()?.Where(c => c.IsPotentialSnippet)?.ToList() is List<PublishCandidateViewModel> snippets
                    ? (displayInTopPosition
                        ? $"Other potential snippets ({snippets.Count()})"
                        : $"Potential snippets ({snippets.Count()})")
                    : "";
            }
        }

        public string DisplayUnchangedText => PublishItems?
            .OfType<PublishCandidateViewModel>()?.Where(c => c.Unchanged)?.ToList() is List<PublishCandidateViewModel> unchanged
                ? $"Identical to a published version ({unchanged.Count()})"
                : "";

        /// <summary>
        /// Each of the three flag setters hands all three current flags to every row, so each row
        /// decides its own visibility from the full set. By default changed rows are shown and
        /// snippet and unchanged rows are hidden.
        /// </summary>
        public bool DisplayChanged 
        {
            get => displayChanged; 
            set 
            { 
                displayChanged = value;

                foreach (var row in publishItems)
                {
                    row.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }

                OnPropertyChanged(nameof(DisplayChanged));
            }
        }

        private bool displayPotentialSnippets = false;

        public bool DisplayPotentialSnippets
        {
            get => displayPotentialSnippets;
            set
            {
                displayPotentialSnippets = value;

                foreach (var row in publishItems)
                {
                    row.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }

                OnPropertyChanged(nameof(DisplayPotentialSnippets));
            }
        }

        private bool displayUnchanged = false;

        public bool DisplayUnchanged
        {
            get => displayUnchanged;
            set 
            {
                displayUnchanged = value;

                foreach (var row in publishItems)
                {
                    row.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }

                OnPropertyChanged(nameof(DisplayUnchanged));  
            }
        }

        /// <summary>
        /// The home position is the canvas view recorded in the constructor, so this shows once a
        /// row has moved the canvas away from it.
        /// </summary>
        public Visibility ReturnToHomeVisibility => !cp.IsHome ? Visibility.Visible : Visibility.Collapsed;

        public ObservableCollection<string> ConnectionRepoUrls { get; }

        public Visibility LoadingMessageVisibility => !isLoading ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// This is the inverse of the loading panel, so the list appears only when loading has
        /// finished.
        /// </summary>
        public Visibility PublishItemsVisibility => LoadingMessageVisibility.Not();

        /// <summary>
        /// The command, tag list and empty tag are set before the null check, so bindings still
        /// work when there is no storage manager. In that case rsm, cc, cp and the index list stay
        /// unset, and Load reports the not-authenticated message.
        /// </summary>
        public PublishViewModel(IRemoteStorageManager rsm, ICanvasContext dc, ICanvasPositioner cp, IFileLogger logger)
        {
            this.logger = logger;  
            ReturnToOriginalViewCommand = new RelayCommand(ReturnToHome);
            Tags = new ObservableCollection<string>();
            CurrentTag = "";

            if (rsm == null)
            {
                return;
            }

            this.cc = dc;
            this.rsm = rsm;
            this.cp = cp;
            // Recording the current canvas view as home lets ReturnToHome go back to where the
            // user was when the window opened.
            publishableRepoUrlIndices = rsm?.GetPublishableIndices();
            cp?.SetCurrentAsHome();
        }

        public async Task Load()
        {
            // The field is written directly and notified by hand. Task.Yield then returns control
            // so the UI can draw this message before the heavy work starts.
            loadingMessage = "Analysing and grouping content across the Grasshopper document hierarchy ...";
            OnPropertyChanged(nameof(LoadingMessage));
            OnPropertyChanged("LoadingMessageVisibility");

            await Task.Yield();

            string loadingMsg = null;
            try
            {
                // The authentication check runs first, so one unauthenticated context shows that
                // message even when no publishable location exists.
                int numPublishableRepos = publishableRepoUrlIndices?.Count ?? 0;
                if (rsm == null
                    || rsm.AuthenticationContexts.Any(ac => ac.State != AuthState.Authenticated))
                {
                    loadingMsg = "Not all connections are authenticated.  Please authenticate using the Settings window.";
                }
                else if (rsm.AuthenticationContexts.Count == 0
                    || !rsm.AuthenticationContexts.SelectMany(ac => rsm.GetRemoteStorageLocations(ac)).Where(l => l is not null).Any()
                    || numPublishableRepos <= 0
                    || publishableRepoUrlIndices.First() < 0)
                {
                    loadingMsg = "No publishable connections found.";
                }
                else
                {
                    if (publishItems != null)
                    {
                        publishItems.Clear();
                    }

                    // If candidate creation fails, its error message is kept, but view models are
                    // still built from whatever PublishCandidates holds. An error message from
                    // that step then replaces it.
                    try
                    {
                        // populate cc.PublishCandidates
                        await Task.Run(() => cc.CreatePublishCandidates());
                    }
                    catch (Exception ex)
                    {
                        // The message carries only ex.Message; this exception is not written to
                        // the log.
                        loadingMsg = $"Error in creating publish candidates: {ex.Message}";
                    }

                    var errMsg = CreateViewModelsForPublishCandidates();
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        loadingMsg = errMsg;
                    }

                    // The main request runs on a worker thread, so the UI stays responsive during
                    // analysis.
                    await SetRepoSlugsTagsToAllViewModels();
                }
            }
            catch (Exception ex)
            {
                // The outer catch writes the field rather than loadingMsg. The final notification
                // shows that text unless loadingMsg was also set.
                logger?.Log("PublishViewModel load error", ex);
                loadingMessage = "Error during loading, please see logs for details";
            }
            finally
            {
                // Cleared in finally so the loading panel hides and the list appears even after an
                // error.
                isLoading = false;
            }

            // When nothing failed, loadingMsg stays null and the old analysing text remains in the
            // field, but it is hidden because isLoading is now false.
            if (!string.IsNullOrEmpty(loadingMsg))
            {
                LoadingMessage = loadingMsg;
            }

            OnPropertyChanged(nameof(LoadingMessage));
            OnPropertyChanged("LoadingMessageVisibility");
            OnPropertyChanged("PublishItemsVisibility");   
        }

        /// <summary>
        /// Returns null on success, or a message for the loading panel. Each candidate's position i
        /// becomes its OriginalIndex, which OnCandidatePublished later matches on, and Depth 0
        /// marks a top-level candidate.
        /// </summary>
        private string CreateViewModelsForPublishCandidates()
        {
            string loadingMsg = null;
            try
            {
                // create a PublishCandidateViewModel for each element of
                // cc.PublishCandidates
                var publishItemViewModels = cc.PublishCandidates?.Select((pc, i) =>
                {
                    return new PublishCandidateViewModel(pc, cc, cp, i, pc.Depth == 0,
                        // callback from published child rows
                        async (currPcvm) =>
                        {
                            try
                            {
                                await SetRepoSlugsTagsToAllViewModels();

                                if (publishItems == null)
                                {
                                    logger?.Log("No publish items found");
                                }
                                else
                                {
                                    foreach (var pi in publishItems.Where(c => c is PublishCandidateViewModel))
                                    {
                                        if (pi != currPcvm)
                                        {
                                            ((PublishCandidateViewModel)pi).UpsertRepoInfo(currPcvm.GetSlug(), currPcvm.Tags);
                                            ((PublishCandidateViewModel)pi).RefreshPublishRow();
                                        }
                                    }
                                }

                                OnPropertyChanged("PublishItems");
                                OnPropertyChanged("DisplayChangedText");
                                OnPropertyChanged("DisplayPotentialSnippetsText");
                                OnPropertyChanged("DisplayUnchangedText");
                            }
                            catch (Exception ex)
                            {
                                // Logs with the most specific context available: the revision's
                                // slug and version first, then the row's display names.
                                if (currPcvm == null)
                                {
                                    logger?.Log("parentPostPublishCallbackAsync error", ex);
                                }
                                else if (currPcvm.ExampleRevision != null)
                                {
                                    logger?.Log("parentPostPublishCallbackAsync error", ex,
                                        "slug", currPcvm.ExampleRevision.Slug,
                                        "version", currPcvm.ExampleRevision.Version);

                                }
                                else if (currPcvm.DisplayNames != null
                                    && !string.IsNullOrEmpty(currPcvm.DisplayNames))
                                    logger?.Log("parentPostPublishCallbackAsync error", ex,
                                        "DisplayNames", currPcvm.DisplayNames);
                            }
                        },
                        () => OnPropertyChanged(nameof(ReturnToHomeVisibility)),
                        publishableRepoUrlIndices.Select(rui => rsm.GetLocationByIndex(rui)),
                        logger);
                });

                // Select is deferred, so Any builds the first view model, and the collection
                // constructor runs the selector again for the full set; only the second set is
                // kept and subscribed.
                if (publishItemViewModels is not null
                    && publishItemViewModels.Any())
                {
                    PublishItems = new ObservableCollection<BasePublishViewModel>(publishItemViewModels);
                    foreach (BasePublishViewModel vm in PublishItems)
                    {
                        ((PublishCandidateViewModel)vm).Published += OnCandidatePublished;
                    }
                }
                else
                {
                    // No candidates at all gives no message, so PublishItems stays as it was
                    // before, having been cleared in Load.
                    if ((cc.PublishCandidates?.Count() ?? 0) > 0)
                    {
                        loadingMsg = "Unable to create some UI resources for publish candidate(s)";
                    }
                }
            }
            catch (Exception ex)
            {
                loadingMsg = "Error in building UI, please see logs for details";
                logger?.Log("CreateViewModelsForPublishCandidates error", ex);
            }

            return loadingMsg;
        }

        /// <summary>
        /// Does nothing until candidate rows exist. It fetches all remote metadata on a worker
        /// thread, then gives every candidate row the same set of known slugs and tags. Errors are
        /// logged and not rethrown, so a failed fetch leaves the rows' earlier values in place.
        /// </summary>
        private async Task SetRepoSlugsTagsToAllViewModels()
        {
            try
            {
                if (PublishItems == null || !PublishItems.Any(pi => pi is PublishCandidateViewModel))
                {
                    return;
                }

                // Get a list of all slugs from the current metadata
                List<Tuple<MetaData, int>> allMetaDatas = await Task.Run(async () => await rsm?.GetMetaData());
                RepoSlugs = allMetaDatas == null
                    ? new ObservableCollection<string>()
                    : new ObservableCollection<string>(allMetaDatas
                        ?.Select(t => t?.Item1?.Slug)
                        ?.Where(s => s is not null));

                // The sets remove duplicates, and the empty tag is always present as a choice. For
                // example, metadata tagged "a" and "a","b" gives {"", "a", "b"}.
                var everyTag = new HashSet<string>() { "" };
                var everySlug = new HashSet<string>();

                if (allMetaDatas is not null)
                {
                    foreach (var md in allMetaDatas.Select(mdi => mdi.Item1))
                    {
                        if (md?.Tags is not null && md.Tags.Any())
                        {
                            foreach (var tag in md.Tags)
                            {
                                everyTag.Add(tag);
                            }
                        }
                        everySlug.Add(md.Slug);
                    }
                }

                // Get a list of PublishCandidateViewModel instances from all PublishItems
                var pcItems = PublishItems?.Where(pi => pi is PublishCandidateViewModel);
                if (pcItems is not null && pcItems.Any())
                {
                    // Iterate through each and call SetRepoInfo with the current metadata

                    foreach (PublishCandidateViewModel pi in pcItems)
                    {
                        pi.SetRepoInfo(everySlug, everyTag);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("SetRepoSlugsTagsToAllViewModels", ex);
            }
        }

        private void ReturnToHome()
        {
            // The view moves back to the position recorded in the constructor, and the button
            // visibility is sent again so it hides.
            cp.ReturnToHome();
            OnPropertyChanged(nameof(ReturnToHomeVisibility));
        }

        protected override void CloseWindow()
        {
            // Close is invoked only when something has assigned it.
            Close?.Invoke();
        }
    }
}
