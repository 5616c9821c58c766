/*
 * Runs the authentication sequence against an IRemoteContext and exposes its progress for binding.
 * Load first fetches public repository info and tries a saved token. If the context is still not
 * authenticated, it requests and saves a new token, and once authenticated it fetches user and
 * private repository info. The remote calls run on worker threads through Task.Run. Log lines the
 * context reports are passed to Helper.RunOnUiThread, which refreshes AuthLog and can reveal the
 * copy button. The visibility and explanation properties decide which buttons and messages the
 * window shows, and Close asks the hosting window to shut.
 */
using DefinitionLibrary.Shared;
using Eto.Forms;

using System;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{

    public class AuthenticateViewModel : BaseViewModelCloseWindows
    {
        private readonly IRemoteContext ghc;
        private readonly string clientId;
        private readonly IFileLogger logger;

        public ICommand LoadWindowCommand { get; }
        public ICommand CopyCodeToClipboardCommand { get; }

        private Visibility clipboardButtonVisiblility = Visibility.Collapsed;
        private Visibility clipboardLabelVisibility = Visibility.Collapsed;
        private Visibility okButtonVisibility = Visibility.Collapsed;
        private string closeButtonExplanation;

        public AuthenticateViewModel(IRemoteContext ghc, string clientId, IFileLogger logger)
        {
            this.LoadWindowCommand = new RelayCommand(Load);
            this.CopyCodeToClipboardCommand = new RelayCommand((Action)this.CopyCodeToClipboard);

            this.ghc = ghc;
            this.clientId = clientId;
            this.logger = logger;

            // Runs for each reported log line. The clipboard button appears only when the line
            // mentions a one-time code and the context already holds a non-empty token. AuthLog is
            // re-raised every time so the bound text picks up the new entry.
            Action<string> updateLogOnUi = (l) =>
            {
                if (l.Contains("one-time code") && !string.IsNullOrEmpty(ghc.OneTimeToken))
                {
                    this.ClipboardButtonVisibility = Visibility.Visible;
                }
                OnPropertyChanged("AuthLog");
            };

            // Log lines raised during the Task.Run calls in Load are not on the UI thread, so each
            // one is handed to Helper.RunOnUiThread before it touches bound properties.
            this.ghc.AuthLogCallback = (l) =>

                Helper.RunOnUiThread(() => updateLogOnUi(l));
        }

        /// <summary>
        /// Rebuilt on every read by joining all log entries with CRLF, so the view only sees new
        /// entries when PropertyChanged is raised for AuthLog.
        /// </summary>
        public string AuthLog
        {
            get
            {
                return string.Join("\r\n", ghc.AuthLogs);
            }
        }

        public Visibility ClipboardButtonVisibility
        {
            get { return clipboardButtonVisiblility; }
            set
            {
                if (clipboardButtonVisiblility != value)
                {
                    clipboardButtonVisiblility = value;
                    OnPropertyChanged("ClipboardButtonVisibility");
                }
            }
        }
        public Visibility ClipboardLabelVisibility
        {
            get { return clipboardLabelVisibility; }
            set
            {
                if (clipboardLabelVisibility != value)
                {
                    clipboardLabelVisibility = value;
                    OnPropertyChanged("ClipboardLabelVisibility");
                }
            }
        }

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

        

        /// <summary>
        /// Unlike the visibility setters, this raises PropertyChanged on every assignment, even
        /// when the text is unchanged.
        /// </summary>
        public string CloseButtonExplanation
        {
            get { return closeButtonExplanation; }
            set
            {
                closeButtonExplanation = value;
                OnPropertyChanged("CloseButtonExplanation");
            }
        }

        /// <summary>
        /// Maps the context state to display text; any state other than the four checked falls back
        /// to "Not Authenticated".
        /// </summary>
        public string AuthenticationStatus
        {
            get
            {
                if (ghc.State == AuthState.Authenticated) return "Authenticated";
                if (ghc.State == AuthState.NotAuthenticated) return "Not authenticated yet";
                if (ghc.State == AuthState.Errored) return "Errored";
                if (ghc.State == AuthState.InProgress) return "Authentication is in progress";

                return "Not Authenticated";
            }
        }

        /// <summary>
        /// Called from the window's Loaded handler and also bound as LoadWindowCommand. With no
        /// client ID it stops at once, showing the OK button and a message pointing to Settings.
        /// </summary>
        public async void Load()
        {

            if (string.IsNullOrEmpty(clientId))
            {
                this.OKButtonVisibility = Visibility.Visible;
                this.CloseButtonExplanation = "There is no saved GitHub Client ID found.  Please go to Settings and enter a Client ID.";
                return;
            }



            await System.Threading.Tasks.Task.Run(() => ghc.GetPublicRepoInfoAndTrySavedAuthToken());

            OnPropertyChanged("AuthenticationStatus");

            bool hasExplanationToDisplay = false;

            // Reached only when no saved token worked. A new token is requested and the OK button
            // is shown whatever the outcome; a successful save sets an explanation that keeps the
            // window open.
            if (ghc.State == AuthState.NotAuthenticated)
            {
                OnPropertyChanged("AuthenticationStatus");

                var saved = await System.Threading.Tasks.Task.Run(async () => await ghc.GetAndSaveNewTokenToFile(clientId));

                this.OKButtonVisibility = Visibility.Visible;

                if (saved == true)
                {
                    this.CloseButtonExplanation = "Details have been saved for automatic future authentication.";
                    hasExplanationToDisplay = true;
                }

                OnPropertyChanged("AuthenticationStatus");

            }

            // Checked after the block above, so it covers both a saved token that worked and one
            // obtained just now.
            if (ghc.State == AuthState.Authenticated)
            {
                await System.Threading.Tasks.Task.Run(() => ghc.GetUserAndPrivateRepoInfo());

                // The window closes by itself only when there is no save message for the user to
                // read; otherwise the user closes it with the OK button.
                if(hasExplanationToDisplay == false)
                {
                    Close?.Invoke();
                }
            }


        }

        /// <summary>
        /// Does nothing without a token. After copying, the button is hidden and the confirmation
        /// label is shown instead.
        /// </summary>
        private void CopyCodeToClipboard()
        {
            if (!string.IsNullOrEmpty(ghc.OneTimeToken))
            {
                System.Windows.Clipboard.SetText(ghc.OneTimeToken);
                this.ClipboardLabelVisibility = Visibility.Visible;
                this.ClipboardButtonVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Closing goes through the same Close delegate that the window subscribes to in its Loaded
        /// handler.
        /// </summary>
        protected override void CloseWindow()
        {
            this.Close?.Invoke();
        }
    }

}
