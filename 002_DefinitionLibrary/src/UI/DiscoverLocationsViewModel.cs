/*
 * Backs a dialog that lists storage locations discovered for one authentication context and lets
 * the user pick which to add. Load runs the context's discovery on a worker task and drops any
 * result whose URL matches one from getCurrentUrlsFn. It fills DiscoveredLocations with the rest
 * and reports progress through DiscoveryStatusStr. Confirm turns each selected entry into a
 * storage location through locationFactoryFn, probes its access, and raises OnConfirm only when
 * none of them is inaccessible. Cancel only raises OnCancel.
 */
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class DiscoverLocationsViewModel : BaseViewModel
    {
        /// <summary>
        /// Receives the list built by Confirm, which is null when every factory call returned null.
        /// </summary>
        public event Action<List<IRemoteStorageLocation>> OnConfirm;
        public event Action OnCancel;
        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        private ObservableCollection<IDiscoveredLocation> discoveredLocations;
        public ObservableCollection<IDiscoveredLocation> DiscoveredLocations
        {
            get => discoveredLocations;
            set
            {
                if (discoveredLocations != value)
                {
                    discoveredLocations = value;
                    OnPropertyChanged("DiscoveredLocations");
                }
            }
        }

        private IList<IDiscoveredLocation> selectedLocations = new List<IDiscoveredLocation>();
        public IList<IDiscoveredLocation> SelectedLocations
        {
            get => selectedLocations;
            // Replacing the instance raises notifications for SelectedLocations and
            // HasSelectedItems. Adding to or clearing the existing list raises neither.
            set
            {
                if (selectedLocations != value)
                {
                    selectedLocations = value;
                    OnPropertyChanged("SelectedLocations");
                    OnPropertyChanged("HasSelectedItems");
                }
            }
        }

        private string uriDescriptor;
        private IAuthenticationContext authContext;
        /// <summary>
        /// Called by Confirm with the context, the discovered URL and true. It may return null.
        /// </summary>
        private Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn;
        private bool hasSelectedItems;
        private string discoveryStatusStr;
        private string uriToolTip;

        // Adapted from https://stackoverflow.com/questions/3812274/select-all-and-deselect-all-items-in-listview
        public bool HasSelectedItems
        {
            get => hasSelectedItems;
            set
            {
                if (hasSelectedItems != value)
                {
                    hasSelectedItems = value;
                    this.OnPropertyChanged("HasSelectedItems");
                }
            }
        }

        /// <summary>
        /// Example: uriDescriptor "URL" gives "URL locations found:".
        /// </summary>
        public string FoundHeadingStr => uriDescriptor + " locations found:";
        public string DiscoveryStatusStr
        {
            get => discoveryStatusStr;
            set
            {
                discoveryStatusStr = value;
                OnPropertyChanged(nameof(DiscoveryStatusStr));
            }
        }
        public string UriToolTip => uriToolTip;
        private Func<List<string>> getCurrentUrlsFn;

        /// <summary>
        /// Leaves authContext null, so Load returns at once. The commands and DiscoveredLocations
        /// stay null.
        /// </summary>
        public DiscoverLocationsViewModel()
        {
        }

        public DiscoverLocationsViewModel(IAuthenticationContext authContext, Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn, string uriDescriptor, string uriToolTip, Func<List<string>> getCurrentUrlsFn, IFileLogger logger)
        {
            this.uriDescriptor = uriDescriptor;
            this.authContext = authContext;
            this.locationFactoryFn = locationFactoryFn;
            this.uriToolTip = uriToolTip;
            this.getCurrentUrlsFn = getCurrentUrlsFn;

            this.discoveredLocations = new ObservableCollection<IDiscoveredLocation>();
            this.selectedLocations = new ObservableCollection<IDiscoveredLocation>();

            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(Cancel);
        }

        internal async Task Load()
        {
            // Without a context, the status text and list are left unchanged.
            if (authContext == null)
            {
                return;
            }

            DiscoveryStatusStr = "Discovering ...";
            // Discovery starts on a thread-pool task before the list is cleared, so clearing does
            // not wait for it.
            Task<List<IDiscoveredLocation>> getDiscoverLocations = Task.Run(async () =>
            {
                return await authContext.DiscoverLocations();
            });

            DiscoveredLocations.Clear();

            // Awaiting from the UI thread resumes there, so the collection edits below run on the
            // same thread as the bound view.
            var res = await getDiscoverLocations;
            if (res == null || res.Count == 0)
            {
                DiscoveryStatusStr = "Could not find any new available connections";
            }
            else
            {
                var curUrls = getCurrentUrlsFn();

                // A result is dropped when its URL equals any current URL according to
                // UrlComparer.AreUrlsEqual. Example: five found with two already present gives
                // "Found 3 new available locations" and three rows.
                var unusedDiscoveredLocations = res.Where(ndl => !curUrls.Any(cu => UrlComparer.AreUrlsEqual(ndl.Url, cu))).ToList();

                if (unusedDiscoveredLocations == null || unusedDiscoveredLocations.Count == 0)
                {
                    DiscoveryStatusStr = "Could not find any new available unused locations";
                }
                else
                {
                    DiscoveryStatusStr = $"Found {unusedDiscoveredLocations.Count} new available locations";
                }

                if (unusedDiscoveredLocations != null && unusedDiscoveredLocations.Count > 0)
                {
                    DiscoveryStatusStr = $"Found {unusedDiscoveredLocations.Count} new available locations";
                    foreach (var loc in unusedDiscoveredLocations)
                    {
                        DiscoveredLocations.Add(loc);
                    }
                }
            }

            OnPropertyChanged("DiscoveryStatusStr");
        }

        private async void Confirm()
        {
            List<IRemoteStorageLocation> retStorageLocations = null;
            // With no selection, Confirm does nothing and the dialog stays open.
            if (selectedLocations != null && selectedLocations.Count() > 0)
            {
                DiscoveryStatusStr = "Preparing location ...";
                // take a copy of the discovered locations so they can be mutated without causing collection modified exception
                var discoveredLocationsCopy = selectedLocations.Where(sc => sc != null).ToList();
                HasSelectedItems = false;

                List<IRemoteStorageLocation> inaccessible = new List<IRemoteStorageLocation>();


                foreach (var loc in discoveredLocationsCopy)
                {
                    // Entries for which the factory returns null are skipped. They count as
                    // neither added nor inaccessible.
                    var newStorageLocation = locationFactoryFn(this.authContext, loc.Url, true);

                    if (newStorageLocation != null)
                    {
                        // populate the read/write status for OneDrive/SharePoint
                        if (newStorageLocation.StorageAccessType == StorageAccessType.Untested)
                        {
                            // Only locations still marked Untested are probed. A location that is
                            // still Untested after the probe is treated as inaccessible, like
                            // Inaccessible.
                            await newStorageLocation.GetConnectionInfoForCurrentUser();
                        }

                        if (newStorageLocation.StorageAccessType != StorageAccessType.Untested 
                            && newStorageLocation.StorageAccessType != StorageAccessType.Inaccessible)
                        {
                            if (retStorageLocations == null)
                            {
                                retStorageLocations = new List<IRemoteStorageLocation>();
                            }
                            retStorageLocations.Add(newStorageLocation);
                        }
                        else
                        {
                            inaccessible.Add(newStorageLocation);
                        }
                    }

                }

                // Any inaccessible entry blocks the whole confirm. Example: two bad entries
                // labelled A and B give "A, B were found to be inaccessible...". OnConfirm is not
                // raised, and the accessible locations built in this pass are discarded.
                if (inaccessible.Any())
                {
                    DiscoveryStatusStr = string.Join(", ", inaccessible.Select(l => l.Label)) + " " + (inaccessible.Count == 1 ? "was" : "were") + " found to be inaccessible. Please de-select and try again";
                    return;
                }
                else
                {
                    DiscoveryStatusStr = "Preparation complete. Closing ...";
                    OnConfirm?.Invoke(retStorageLocations);
                }
            }
        }

        private void Cancel()
        {
            OnCancel?.Invoke();
        }
    }
}
