/*
 * Hosts the authentication window: the constructor builds an AuthenticateViewModel from the remote
 * context, client ID and logger, and binds it as the data context. Once the window has loaded, the
 * view model's Close request is wired to closing the window, and then its Load sequence starts.
 */
using DefinitionLibrary.Shared;
using Microsoft.Xaml.Behaviors;


using System.Windows;
using System.Windows.Controls;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for Authenticate.xaml
    /// </summary>
    public partial class Authenticate : Window
    {
        AuthenticateViewModel viewModel;

        public IFileLogger Logger { get; }

        public Authenticate(IRemoteContext ghc, string clientId, IFileLogger logger)
        {

            InitializeComponent();
            new DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
     
            viewModel = new AuthenticateViewModel(ghc, clientId, logger);
            this.DataContext = viewModel;
            this.Loaded += Connections_Loaded;
            this.Logger = logger;
        }

        /// <summary>
        /// Close is hooked before Load runs because Load can itself request closing when
        /// authentication succeeds with nothing left to show.
        /// </summary>
        private void Connections_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is AuthenticateViewModel viewModel)
            {
                viewModel.Close += () => { this.Close(); };
                viewModel.Load();
            }
        }
    }
}
