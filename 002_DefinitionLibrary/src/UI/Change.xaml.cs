/*
 * Window that shows a ChangeViewModel built from the remote storage manager, canvas context and
 * canvas positioner. On Loaded it wires the view model's Close action and then awaits its Load.
 * Once content is rendered, the update list is scrolled to the top, and each list view scrolls to
 * its selected item or its last item when it loads.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using System.Windows;
using System.Windows.Controls;

namespace DefinitionLibrary.UI
{
    public partial class Change : Window
    {
        public readonly ChangeViewModel ViewModel;
        public Change(IRemoteStorageManager rsm, ICanvasContext cc, ICanvasPositioner cp)
        {
            InitializeComponent();
            ViewModel = new ChangeViewModel(rsm, cc, cp);
            DataContext = ViewModel;
            Loaded += Change_Loaded;
            ContentRendered += Content_Rendered;
        }

        private void Content_Rendered(object sender, System.EventArgs e)
        {
            UpdateItemsScrollViewer.ScrollToTop();
        }

        private async void Change_Loaded(object sender, RoutedEventArgs e)
        {

            if (DataContext is ChangeViewModel viewModel)
            {
                viewModel.Close += () => { Close(); };
                await viewModel.Load();
            }
        }


        private void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            ListView listView = (ListView)sender;
            if (listView.SelectedItem == null)
            {
                // With five items and nothing selected, the index is 4, the last item; an empty
                // list gives -1 and nothing scrolls.
                int index = listView.Items.Count - 1;
                if (index >= 0)
                {
                    var item = listView.Items[index];
                    listView.ScrollIntoView(item);                    
                }
            }
            else
            {
                listView.ScrollIntoView(listView.SelectedItem);
            }
        }
    }
}
