/*
 * Hosts the settings window: the constructor builds an UpdateSettingsViewModel from the remote
 * context, settings, link dictionary and logger, and binds it as the data context. The Loaded
 * handler wires the view model's Close request to closing the window before calling Load. Two
 * event handlers cover interaction outside the view model: following hyperlinks and copying a
 * repository URL with Ctrl+C.
 */
using DefinitionLibrary.Shared;
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for UpdateSettings.xaml
    /// </summary>
    public partial class UpdateSettings : Window
    {
        UpdateSettingsViewModel viewModel;

        public IFileLogger Logger { get; }

        public UpdateSettings(IRemoteContext ghc, DefinitionLibrary.Shared.Settings settings, Dictionary<string, string> links,  IFileLogger logger)
        {

            InitializeComponent();
            new DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);

            viewModel = new UpdateSettingsViewModel(ghc, settings, links, logger);
            this.DataContext = viewModel;
            this.Loaded += Settings_Loaded;
            this.Logger = logger;
        }

        private void Settings_Loaded(object sender, RoutedEventArgs e)
        {
            if(this.DataContext is UpdateSettingsViewModel viewModel)
            {
                viewModel.Close += () => { this.Close(); };
                viewModel.Load();
            }
        }

        /// <summary>
        /// A null URI is ignored. Otherwise a process is started for the link's absolute URI; if
        /// that fails, the error text is shown in a message box and the event is left unhandled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e.Uri == null) return;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        private void RepoUrlsList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // With no selection, Ctrl+C first selects the first item, so the copy then takes that
            // item. Only string items are copied, and the event is marked handled only after a
            // successful copy and confirmation message.
            if (e.Key == System.Windows.Input.Key.C && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                var listView = sender as ListView;
                if (listView?.SelectedItem == null)
                {
                    if (listView.Items.Count > 0) listView.SelectedIndex = 0;
                }
                var url = listView?.SelectedItem as string;
                if (url != null)
                {
                    System.Windows.Clipboard.SetText(url);
                    System.Windows.MessageBox.Show("URL copied to clipboard.", "Copy to Clipboard", MessageBoxButton.OK, MessageBoxImage.None);
                    e.Handled = true; // Prevents the default copy behavior if needed
                }
            }
        }
    }
}
