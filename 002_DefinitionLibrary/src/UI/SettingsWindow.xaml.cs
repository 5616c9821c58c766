/*
 * Code-behind for the settings dialog, which puts a SettingsViewModel behind the XAML. The view
 * model raises events, and this class answers them by opening modal child windows (authentication,
 * new group, add or discover locations, remove confirmation). It then passes the results back to
 * the view model and calls SetAsAltered. Handlers are attached to every connection group present
 * at construction and kept in step as groups are added to or removed from ConnGroups. The view
 * model's Load runs only once the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Rhino.UI;

using DefinitionLibrary.Shared;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.FileSystem;
using System.Diagnostics;


namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private SettingsViewModel viewModel;
        public IFileLogger Logger { get; }

        public SettingsWindow(IRemoteStorageManager rsm, Settings settings, Dictionary<string, string> links, IFileLogger logger)
        {
            InitializeComponent();

            // The attribute is built and thrown away; its only effect is that the
            // Microsoft.Xaml.Behaviors assembly must be resolved at this point.
            new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);

            viewModel = new SettingsViewModel(rsm, settings, links, logger);

            this.DataContext = viewModel;

            this.Loaded += Settings_Loaded;

            Logger = logger;

            // Closing fires for every close, including those from OnConfirm and the view model's
            // Close event, so CloseWindowUsingX runs in those cases as well.
            this.Closing += (s, e) =>
            {
                if (viewModel != null)
                    viewModel.CloseWindowUsingX();
            };

            viewModel.OnConfirm += OnConfirm;

            viewModel.OnNewConnectionGroup += OnNewConnectionGroup;
            foreach (var c in viewModel.ConnGroups)
            {
                c.OnAddNewLocation += OnAddNewConnection;
                c.OnDiscoverLocations += OnDiscoverConnections;
                c.OnAuthenticate += OnAuthenticate;
                c.OnRemoveLocation += OnRemoveConnection;
            }
            // Subscriptions follow the collection: new groups get the four handlers and removed
            // groups lose them, so a removed group no longer opens windows from here.
            viewModel.ConnGroups.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (ConnectionGroupViewModel c in e.NewItems)
                    {
                        c.OnAddNewLocation += OnAddNewConnection;
                        c.OnDiscoverLocations += OnDiscoverConnections;
                        c.OnAuthenticate += OnAuthenticate;
                        c.OnRemoveLocation += OnRemoveConnection;
                    }
                if (e.OldItems != null)
                    foreach (ConnectionGroupViewModel c in e.OldItems)
                    {
                        c.OnAddNewLocation -= OnAddNewConnection;
                        c.OnDiscoverLocations -= OnDiscoverConnections;
                        c.OnAuthenticate -= OnAuthenticate;
                        c.OnRemoveLocation -= OnRemoveConnection;
                    }
            };

            // With no connection groups, the dialog opens on the second tab.
            if (settings?.ConnectionGroups == null || !settings.ConnectionGroups.Any())
                TopLevelTabs.SelectedIndex = 1;
        }

        private void OnConfirm(bool newData)
        {
            DialogResult = true;
            this.Close();

        }

        /// <summary>
        /// Picks the authentication window by the runtime type of the context; both kinds get the
        /// same locations and label.
        /// </summary>
        private void OnAuthenticate(object sender, AuthenticateWindowArgs e)
        {
            Window authWindow = null;

            if (e.authContext is IGitHubAuthenticationContext)
            {
                authWindow = new Authenticate2((IGitHubAuthenticationContext)e.authContext, e.locations, e.label);
            }
            else if (e.authContext is IMicrosoftGraphAuthenticationContext)
            {
                authWindow = new AuthenticateMicrosoftGraph((IMicrosoftGraphAuthenticationContext)e.authContext, e.locations, e.label);
            }
            UIHelper.Position(authWindow);
            authWindow.ShowDialog();
        }

        private void OnNewConnectionGroup(object sender, AddNewConnectionGroupWindowArgs e)
        {
            // The first argument is true when no group allows multiples, and All also returns true
            // when ConnGroups is empty.
            var addAuthWindow = new AddAuthContextWindow(
                viewModel.ConnGroups.All(gvm => !gvm.MultipleAllowed), viewModel.AuthContextFactoryFn, e.existingClientInfo, Logger);
            UIHelper.Position(addAuthWindow);
            if (addAuthWindow.ShowDialog().GetValueOrDefault() && addAuthWindow.CreatedContext != null)
                viewModel.AddNewGroup(addAuthWindow.CreatedContext, addAuthWindow.LocationLabel);
        }

        private void OnAddNewConnection(object sender, AddNewUrlWindowArgs e)
        {
            var cgvm = sender as ConnectionGroupViewModel;
            if (cgvm != null)
            {
                var addWindow = new AddLocationWindow(e.AuthContext, viewModel.LocationFactoryFn, e.UriDescriptor, e.UriToolTip, Logger);
                UIHelper.Position(addWindow);
                if (addWindow.ShowDialog().GetValueOrDefault() && addWindow.NewLocation != null)
                {
                    cgvm.AddNewConnections(addWindow.NewLocation);
                    viewModel.SetAsAltered();
                }
            }
        }
        private void OnDiscoverConnections(object sender, DiscoverLocationsWindowArgs e)
        {
            var cgvm = sender as ConnectionGroupViewModel;
            if (cgvm != null)
            {
                // The delegate runs only when the window calls it, so it sees the current distinct
                // LocationIds across all groups, including ones added after this point.
                Func<List<string>> func = () => viewModel
                    .ConnGroups
                    .SelectMany(cg => cg.Locations.Select(c => c.LocationId))
                    .Distinct()
                    .ToList();
                var addWindow = new DiscoverLocationsWindow(e.AuthContext, viewModel.LocationFactoryFn, e.UriDescriptor, e.UriToolTip, func, Logger);
                UIHelper.Position(addWindow);
                if (addWindow.ShowDialog().GetValueOrDefault() && addWindow.NewLocations != null)
                {
                    cgvm.AddNewConnections(addWindow.NewLocations.ToArray());
                    viewModel.SetAsAltered();
                }
            }
        }

        private void OnRemoveConnection(object sender, RemoveLocationWindowArgs e)
        {
            var cgvm = sender as ConnectionGroupViewModel;
            if (cgvm != null)
            {
                // Removal happens only on an explicit Yes; any other answer leaves the group and
                // the altered flag unchanged.
                var result = MessageBox.Show($"This will remove {e.Location.Label} from the library.\n\nThis will not affect any logic but a (no connection) label will be displayed above any affected clusters or Hops components.\n\nAre you sure you want to proceed?", "Remove Definition", button: MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    cgvm.RemoveConnection(e.Location);
                    viewModel.SetAsAltered();
                }
            }
        }

        /// <summary>
        /// The Close handler is attached before Load, so a Close raised during Load already closes
        /// the window.
        /// </summary>
        private void Settings_Loaded(object sender, RoutedEventArgs e)
        {
            var dataContext = this.DataContext as SettingsViewModel;

            if (dataContext != null)
            {
                dataContext.Close += () => {
                    this.Close();
                };
                dataContext.Load();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e.Uri is null)
                return;
            try
            {
                // Handled is set only when the process starts; on failure the message is shown and
                // the event stays unhandled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        private void SelectedLocation_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C copies the selected location's LocationId, selecting the first item first
            // when none is selected and the list isn't empty.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var listView = sender as ListView;
                if (listView?.SelectedItem is null)
                {
                    // Select top if it's not selected
                    if (listView.Items.Count > 0)
                        listView.SelectedIndex = 0;
                }
                if (listView?.SelectedItem is IRemoteStorageLocation item)
                {
                    Clipboard.SetText(item.LocationId);
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Every key release in the label box, including arrow or Shift keys, marks the settings as
        /// altered.
        /// </summary>
        private void LocationLabel_KeyUp(object sender, KeyEventArgs e) => viewModel.SetAsAltered();
    }
}
