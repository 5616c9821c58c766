/*
 * Drives a dialog that creates one authentication context. The user picks a context type and
 * chooses the default or a custom profile. For every type except the file system, the user then
 * authenticates before confirming. SelectedType decides which inputs are visible, and the paired
 * IsDefaultChecked and IsCustomChecked setters keep the two profile options opposite and drop any
 * authenticated context when the choice changes. Authenticate builds the context through the
 * injected factory and raises OnAuthenticate so the hosting window can show a sign-in dialog.
 * CanAuthenticate and CanConfirm are computed on read, so each step that changes their inputs
 * raises notifications for them.
 */
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;

using Eto.Forms;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class AddAuthContextViewModel : BaseViewModel
    {
        private static string contextTypeMicrosoftGraph = "SharePoint or OneDrive";
        private static string contextTypeGitHub = "GitHub";
        private static string contextTypeFileSystem = "File System (local or network)";

        /// <summary>
        /// Maps each entry shown in ContextTypes to the type key passed as the first factory
        /// argument; Authenticate returns early for any selection not found here.
        /// </summary>
        private static Dictionary<string, string> ContextTypeByListValue = new Dictionary<string, string>()
        {
            { contextTypeMicrosoftGraph, MicrosoftGraphAuthenticationContextMultiTenantPersonal.ContextType },
            { contextTypeGitHub, GitHubAuthenticationContext.ContextType },
            { contextTypeFileSystem, FileSystemAuthenticationContext.ContextType }
        };

        /// <summary>
        /// Called as (context type key, client ID, tenant ID, fourth argument); both calls in this
        /// class pass null as the fourth argument.
        /// </summary>
        private Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn;

        private string selectedType;
        private bool isDefaultEnabled = false;
        private string connectionLabel;
        private string clientId;
        private string tenantId;
        private List<Tuple<string, string>> existingClientInfo;
        private bool isDefaultChecked = false;
        private bool isCustomChecked = false;

        private readonly IFileLogger logger;

        public IAuthenticationContext NewContext { get; private set; }

        internal event Action<IAuthenticationContext> OnConfirm;

        internal event Action OnCancel;

        internal event EventHandler<AuthenticateWindowArgs> OnAuthenticate;

        /// <summary>
        /// The file-system entry is appended only when the constructor asks for it, so the list
        /// holds two or three entries.
        /// </summary>
        public ObservableCollection<string> ContextTypes { get; } = new ObservableCollection<string>()
        {
            contextTypeMicrosoftGraph,
            contextTypeGitHub
        };

        public AddAuthContextViewModel()
        {
        }

        /// <summary>
        /// Starts with the client ID, tenant ID and profile option inputs collapsed until a type is
        /// selected, and raises notifications so bindings read these initial values.
        /// </summary>
        public AddAuthContextViewModel(bool showFileSystem, Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn, List<Tuple<string, string>> existingClientInfo, IFileLogger logger)
        {
            this.logger = logger;
            this.authContextFactoryFn = authContextFactoryFn;
            this.existingClientInfo = existingClientInfo;
            if (showFileSystem)
            {
                this.ContextTypes.Add(contextTypeFileSystem);
            }

            AuthenticateCommand = new RelayCommand(Authenticate);
            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(Cancel);
            ClientIdVisibility = Visibility.Collapsed;
            TenantIdVisibility = Visibility.Collapsed;
            ProfileOptionsVisibility = Visibility.Collapsed;
            OnPropertyChanged(nameof(ClientIdVisibility));
            OnPropertyChanged(nameof(TenantIdVisibility));
            OnPropertyChanged(nameof(ProfileOptionsVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(CanAuthenticate));
            OnPropertyChanged(nameof(CanConfirm));
        }

        public ICommand AuthenticateCommand { get; }

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public string SelectedType
        {
            get => this.selectedType;
            set
            {
                if (this.selectedType != value)
                {
                    this.selectedType = value;
                    this.IsDefaultEnabled = true;
                    // Choosing a type checks Default when no client ID has been entered. Going
                    // through the IsDefaultChecked setter also updates IsCustomChecked and resets
                    // any authenticated context when the option flips.
                    this.IsDefaultChecked = string.IsNullOrEmpty(this.clientId);
                    this.DefaultToolTip = this.selectedType.Eq(contextTypeGitHub) ? $"Default profile available for everyone to use but not suitable for repositories in most GitHub organizations" : $"Default profile available for everyone to use";
                    // Client ID is hidden for the file system and for an empty selection. Because
                    // CanAuthenticate requires this input to be visible, a file-system selection
                    // never authenticates and is confirmed directly instead.
                    this.ClientIdVisibility = this.SelectedType.Eq(AddAuthContextViewModel.contextTypeFileSystem) || string.IsNullOrEmpty(this.SelectedType) ? Visibility.Collapsed : Visibility.Visible;
                    // Tenant ID applies only to the SharePoint or OneDrive entry.
                    this.TenantIdVisibility = this.SelectedType.Eq(AddAuthContextViewModel.contextTypeMicrosoftGraph) ? Visibility.Visible : Visibility.Collapsed;
                    this.ProfileOptionsVisibility = this.SelectedType.Eq(AddAuthContextViewModel.contextTypeFileSystem) ? Visibility.Collapsed : Visibility.Visible;

                    OnPropertyChanged(nameof(ClientIdVisibility));
                    OnPropertyChanged(nameof(TenantIdVisibility));
                    OnPropertyChanged(nameof(CanAuthenticate));
                    OnPropertyChanged(nameof(CanConfirm));
                    OnPropertyChanged(nameof(IsDefaultChecked));
                    OnPropertyChanged(nameof(IsCustomChecked));
                    OnPropertyChanged(nameof(DefaultStr));
                    OnPropertyChanged(nameof(CustomStr));
                    OnPropertyChanged(nameof(ClientIdVisibility));
                    OnPropertyChanged(nameof(TenantIdVisibility));
                    OnPropertyChanged(nameof(ProfileOptionsVisibility));
                    OnPropertyChanged(nameof(IsClientIdTenantIdEnabled));
                    OnPropertyChanged(nameof(DefaultToolTip));
                }
            }
        }

        /// <summary>
        /// The client and tenant ID boxes are editable only under the custom profile.
        /// </summary>
        public bool IsClientIdTenantIdEnabled
        {
            get => IsCustomChecked;
        }

        public bool IsDefaultEnabled
        {
            get => this.isDefaultEnabled;
            set
            {
                this.isDefaultEnabled = value;
                OnPropertyChanged(nameof(IsDefaultEnabled));
            }
        }

        public string ConnectionLabel
        {
            get => connectionLabel;
            set
            {
                this.connectionLabel = value;
            }
        }

        public string ClientId
        {
            get => this.clientId;
            set
            {
                if (this.clientId != value)
                {
                    this.clientId = value;
                    OnPropertyChanged(nameof(ClientId));
                    OnPropertyChanged(nameof(CanAuthenticate));
                }
            }
        }

        public string TenantId
        {
            get => this.tenantId;
            set
            {
                if (this.tenantId != value)
                {
                    this.tenantId = value;
                    OnPropertyChanged(nameof(TenantId));
                    OnPropertyChanged(nameof(CanAuthenticate));
                }
            }
        }

        public Visibility ClientIdVisibility { get; private set; }

        public Visibility TenantIdVisibility { get; private set; }

        public Visibility ProfileOptionsVisibility { get; private set; }

        /// <summary>
        /// File-system contexts are confirmed without authenticating. Other types need the context
        /// from Authenticate to be in AuthState.Authenticated, and that state is re-read after
        /// OnAuthenticate returns.
        /// </summary>
        public bool CanConfirm => this.selectedType.Eq(contextTypeFileSystem) ||
                                        (NewContext != null && NewContext.State == AuthState.Authenticated);

        /// <summary>
        /// True only when there is a client ID or the default profile, no context is already
        /// authenticated, and the client ID input is visible. Example: GitHub with Default checked
        /// and no context gives true; once authentication succeeds it turns false until the profile
        /// option changes and drops the context.
        /// </summary>
        public bool CanAuthenticate =>
                                    (!string.IsNullOrWhiteSpace(ClientId) || isDefaultChecked) &&
                                    (NewContext == null || (NewContext != null && NewContext.State != AuthState.Authenticated)) &&
                                    this.ClientIdVisibility == Visibility.Visible;

        public string AuthenticationStatusText => NewContext == null ? null : UIHelper.AuthenticationStatusText(NewContext.State, NewContext.UserInfo?.Login);

        public string DefaultStr => this.SelectedType.Eq(contextTypeGitHub) ? "Default (not suitable for organizations)" : "Default";
        public string CustomStr => "Custom";
        public bool IsDefaultChecked
        {
            get => this.isDefaultChecked;
            set
            {
                // Flipping the option after a successful sign-in resets that context's
                // authentication and discards it, so the user must authenticate again with the
                // newly chosen profile.
                if (this.isDefaultChecked != value && NewContext != null && NewContext.State == AuthState.Authenticated)
                {
                    NewContext.ResetAuth();
                    this.NewContext = null;
                }
                this.isDefaultChecked = value;
                // Going through the IsCustomChecked setter keeps the two flags opposite;
                // NewContext is already null by then, so no second reset happens.
                this.IsCustomChecked = !value;

                // Selecting Default discards any typed client ID, so a later switch back to Custom
                // starts empty.
                if (isDefaultChecked && !string.IsNullOrEmpty(clientId))
                {
                    ClientId = null;
                }

                OnPropertyChanged(nameof(IsDefaultChecked));
                OnPropertyChanged(nameof(IsCustomChecked));
                OnPropertyChanged(nameof(IsClientIdTenantIdEnabled));
                OnPropertyChanged(nameof(CanAuthenticate));
                OnPropertyChanged(nameof(AuthenticationStatusText));
            }
        }

        public string DefaultToolTip { get; private set; }

        public bool IsCustomChecked
        {
            get => this.isCustomChecked;
            set
            {
                if (this.isCustomChecked != value && NewContext != null && NewContext.State == AuthState.Authenticated)
                {
                    NewContext.ResetAuth();
                    this.NewContext = null;
                }
                // Writes both backing fields directly instead of calling the IsDefaultChecked
                // setter, so the two setters never call each other and a typed client ID stays in
                // place.
                this.isDefaultChecked = !value;
                this.isCustomChecked = value;
                OnPropertyChanged(nameof(IsDefaultChecked));
                OnPropertyChanged(nameof(IsCustomChecked));
                OnPropertyChanged(nameof(IsClientIdTenantIdEnabled));
                OnPropertyChanged(nameof(CanAuthenticate));
                OnPropertyChanged(nameof(AuthenticationStatusText));
            }
        }

        private void Confirm()
        {
            // A file-system context is created only at confirm time, from the current client and
            // tenant IDs. Wait blocks until its initial load finishes, so OnConfirm handlers
            // receive a loaded context.
            if (this.selectedType.Eq(contextTypeFileSystem))
            {
                this.NewContext = authContextFactoryFn(
                    AddAuthContextViewModel.ContextTypeByListValue[AddAuthContextViewModel.contextTypeFileSystem],
                    this.clientId,
                    this.tenantId,
                    null);

                this.NewContext.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            }
            // For other types this hands on the context from the last Authenticate, which
            // CanConfirm requires to be authenticated.
            this.OnConfirm?.Invoke(this.NewContext);
        }

        private void Cancel()
        {
            // Resets any context created so far but leaves NewContext set.
            NewContext?.ResetAuth();
            this.OnCancel?.Invoke();
        }

        private void Authenticate()
        {
            if (string.IsNullOrEmpty(this.selectedType) || !AddAuthContextViewModel.ContextTypeByListValue.ContainsKey(this.selectedType))
                return;
            // A custom profile without a client ID stops here with a warning box instead of
            // building a context.
            if (!IsDefaultChecked && string.IsNullOrWhiteSpace(this.ClientId))
            {
                System.Windows.MessageBox.Show($"Client ID is required for this context type.", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default profile passes null as the client ID, so only a custom profile sends the
            // typed value.
            this.NewContext = authContextFactoryFn(
                AddAuthContextViewModel.ContextTypeByListValue[this.selectedType],
                IsDefaultChecked ? null : this.clientId,
                this.tenantId,
                null);

            // The hosting window's handler shows the sign-in dialog modally, so when Invoke
            // returns the context state reflects the sign-in outcome. The notifications that
            // follow then refresh the status text and both command flags.
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(NewContext, null, connectionLabel));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(CanConfirm));
            OnPropertyChanged(nameof(CanAuthenticate));
        }

        /// <summary>
        /// Called from the client ID box on each key release, so CanAuthenticate follows the text
        /// as it is typed. Empty text returns early and leaves ClientId at its previous value.
        /// </summary>
        internal void ReviewCanAuthenticateCheck(string clientIdArg)
        {
            if (string.IsNullOrEmpty(clientIdArg))
            {
                return;
            }
            this.ClientId = clientIdArg ?? string.Empty;

            OnPropertyChanged(nameof(CanAuthenticate));
            OnPropertyChanged(nameof(AuthenticationStatusText));
        }
    }
}
