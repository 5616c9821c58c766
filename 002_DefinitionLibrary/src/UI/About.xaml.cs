/*
 * Code-behind for the about window. It binds a new AboutViewModel as the data context and, once
 * the window has loaded, lets the view model close the window through its Close action. Clicked
 * hyperlinks open outside the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        AboutViewModel viewModel;

        public About()
        {
            InitializeComponent();
            viewModel = new AboutViewModel();
            Loaded += About_Loaded;
            DataContext = viewModel;
        }

        private void About_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is AboutViewModel viewModel)
            {
                viewModel.Close += () => { Close(); };
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Starts the link's absolute URI as a process so the system's default handler opens
            // it; marking the event handled keeps the window from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
