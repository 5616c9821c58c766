/*
 * Hosts a dialog that lets the user choose a new maintainer from a list of collaborators, and
 * keeps its state in ChangeOwnerViewModel. When the window loads, the view model's CloseAction is
 * wired to set DialogResult and close the window. Text typed into the combo box is pushed into the
 * view model on each key release.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for ChangeOwner.xaml
    /// </summary>
    public partial class ChangeOwner : Window
    {
        private ChangeOwnerViewModel viewModel;
        public string NewMaintainerName => viewModel.CurrentNewMaintainer;

        public ChangeOwner(string name, string currentMaintainer, Dictionary<string, string> otherCollaborators)
        {
            InitializeComponent();
            this.viewModel = new ChangeOwnerViewModel(name, currentMaintainer, otherCollaborators);
            DataContext = this.viewModel;
            Loaded += ChangeOwner_Loaded;
        }
        public void ChangeOwner_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.DataContext is ChangeOwnerViewModel cuvm)
            {
                // The view model's confirm and cancel commands close the window through this
                // callback; setting DialogResult requires the window to have been opened with
                // ShowDialog.
                cuvm.CloseAction += (result) =>
                {
                    this.DialogResult = result;
                    this.Close();
                };
                cuvm.Load();
            }
        }
        private void ComboBox_KeyUp_Maintainer(object sender, KeyEventArgs e)
        {
            var cb = (ComboBox)sender;
            // The handler acts only when the combo box Tag holds the view model; otherwise the key
            // press is ignored.
            var vm = cb.Tag as ChangeOwnerViewModel;
            if (vm != null)
            {
                var txt = cb.Text;
                vm.CurrentNewMaintainer = txt.Trim();
            }
        }
    }
}
