/*
 * Code-behind for the discovery window. It builds a DiscoverLocationsViewModel from its
 * constructor arguments, sets it as DataContext, and starts its Load once the window has loaded.
 * The view model's confirm and cancel events set DialogResult and NewLocations, then close the
 * window. A key handler copies the URLs of selected discovered locations to the clipboard on
 * Ctrl+C.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for DiscoverLocationsWindow.xaml
    /// Partially adapted from https://forum.rhino3d.com/t/wpf-window-inside-grasshopper-not-displaying-properly/113521/4
    /// </summary>
    public partial class DiscoverLocationsWindow : Window
    {
        public List<IRemoteStorageLocation> NewLocations { get; private set; }

        public DiscoverLocationsWindow(IAuthenticationContext authContext, Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn, string uriDescriptor, string uriToolTip, Func<List<string>> getCurrentUrlsFn, IFileLogger logger)
        {
            InitializeComponent();

            var vm = new DiscoverLocationsViewModel(authContext, locationFactoryFn, uriDescriptor, uriToolTip, getCurrentUrlsFn, logger);
            vm.OnConfirm += OnConfirm;
            vm.OnCancel += OnCancel;
            this.DataContext = vm;

            // Load is deferred to the Loaded event so that discovery runs after the window has
            // been shown.
            this.Loaded += OnLoaded;
        }

        public async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DiscoverLocationsViewModel vm)
            {
                await vm.Load();
            }
        }

        private void OnConfirm(List<IRemoteStorageLocation> newStorageLocations)
        {
            // In WPF, DialogResult can be set only on a window opened with ShowDialog.
            // NewLocations may be null when no factory call produced a location.
            this.DialogResult = true;
            NewLocations = newStorageLocations;
            this.Close();
        }

        private void OnCancel()
        {
            this.DialogResult = false;
            // Cancel always leaves NewLocations null, so a null value alone does not tell cancel
            // apart from an empty confirm.
            NewLocations = null;
            this.Close();
        }

        private void SelectedLocations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var slv = sender as System.Windows.Controls.ListView;
                // With nothing selected, the first row is selected so that Ctrl+C still copies one
                // URL.
                if (slv != null && slv.SelectedItems.Count == 0 && slv.Items.Count > 0)
                {
                    slv.SelectedIndex = 0;
                }
                var textToCopy = new List<string>();
                foreach (var item in slv.SelectedItems)
                {
                    if (item is IDiscoveredLocation loc)
                    {
                        textToCopy.Add(loc.Url);
                    }
                }
                // Each URL goes on its own line. When nothing was copied, e stays unhandled and
                // the key press continues to default handling.
                if (textToCopy.Any())
                {
                    Clipboard.SetText(string.Join(Environment.NewLine, textToCopy));
                    e.Handled = true;
                }
            }
        }
    }
}
