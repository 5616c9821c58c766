/*
 * Lets the user enter a location URL, check it, and confirm the result. Check builds a location
 * through the injected factory and asks it to resolve the URL. When the location's access is still
 * untested, Check also asks it to fetch connection information for the current user, then sets
 * CheckStatusText and CanConfirm from the outcome. ConfirmCommand passes the location from the
 * last Check to OnConfirm. Any change to the URL, through Url or ReviewCanCheck, clears CanConfirm
 * so an earlier check cannot be confirmed for new text.
 */
using DefinitionLibrary.Shared;

using Eto.Forms;

using System;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class AddLocationlViewModel : BaseViewModel
    {
        private string url;
        private bool canConfirm;
        /// <summary>
        /// Starts as an empty string rather than null, since the setter calls Eq on this field.
        /// </summary>
        private string checkStatusText = "";
        private string confirmText;
        private IAuthenticationContext authContext;

        private IFileLogger logger;
        private string uriDescriptor;
        private string uriToolTip;
        private IRemoteStorageLocation newStorageLocation;
        private Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn;

        public string Url
        {
            get => url;
            set
            {
                if (url != value)
                {
                    url = value;
                    // A changed URL invalidates any earlier successful check.
                    CanConfirm = false;

                    OnPropertyChanged(nameof(CheckStatusText));
                    OnPropertyChanged(nameof(CanCheck));
                }
            }
        }

        public bool CanCheck
        {
            get
            {
                return !string.IsNullOrWhiteSpace(url);
            }
        }

        public bool CanConfirm
        {
            get => this.canConfirm;
            set
            {
                if (canConfirm != value)
                {
                    canConfirm = value;
                    OnPropertyChanged(nameof(CanConfirm));
                }
            }
        }

        public string EnterUrlPathText => $"Enter {this.uriDescriptor}:";

        public string CheckStatusText
        {
            get => this.checkStatusText;
            set
            {
                if (!this.checkStatusText.Eq(value))
                {
                    this.checkStatusText = value;
                    OnPropertyChanged(nameof(CheckStatusText));
                }
            }
        }

        public string ConfirmText
        {
            get => this.confirmText;
            set
            {
                if (!this.confirmText.Eq(value))
                {
                    this.confirmText = value;
                    OnPropertyChanged(nameof(ConfirmText));
                }
            }
        }

        public string UriToolTip => this.uriToolTip;
        public ICommand CheckCommand { get; }

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public event Action<IRemoteStorageLocation> OnConfirm;

        public event Action OnCancel;

        public AddLocationlViewModel()
        {
        }

        public AddLocationlViewModel(
            IAuthenticationContext authContext,
            Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn,
            string uriDescriptor,
            string uriToolTip,
            IFileLogger logger)
        {
            this.authContext = authContext;
            this.logger = logger;
            this.uriDescriptor = uriDescriptor;
            this.uriToolTip = uriToolTip;

            this.locationFactoryFn = locationFactoryFn;

            this.CheckCommand = new RelayCommand(() => Check());
            // Hands over whatever the last Check produced, which may be null or a location that
            // failed; CanConfirm is what reports whether that check passed.
            this.ConfirmCommand = new RelayCommand(() => this.OnConfirm?.Invoke(this.newStorageLocation));
            this.CancelCommand = new RelayCommand(() => this.OnCancel?.Invoke());

            this.confirmText = "Close & add " + uriDescriptor;

            OnPropertyChanged(nameof(EnterUrlPathText));
            OnPropertyChanged(nameof(CheckStatusText));
            OnPropertyChanged(nameof(ConfirmText));
            OnPropertyChanged(nameof(UriToolTip));
            OnPropertyChanged(nameof(CanConfirm));
        }

        private async void Check()
        {
            // Writes the backing field and notifies at once, so the progress text shows while the
            // awaits below run. Later results are written to fields and published together at the
            // end.
            this.checkStatusText = $"Checking ...";
            OnPropertyChanged(nameof(CheckStatusText));

            bool isMount = false;
            // Always asks the factory for a non-mount location.
            this.newStorageLocation = this.locationFactoryFn(authContext, url, isMount);
            string checkResult = null;

            System.Tuple<bool, string> result = null;
            if (this.newStorageLocation != null)
                result = await this.newStorageLocation.ResolveUrl();

            // A null location from the factory and a null resolve result both end here.
            if (result == null)
            {
                this.checkStatusText = $"Unable to perform check. Please consult the logs for more information";
                this.canConfirm = false;
            }
            else
            {
                bool resolved = result.Item1;
                checkResult = result.Item2;
                var canonicalUrl = newStorageLocation.LocationId;

                // Success needs both the resolved flag and a non-empty LocationId, which is
                // treated as the canonical URL.
                if (resolved && !string.IsNullOrEmpty(canonicalUrl))
                {
                    // Access is probed only while still Untested. A location whose access remains
                    // Untested afterwards counts as failed, the same as Inaccessible.
                    if (this.newStorageLocation.StorageAccessType == StorageAccessType.Untested)
                    {
                        await this.newStorageLocation.GetConnectionInfoForCurrentUser();
                    }

                    if (this.newStorageLocation.StorageAccessType != StorageAccessType.Untested &&
                        this.newStorageLocation.StorageAccessType != StorageAccessType.Inaccessible)
                    {
                        // Example: if the user entered A and LocationId is B, the text reads
                        // "Successfully resolved to B"; if LocationId equals A, it reads
                        // "Successfully checked A".
                        this.checkStatusText = url.Eq(canonicalUrl) ? $"Successfully checked {url}" : "Successfully resolved to " + canonicalUrl;
                        this.canConfirm = true;
                    }
                    else
                    {
                        this.checkStatusText = $"Resolved to {canonicalUrl} but this was found to be inaccessible";
                        this.canConfirm = false;
                    }
                }
                else if (!string.IsNullOrEmpty(checkResult))
                {
                    // An unresolved check that returns a message shows that message as the status.
                    this.checkStatusText = checkResult;
                    this.canConfirm = false;
                }
                else
                {
                    this.checkStatusText = $"Unexpected result from check. Please consult the logs for more information";
                    this.canConfirm = false;
                }
            }

            OnPropertyChanged(nameof(CanConfirm));
            OnPropertyChanged(nameof(CheckStatusText));
            OnPropertyChanged(nameof(ConfirmText));
        }

        /// <summary>
        /// Sets the url field without going through the Url setter, clears the status text and
        /// disables confirm, so every keystroke requires a new check.
        /// </summary>
        internal void ReviewCanCheck(string currentUrl)
        {
            url = currentUrl;
            checkStatusText = "";
            CanConfirm = false;
            OnPropertyChanged(nameof(CanCheck));
            OnPropertyChanged(nameof(CheckStatusText));
        }
    }
}
