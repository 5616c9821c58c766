/*
 * Minimal INotifyPropertyChanged base that the view models use to tell WPF bindings that a
 * property changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DefinitionLibrary.UI
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        #region Binding Properties / Methods

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
