/*
 * GitHub authentication view model that adds a copy-to-clipboard step for the one-time device
 * code. When the context logs a line mentioning the one-time code and holds a token, the copy
 * button appears and NeedsSaving is set. Copying puts the token on the clipboard, shows a
 * confirmation label and hides the button again. Title and log refresh follow the same pattern as
 * the Microsoft variant.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class AuthenticateViewModel2 : AuthenticateViewModelBase
    {
        public ICommand CopyCodeToClipboardCommand { get; }

        public override string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(label))
                {
                    return $"Authenticate with GitHub ({label})";
                }

                return $"Authenticate with GitHub";
            }
        }

        #region Bindings
        /// <summary>
        /// Both start collapsed, so nothing about the code is shown until the context has produced
        /// one.
        /// </summary>
        private Visibility clipboardButtonVisiblility = Visibility.Collapsed;
        private Visibility clipboardLabelVisibility = Visibility.Collapsed;
        #endregion

        public AuthenticateViewModel2(IGitHubAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label) 
            : base(authContext, locations, label)
        {
            CopyCodeToClipboardCommand = new Eto.Forms.RelayCommand(CopyCodeToClipboard);

            //Implicit Subscribe to Authenticate logs
            updateLogOnUi = (Action<string>)((l) => { 
                // The check matches on log text, so the button only appears if the context's
                // message contains exactly this phrase and a token is already set.
                if (l.Contains("one-time code") && !string.IsNullOrEmpty(authContext.OneTimeToken))
                {                    
                    ClipboardButtonVisibility = Visibility.Visible;
                    NeedsSaving = true;
                }
                OnPropertyChanged("AuthLog");
            });
        }

        public Visibility ClipboardButtonVisibility
        {
            get { return clipboardButtonVisiblility; }
            set
            {
                // Raising the change only when the value differs avoids redundant binding updates
                // when the log callback fires repeatedly.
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

        private void CopyCodeToClipboard()
        {
            // The cast holds because the constructor only accepts an IGitHubAuthenticationContext.
            var gitHubAuthContext = (IGitHubAuthenticationContext)authContext;
            if (!string.IsNullOrEmpty(gitHubAuthContext.OneTimeToken))
            {
                Clipboard.SetText(gitHubAuthContext.OneTimeToken);
                // Showing the label and collapsing the button in the same step prevents a second
                // copy until a new code arrives in the log.
                ClipboardLabelVisibility = Visibility.Visible;
                ClipboardButtonVisibility = Visibility.Collapsed;
            }
        }
    }
}
