/*
 * Microsoft Graph authentication window, built like the GitHub one. The view model becomes the
 * data context, and on Loaded its Close action is wired to this window before Load starts the
 * sign-in flow.
 */
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using System.Collections.Generic;
using System.Windows;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for AuthenticateMicrosoftGraph.xaml
    /// </summary>
    public partial class AuthenticateMicrosoftGraph : Window
    {
        AuthenticateMicrosoftGraphViewModel viewModel;
        public bool NeedsSaving
        {
            get { return viewModel.NeedsSaving; }
        }


        public AuthenticateMicrosoftGraph(IMicrosoftGraphAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
        {
            InitializeComponent();
            viewModel = new AuthenticateMicrosoftGraphViewModel(authContext, locations, label);
            DataContext = viewModel;
            Loaded += Connections_Loaded;
        }

        private void Connections_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is AuthenticateMicrosoftGraphViewModel viewModel)
            {
                // Close has to be assigned before Load runs, because Load invokes it as soon as a
                // saved token authenticates without needing a message.
                viewModel.Close += () => { Close(); }; 
                viewModel.Load();

            }
        }
    }
}
