/*
 * Holds the state of the change-maintainer dialog: a sorted list of collaborator names, the
 * entered name, whether that name is accepted, and a warning text that follows the entry. The
 * collaborators dictionary maps each selectable name to a login, and entering a name that is a key
 * picks up its login and enables confirming. The confirm and cancel commands report their result
 * through CloseAction, which the window sets before calling Load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Forms;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class ChangeOwnerViewModel : BaseViewModel
    {
        public Action<bool?> CloseAction { get; set; }
        public ICommand UpdateNewMaintainerEnabledCommand { get; }
        public ICommand SetNewMaintainerCommand { get; }
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Keys are the names offered in the list; values are the logins copied into
        /// NewMaintainerLogin on a match.
        /// </summary>
        private Dictionary<string, string> originalOtherCollaborators;
        private string currentNewMaintainer;
        private bool newMaintainerEnabled;
        public string NewMaintainerLogin { get; private set; }
        public string Warning
        {
            get
            {
                if (!string.IsNullOrEmpty(this.currentNewMaintainer))
                {
                    return $"Attention: if you set {this.currentNewMaintainer} as the new maintainer, you will not be able to publish any new versions of {this.Name}.";
                }
                return $"Changing the maintainer will prevent you from publishing any new versions of {this.Name}.";
            }
        }

        public string Name { get; set; }
        public string CurrentMaintainer { get; set; }
        public ObservableCollection<string> RepoNewMaintainers { get; set; }

        public string CurrentNewMaintainer { 
            get { return this.currentNewMaintainer; } 
            set 
            {
                if (value != this.currentNewMaintainer)
                {
                    this.currentNewMaintainer = value;
                    // A match needs the whole entry to equal a key under the dictionary's
                    // comparer; partial text typed into the combo box leaves confirming disabled.
                    if (this.originalOtherCollaborators.ContainsKey(this.currentNewMaintainer))
                    {
                        this.NewMaintainerLogin = this.originalOtherCollaborators[this.currentNewMaintainer];
                        this.newMaintainerEnabled = true;
                    }
                    else
                    {
                        this.newMaintainerEnabled = false;
                    }
                    // Warning depends on the entry, so it is re-raised along with the enabled
                    // flag.
                    this.OnPropertyChanged(nameof(this.CurrentNewMaintainer));
                    this.OnPropertyChanged(nameof(this.NewMaintainerEnabled));
                    this.OnPropertyChanged(nameof(this.Warning));
                }
            }
        }

        public bool NewMaintainerEnabled
        {
            get { return this.newMaintainerEnabled; }
        }

        public ChangeOwnerViewModel(string name, string currentMaintainer, Dictionary<string, string> otherCollaborators)
        {
            this.Name = name;
            this.CurrentMaintainer = currentMaintainer;
            this.originalOtherCollaborators = otherCollaborators;
            // The names are sorted with the default string comparer, and the dictionary itself is
            // kept for lookups.
            this.RepoNewMaintainers = new ObservableCollection<string>(otherCollaborators.Keys.OrderBy(c => c));
            this.SetNewMaintainerCommand = new RelayCommand(this.SetNewMaintainer);
            this.UpdateNewMaintainerEnabledCommand = new RelayCommand(this.UpdateNewMaintainerEnabled);
            this.CancelCommand = new RelayCommand(this.Cancel);
        }

        public void Load()
        {
            this.OnPropertyChanged(nameof(this.RepoNewMaintainers));
        }
        private void UpdateNewMaintainerEnabled()
        {
            // This applies the same rule as the setter, with an explicit guard so that an empty or
            // null entry disables confirming without a dictionary lookup.
            this.newMaintainerEnabled = !string.IsNullOrEmpty(this.currentNewMaintainer)
                && this.originalOtherCollaborators.ContainsKey(this.currentNewMaintainer);
            this.OnPropertyChanged(nameof(this.NewMaintainerEnabled));
        }
        private void SetNewMaintainer()
        {
            // Closes with true when any text was entered and false when the entry is empty.
            this.CloseAction?.Invoke(!string.IsNullOrEmpty(this.currentNewMaintainer));
        }
        private void Cancel()
        {
            this.CloseAction?.Invoke(false);
        }
    }
}
