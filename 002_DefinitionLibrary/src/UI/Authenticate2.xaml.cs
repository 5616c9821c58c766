/*
 * GitHub authentication window. It builds an AuthenticateViewModel2 from the given context,
 * storage locations and label. Once loaded, it hooks the view model's Close action to this window
 * before starting Load, so the view model can close it when authentication finishes.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Shared;
using System.Collections.Generic;
using System.Windows;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for Authenticate2.xaml
    /// </summary>
    public partial class Authenticate2 : Window
    {
        public IFileLogger Logger { get; }
        private AuthenticateViewModel2 viewModel;
        /// <summary>
        /// Forwards the view model's flag so the caller can tell, after the window closes, whether
        /// new authentication details were saved.
        /// </summary>
        public bool NeedsSaving
        {
            get { return viewModel.NeedsSaving; }
        }
        public Authenticate2(IGitHubAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label) 
        {
            InitializeComponent();
            viewModel = new AuthenticateViewModel2(authContext, locations, label);
            DataContext = viewModel;
            Loaded += Connections_Loaded;
        }

        private void Connections_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is AuthenticateViewModel2 viewModel)
            {
                viewModel.Close += () => { Close(); };
                viewModel.Load();

            }
        }
    }
}
