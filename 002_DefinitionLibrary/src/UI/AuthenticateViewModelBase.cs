/*
 * Shared view model for the authentication windows. It holds the authentication context, the
 * storage locations whose connection info is fetched once signed in, and a label for the title.
 * The context's log callback is marshalled onto the UI thread and handed to the derived class's
 * updateLogOnUi. Load drives the flow: try the saved token, fall back to an interactive token
 * request, then fetch connection info and close the window unless a message is left to show.
 */
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public abstract class AuthenticateViewModelBase : BaseViewModelCloseWindows
    {
        protected IAuthenticationContext authContext;
        protected List<IRemoteStorageLocation> locations = null;
        /// <summary>
        /// Each derived constructor sets this; the log callback calls it, so it must be assigned
        /// before the context logs anything.
        /// </summary>
        protected Action<string> updateLogOnUi;
        protected string label;
        private Visibility okButtonVisibility = Visibility.Collapsed;

        public AuthenticateViewModelBase(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label) : base()
        {
            this.authContext = authContext;
            this.locations = locations;
            this.label = label;

            LoadWindowCommand = new RelayCommand(Load);

            // Logs can arrive from the background tasks that Load starts, so updates are posted to
            // the UI thread before bound properties are touched.
            this.authContext.AuthLogCallback = (l) => {
                Helper.RunOnUiThread(() => {
                    updateLogOnUi(l);
                });
            };
        }

        public virtual string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(label))
                {
                    return $"Authenticate {label}";
                }

                return "Authenticate";
            }
        }

        public ICommand LoadWindowCommand { get; }

        public bool NeedsSaving { get; protected set; }
       
        public string AuthLog
        {
            get            {
                // Rebuilt on every read from all stored log lines, joined with newlines.
                return string.Join(Environment.NewLine, authContext.AuthLogs.ToList());
            }
        }


        #region Bindings
        public Visibility OKButtonVisibility
        {
            get { return okButtonVisibility; }
            set
            {
                if (okButtonVisibility != value)
                {
                    okButtonVisibility = value;
                    OnPropertyChanged("OKButtonVisibility");
                }
            }
        }


        private string closeButtonExplanation;
        public string CloseButtonExplanation
        {
            get { return closeButtonExplanation; }
            // Unlike OKButtonVisibility, this setter raises the change even when the value is
            // unchanged.
            set
            {
                closeButtonExplanation = value;
                OnPropertyChanged("CloseButtonExplanation");
            }
        }


        #endregion

        public string AuthenticationStatus
        {
            get
            {
                if (authContext.State == AuthState.Authenticated)
                {
                    return "Authenticated";
                }
                else if (authContext.State == AuthState.NeedsInteraction)
                {
                    return "Not authenticated yet";
                }
                else if (authContext.State == AuthState.Errored)
                {
                    return "Errored";
                }
                else if (authContext.State == AuthState.InProgress)
                {
                    return "Authentication is in progress";
                }
                // Any other AuthState value falls back to this text.
                return "Not Authenticated";
            }
        }

        public async void Load()
        {
            // Without a client ID no request can be made, so the window stays open with the OK
            // button and a pointer to Settings.
            if (string.IsNullOrEmpty(authContext.ClientId))
            {
                OKButtonVisibility = Visibility.Visible;
                CloseButtonExplanation = $"There is no saved Client ID found.  Please go to Settings and enter a Client ID.";
                return;
            }

            // Runs on a thread-pool thread so the window stays responsive while the saved token is
            // tried.
            await Task.Run(async () => { 
                await authContext.GetPublicRepoInfoAndTrySavedAuthToken();
            });

            OnPropertyChanged("AuthenticationStatus");

            bool hasExplanationToDisplay = false;

            if (authContext.State == AuthState.NeedsInteraction)
            {
                OnPropertyChanged("AuthenticationStatus");

                //Attempt a Device Request for a OCtoken
                //This will display the OnTimeCode and verification URL 
                bool result = await Task.Run(async () => {
                    return await authContext.GetAndSaveNewTokenToFile();
                });

                OKButtonVisibility = Visibility.Visible;
                // On failure only the OK button appears; no explanation is set and NeedsSaving
                // stays false.
                if (result)
                {
                    CloseButtonExplanation = $"Details have been saved for automatic future authentication.";
                    NeedsSaving = true;
                    hasExplanationToDisplay = true;
                }

                OnPropertyChanged("AuthenticationStatus");
            }

            //When Authenticated, load and connect privileges
            if (authContext.State == AuthState.Authenticated)
            {
                //*** Now Load Privileges
                if (locations != null && locations.Any())
                {
                    List<Task> getConnInfoTasks = new List<Task>();
                    // Locations are queried one after another, each awaited before the next
                    // starts.
                    foreach (var location in locations)
                    {
                        await location.GetConnectionInfoForCurrentUser();
                    }

                    await Task.WhenAll(getConnInfoTasks);
                }

                // A freshly saved token leaves the explanation on screen for the user to close
                // with OK; a saved token that already worked closes the window right away.
                if (!hasExplanationToDisplay)
                {
                    Close?.Invoke();
                }
            }
        }

        protected override void CloseWindow()
        {
            if (Close != null)
            {
                Close();
            }
        }
    }
}
