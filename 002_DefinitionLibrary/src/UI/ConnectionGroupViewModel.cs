/*
 * Shows one group of storage locations that share a single authentication context in the library's
 * connection settings UI. The constructor loads the context's locations from the storage manager
 * and wires each command to a private handler. Handlers that need a dialog do not open one. They
 * raise an internal event that carries the context, and adding or removing then goes through
 * AddNewConnections or RemoveConnection, which write to the manager and rebuild Locations from it.
 * The visibility and text properties are computed from the context state plus isCollapsed and
 * showClientId, so any handler that changes one of these re-raises notifications for the
 * properties that depend on it.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Eto.Forms;
using Rhino.Commands;
using System;

namespace DefinitionLibrary.UI
{
    public class ConnectionGroupViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised by the command handlers so a subscriber can open the matching window. Each is
        /// invoked with ?., so nothing happens when no handler is attached.
        /// </summary>
        internal event EventHandler<AddNewUrlWindowArgs> OnAddNewLocation;
        internal event EventHandler<DiscoverLocationsWindowArgs> OnDiscoverLocations;
        internal event EventHandler<RemoveLocationWindowArgs> OnRemoveLocation;
        internal event EventHandler<AuthenticateWindowArgs> OnAuthenticate;

        private IRemoteStorageLocation selectedLocation;
        private string locationLabel;
        private bool isCollapsed;
        /// <summary>
        /// Set once in the constructor. It is false only for file-system contexts, and true for
        /// every other context type.
        /// </summary>
        private bool showClientId;

        private IRemoteStorageManager rsm;

        private IAuthenticationContext authContext;
        /// <summary>
        /// Invoked only from RemoveGroup after the user answers Yes. It receives both this view
        /// model and its context.
        /// </summary>
        private Action<ConnectionGroupViewModel, IAuthenticationContext> removeGroupCallback;
        /// <summary>
        /// Reads the context without a null check, so it needs a non-null authContext.
        /// </summary>
        public string GroupType => authContext.AuthenticationContextType;
        public string ClientId => authContext?.ClientId;
        /// <summary>
        /// Shows "(Default)" when clientIdMatchesDefault holds. Otherwise it shows the raw client
        /// ID, which is null when there is no context.
        /// </summary>
        public string DisplayClientId => clientIdMatchesDefault ? "(Default)" : authContext?.ClientId;
        public string Login => authContext?.UserInfo.Login;
        public IRemoteStorageLocation SelectedLocation
        {
            get => selectedLocation;
            set
            {
                if (selectedLocation != value)
                {
                    selectedLocation = value;
                    OnPropertyChanged(nameof(SelectedLocation));
                }

                // Raised on every assignment, even when the value is unchanged, so the enabled
                // state of the remove action is refreshed each time.
                OnPropertyChanged(nameof(RemoveLocationEnabled));
            }
        }

        public bool RemoveLocationEnabled
        {
            get
            {
                return selectedLocation != null;
            }
        }

        public bool AddNewLocationEnabled
        {
            get
            {
                if (authContext == null)
                {
                    return false;
                }

                // File-system groups can always add locations. Other groups can add only once
                // their context reports Authenticated. With no context the answer is false.
                return
                    authContext.AuthenticationContextType.Eq(FileSystemAuthenticationContext.ContextType) ||
                    authContext.State == AuthState.Authenticated;
            }
        }

        public string LocationLabel
        {
            get { return locationLabel; }
            set
            {
                locationLabel = value;
                // Each assignment is stored through the manager at once, with no change check and
                // no property notification.
                rsm.SetLabel(authContext, locationLabel);
            }
        }

        public bool ClientIdEnabled => !clientIdMatchesDefault;
        private bool clientIdMatchesDefault
        {
            get
            {
                // The null propagation makes a missing context or client ID give false. Example:
                // ClientId "abc" compared by Eq with default "abc" gives true, so DisplayClientId
                // shows "(Default)" and ClientIdEnabled is false.
                return authContext?.ClientId?.Eq(authContext?.DefaultClientId) ?? false;
            }
        }
        public string AuthenticationStatusText
        {
            get
            {
                // UIHelper builds the text from the state and login. The fixed "Not authenticated"
                // text is used only when there is no context.
                return authContext != null ?
                    UIHelper.AuthenticationStatusText(authContext.State, authContext?.UserInfo?.Login) :
                    "Not authenticated";
            }
        }

        /// <summary>
        /// Any state other than Authenticated shows "Authenticate".
        /// </summary>
        public string AuthenticationButtonText => authContext.State != AuthState.Authenticated ? "Authenticate" : "Reset";

        // UI visibility helper properties
        public string CollapseExpandText => isCollapsed ? "Expand +" : "Collapse -";
        public string ResourceName => "Locations";

        // UI visibility helpers
        public Visibility ClientIdVisibility => showClientId && !isCollapsed ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NotClientIdVisibility => !showClientId && !isCollapsed ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Shown only for groups with a client ID, while expanded, and while not yet authenticated.
        /// </summary>
        public Visibility AuthenticateButtonVisibility => (!showClientId || isCollapsed || authContext.State == AuthState.Authenticated) ?
            Visibility.Collapsed :
            Visibility.Visible;
        /// <summary>
        /// Shown for client-ID groups whenever the authenticate button is hidden. That includes the
        /// authenticated state and the collapsed state.
        /// </summary>
        public Visibility ResetAuthButtonVisibility => AuthenticateButtonVisibility != Visibility.Visible && showClientId ?
            Visibility.Visible :
            Visibility.Collapsed;
        /// <summary>
        /// Depends on the collapsed flag, which is why CollapseExpandGroup re-raises it.
        /// </summary>
        public Visibility DiscoverVisibility => authContext.HasDiscoverableLocations && !isCollapsed ? Visibility.Visible : Visibility.Collapsed;
        public Visibility GeneralVisibility => isCollapsed ? Visibility.Collapsed : Visibility.Visible;
        public string LocationsSummaryText
        {
            get
            {
                // Examples: a null or empty collection gives "0 locations", one item gives "1
                // location", and three items give "3 locations".
                return $"{Locations?.Count ?? 0} location{((Locations?.Count ?? 0) == 1 ? "" : "s")}";
            }
        }

        public bool IsAuthenticated => authContext.State == AuthState.Authenticated;

        // Commands
        public ICommand AuthenticateCommand { get; }
        public ICommand ResetAuthCommand { get; }
        public ICommand DiscoverCommand { get; }
        public ICommand AddNewLocationCommand { get; }
        public ICommand RemoveConnectionCommand { get; }
        public ICommand RemoveLocationCommand { get; }
        public ICommand CollapseExpandGroupCommand { get; }

        /// <summary>
        /// True only when the context type string matches the file-system type through Eq.
        /// </summary>
        internal bool MultipleAllowed => authContext.AuthenticationContextType.Eq(FileSystemAuthenticationContext.ContextType);

        /// <summary>
        /// After a change the collection is replaced rather than edited, so views pick up changes
        /// from the Locations notification.
        /// </summary>
        public ObservableCollection<IRemoteStorageLocation> Locations { get; set; } = new ObservableCollection<IRemoteStorageLocation>();

        public ConnectionGroupViewModel(IRemoteStorageManager rsm, IAuthenticationContext ac, Action<ConnectionGroupViewModel, IAuthenticationContext> removeGroupCallback, string locationLabel = null)
        {
            this.rsm = rsm;
            this.authContext = ac;
            this.removeGroupCallback = removeGroupCallback;
            this.locationLabel = locationLabel;

            AuthenticateCommand = new RelayCommand(Authenticate);
            ResetAuthCommand = new RelayCommand(ResetAuth);
            DiscoverCommand = new RelayCommand(DiscoverConnections);
            AddNewLocationCommand = new RelayCommand(AddNewConnection);
            RemoveConnectionCommand = new RelayCommand(RemoveGroup);
            RemoveLocationCommand = new RelayCommand(RemoveLocation);
            CollapseExpandGroupCommand = new RelayCommand(CollapseExpandGroup);

            // Decided by the runtime type of the context. Only FileSystemAuthenticationContext
            // hides the client ID UI.
            showClientId = !(ac is FileSystemAuthenticationContext);

            var connections = rsm.GetRemoteStorageLocations(ac);
            // When the manager returns null, the empty collection from the initializer stays in
            // place.
            if (connections != null)
            {
                Locations = new ObservableCollection<IRemoteStorageLocation>(connections);
            }

            OnPropertyChanged(nameof(LocationLabel));
            OnPropertyChanged(nameof(ClientIdVisibility));
            OnPropertyChanged(nameof(NotClientIdVisibility));
            OnPropertyChanged(nameof(DiscoverVisibility));
            OnPropertyChanged(nameof(RemoveLocationEnabled));
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
        }

        private void CollapseExpandGroup()
        {
            // Flips the state, then re-raises the three properties whose values depend on
            // isCollapsed.
            isCollapsed = !isCollapsed;
            OnPropertyChanged(nameof(GeneralVisibility));
            OnPropertyChanged(nameof(CollapseExpandText));
            OnPropertyChanged(nameof(DiscoverVisibility));
        }

        private void Authenticate()
        {
            // Clears any existing authentication before raising the event. The event carries the
            // context and its current locations.
            authContext.ResetAuth();
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(authContext, rsm.GetRemoteStorageLocations(authContext), null));
            // These notifications run after the event returns, so they reflect any state change a
            // subscriber made during the call.
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(AddNewLocationEnabled));
        }

        private void ResetAuth()
        {
            // Follows the same steps as Authenticate: reset, raise OnAuthenticate, then refresh. A
            // reset therefore leads straight into a new sign-in request.
            authContext.ResetAuth();
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(authContext, rsm.GetRemoteStorageLocations(authContext), null));
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(AddNewLocationEnabled));
        }

        private void DiscoverConnections()
        {
            // The prompt label and tooltip depend on the context kind. Any context that is neither
            // GitHub nor Microsoft Graph keeps "URL" with no tooltip.
            var urlDescriptor = "URL";
            string toolTip = null;
            if (authContext is IGitHubAuthenticationContext)
            {
                urlDescriptor = "GitHub repository URL";
            }
            else if (authContext is IMicrosoftGraphAuthenticationContext)
            {
                urlDescriptor = "URL";
                toolTip = "Shared folder (OneDrive) or document library (SharePoint)";
            }

            // Passes the LocationId of every location already in this group, so the receiver can
            // tell which locations are present.
            OnDiscoverLocations?.Invoke(this, new DiscoverLocationsWindowArgs(authContext, urlDescriptor, toolTip, Locations.Select(c => c.LocationId).ToList()));
        }

        private void AddNewConnection()
        {
            var urlDescriptor = "URL";
            string toolTip = null;
            if (authContext is IGitHubAuthenticationContext)
            {
                urlDescriptor = "GitHub repository URL";
            }
            else if (authContext is IMicrosoftGraphAuthenticationContext)
            {
                urlDescriptor = "URL";
                // For Microsoft Graph contexts the tooltip lists the accepted SharePoint and
                // OneDrive URL shapes.
                toolTip =
                    "The URLs can either be SharePoint site URLs like https://__.sharepoint.com/sites/__/__ "
                    + "or OneDrive (business) share URLs like https://__-my.sharepoint.com/:f:/g/personal/__/__?e=__ " +
                    "or OneDrive (personal) share URLs like  https://onedrive.live.com/cid=__&id=__ or https://1drv.ms/f/s!__?e=__";
            }
            else if (authContext is FileSystemAuthenticationContext)
            {
                // Only this method maps file-system contexts to a path descriptor.
                // DiscoverConnections leaves them as "URL".
                urlDescriptor = "local/network path";
            }

            OnAddNewLocation?.Invoke(this, new AddNewUrlWindowArgs(authContext, urlDescriptor, toolTip));
        }

        internal void AddNewConnections(params IRemoteStorageLocation[] newConnections)
        {
            // A null array returns before the manager is touched, and no notification is raised.
            if (newConnections == null)
            {
                return;
            }

            rsm.Add(authContext, newConnections);

            // The list is rebuilt from the manager instead of appending newConnections, so it
            // shows exactly what the manager holds after the add.
            Locations = new ObservableCollection<IRemoteStorageLocation>(
               rsm.GetRemoteStorageLocations(authContext));
            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(LocationsSummaryText));
        }

        private void RemoveGroup()
        {
            // When the label is null or empty, the message falls back to the client ID. Example:
            // label "" and client ID "abc" give "the group with Client ID of abc".
            var locationLabelText = string.IsNullOrEmpty(locationLabel) ?
                "the group with Client ID of " + authContext.ClientId :
                "'" + locationLabel + "'";

            if (System.Windows.MessageBox.Show(
                $"This will remove all the connections in " + locationLabelText + " from the library.\n\n" +
                    $"This will not affect any logic but a (no connection) label will be displayed above any affected clusters or Hops components.\n\n" +
                    $"Are you sure you want to proceed?", "Remove Definition", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The callback runs only when the user chooses Yes. This method does not change
                // Locations.
                removeGroupCallback?.Invoke(this, authContext);
            }
        }

        internal void RemoveConnection(IRemoteStorageLocation location)
        {
            // The manager removes the single location, then the list is reloaded from it.
            rsm.RemoveLocation(authContext, new[] { location });

            var connections = rsm.GetRemoteStorageLocations(authContext);
            // When the reload returns null, the previous collection stays, but both notifications
            // are still raised.
            if (connections != null)
            {
                Locations = new ObservableCollection<IRemoteStorageLocation>(connections);
            }

            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(LocationsSummaryText));
        }

        private void RemoveLocation()
        {
            // Only raises the event with the current selection, which may be null.
            // RemoveConnection does the removal through the manager.
            OnRemoveLocation?.Invoke(this, new RemoveLocationWindowArgs
            {
                Location = selectedLocation
            });
        }
    }
}
