/*
 * Hosts AddLocationlViewModel and closes with one of two outcomes. On confirm it closes with
 * DialogResult true and the checked location in NewLocation; on cancel it closes with false and a
 * null NewLocation. The view model receives the authentication context, the location factory and
 * the URI wording for its prompt.
 */
using DefinitionLibrary.Shared;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public partial class AddLocationWindow : Window
    {
        public IRemoteStorageLocation NewLocation { get; private set; }

        public AddLocationWindow(
            IAuthenticationContext authContext,
            Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn,
            string uriDescriptor,
            string uriToolTip,
            IFileLogger logger)
        {
            InitializeComponent();
            var viewModel = new AddLocationlViewModel(authContext, locationFactoryFn, uriDescriptor, uriToolTip, logger);
            viewModel.OnConfirm += OnConfirm;
            viewModel.OnCancel += OnCancel;
            this.DataContext = viewModel;
        }

        private void OnConfirm(IRemoteStorageLocation newStorageLocation)
        {
            this.DialogResult = true;
            this.NewLocation = newStorageLocation;
            this.Close();
        }

        private void OnCancel()
        {
            this.DialogResult = false;
            this.NewLocation = null;
            this.Close();
        }

        /// <summary>
        /// Feeds the text to the view model on each key release, which clears the previous check
        /// status and disables confirm until the new URL is checked.
        /// </summary>
        private void Url_KeyUp(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (this.DataContext is AddLocationlViewModel vm)
            {
                var url = textBox.Text;

                vm.ReviewCanCheck(url);
            }
        }
    }
}
