/*
 * Backs an import window that searches metadata from remote storage locations and brings a chosen
 * revision onto the Grasshopper canvas, opens it as a document, or edits its maintainer or
 * presence. Load fetches metadata, authoring summaries and collaborators in parallel, then builds
 * dictionaries that map names, slugs, tags, plug-ins, nested names, people, hosts and locations to
 * positions in the mds list. UpdateSearch intersects those position sets according to the current
 * criteria and rebuilds SearchResults, which SortResults then orders by the chosen column.
 * Selecting a result starts a cancellable fetch of its version history and description, and the
 * chosen version feeds the import and download commands, which download through the canvas
 * context, add to the canvas, record instance ids and raise events. Removed items stay in mds and
 * are only marked in removedMdIndices, so every stored position stays valid for the life of the
 * view model.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;

using Eto.Forms;

using Grasshopper;

using Color = System.Drawing.Color;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// View model for the import window; the base class supplies CloseWindow, which DownloadAndOpen
    /// calls after a successful download.
    /// </summary>
    public class ImportViewModel : BaseViewModelCloseWindows
    {
        /// <summary>
        /// Source of authentication contexts, locations and aggregated metadata; every lookup of a
        /// location by its index goes through this object.
        /// </summary>
        private readonly IRemoteStorageManager rsm;
        /// <summary>
        /// Canvas context that performs the downloads for all imports and receives the UI log
        /// callback installed in Load.
        /// </summary>
        private readonly ICanvasContext cc;
        readonly IFileLogger logger;
        /// <summary>
        /// Busy flags, one per long-running action. Each drives a button and progress-indicator
        /// visibility pair and is read by the Enabled properties of the other actions and by
        /// CloseEnabled.
        /// </summary>
        private bool isImportingCluster;
        private bool isImportingHops;
        private bool isDownloadingDocument;
        private bool isImportingSnippet;
        private bool isImportingScript;
        /// <summary>
        /// Read once in the constructor from Helper.IsHopsInstalled and never changed afterwards.
        /// </summary>
        private readonly bool isHopsLoaded;
        /// <summary>
        /// Token source for the history fetch of the current selection; StartSelectedHistory
        /// cancels and replaces it on every new non-null selection so late results of an earlier
        /// selection are dropped.
        /// </summary>
        private CancellationTokenSource dataRetrievalTokenSource;
        /// <summary>
        /// Whether the search criteria panel is expanded; drives the complementary expand and
        /// collapse visibilities.
        /// </summary>
        private bool expanded = false;

        #region Event Handlers
        /// <summary>
        /// Import events carry the root revision, the nested revisions, the canvas instance ids and
        /// the container node type that tells listeners which kind of import happened.
        /// </summary>
        public event EventHandler ClusterImported;
        public event EventHandler SnippetImported;
        public event EventHandler ScriptImported;
        public event EventHandler DefinitionRemoved;
        public event EventHandler HopsImported;
        public event EventHandler ResultsItemSelected;

        /// <summary>
        /// Raised by every column visibility setter after its property notice; the setters invoke
        /// it directly, so a handler must be attached before any of them is set.
        /// </summary>
        internal event Action OnColumnVisibilityUpdate;
        /// <summary>
        /// Records the instance id in ImportedGuids before notifying, so handlers already see it as
        /// imported; the id is wrapped in a one-item list and no extra ids are sent.
        /// </summary>
        private void RaiseClusterImported(Revision r, IEnumerable<Revision> nestedRevisions, Guid instanceId, int versionDiff)
        {
            this.ImportedGuids.Add(instanceId);
            ClusterImported?.Invoke(this, new ImportEventArgs(r, nestedRevisions, new List<Guid> { instanceId }, typeof(ClusterContainerNode), Array.Empty<Guid>()));
        }
        /// <summary>
        /// A snippet can produce several canvas instances, so every id is recorded and all of them
        /// travel in a single event.
        /// </summary>
        private void RaiseSnippetImported(Revision snv, IEnumerable<Revision> nestedRevisions, IEnumerable<Guid> instanceIds)
        {
            foreach (Guid guid in instanceIds) { this.ImportedGuids.Add(guid); }
            SnippetImported?.Invoke(this, new ImportEventArgs(snv, nestedRevisions, instanceIds, typeof(SnippetContainerNode), Array.Empty<Guid>()));
        }
        /// <summary>
        /// Scripts have no nested revisions, so the event arguments receive null in that slot.
        /// </summary>
        private void RaiseScriptImported(Revision snv, Guid instanceId, int versionDiff)
        {
            this.ImportedGuids.Add(instanceId);
            ScriptImported?.Invoke(this, new ImportEventArgs(snv, null, new List<Guid> { instanceId }, typeof(ScriptComponentContainerNode), Array.Empty<Guid>()));
        }
        private void RaiseHopsImported(Revision snv, IEnumerable<Revision> nestedRevisions, Guid instanceId, int versionDiff)
        {
            this.ImportedGuids.Add(instanceId);
            HopsImported?.Invoke(this, new ImportEventArgs(snv, nestedRevisions, new List<Guid> { instanceId }, typeof(HopsContainerNode), Array.Empty<Guid>()));
        }
        /// <summary>
        /// The event carries a SlugNameVersion with a null name, the removed slug and the latest
        /// version captured before the selection was cleared.
        /// </summary>
        private void RaiseDefinitionRemoved(string slug, int latestVersion)
        {
            DefinitionRemoved?.Invoke(this, new UpdateRemoveEventArgs(new SlugNameVersion(null, slug, latestVersion)));
        }
        private void RaiseResultsItemSelected() { ResultsItemSelected?.Invoke(this, EventArgs.Empty); }
        #endregion

        #region Commands
        /// <summary>
        /// Bound by the view; the constructor wires each command to one private handler of this
        /// class.
        /// </summary>
        public ICommand AddTagCommand { get; }
        public ICommand RemoveTagCommand { get; }
        public ICommand AddNestedNameCommand { get; }
        public ICommand RemoveNestedNameCommand { get; }
        public ICommand UpdateSearchCommand { get; }
        public ICommand ImportAsSnippetCommand { get; }
        public ICommand ImportAsScriptCommand { get; }
        public ICommand ImportAsClusterCommand { get; }
        public ICommand ImportAsHopsCommand { get; }
        public ICommand DownloadAndOpenCommand { get; }
        public ICommand ClearAllNestedNamesCommand { get; }
        public ICommand ClearAllTagsCommand { get; }
        public ICommand AddPluginCommand { get; }
        public ICommand RemovePluginCommand { get; }
        public ICommand ClearAllPluginsCommand { get; }
        public ICommand ClearAllRepositoriesCommand { get; }
        public ICommand ViewInBrowserCommand { get; }
        public ICommand ToggleColumnSortCommand { get; }
        public ICommand ExpandCriteriaCommand { get; }
        public ICommand CollapseCriteriaCommand { get; }
        #endregion

        #region Headers
        /// <summary>
        /// Each header text appends a sort arrow when its key matches the current sort column. The
        /// first argument is the key compared with the sort column; the optional second is the
        /// label shown instead of the key.
        /// </summary>
        public string NameHeaderText { get { return GenerateHeaderText("Name"); } }
        public string VersionsHeaderText { get { return GenerateHeaderText("Versions", "Ver."); } }
        /// <summary>
        /// The keys here come from nameof, so renaming those SearchResultViewModel properties keeps
        /// headers and sorting aligned.
        /// </summary>
        public string LanguageHeaderText { get { return GenerateHeaderText(nameof(SearchResultViewModel.ContentFormatStr), "Lang."); } }
        public string LocationHeaderText { get { return GenerateHeaderText(nameof(SearchResultViewModel.Label), "Storage location"); } }
        public string PlatformHeaderText { get { return GenerateHeaderText("Platform"); } }
        /// <summary>
        /// The key LatestPublishDate is the one SortResults treats specially, ordering by the
        /// DateTime value rather than the displayed text.
        /// </summary>
        public string DateHeaderText { get { return GenerateHeaderText("LatestPublishDate", "Date"); } }
        public string AuthorMaintainerHeaderText { get { return GenerateHeaderText("AuthorMaintainer", "Author/Maintainer"); } }
        public string TagsHeaderText { get { return GenerateHeaderText("Tags"); } }
        public string PluginsHeaderText { get { return GenerateHeaderText("Plugins", "Plug-ins"); } }
        public string OwnerHeaderText { get { return GenerateHeaderText("Owner", "Organization"); } }
        #endregion

        #region Column Visibility
        /// <summary>
        /// Each setter stores the flag, notifies the binding, then raises OnColumnVisibilityUpdate
        /// so the view can rebuild its grid columns.
        /// </summary>
        public bool IsVersionColumnVisible { get { return isVersionColumnVisible; } set { this.isVersionColumnVisible = value; OnPropertyChanged(nameof(IsVersionColumnVisible)); this.OnColumnVisibilityUpdate(); } }
        public bool IsStorageLocationColumnVisible { get { return isStorageLocationColumnVisible; } set { this.isStorageLocationColumnVisible = value; OnPropertyChanged(nameof(IsStorageLocationColumnVisible)); this.OnColumnVisibilityUpdate(); } }
        public bool IsPlatformColumnVisible { get { return isPlatformColumnVisible; } set { this.isPlatformColumnVisible = value; OnPropertyChanged(nameof(IsPlatformColumnVisible)); this.OnColumnVisibilityUpdate(); } }
        public bool IsOwnerColumnVisible { get { return isOwnerColumnVisible; } set { this.isOwnerColumnVisible = value; OnPropertyChanged(nameof(IsOwnerColumnVisible)); this.OnColumnVisibilityUpdate(); } }
        #endregion

        #region Search / display parameters
        /// <summary>
        /// Property name on SearchResultViewModel that SortResults resolves by reflection; starts
        /// as Name, ascending.
        /// </summary>
        private string _currentSortColumn = "Name";
        public string CurrentSortColumn { get { return this._currentSortColumn; } }
        private bool _isSortAscending = true;
        public bool IsSortAscending { get { return this._isSortAscending; } }

        private bool isVersionColumnVisible = true;
        private bool isStorageLocationColumnVisible = true;
        private bool isPlatformColumnVisible = true;
        private bool isOwnerColumnVisible = true;

        /// <summary>
        /// All metadata loaded so far, in load order. Every index dictionary below stores positions
        /// in this list, so entries are never removed or reordered; removals go into
        /// removedMdIndices instead.
        /// </summary>
        private readonly List<MetaData> mds = new List<MetaData>();
        /// <summary>
        /// Canvas instance ids created by imports in this session; each Raise method adds to it
        /// before raising its event.
        /// </summary>
        public HashSet<Guid> ImportedGuids = new HashSet<Guid>();
        /// <summary>
        /// Last name seen per slug; used to resolve nested slugs and original-host slugs into
        /// names.
        /// </summary>
        private readonly Dictionary<string, string> nameBySlug = new Dictionary<string, string>();
        /// <summary>
        /// Keyed both by exact slug and by trimmed lowercase name, so one lookup serves either form
        /// typed into the name box.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> mdIndicesByNameOrSlug = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByTags = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByLocationId = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByPlugins = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Keyed by both the lowercase name and the slug of a nested definition, each pointing at
        /// the parent entries that contain it.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> mdIndicesByNestedNameOrSlug = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByAuthorName = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByMaintainerName = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<string, HashSet<int>> mdIndicesByOriginalHost = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Both boolean maps are seeded with true and false keys so Load can add to them without
        /// checking for the key first.
        /// </summary>
        private readonly Dictionary<bool, HashSet<int>> mdIndicesByClusterable = new Dictionary<bool, HashSet<int>> { { true, new HashSet<int>() }, { false, new HashSet<int>() } };
        private readonly Dictionary<bool, HashSet<int>> mdIndicesByHopable = new Dictionary<bool, HashSet<int>> { { true, new HashSet<int>() }, { false, new HashSet<int>() } };
        /// <summary>
        /// Positions per location index and the reverse map; metadata with a negative location
        /// index is absent from both.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> mdIndicesByLocationIndex = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Caches each location's id so Load calls GetLocationByIndex once per location index;
        /// UpdateSearch reads the same cache.
        /// </summary>
        private readonly Dictionary<int, string> locationIdByLocationIndex = new Dictionary<int, string>();
        /// <summary>
        /// Positions of items removed during this session; UpdateSearch, ChangeMaintainer and the
        /// names dropdown exclude them.
        /// </summary>
        private readonly HashSet<int> removedMdIndices = new HashSet<int>();

        private readonly Dictionary<int, int> locationIndexByMdIndex = new Dictionary<int, int>();
        /// <summary>
        /// Display names by login, merged from authoring summaries and then current collaborators,
        /// with later values overwriting earlier ones for the same login.
        /// </summary>
        public Dictionary<string, string> UserNamesByLogin;
        /// <summary>
        /// Logins seen per location index, from both authors and collaborators; source of
        /// candidates for a new maintainer.
        /// </summary>
        public readonly Dictionary<int, HashSet<string>> LoginsByLocationIndex = new Dictionary<int, HashSet<string>>();

        private string currentName;
        private string currentAuthor;
        private string currentMaintainer;
        private string currentOriginalHost;

        /// <summary>
        /// Map lowercase keys back to the spelling shown in dropdowns; when spellings differ only
        /// in case, the last one loaded wins.
        /// </summary>
        private readonly Dictionary<string, string> tagNormalCaseByLower = new Dictionary<string, string>();
        private readonly Dictionary<string, string> nameNormalCaseByLower = new Dictionary<string, string>();
        private bool viewInBrowserEnabled = false;

        /// <summary>
        /// Gives the known logins of a location other than the signed-in user's, keyed by display
        /// name so a name picked in the UI maps back to a login. Returns null before names are
        /// loaded or when the location has no recorded logins. Logins without a known name are left
        /// out, and ToDictionary throws if two logins share a display name.
        /// </summary>
        public Dictionary<string, string> OtherCollaboratorsLoginsByName(int locationIndex)
        {
            var ac = rsm.GetLocationByIndex(locationIndex).AuthContext;
            if (UserNamesByLogin != null && this.LoginsByLocationIndex.Any() && this.LoginsByLocationIndex.ContainsKey(locationIndex))
            {
                return this.LoginsByLocationIndex[locationIndex].Where(l => UserNamesByLogin.ContainsKey(l) && !l.Eq(ac?.UserInfo?.Login)).ToDictionary(l => UserNamesByLogin[l], l => l);
            }
            else { return null; }
        }

        /// <summary>
        /// Sends the new maintainer for the selected result to its location. On success it updates
        /// the maintainer dropdown and, for every live entry with that slug, moves the position
        /// from the old maintainer name to the new one and stores the new login, then re-searches.
        /// It needs a selection and a name present in OtherCollaboratorsLoginsByName for connIndex,
        /// since the indexer lookup otherwise throws.
        /// </summary>
        public async Task ChangeMaintainer(int connIndex, string newMaintainerName)
        {
            string slug = selectedSearchResult.Slug;
            string newMaintainerLogin = OtherCollaboratorsLoginsByName(connIndex)[newMaintainerName];
            bool success = await rsm.GetLocationByIndex(selectedSearchResult.LocationIndex).UpdateMaintainer(slug, selectedSearchResult.ContentFormat, newMaintainerLogin);
            if (success && !this.RepoMaintainers.Contains(newMaintainerName))
            {
                // With no list, or only its first entry, the result is a blank entry plus the new
                // name. Otherwise the first entry is replaced by a blank and the rest are
                // re-sorted with the new name, e.g. (any), Ann, Cy plus Bo becomes blank, Ann, Bo,
                // Cy.
                RepoMaintainers = (RepoMaintainers == null || RepoMaintainers.Count == 1) ?
                    new ObservableCollection<string> { "", newMaintainerName } :
                    new ObservableCollection<string>(new List<string> { "" }.Concat(RepoMaintainers.Skip(1).Concat(newMaintainerName).OrderBy(m => m)));
                OnPropertyChanged(nameof(RepoMaintainers));
            }
            if (!success) { return; }
            // Every live entry under the slug key is moved: first added under the new name, then
            // removed from the old name's set, and the old key is dropped when its set empties.
            foreach (int mdIndex in mdIndicesByNameOrSlug[slug].Except(removedMdIndices))
            {
                mdIndicesByMaintainerName.Upsert(newMaintainerName, mdIndex);

                if (UserNamesByLogin.ContainsKey(mds[mdIndex].Maintainer))
                {
                    string oldMaintainerName = UserNamesByLogin[mds[mdIndex].Maintainer];
                    if (!string.IsNullOrEmpty(oldMaintainerName) && mdIndicesByMaintainerName.ContainsKey(oldMaintainerName))
                    {
                        mdIndicesByMaintainerName[oldMaintainerName].Remove(mdIndex);
                        if (mdIndicesByMaintainerName[oldMaintainerName].Count == 0)
                        { mdIndicesByMaintainerName.Remove(oldMaintainerName); }
                    }
                }
                // The login, not the display name, is stored, matching how Load and UpdateSearch
                // read the Maintainer field.
                mds[mdIndex].Maintainer = newMaintainerLogin;
            }
            UpdateSearch();
        }

        /// <summary>
        /// Deletes the selected item at the given location, using the definition call for
        /// definitions and the code call for any other format. The latest version is read before
        /// the selection is cleared because the removal event needs it. On success the item's
        /// positions are marked as removed rather than deleted, listeners are told, and the search
        /// is refreshed; on failure nothing changes.
        /// </summary>
        public async Task RemoveDefinition(int connIndex, string slugToRemove)
        {
            IRemoteStorageLocation defLoc = rsm.GetLocationByIndex(connIndex);
            int latestVersion = this.selectedSearchResult.LatestVersion;
            bool success = false;
            if (this.selectedSearchResult.ContentFormat == ContentFormat.Definition)
            {
                success = await defLoc.RemoveDefinition(slugToRemove);
            }
            else
            {
                success = await defLoc.RemoveCode(this.selectedSearchResult.ContentFormat, slugToRemove);
            }
            if (success)
            {
                // Clearing the selection through the property also clears the note and re-notifies
                // the selection-dependent buttons.
                SelectedSearchResult = null;
                if (mdIndicesByNameOrSlug.ContainsKey(slugToRemove))
                {
                    // All positions under this key are marked, so every loaded copy of the slug
                    // disappears from the results.
                    foreach (int mdIndex in mdIndicesByNameOrSlug[slugToRemove]) { removedMdIndices.Add(mdIndex); }
                }

                this.RaiseDefinitionRemoved(slugToRemove, latestVersion);
                UpdateSearch();
            }
        }
        #endregion

        #region Visibility properties for criteria dropdowns and textboxes
        /// <summary>
        /// Fixed values; these criteria controls and notes are not toggled anywhere in this class.
        /// </summary>
        public Visibility TagsEntryVisibility { get { return Visibility.Visible; } }
        public string LoadFromLocalContent { get { return "Load file from local file path (coming soon)"; } }

        public Visibility ClusterVisibility { get { return Visibility.Visible; } }
        public Visibility HopsVisibility { get { return Visibility.Visible; } }
        public ObservableCollection<string> RepoNames { get; set; }
        /// <summary>
        /// Search inputs stay disabled until Load has built the indices.
        /// </summary>
        public bool SearchFieldsEnabled { get { return !isLoading; } }
        public bool IsHopsLoaded => this.isHopsLoaded;
        /// <summary>
        /// Each of the four text criteria re-runs the search only when the new value differs from
        /// the stored one.
        /// </summary>
        public string CurrentName
        {
            get
            {
                return currentName;
            }
            set
            {
                if (value != currentName)
                {
                    currentName = value;
                    OnPropertyChanged(nameof(CurrentName));
                    UpdateSearch();
                }
            }
        }
        public ObservableCollection<string> RepoAuthors { get; set; }
        public string CurrentAuthor
        {
            get
            {
                return currentAuthor;
            }
            set
            {
                if (value != currentAuthor)
                {
                    currentAuthor = value;
                    OnPropertyChanged(nameof(CurrentAuthor));
                    UpdateSearch();
                }
            }
        }
        public ObservableCollection<string> RepoMaintainers { get; set; }

        public string CurrentMaintainer
        {
            get
            {
                return currentMaintainer;
            }
            set
            {
                if (value != currentMaintainer)
                {
                    currentMaintainer = value;
                    OnPropertyChanged(nameof(CurrentMaintainer));
                    UpdateSearch();
                }
            }
        }

        public ObservableCollection<string> RepoOriginalHosts {  get; set; }
        public string CurrentOriginalHost
        {
            get
            {
                return currentOriginalHost;
            }
            set
            {
                if (value != currentOriginalHost)
                {
                    currentOriginalHost = value;
                    OnPropertyChanged(nameof(CurrentOriginalHost));
                    UpdateSearch();
                }
            }
        }

        /// <summary>
        /// Whether the current user is the owner of any nodes in the current search results
        /// </summary>
        private bool IsOwnerOfAtLeastOne => this.searchResults?.Any(sr => this.rsm.AuthenticationContexts.Where(ac => ac.UserInfo != null).Select(ac => ac.UserInfo.Login).Distinct().ToList()?.Any(cuol => cuol.Eq(sr.Maintainer)) ?? false) ?? false;
        /// <summary>
        /// Whether the current user is the owner of the selected node
        /// </summary>
        private bool IsOwnerOfSelected => 
            this.selectedSearchResult != null && 
            (this.rsm.AuthenticationContexts.Where(ac => ac.UserInfo != null && !string.IsNullOrEmpty(ac.UserInfo.Login)).Select(ac => ac.UserInfo.Login).ToList()?.Distinct()?.Any(cuol => this.selectedSearchResult.Maintainer.Eq(cuol)) ?? false);
        /// <summary>
        /// The change and remove buttons are shown when a signed-in user of any connection
        /// maintains at least one current result; the ownership test runs on every read.
        /// </summary>
        public Visibility ChangeMaintainerVisibility { get { return IsOwnerOfAtLeastOne ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Enabled only for a selected result the user maintains, at a location with at least one
        /// recorded non-null login other than that location's signed-in user.
        /// </summary>
        public bool ChangeMaintainerEnabled =>
            this.selectedSearchResult != null && IsOwnerOfSelected &&
            this.LoginsByLocationIndex.ContainsKey(selectedSearchResult.LocationIndex) && this.LoginsByLocationIndex[selectedSearchResult.LocationIndex].Any() &&
            this.LoginsByLocationIndex[selectedSearchResult.LocationIndex].Where(l => l != null && !l.Eq(this.rsm.GetLocationByIndex(selectedSearchResult.LocationIndex)?.AuthContext?.UserInfo?.Login)).Any();
        public Visibility RemoveDefinitionVisibility { get { return IsOwnerOfAtLeastOne ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Removal is allowed only for the maintainer of the selected result.
        /// </summary>
        public bool RemoveDefinitionEnabled => IsOwnerOfSelected;
        public Visibility ViewInBrowserVisibility { get { return Visibility.Visible; } }
        /// <summary>
        /// Set by StartSelectedHistory: false while a fetch runs, true once a description and a
        /// browser URL are both available.
        /// </summary>
        public bool ViewInBrowserEnabled
        {
            get
            {
                return viewInBrowserEnabled;
            }
            set
            {
                viewInBrowserEnabled = value;
                OnPropertyChanged(nameof(ViewInBrowserEnabled));
            }
        }
        /// <summary>
        /// Setters of the dropdown sources notify only when a different collection instance is
        /// assigned; in-place edits rely on the explicit notices in the Add and Remove methods.
        /// </summary>
        public ObservableCollection<string> RepoTags
        {
            get
            {
                return this.repoTags;
            }
            set
            {
                if (value != repoTags)
                {
                    repoTags = value;
                    OnPropertyChanged(nameof(RepoTags));
                }
            }
        }

        public ObservableCollection<string> RepoNestedNames
        {
            get
            {
                return this.repoNestedNames;
            }
            set
            {
                if (value != repoNestedNames)
                {
                    repoNestedNames = value;
                    OnPropertyChanged(nameof(RepoNestedNames));
                }
            }
        }
        private ObservableCollection<string> repoTags;
        private ObservableCollection<string> repoNestedNames;
        /// <summary>
        /// Every storage location of every authentication context, collected in the constructor;
        /// feeds the location dropdown.
        /// </summary>
        private List<IRemoteStorageLocation> locations;
        private ObservableCollection<LocationDropDownItem> locationInfo;
        private ObservableCollection<string> repoPlugins;
        private string currentTag;
        private string currentNestedName;
        private string currentPlugin;
        private LocationDropDownItem currentLocation;

        public ObservableCollection<LocationDropDownItem> LocationInfo
        {
            get
            {
                return this.locationInfo;
            }
            set
            {
                if (value != locationInfo)
                {
                    locationInfo = value;
                    OnPropertyChanged(nameof(LocationInfo));
                }
            }
        }

        public ObservableCollection<string> RepoPlugins
        {
            get
            {
                return this.repoPlugins;
            }
            set
            {
                if (value != repoPlugins)
                {
                    repoPlugins = value;
                    OnPropertyChanged(nameof(RepoPlugins));
                }
            }
        }
        /// <summary>
        /// Tags chosen as filters; UpdateSearch requires results to carry each of them.
        /// </summary>
        public ObservableCollection<string> Tags { get; set; }
        /// <summary>
        /// Text of the tag box; changing it does not search until AddTag accepts it.
        /// </summary>
        public string CurrentTag
        {
            get
            {
                return currentTag;
            }
            set
            {
                if (value != currentTag)
                {
                    currentTag = value;
                    OnPropertyChanged(nameof(CurrentTag));
                }
            }
        }
        public ObservableCollection<string> NestedNames { get; set; }
        public string CurrentNestedName
        {
            get
            {
                return currentNestedName;
            }
            set
            {
                if (value != currentNestedName)
                {
                    currentNestedName = value;
                    OnPropertyChanged(nameof(CurrentNestedName));
                }
            }
        }

        public ObservableCollection<string> Plugins { get; set; }
        public string CurrentPlugin
        {
            get
            {
                return currentPlugin;
            }
            set
            {
                if (value != currentPlugin)
                {
                    currentPlugin = value;
                    OnPropertyChanged(nameof(CurrentPlugin));
                }
            }
        }
        public ObservableCollection<string> AddedRepositories { get; set; }

        /// <summary>
        /// Setting the location only notifies the binding; it takes effect at the next UpdateSearch
        /// triggered by another criterion or the search command.
        /// </summary>
        public LocationDropDownItem CurrentLocation
        {
            get
            {
                return currentLocation;
            }

            set
            {
                if (value != currentLocation)
                {
                    currentLocation = value;
                    OnPropertyChanged(nameof(CurrentLocation));
                }
            }
        }
        #endregion

        /// <summary>
        /// Current result list; replaced as a whole by UpdateSearch and SortResults so the binding
        /// sees a new instance.
        /// </summary>
        List<SearchResultViewModel> searchResults;

        public List<SearchResultViewModel> SearchResults
        {
            get
            {
                return searchResults;
            }
            set
            {
                searchResults = value;
                OnPropertyChanged(nameof(SearchResults));
            }
        }

        private SearchResultViewModel selectedSearchResult;

        /// <summary>
        /// Clears the note, re-notifies every property that depends on the selection, and for a
        /// non-null selection starts the background fetch of history and description. A null
        /// selection leaves the previous history in place until the next search.
        /// </summary>
        public SearchResultViewModel SelectedSearchResult
        {
            get
            {
                return selectedSearchResult;
            }
            set
            {
                this.NoteAtBottom = null;
                selectedSearchResult = value;
                OnPropertyChanged(nameof(SelectedSearchResult));
                OnPropertyChanged(nameof(ChangeMaintainerEnabled));
                OnPropertyChanged(nameof(ChangeMaintainerVisibility));
                OnPropertyChanged(nameof(RemoveDefinitionEnabled));
                OnPropertyChanged(nameof(RemoveDefinitionVisibility));
                OnPropertyChanged(nameof(ImportAsClusterEnabled));
                OnPropertyChanged(nameof(ImportAsSnippetEnabled));
                OnPropertyChanged(nameof(ImportAsScriptEnabled));
                OnPropertyChanged(nameof(ImportAsHopsEnabled));

                if (selectedSearchResult != null)
                {
                    this.StartSelectedHistory();
                }
            }
        }

        List<ResultItemHistoryViewModel> resultItemHistory;

        /// <summary>
        /// Versions of the selected item, filled on the UI thread by StartSelectedHistory and
        /// cleared by each search.
        /// </summary>
        public List<ResultItemHistoryViewModel> ResultItemHistory
        {
            get
            {
                return resultItemHistory;
            }
            set
            {
                resultItemHistory = value;
                OnPropertyChanged(nameof(ResultItemHistory));
            }
        }

        private ResultItemHistoryViewModel resultItemHistorySelection;
        /// <summary>
        /// The chosen version decides which revision the import and download commands act on, so
        /// their Enabled states are re-notified on every change.
        /// </summary>
        public ResultItemHistoryViewModel ResultItemHistorySelection
        {
            get
            {
                return resultItemHistorySelection;
            }
            set
            {
                resultItemHistorySelection = value;
                OnPropertyChanged(nameof(ResultItemHistorySelection));
                OnPropertyChanged(nameof(DownloadAndOpenEnabled));
                OnPropertyChanged(nameof(ImportAsClusterEnabled));
                OnPropertyChanged(nameof(ImportAsHopsEnabled));
                OnPropertyChanged(nameof(ImportAsSnippetEnabled));
                OnPropertyChanged(nameof(ImportAsScriptEnabled));
            }
        }

        /// <summary>
        /// Each content-type toggle re-runs the search on every set, even when the value has not
        /// changed.
        /// </summary>
        private bool displayFile = true;
        public bool DisplayFile
        {
            get => this.displayFile;
            set
            {
                this.displayFile = value;
                OnPropertyChanged(nameof(this.DisplayFile));
                this.UpdateSearch();
            }
        }
        private bool displayClusterable = true;
        public bool DisplayClusterable
        {
            get => this.displayClusterable;
            set
            {
                this.displayClusterable = value;
                OnPropertyChanged(nameof(this.DisplayClusterable));
                this.UpdateSearch();
            }
        }
        /// <summary>
        /// Hops-capable definitions are shown by default only when Hops is installed.
        /// </summary>
        private bool displayHopable = Helper.IsHopsInstalled();
        public bool DisplayHopable
        {
            get => this.displayHopable;
            set
            {
                this.displayHopable = value;
                OnPropertyChanged(nameof(this.DisplayHopable));
                this.UpdateSearch();
            }
        }
        private bool displayCode = true;
        public bool DisplayCode
        {
            get => this.displayCode;
            set
            {
                this.displayCode = value;
                OnPropertyChanged(nameof(this.DisplayCode));
                this.UpdateSearch();
            }
        }
        /// <summary>
        /// True until Load completes; while set, UpdateSearch returns at once and the search fields
        /// are disabled. An early return from Load leaves it set.
        /// </summary>
        private bool isLoading = true;
        private string descriptionMarkdown;
        /// <summary>
        /// Culture handed to result and history view models for formatting; replaced in Load by the
        /// real local culture.
        /// </summary>
        private CultureInfo realCultureInfo = CultureInfo.CurrentUICulture;
        /// <summary>
        /// Returns a placeholder when a selection has no description and an empty string when
        /// nothing is selected.
        /// </summary>
        public string DescriptionMarkdown
        {
            get
            {
                if (this.selectedSearchResult != null)
                {
                    return (string.IsNullOrEmpty(this.descriptionMarkdown) ? "(No description written yet for this file or cluster)" : this.descriptionMarkdown);
                }
                else { return ""; }
            }

            set
            {
                descriptionMarkdown = value;
                OnPropertyChanged(nameof(DescriptionMarkdown));
            }
        }

        /// <summary>
        /// Each action button and its progress indicator are complementary: Not flips the button's
        /// visibility for the indicator.
        /// </summary>
        public Visibility ImportSnippetVisibility { get { return isImportingSnippet ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility ImportSnippetProgressVisibility { get { return ImportSnippetVisibility.Not(); } }

        public Visibility ImportScriptVisibility { get { return isImportingScript ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility ImportScriptProgressVisibility { get { return ImportScriptVisibility.Not(); } }

        public Visibility ImportClusterVisibility { get { return isImportingCluster ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility ImportClusterProgressVisibility { get { return ImportClusterVisibility.Not(); } }

        public Visibility ImportHopsVisibility { get { return isImportingHops ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility ImportHopsProgressVisibility { get { return ImportHopsVisibility.Not(); } }

        public Visibility DownloadVisibility { get { return isDownloadingDocument ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility DownloadProgressVisibility { get { return DownloadVisibility.Not(); } }

        /// <summary>
        /// Snippet import is for definitions and script import for any other format; each requires
        /// a selection and a chosen version, and each checks the busy flags of the other actions
        /// but not its own.
        /// </summary>
        public bool ImportAsSnippetEnabled { get { return selectedSearchResult != null && resultItemHistorySelection != null && selectedSearchResult.ContentFormat == ContentFormat.Definition && !isDownloadingDocument && !isImportingHops && !isImportingCluster && !isImportingScript; } }
        public bool ImportAsScriptEnabled { get { return selectedSearchResult != null && resultItemHistorySelection != null && selectedSearchResult.ContentFormat != ContentFormat.Definition && !isDownloadingDocument && !isImportingHops && !isImportingCluster && !isImportingSnippet; } }
        /// <summary>
        /// Cluster import also requires that the chosen version is clusterable, not only the
        /// selected result.
        /// </summary>
        public bool ImportAsClusterEnabled
        { get { return selectedSearchResult != null && resultItemHistorySelection != null && selectedSearchResult.ContentFormat == ContentFormat.Definition && resultItemHistorySelection.Clusterable && !isDownloadingDocument && !isImportingHops && !isImportingSnippet && !isImportingScript; } }
        /// <summary>
        /// Hops import also requires that the chosen version is hopable.
        /// </summary>
        public bool ImportAsHopsEnabled { get { return selectedSearchResult != null && resultItemHistorySelection != null && selectedSearchResult.ContentFormat == ContentFormat.Definition && resultItemHistorySelection.Hopable && !isDownloadingDocument && !isImportingCluster && !isImportingSnippet&& !isImportingScript; } }
        /// <summary>
        /// Download requires a loaded history list for a definition and no import in progress.
        /// </summary>
        public bool DownloadAndOpenEnabled { get { return selectedSearchResult != null && resultItemHistory != null && selectedSearchResult.ContentFormat == ContentFormat.Definition && !isImportingCluster && !isImportingHops && !isImportingSnippet && !isImportingScript; } }
        public bool EnableClearNestedNames { get { return this.NestedNames != null && this.NestedNames.Any(); } }
        public bool EnableClearTags { get { return this.Tags != null && this.Tags.Any(); } }
        public bool EnableClearRepositories { get { return this.AddedRepositories != null && this.AddedRepositories.Any(); } }
        public bool EnableClearPlugins { get { return this.Plugins != null && this.Plugins.Any(); } }

        /// <summary>
        /// The window may close only while no download or import is running.
        /// </summary>
        public bool CloseEnabled { get { return !isDownloadingDocument && !isImportingCluster && !isImportingHops && !isImportingSnippet && !isImportingScript; } }

        /// <summary>
        /// The hopable filter toggle is shown only when Hops was found at construction.
        /// </summary>
        public Visibility DisplayHopableVisibility { get { return this.isHopsLoaded ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility LoadFromLocalVisibility => Visibility.Collapsed;

        /// <summary>
        /// Status line: starts with the loading message, then receives canvas log lines from Load
        /// and the outcome of actions.
        /// </summary>
        private string noteAtBottom = "Loading data from the library ...";
        public string NoteAtBottom
        {
            get
            {
                return noteAtBottom;
            }
            set
            {
                noteAtBottom = value;
                OnPropertyChanged(nameof(NoteAtBottomColour));
                OnPropertyChanged(nameof(NoteAtBottom));
            }
        }
        /// <summary>
        /// Green for messages that begin with "Successfully ", black otherwise, including null or
        /// empty; the value is a System.Drawing colour name.
        /// </summary>
        public string NoteAtBottomColour { get { return string.IsNullOrEmpty(noteAtBottom) || !noteAtBottom.StartsWith("Successfully ") ? Color.Black.Name : Color.Green.Name; } }

        public Visibility ExpandCriteriaVisibility { get { return expanded ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility CollapseCriteriaVisibility { get { return ExpandCriteriaVisibility.Not(); } }

        /// <summary>
        /// Captures the services, checks for Hops once, collects every location from all
        /// authentication contexts and wires each command to its handler. Nothing is loaded here;
        /// Load must be awaited afterwards to fill the indices and enable searching.
        /// </summary>
        public ImportViewModel(IRemoteStorageManager rsm, ICanvasContext cc, IFileLogger logger)
        {
            this.rsm = rsm;
            this.cc = cc;
            this.logger = logger;
            this.isHopsLoaded = Helper.IsHopsInstalled();
            this.ImportedGuids.Clear();
            this.locations = rsm.AuthenticationContexts.SelectMany(ac => { return rsm.GetRemoteStorageLocations(ac); }).ToList();
            AddTagCommand = new RelayCommand(AddTag);
            RemoveTagCommand = new RelayCommand<string>(RemoveTag);
            AddNestedNameCommand = new RelayCommand(AddNestedName);
            RemoveNestedNameCommand = new RelayCommand<string>(RemoveNestedName);
            UpdateSearchCommand = new RelayCommand(UpdateSearch);
            DownloadAndOpenCommand = new RelayCommand(DownloadAndOpen);
            ImportAsClusterCommand = new RelayCommand(ImportAsCluster);
            ImportAsHopsCommand = new RelayCommand(ImportAsHops);
            ImportAsSnippetCommand = new RelayCommand(ImportAsSnippet);
            ImportAsScriptCommand = new RelayCommand(ImportAsScript);
            ClearAllNestedNamesCommand = new RelayCommand(ClearAllNestedNames);
            ClearAllTagsCommand = new RelayCommand(ClearAllTags);
            AddPluginCommand = new RelayCommand(AddPlugin);
            RemovePluginCommand = new RelayCommand<string>(RemovePlugin);
            ClearAllPluginsCommand = new RelayCommand(ClearAllPlugins);
            ViewInBrowserCommand = new RelayCommand(ViewInBrowser);
            // The sort command receives the column key from the view and passes it on unchanged.
            ToggleColumnSortCommand = new RelayCommand<string>((sortBy) => { this.ToggleColumnSort(sortBy); });
            ExpandCriteriaCommand = new RelayCommand(this.ExpandCriteria);
            CollapseCriteriaCommand = new RelayCommand(this.CollapseCriteria);
        }

        /// <summary>
        /// Fetches data from all connections, builds the search indices and dropdown sources, ends
        /// loading and runs the first search. It returns early with an explanation in the note when
        /// a connection is not authenticated or none exist, leaving the loading state on.
        /// </summary>
        public async Task Load()
        {
            //Log everything to the note at bottom for later debugging
            Action<string> updateLogOnUi = (l) => { this.NoteAtBottom = l; };
            // The canvas context may log from worker threads, so each message is marshalled to the
            // UI thread before it becomes the note.
            this.cc.LogCallback = (l) => { Helper.RunOnUiThread(() => updateLogOnUi(l)); };

            //Retrieve metadata
            this.realCultureInfo = RegionAndLanguageHelper.RealLocalCulture;
            // With no connections Any returns false, so this test passes and the count check below
            // shows the no-connections message.
            if (rsm == null || rsm.AuthenticationContexts.Any(ac => ac.State != AuthState.Authenticated))
            {
                NoteAtBottom = "At least one connection is not authenticated.  Please authenticate using the Settings window";
                return;
            }
            if (rsm.AuthenticationContexts.Count == 0)
            {
                NoteAtBottom = "No saved connections.  Please add a connection to a repo using the Settings window";
                return;
            }
            // Concurrent because the three fetch tasks record their timings in parallel; values
            // are elapsed milliseconds keyed by the fetch method's name.
            ConcurrentDictionary<string, int> durations = new ConcurrentDictionary<string, int>();

            // The three fetches run in parallel on the thread pool and are awaited together before
            // any result is read.
            Task<List<Tuple<MetaData, int>>> taskGetMetaData = Task.Run(async () =>
            {
                var start = DateTime.Now;
                var other = await this.rsm.GetMetaData();
                durations.TryAdd(nameof(this.rsm.GetMetaData), (int)(DateTime.Now - start).TotalMilliseconds);
                return other;
            });
            Task<Dictionary<int, List<PRAuthorDateSummary>>> taskGetAllPreviousAuthorsInfo = Task.Run(async () =>
            {
                var start = DateTime.Now;
                var other = await this.rsm.GetAllLatestAuthoringInfo();
                durations.TryAdd(nameof(this.rsm.GetAllLatestAuthoringInfo), (int)(DateTime.Now - start).TotalMilliseconds);
                return other;
            });
            Task<Dictionary<int, List<UserInfo>>> taskGetAllCurrentCollaboratorsInfo = Task.Run(async () =>
            {
                var start = DateTime.Now;
                var other = await this.rsm.GetAllCurrentCollaboratorsInfo();
                durations.TryAdd(nameof(this.rsm.GetAllCurrentCollaboratorsInfo), (int)(DateTime.Now - start).TotalMilliseconds);
                return other;
            });

            await Task.WhenAll(taskGetAllPreviousAuthorsInfo, taskGetMetaData, taskGetAllCurrentCollaboratorsInfo);

            // Builds a slug-to-summary lookup across all connections; a slug found at several
            // connections keeps the last summary read. Each summary's authors are merged into the
            // name map and recorded as logins of that connection.
            Dictionary<int, List<PRAuthorDateSummary>> prAuthorDateSummaries = await taskGetAllPreviousAuthorsInfo;
            Dictionary<string, PRAuthorDateSummary> prAuthorDateSummaryDict = null;
            if (prAuthorDateSummaries != null)
            {
                prAuthorDateSummaryDict = new Dictionary<string, PRAuthorDateSummary>();
                foreach (int connIndex in prAuthorDateSummaries.Keys)
                {
                    foreach (PRAuthorDateSummary ads in prAuthorDateSummaries[connIndex])
                    {
                        prAuthorDateSummaryDict.Upsert(ads.Slug, ads);
                        if (ads.AuthorNamesByLogin != null && ads.AuthorNamesByLogin.Any())
                        {
                            foreach (var login in ads.AuthorNamesByLogin.Keys)
                            {
                                if (this.UserNamesByLogin == null) { this.UserNamesByLogin = new Dictionary<string, string>(); }
                                this.UserNamesByLogin.Upsert(login, ads.AuthorNamesByLogin[login]);
                                this.LoginsByLocationIndex.Upsert(connIndex, login);
                            }
                        }
                    }
                }
            }

            Dictionary<int, List<UserInfo>> allCollaborators = await taskGetAllCurrentCollaboratorsInfo;
            // Ensures the name map exists for indexing below even when no authoring information
            // arrived.
            if (this.UserNamesByLogin == null) { this.UserNamesByLogin = new Dictionary<string, string>(); }
            if (allCollaborators != null)
            {
                // Connections whose collaborator list is null are skipped; current collaborators
                // overwrite names taken from authoring summaries.
                foreach (int connIndex in allCollaborators.Keys.Where(k => allCollaborators[k] != null))
                {
                    foreach (var ui in allCollaborators[connIndex])
                    {
                        this.UserNamesByLogin.Upsert(ui.Login, ui.Name);
                        this.LoginsByLocationIndex.Upsert(connIndex, ui.Login);
                    }
                }
            }

            var allMetaData = await taskGetMetaData;
            if (allMetaData != null)
            {
                // New entries take positions after any already in mds; each tuple holds the
                // metadata and its location index.
                var nextMetaDataIndex = mds.Count;

                foreach (var tuple in allMetaData)
                {

                    mds.Add(tuple.Item1);
                    // Metadata with a negative location index enters no location map, and
                    // UpdateSearch skips entries without one, so it never appears in results.
                    if (tuple.Item2 >= 0)
                    {
                        this.mdIndicesByLocationIndex.Upsert(tuple.Item2, nextMetaDataIndex);
                        locationIndexByMdIndex.Upsert(nextMetaDataIndex, tuple.Item2);
                        if (!this.locationIdByLocationIndex.ContainsKey(tuple.Item2))
                        {
                            var location = rsm.GetLocationByIndex(tuple.Item2);
                            this.locationIdByLocationIndex.Add(tuple.Item2, location.LocationId);
                        }
                        // Location ids are keyed with slashes trimmed and lowercased, e.g.
                        // "/Org/Repo/" becomes "org/repo"; the location filter looks up the
                        // dropdown item's Url in this map.
                        this.mdIndicesByLocationId.Upsert(locationIdByLocationIndex[tuple.Item2].Trim(new char[] { '/' }).ToLower(), nextMetaDataIndex);
                    }
                    nextMetaDataIndex++;
                }

                // Indexes every entry in mds; set-valued entries make repeated upserts of the same
                // position harmless.
                for (int i = 0; i < mds.Count; i++)
                {
                    mdIndicesByNameOrSlug.Upsert(mds[i].Slug, i);
                    string nameLower = mds[i].Name.Trim().ToLower();
                    // The slug and the trimmed lowercase name both point at the entry, e.g. slug
                    // my-def and name " My Def " give keys "my-def" and "my def".
                    mdIndicesByNameOrSlug.Upsert(nameLower, i);

                    nameBySlug.Upsert(mds[i].Slug, mds[i].Name);
                    // The display spelling keeps the untrimmed name as loaded.
                    nameNormalCaseByLower.Upsert(nameLower, mds[i].Name);

                    // Null or empty tags are ignored; tags are keyed in lowercase and their
                    // original spelling kept for display.
                    if ((mds[i].Tags?.Count ?? 0) > 0)
                    {
                        foreach (string tag in mds[i].Tags.Where(t => !string.IsNullOrEmpty(t)))
                        {
                            var tagLower = tag.ToLower();
                            mdIndicesByTags.Upsert(tagLower, i);
                            tagNormalCaseByLower.Upsert(tagLower, tag);
                        }
                    }
                    if ((mds[i].Plugins?.Count ?? 0) > 0)
                    {
                        // Plug-ins without a name, or whose name contains "Grasshopper", are not
                        // indexed. The key joins name and version, e.g. name Foo and version 1.2
                        // give "Foo 1.2", while a blank version leaves "Foo".
                        foreach (var pluginNameVersion in mds[i].Plugins.Where(p => p != null && !string.IsNullOrEmpty(p.Name) && !p.Name.Contains("Grasshopper")))
                        {
                            var pluginAndVersion = pluginNameVersion.Name + (string.IsNullOrEmpty(pluginNameVersion.Version) ? "" : (" " + pluginNameVersion.Version));
                            mdIndicesByPlugins.Upsert(pluginAndVersion, i);
                        }
                    }
                    // When an authoring summary exists for the slug, the entry's author becomes
                    // the last login in that summary and its date the summary's date, replacing
                    // what the metadata carried.
                    if (prAuthorDateSummaryDict != null && prAuthorDateSummaryDict.ContainsKey(mds[i].Slug) && prAuthorDateSummaryDict[mds[i].Slug] != null && prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin != null && prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin.Any())
                    {
                        mds[i].Author = prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin.Keys.Last();
                        mds[i].DateTimeUtc = prAuthorDateSummaryDict[mds[i].Slug].Date;
                    }
                    // Author and maintainer are indexed by display name, so entries whose login
                    // has no known name cannot be found through these filters.
                    if (!string.IsNullOrEmpty(mds[i].Author) && this.UserNamesByLogin.ContainsKey(mds[i].Author) && this.UserNamesByLogin[mds[i].Author] != null)
                    {
                        mdIndicesByAuthorName.Upsert(this.UserNamesByLogin[mds[i].Author], i);
                    }

                    if (!string.IsNullOrEmpty(mds[i].Maintainer) && this.UserNamesByLogin.ContainsKey(mds[i].Maintainer) && this.UserNamesByLogin[mds[i].Maintainer] != null)
                    {
                        mdIndicesByMaintainerName.Upsert(this.UserNamesByLogin[mds[i].Maintainer], i);
                    }

                    // Original hosts are keyed by their Name for the dropdown, while the filter in
                    // UpdateSearch resolves each entry's host Slug through nameBySlug.
                    if (mds[i].OriginalHost != null)
                    {
                        mdIndicesByOriginalHost.Upsert(mds[i].OriginalHost.Name, i);
                    }
                }
            }

            // Go through definitions a second time to add nested names and clusterable/hopable indices
            if (mds != null)
            {
                // A second pass is needed because nested slugs resolve through nameBySlug, which
                // is complete only after the first pass.
                for (int i = 0; i < mds.Count; i++)
                {
                    if ((mds[i].Nested?.Count ?? 0) > 0)
                    {
                        // Nested entries whose slug is not among the loaded definitions are
                        // skipped; each remaining one indexes the parent under the nested item's
                        // lowercase name and under its slug.
                        foreach (var nestedNameAndSlug in mds[i].Nested.Where(n => nameBySlug.ContainsKey(n.Slug)))
                        {
                            var key1 = nameBySlug[nestedNameAndSlug.Slug].ToLower();
                            if (!mdIndicesByNestedNameOrSlug.ContainsKey(key1))
                            {
                                mdIndicesByNestedNameOrSlug.Add(key1, new HashSet<int>());
                            }
                            mdIndicesByNestedNameOrSlug[key1].Add(i);

                            if (!mdIndicesByNestedNameOrSlug.ContainsKey(nestedNameAndSlug.Slug))
                            {
                                mdIndicesByNestedNameOrSlug.Add(nestedNameAndSlug.Slug, new HashSet<int>());
                            }
                            mdIndicesByNestedNameOrSlug[nestedNameAndSlug.Slug].Add(i);
                        }
                    }
                    // Every entry lands in exactly one bucket of each boolean map.
                    mdIndicesByClusterable[mds[i].Clusterable].Add(i);
                    mdIndicesByHopable[mds[i].Hopable].Add(i);
                }
            }

            // Once all async stuff is done, populate the dropdowns
            RepoNames = new ObservableCollection<string>(new List<string> { "(any)" }.Concat(mdIndicesByNameOrSlug.Keys.Where(k => !removedMdIndices.Any(ri => mds[ri].Name.Eq(k)) && nameNormalCaseByLower.ContainsKey(k))
                .Select(k => nameNormalCaseByLower[k]).OrderBy(k => k)));
            // The names list keeps only keys that are lowercase names, so bare slugs drop out, and
            // excludes keys equal by Eq to a removed entry's name; names appear in display
            // spelling, sorted, after "(any)".
            OnPropertyChanged(nameof(RepoNames));

            // Dropdown sources start with "(any)"; criteria checks treat any value starting with
            // "(" as no filter.
            RepoAuthors = new ObservableCollection<string>(new List<string> { "(any)" }.Concat(mdIndicesByAuthorName.Keys.OrderBy(a => a)));
            OnPropertyChanged(nameof(RepoAuthors));

            // Here "(any)" is sorted together with the names rather than kept first, so its
            // position depends on the string comparison; the same holds for plug-ins and hosts
            // below.
            RepoMaintainers = new ObservableCollection<string>(new List<string> { "(any)" }.Concat(mdIndicesByMaintainerName.Keys).OrderBy(r => r));
            OnPropertyChanged(nameof(RepoMaintainers));

            // Items are built from every known location, including those without metadata, and
            // sorted by display value after "(any)".
            this.locationInfo = new ObservableCollection<LocationDropDownItem>(new List<LocationDropDownItem> { new LocationDropDownItem("(any)") }.Concat(locations?.Select(l => new LocationDropDownItem(l.LocationId, l.Label, l.LocationType, l.Owner)).OrderBy(l => l.DisplayValue)));
            OnPropertyChanged(nameof(this.LocationInfo));

            // ResetPlugins below replaces this source with one headed by "(Select or type ...)".
            RepoPlugins = new ObservableCollection<string>(new List<string> { "(any)" }.Concat(mdIndicesByPlugins.Keys).OrderBy(p => p));
            OnPropertyChanged(nameof(RepoPlugins));

            RepoOriginalHosts = new ObservableCollection<string>(new List<string> { "(any)" }.Concat(mdIndicesByOriginalHost.Keys).OrderBy(h => h));
            OnPropertyChanged(nameof(RepoOriginalHosts));

            // Clears the chosen filters and rebuilds their pick lists, each headed by a
            // placeholder starting with "(", which the Add methods refuse.
            ResetTags();
            ResetNestedNames();
            ResetPlugins();

            // Loading must end before calling UpdateSearch, which does nothing while loading.
            this.isLoading = false;
            UpdateSearch();

            OnPropertyChanged(nameof(SearchFieldsEnabled));

            // Clears the loading message and re-notifies the ownership-based buttons, which depend
            // on the results and names just built.
            this.NoteAtBottom = null;
            OnPropertyChanged(nameof(ChangeMaintainerEnabled));
            OnPropertyChanged(nameof(ChangeMaintainerVisibility));
            OnPropertyChanged(nameof(RemoveDefinitionEnabled));
            OnPropertyChanged(nameof(RemoveDefinitionVisibility));
        }

        /// <summary>
        /// Only nested keys that are also lowercase names are listed, so slug keys are omitted;
        /// entries show in display spelling.
        /// </summary>
        private void ResetNestedNames()
        {
            NestedNames = new ObservableCollection<string>();

            var sorted = mdIndicesByNestedNameOrSlug.Keys.Where(k => nameNormalCaseByLower.ContainsKey(k)).OrderBy(k => k);
            RepoNestedNames = new ObservableCollection<string>(new List<string> { "(Select or type ...)" }.Concat(sorted.Select(k => nameNormalCaseByLower[k])));
        }

        private void ResetTags()
        {
            Tags = new ObservableCollection<string>();

            var sorted = mdIndicesByTags.Keys.OrderBy(k => k);
            // Every tag key has a display spelling, since both maps are filled together in Load.
            RepoTags = new ObservableCollection<string>(new List<string> { "(Select or type ...)" }.Concat(sorted.Select(k => tagNormalCaseByLower[k])));
        }

        private void ResetPlugins()
        {
            Plugins = new ObservableCollection<string>();

            var sorted = mdIndicesByPlugins.Keys.OrderBy(k => k);
            RepoPlugins = new ObservableCollection<string>(new List<string> { "(Select or type ...)" }.Concat(sorted));
        }

        // Rebuilds searchResults based on filters
        private void UpdateSearch()
        {
            // Starts from every live entry whose content type is enabled, narrows the set by each
            // active criterion through set intersection or removal, then builds one view model per
            // remaining entry that has a location, ordered by name and then by the current sort.
            if (isLoading) { return; }

            // Every search clears the history list and the chosen version; the selected result
            // itself is kept.
            if (this.ResultItemHistory != null || (this.mds?.Count ?? 0) == 0)
            {
                this.ResultItemHistorySelection = null;
                this.ResultItemHistory = null;
                OnPropertyChanged(nameof(ResultItemHistorySelection));
                OnPropertyChanged(nameof(ResultItemHistory));
            }
            if (mds == null || !mds.Any()) { return; }

            var relevantIndices = new HashSet<int>();
            for (int i = 0; i < mds.Count; i++)
            {
                // Null entries, entries of unknown format and removed entries are never shown.
                if (mds[i] != null && mds[i].ContentFormat != ContentFormat.Unknown && (removedMdIndices == null || !removedMdIndices.Contains(i)))
                {
                    // Filter by type of document
                    if (mds[i].ContentFormat == ContentFormat.Definition)
                    {
                        // A definition passes when any of its kinds is enabled: clusterable,
                        // hopable, or plain file when it is neither. E.g. a clusterable,
                        // non-hopable definition shows while clusterables are shown even if plain
                        // files are hidden.
                        if ((mds[i].Clusterable && this.displayClusterable) || (mds[i].Hopable && this.displayHopable) || (!mds[i].Clusterable && !mds[i].Hopable && this.displayFile))
                        {
                            relevantIndices.Add(i);
                        }
                    }
                    else if (this.displayCode)
                    {
                        relevantIndices.Add(i);
                    }
                }
            }

            // Filter by definition name
            if (!string.IsNullOrEmpty(currentName) && !currentName.StartsWith("("))
            {
                // An exact lowercase name or slug match wins; otherwise every key containing the
                // text counts, so "wall" matches both "curtain wall" and "wall-panel".
                var currNameLower = currentName.Trim().ToLower();
                if (mdIndicesByNameOrSlug.ContainsKey(currNameLower)) { relevantIndices.IntersectWith(mdIndicesByNameOrSlug[currNameLower]); }
                else
                {
                    relevantIndices.IntersectWith(mdIndicesByNameOrSlug.Where(kvp => kvp.Key.ToLower().Contains(currNameLower)).SelectMany(kvp => kvp.Value));
                }
            }

            // Filter by author
            if (!string.IsNullOrEmpty(currentAuthor) && !currentAuthor.StartsWith("(") && mdIndicesByAuthorName.ContainsKey(currentAuthor))
                relevantIndices.IntersectWith(mdIndicesByAuthorName[currentAuthor]);
            // Filter by maintainer
            if (!string.IsNullOrEmpty(currentMaintainer) && !currentMaintainer.StartsWith("(") && mdIndicesByMaintainerName.ContainsKey(currentMaintainer))
                relevantIndices.IntersectWith(mdIndicesByMaintainerName[currentMaintainer]);

            // The author and maintainer filters above are skipped when the chosen name has no
            // index entry. The host filter keeps only entries whose host slug resolves to a name
            // equal by Eq to the chosen host.
            if (!string.IsNullOrEmpty(currentOriginalHost) && !currentOriginalHost.StartsWith("("))
            {
                relevantIndices.RemoveWhere(i => mds[i]?.OriginalHost?.Slug == null || !this.nameBySlug.ContainsKey(this.mds[i].OriginalHost.Slug) || !this.nameBySlug[this.mds[i].OriginalHost.Slug].Eq(currentOriginalHost));
            }

            // Filter by added tags
            if (Tags != null && Tags.Any() && !string.IsNullOrEmpty(Tags.First()) && !Tags.First().StartsWith("("))
            {
                // Every chosen tag must be present; a tag with no index entry is skipped rather
                // than emptying the results, and the whole filter is skipped when the first chosen
                // tag starts with "(".
                foreach (var tag in Tags)
                {
                    var tagLower = tag.ToLower();
                    if (mdIndicesByTags.ContainsKey(tagLower))
                        relevantIndices.IntersectWith(mdIndicesByTags[tagLower]);
                }
            }

            // Filter by nested definitions
            if (NestedNames != null && NestedNames.Any() && !string.IsNullOrEmpty(NestedNames.First()) && !NestedNames.First().StartsWith("("))
            {
                // Nested names combine the same way as tags: each known one must be contained,
                // unknown ones are ignored.
                foreach (var nn in NestedNames)
                {
                    var nnLower = nn.ToLower();
                    if (mdIndicesByNestedNameOrSlug.ContainsKey(nnLower))
                        relevantIndices.IntersectWith(mdIndicesByNestedNameOrSlug[nnLower]);
                }
            }

            // Filter by plugins
            if (Plugins != null && Plugins.Any() && !string.IsNullOrEmpty(Plugins.First()) && !Plugins.First().StartsWith("("))
            {
                // Plug-in keys are compared exactly, including case and the version suffix.
                foreach (var plugin in Plugins)
                {
                    if (mdIndicesByPlugins.ContainsKey(plugin))
                        relevantIndices.IntersectWith(mdIndicesByPlugins[plugin]);
                }
            }

            // Filter by location
            if (currentLocation != null && !currentLocation.DisplayValue.StartsWith("("))
            {
                // Unlike the other filters, an unknown location id empties the results.
                if (mdIndicesByLocationId.ContainsKey(currentLocation.Url))
                { relevantIndices.IntersectWith(mdIndicesByLocationId[currentLocation.Url]); }
                else { relevantIndices.Clear(); }
            }

            var srList = new List<SearchResultViewModel>();
            foreach (int mdi in relevantIndices)
            {
                // Entries without a location index are left out of the results.
                if (!locationIndexByMdIndex.ContainsKey(mdi)) { continue; }
                var location = this.rsm.GetLocationByIndex(locationIndexByMdIndex[mdi]);
                // Falls back to the raw login when no display name is known; the maintainer line
                // below does the same.
                var authorName = string.IsNullOrEmpty(mds[mdi].Author) || !this.UserNamesByLogin.ContainsKey(mds[mdi].Author) ? mds[mdi].Author : this.UserNamesByLogin[mds[mdi].Author];
                var maintainerName = string.IsNullOrEmpty(mds[mdi].Maintainer) || !this.UserNamesByLogin.ContainsKey(mds[mdi].Maintainer) ? mds[mdi].Maintainer : this.UserNamesByLogin[mds[mdi].Maintainer];

                var srvm = new SearchResultViewModel(mds[mdi], this.locationIdByLocationIndex[locationIndexByMdIndex[mdi]], location.Label, location.LocationType, location.Owner, locationIndexByMdIndex.ContainsKey(mdi) ? locationIndexByMdIndex[mdi] : -1, authorName, maintainerName, this.Tags, this.realCultureInfo);
                srList.Add(srvm);
            }
            // LINQ ordering is stable, so ordering by name first leaves ties in name order after
            // SortResults applies the chosen column.
            this.SearchResults = srList.OrderBy(srvm => srvm.Name).ToList();
            this.SortResults();
        }

        /// <summary>
        /// Accepts the tag box text only when it has at least two characters, is not a placeholder,
        /// is not already chosen and is a known tag in any case. It then moves it from the pick
        /// list to the chosen list, resets the box and re-searches.
        /// </summary>
        private void AddTag()
        {
            if (string.IsNullOrEmpty(currentTag) || currentTag.Length < 2 || currentTag.StartsWith("(") || (Tags != null && Tags.Contains(currentTag))) { return; }
            if (!mdIndicesByTags.ContainsKey(currentTag.ToLower())) { return; }

            Tags.Add(currentTag);

            if (RepoTags != null && RepoTags.Contains(currentTag))
            {
                RepoTags.Remove(currentTag);
            }
            // Resets the box to the pick list's first item; the explicit notices follow because
            // the lists were edited in place.
            CurrentTag = RepoTags.First();
            OnPropertyChanged(nameof(Tags));
            OnPropertyChanged(nameof(RepoTags));
            OnPropertyChanged(nameof(EnableClearTags));
            UpdateSearch();
        }

        /// <summary>
        /// Returns the tag to the pick list and re-sorts it, the placeholder included; assigning
        /// the new sorted collection triggers the setter's notice.
        /// </summary>
        private void RemoveTag(string tag)
        {
            Tags.Remove(tag);

            if (!repoTags.Contains(tag))
            {
                repoTags.Add(tag);
                RepoTags = new ObservableCollection<string>(repoTags.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(Tags));
            OnPropertyChanged(nameof(RepoTags));
            OnPropertyChanged(nameof(EnableClearTags));
            UpdateSearch();
        }

        /// <summary>
        /// Same rules as AddTag, checked against the nested-name index in lowercase.
        /// </summary>
        private void AddNestedName()
        {
            if (string.IsNullOrEmpty(currentNestedName) || currentNestedName.Length < 2 || currentNestedName.StartsWith("(") || (NestedNames != null && NestedNames.Contains(currentNestedName))) { return; }
            if (!mdIndicesByNestedNameOrSlug.ContainsKey(currentNestedName.ToLower())) { return; }

            NestedNames.Add(currentNestedName);

            if (RepoNestedNames != null && RepoNestedNames.Contains(currentNestedName))
            {
                RepoNestedNames.Remove(currentNestedName);
            }
            CurrentNestedName = RepoNestedNames.First();

            OnPropertyChanged(nameof(NestedNames));
            OnPropertyChanged(nameof(RepoNestedNames));
            OnPropertyChanged(nameof(EnableClearNestedNames));
            UpdateSearch();
        }

        /// <summary>
        /// Same as RemoveTag for nested names.
        /// </summary>
        private void RemoveNestedName(string nn)
        {
            NestedNames.Remove(nn);

            if (!repoNestedNames.Contains(nn))
            {
                repoNestedNames.Add(nn);
                RepoNestedNames = new ObservableCollection<string>(repoNestedNames.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(NestedNames));
            OnPropertyChanged(nameof(RepoNestedNames));
            OnPropertyChanged(nameof(EnableClearNestedNames));
            UpdateSearch();
        }

        /// <summary>
        /// Cancels any earlier fetch, then loads the selected item's version history and
        /// description in parallel on a worker thread. The UI update is posted to the UI thread and
        /// applied only if the token was not cancelled and the selection is still the same object.
        /// </summary>
        private void StartSelectedHistory()
        {
            if (this.dataRetrievalTokenSource != null)
                this.dataRetrievalTokenSource.Cancel();

            this.dataRetrievalTokenSource = new CancellationTokenSource();

            this.ViewInBrowserEnabled = false;

            // Location, selection and token are captured now, so the worker keeps using this
            // selection's values even after the fields change.
            var location = rsm.GetLocationByIndex(this.selectedSearchResult.LocationIndex);
            var selected = this.selectedSearchResult;
            var dataRetrievalCancellationToken = this.dataRetrievalTokenSource.Token;
            Task.Run(async () =>
            {
                try
                {
                    if (dataRetrievalCancellationToken.IsCancellationRequested) { return; }

                    var dataTask = location.GetMetaDataHistory(selected.Slug, selected.ContentFormat);
                    var summaryTask = location.GetDescriptionMarkdown(selected.Slug);

                    await Task.WhenAll(dataTask, summaryTask);
                    // A selection made during the awaits cancels this token, and the stale results
                    // are discarded here.
                    if (dataRetrievalCancellationToken.IsCancellationRequested) { return; }

                    var data = dataTask.Result;
                    var retrievedSummary = summaryTask.Result;

                    Action<List<MetaData>> updateLogOnUi = (mds) =>
                    {
                        // Keeps one entry per version, the earliest by date, e.g. two records for
                        // version 3 at t1 and t2 with t1 earlier keep t1's. The last group, in the
                        // order versions first appear, becomes the chosen version. The parameter
                        // shadows the mds field.
                        if (dataRetrievalCancellationToken.IsCancellationRequested || !ReferenceEquals(this.selectedSearchResult, selected)) { return; }
                        // Filter by version, as GetMetaDataHistory will discard nested slugs and versions for non-latest revisions.
                        this.ResultItemHistory = mds?.GroupBy(m => m.Version).Select(g => g.OrderBy(m => m.DateTimeUtc).First()).ToList()?.Select(md => new ResultItemHistoryViewModel(md, selected.LocationIndex, this.Tags, this.realCultureInfo)).ToList();
                        this.ResultItemHistorySelection = this.ResultItemHistory?.Last();
                        this.DescriptionMarkdown = string.IsNullOrEmpty(retrievedSummary) ? "" : retrievedSummary;
                        var viewInBrowserUrl = location.GetDescriptionViewInBrowserUrl(selected.Slug);
                        // Browser viewing is enabled only when a description exists and the
                        // location supplies a URL.
                        var viewInBrowserEnabled = !string.IsNullOrEmpty(this.descriptionMarkdown) && !string.IsNullOrEmpty(viewInBrowserUrl);
                        this.ViewInBrowserEnabled = viewInBrowserEnabled;
                    };
                    Helper.RunOnUiThread(() => updateLogOnUi(data));
                    // Raised from the worker thread, possibly before the posted UI update has run.
                    this.RaiseResultsItemSelected();
                }
                catch (OperationCanceledException) { }
            }, dataRetrievalCancellationToken);
        }

        /// <summary>
        /// Downloads the chosen version as a file (third argument true), opens it or switches to it
        /// if already open, closes this window and sets a success note. When the download fails or
        /// yields no path, the flag is cleared and the buttons restored.
        /// </summary>
        private async void DownloadAndOpen()
        {
            if (resultItemHistorySelection == null) { return; }

            isDownloadingDocument = true;
            OnPropertyChanged(nameof(DownloadVisibility));
            OnPropertyChanged(nameof(DownloadProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));

            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV, true);
            if (downloadResult == null)
            {
                return;
            }
            if (downloadResult.Success && !string.IsNullOrEmpty(downloadResult.FilePath))
            {
                //Open document or switch to it if already open
                Helper.OpenIfNeededAndSwitchTo(downloadResult.FilePath);

                // In the success branch the flag is cleared without re-notifying the download
                // visibilities, since the window is being closed.
                isDownloadingDocument = false;
                this.CloseWindow();
                NoteAtBottom = "Successfully downloaded " + downloadResult.FilePath;
            }
            else
            {
                isDownloadingDocument = false;
                OnPropertyChanged(nameof(DownloadVisibility));
                OnPropertyChanged(nameof(DownloadProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
        }

        /// <summary>
        /// Downloads the chosen version's hierarchy without a file (third argument false) and adds
        /// the root document to the active canvas as a cluster with its name, nickname and
        /// description. When the canvas returns an instance id the import event is raised with
        /// nested revisions; otherwise no event is raised, and in both cases the flag is cleared.
        /// </summary>
        private async void ImportAsCluster()
        {
            if (resultItemHistorySelection == null || !resultItemHistorySelection.Clusterable) { return; }

            isImportingCluster = true;
            OnPropertyChanged(nameof(ImportClusterVisibility));
            OnPropertyChanged(nameof(ImportClusterProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));

            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV, false);
            if (downloadResult == null)
            {
                return;
            }
            if (downloadResult.Success && downloadResult.Hierarchy != null)
            {
                var instanceId = Helper.AddClusterToActiveCanvas(downloadResult.Hierarchy.RootDocumentNode, resultItemHistorySelection.SNV.Name, resultItemHistorySelection.NickName, descriptionMarkdown, this.logger);
                if (instanceId != null)
                {
                    // Nested revisions are deduplicated by slug and version, keeping the first of
                    // each pair; e.g. two descendants at slug a, version 2 yield a single
                    // revision.
                    var nestedRevisions = downloadResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes?.Select(dn => dn.Revision).Where(r => r != null).GroupBy(r => new { r.Slug, r.Version }).Select(g => g.FirstOrDefault()); // redundant latest versions are considered outdated for import
                    // The last argument is how many versions the chosen one trails the newest,
                    // e.g. newest 5 and chosen 3 give 2.
                    RaiseClusterImported(downloadResult.Hierarchy.RootDocumentNode.Revision, nestedRevisions, instanceId.Value, (this.resultItemHistory.Max(h => h.Version) - resultItemHistorySelection.Version));
                    NoteAtBottom = $"Successfully imported {selectedSearchResult.Name} v{resultItemHistorySelection.Version}";
                }
                isImportingCluster = false;
                OnPropertyChanged(nameof(ImportClusterVisibility));
                OnPropertyChanged(nameof(ImportClusterProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingCluster = false;
                OnPropertyChanged(nameof(ImportClusterVisibility));
                OnPropertyChanged(nameof(ImportClusterProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
        }

        /// <summary>
        /// Follows the cluster import, but downloads a file because the Hops helper takes a file
        /// path; the hierarchy still supplies the nested revisions.
        /// </summary>
        private async void ImportAsHops()
        {
            if (this.resultItemHistorySelection == null || this.resultItemHistorySelection.Hopable == false) { return; }

            this.isImportingHops = true;
            OnPropertyChanged(nameof(ImportHopsVisibility));
            OnPropertyChanged(nameof(ImportHopsProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));

            var downloadResult = await cc.DownloadHierarchy(this.selectedSearchResult.LocationIndex, this.resultItemHistorySelection.SNV, true); //Need to download a temp file for importing into Hops canvas
            if (downloadResult == null)
            {
                return;
            }
            if (downloadResult.Success && downloadResult.Hierarchy != null)
            {
                var instanceId = Helper.AddHopsToActiveCanvas(downloadResult.FilePath, this.resultItemHistorySelection.NickName, this.logger);
                if (instanceId != null)
                {
                    var nestedRevisions = downloadResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes?.Select(dn => dn.Revision).Where(r => r != null).GroupBy(r => new { r.Slug, r.Version }).Select(g => g.FirstOrDefault()); // redundant latest versions are considered outdated for import
                    this.RaiseHopsImported(downloadResult.Hierarchy.RootDocumentNode.Revision, nestedRevisions, instanceId.Value, (this.resultItemHistory.Max(h => h.Version) - this.resultItemHistorySelection.Version));
                    NoteAtBottom = $"Successfully imported {this.selectedSearchResult.Name} v{this.resultItemHistorySelection.Version}";
                }
                this.isImportingHops = false;
                OnPropertyChanged(nameof(ImportHopsVisibility));
                OnPropertyChanged(nameof(ImportHopsProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                this.isImportingHops = false;
                OnPropertyChanged(nameof(ImportHopsVisibility));
                OnPropertyChanged(nameof(ImportHopsProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
        }

        /// <summary>
        /// Encodes the root revision as JSON and passes it with the hierarchy to the snippet
        /// helper, which may return several instance ids. The canvas is refreshed whether or not
        /// anything was added, and the event is raised only when at least one id came back.
        /// </summary>
        private async void ImportAsSnippet()
        {
            if (resultItemHistorySelection == null) { return; }

            isImportingSnippet = true;
            OnPropertyChanged(nameof(ImportSnippetVisibility));
            OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));

            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV, false);
            if (downloadResult == null)
            {
                return;
            }
            if (downloadResult.Success && downloadResult.Hierarchy != null)
            {
                // No clipboard wrapper is supplied, so the helper receives null for it.
                string clipboardWrapperJson = null;
                var definitionLibrary = downloadResult.Hierarchy.RootDocumentNode.Revision.ToEncodedJsonString();
                var instanceIds = Helper.AddSnippetToActiveCanvas(downloadResult.Hierarchy, this.resultItemHistorySelection.NickName, clipboardWrapperJson, definitionLibrary, this.logger);

                Instances.ActiveCanvas.Refresh();
                if (instanceIds != null && instanceIds.Any())
                {
                    var nestedRevisions = downloadResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes?.Select(dn => dn.Revision).Where(r => r != null).GroupBy(r => new { r.Slug, r.Version }).Select(g => g.FirstOrDefault()); // redundant latest versions are considered outdated for import
                    RaiseSnippetImported(downloadResult.Hierarchy.RootDocumentNode.Revision, nestedRevisions, instanceIds);
                    NoteAtBottom = $"Successfully imported {this.selectedSearchResult.Name} v{this.resultItemHistorySelection.Version}";
                }
                isImportingSnippet = false;
                OnPropertyChanged(nameof(ImportSnippetVisibility));
                OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingSnippet = false;
                OnPropertyChanged(nameof(ImportSnippetVisibility));
                OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
        }

        /// <summary>
        /// Fetches the source code of the selected format and builds a revision describing the
        /// script: slug, name, chosen version and date, location id and content path. Its encoded
        /// JSON goes to the canvas helper, and the same revision is sent with the script event.
        /// </summary>
        private async void ImportAsScript()
        {
            if (resultItemHistorySelection == null) { return; }
            isImportingScript = true;

            OnPropertyChanged(nameof(ImportScriptVisibility));
            OnPropertyChanged(nameof(ImportScriptProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));

            var downloadResult = await cc.DownloadSourceCode(selectedSearchResult.ContentFormat, selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV);
            var location = rsm.GetLocationByIndex(this.selectedSearchResult.LocationIndex);
            var cf = this.selectedSearchResult.ContentFormat;
            // The revision and its JSON are built before the download outcome is checked.
            var scriptRevision = new Revision
            {
                Slug = selectedSearchResult.Slug,
                Name = selectedSearchResult.Name,
                Version = resultItemHistorySelection.Version,
                Date = resultItemHistorySelection.PublishedDateTimeUtc,
                Url = location.LocationId,
                RelativePath = DefinitionLibrary.Shared.Helper.RelPath_Content(selectedSearchResult.ContentFormat, selectedSearchResult.Slug, 0)
            };
            var definitionLibrary = scriptRevision.ToEncodedJsonString();

            // Import proceeds only with non-empty source code; otherwise the flag is cleared and
            // nothing is added.
            if (downloadResult.Success && !string.IsNullOrEmpty(downloadResult.SourceCode))
            {
                //Add script to active canvas
                var instanceId = Helper.AddScriptToActiveCanvas(cf, downloadResult.SourceCode, this.resultItemHistorySelection.NickName, this.descriptionMarkdown, definitionLibrary, this.logger);

                if (instanceId != null)
                {
                    RaiseScriptImported(scriptRevision, instanceId.Value, (this.resultItemHistory.Max(h => h.Version) - this.resultItemHistorySelection.Version));
                    NoteAtBottom = $"Successfully imported {this.selectedSearchResult.Name} v{this.resultItemHistorySelection.Version}";
                }
                isImportingScript = false;
                OnPropertyChanged(nameof(ImportScriptVisibility));
                OnPropertyChanged(nameof(ImportScriptProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingScript = false;
                OnPropertyChanged(nameof(ImportScriptVisibility));
                OnPropertyChanged(nameof(ImportScriptProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
        }

        /// <summary>
        /// Rebuilds both the chosen list and the pick list through ResetNestedNames, restoring the
        /// full sorted pick list; does nothing before Load has created the list.
        /// </summary>
        private void ClearAllNestedNames()
        {
            if (NestedNames != null)
            {
                ResetNestedNames();
                OnPropertyChanged(nameof(NestedNames));
                OnPropertyChanged(nameof(EnableClearNestedNames));
                UpdateSearch();
            }
        }

        /// <summary>
        /// Same as ClearAllNestedNames for tags.
        /// </summary>
        private void ClearAllTags()
        {
            if (Tags != null)
            {
                ResetTags();
                OnPropertyChanged(nameof(Tags));
                OnPropertyChanged(nameof(EnableClearTags));
                UpdateSearch();
            }
        }

        /// <summary>
        /// Same acceptance rules as AddTag, except that the plug-in text must match an index key
        /// exactly, including case and version.
        /// </summary>
        private void AddPlugin()
        {
            if (string.IsNullOrEmpty(currentPlugin) || currentPlugin.Length < 2 || currentPlugin.StartsWith("(") || (Plugins != null && Plugins.Contains(currentPlugin))) { return; }
            if (!mdIndicesByPlugins.ContainsKey(currentPlugin)) { return; }

            Plugins.Add(currentPlugin);

            if (RepoPlugins != null && RepoPlugins.Contains(currentPlugin))
            {
                RepoPlugins.Remove(currentPlugin);
            }
            CurrentPlugin = RepoPlugins.First();
            OnPropertyChanged(nameof(Plugins));
            OnPropertyChanged(nameof(RepoPlugins));
            OnPropertyChanged(nameof(EnableClearPlugins));
            UpdateSearch();
        }

        /// <summary>
        /// Same as RemoveTag for plug-ins.
        /// </summary>
        private void RemovePlugin(string plugin)
        {
            Plugins.Remove(plugin);

            if (!repoPlugins.Contains(plugin))
            {
                repoPlugins.Add(plugin);
                RepoPlugins = new ObservableCollection<string>(repoPlugins.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(Plugins));
            OnPropertyChanged(nameof(RepoPlugins));
            OnPropertyChanged(nameof(EnableClearPlugins));
            UpdateSearch();
        }

        /// <summary>
        /// Same as ClearAllNestedNames for plug-ins.
        /// </summary>
        private void ClearAllPlugins()
        {
            if (Plugins != null)
            {
                ResetPlugins();
                OnPropertyChanged(nameof(Plugins));
                OnPropertyChanged(nameof(EnableClearPlugins));
                UpdateSearch();
            }
        }

        /// <summary>
        /// Expand and collapse only flip the flag and re-notify the paired visibilities.
        /// </summary>
        private void ExpandCriteria()
        {
            this.expanded = true;
            OnPropertyChanged(nameof(ExpandCriteriaVisibility));
            OnPropertyChanged(nameof(CollapseCriteriaVisibility));
        }

        private void CollapseCriteria()
        {
            this.expanded = false;
            OnPropertyChanged(nameof(ExpandCriteriaVisibility));
            OnPropertyChanged(nameof(CollapseCriteriaVisibility));
        }

        /// <summary>
        /// Resolves the URL again from the selection's location when clicked and opens nothing when
        /// it is empty; a selection must exist.
        /// </summary>
        private void ViewInBrowser()
        {
            int conIndex = this.selectedSearchResult.LocationIndex;
            var viewInBrowserUrl = this.rsm.GetLocationByIndex(conIndex).GetDescriptionViewInBrowserUrl(this.selectedSearchResult.Slug);
            if (!string.IsNullOrEmpty(viewInBrowserUrl))
            {
                Extensions.OpenInBrowser(viewInBrowserUrl);
            }
        }

        /// <summary>
        /// Clicking the current column flips the direction; a new column starts ascending. Every
        /// header is re-notified afterwards because the arrow may move from one column to another.
        /// </summary>
        public void ToggleColumnSort(string sortBy)
        {
            if (this._currentSortColumn == sortBy)
            {
                this._isSortAscending = !this._isSortAscending;
            }
            else
            {
                this._currentSortColumn = sortBy;
                this._isSortAscending = true;
            }

            this.SortResults();

            // Refresh header texts with new sort indicators
            OnPropertyChanged(nameof(this.NameHeaderText));
            OnPropertyChanged(nameof(this.LanguageHeaderText));
            OnPropertyChanged(nameof(this.VersionsHeaderText));
            OnPropertyChanged(nameof(this.LocationHeaderText));
            OnPropertyChanged(nameof(this.PlatformHeaderText));
            OnPropertyChanged(nameof(this.DateHeaderText));
            OnPropertyChanged(nameof(this.AuthorMaintainerHeaderText));
            OnPropertyChanged(nameof(this.TagsHeaderText));
            OnPropertyChanged(nameof(this.PluginsHeaderText));
            OnPropertyChanged(nameof(this.OwnerHeaderText));
        }

        /// <summary>
        /// Finds the sort key by reflection and logs and stops when the column name is not a
        /// property. Tags and Plugins are ordered by their lists with MultiLevelComparer, dates by
        /// the DateTime value, and other columns by the property value when it is IComparable or
        /// else its string form.
        /// </summary>
        public void SortResults()
        {
            var sortProperty = typeof(SearchResultViewModel).GetProperty(this._currentSortColumn);
            if (sortProperty == null)
            {
                this.logger?.Log("Property does not exist on SearchResultViewModel", "Property", this._currentSortColumn);
                return;
            }
            if (this.SearchResults != null && this.SearchResults.Any())
            {
                if (this._currentSortColumn == nameof(SearchResultViewModel.Tags) || this._currentSortColumn == nameof(SearchResultViewModel.Plugins))
                {
                    Func<SearchResultViewModel, IEnumerable<string>> enumerator = this._currentSortColumn == nameof(SearchResultViewModel.Tags) ? (Func<SearchResultViewModel, IEnumerable<string>>)(sr => sr.Tags) : sr => sr.Plugins;
                    this.SearchResults = this._isSortAscending
                    ? this.SearchResults.OrderBy(sr => enumerator(sr), new MultiLevelComparer()).ToList()
                    : this.SearchResults.OrderByDescending(sr => enumerator(sr), new MultiLevelComparer()).ToList();
                }

                // For Tags this second ordering replaces the list ordering above with the joined
                // text, e.g. tags a and b sort as "a, b".
                if (this._currentSortColumn == nameof(SearchResultViewModel.Tags))
                {
                    this.SearchResults = this._isSortAscending
                    ? this.SearchResults.OrderBy(sr => string.Join(", ", sr.Tags)).ToList()
                    : this.SearchResults.OrderByDescending(sr => string.Join(", ", sr.Tags)).ToList();
                }
                else if (this._currentSortColumn == nameof(SearchResultViewModel.LatestPublishDate))
                {
                    // Special handling for DateTime objects
                    this.SearchResults = this._isSortAscending
                        ? this.SearchResults.OrderBy(sr => sr.LatestPublishDateTime).ToList()
                        : this.SearchResults.OrderByDescending(sr => sr.LatestPublishDateTime).ToList();
                }
                else
                {
                    // Null property values become null keys, which the default comparer orders
                    // before all others when ascending.
                    this.SearchResults = this._isSortAscending
                        ? this.SearchResults.OrderBy(sr => sortProperty.GetValue(sr) as IComparable ?? sortProperty.GetValue(sr)?.ToString()).ToList()
                        : this.SearchResults.OrderByDescending(sr => sortProperty.GetValue(sr) as IComparable ?? sortProperty.GetValue(sr)?.ToString()).ToList();
                }

                // Notifies again even though the SearchResults setter already raised the same
                // notice.
                OnPropertyChanged(nameof(this.SearchResults));
            }
        }

        /// <summary>
        /// Returns the label, or the key when no label is given, plus ▼ or ▲ for the active sort
        /// column; e.g. sorting Date descending turns DateHeaderText into "Date ▼". The key is
        /// compared with Eq.
        /// </summary>
        private string GenerateHeaderText(string columnName, string baseContent = null)
        {
            if (!this._currentSortColumn.Eq(columnName)) return baseContent ?? columnName;
            if (!this._isSortAscending) return $"{baseContent ?? columnName} ▼";
            return $"{baseContent ?? columnName} ▲";
        }
    }
}
