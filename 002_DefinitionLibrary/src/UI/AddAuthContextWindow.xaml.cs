/*
 * Hosts AddAuthContextViewModel as the DataContext and turns its OnConfirm and OnCancel events
 * into a DialogResult of true or false before closing. It answers OnAuthenticate by showing a
 * modal sign-in window chosen by the context's interface. Callers read CreatedContext and
 * LocationLabel after the dialog returns and should check DialogResult, because cancelling resets
 * the created context but does not clear it.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public partial class AddAuthContextWindow : Window
    {
        public IAuthenticationContext CreatedContext { get => ((AddAuthContextViewModel)DataContext).NewContext; }

        public string LocationLabel { get => ((AddAuthContextViewModel)this.DataContext).ConnectionLabel; }

        public AddAuthContextWindow(
            bool showFileSystem,
            Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn,
            List<Tuple<string, string>> existingClientInfo,
            IFileLogger logger)
        {
            InitializeComponent();
            var viewModel = new AddAuthContextViewModel(showFileSystem, authContextFactoryFn, existingClientInfo, logger);
            viewModel.OnConfirm += OnConfirm;
            viewModel.OnCancel += OnCancel;
            viewModel.OnAuthenticate += OnAuthenticate;
            this.DataContext = viewModel;
        }

        private void OnAuthenticate(object sender, AuthenticateWindowArgs e)
        {
            Window authWindow = null;

            // GitHub contexts get Authenticate2 and Microsoft Graph contexts get
            // AuthenticateMicrosoftGraph, both with their other two arguments null.
            if (e.authContext is IGitHubAuthenticationContext)
                authWindow = new Authenticate2((IGitHubAuthenticationContext)e.authContext, null, null);
            else if (e.authContext is IMicrosoftGraphAuthenticationContext)
                authWindow = new AuthenticateMicrosoftGraph((IMicrosoftGraphAuthenticationContext)e.authContext, null, null);

            UIHelper.Position.Invoke(authWindow);
            // ShowDialog blocks until the sign-in window closes, which lets the view model's
            // Authenticate re-read the context state right after raising the event.
            authWindow.ShowDialog();
        }

        private void ClientId_KeyUp(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (this.DataContext is AddAuthContextViewModel vm)
            {
                var clientId = textBox.Text;

                vm.ReviewCanAuthenticateCheck(clientId);
            }
        }

        private void OnConfirm(IAuthenticationContext newContext)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void OnCancel()
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
