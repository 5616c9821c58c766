/*
 * Base for view models that can close their window. The window assigns Close after loading, and
 * CloseCommand routes through the overridable CloseWindow, which does nothing while Close is
 * unset.
 */
using System;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public abstract class BaseViewModelCloseWindows : BaseViewModel, ICloseWindows
    {
        public Action Close { get; set; }
        public ICommand CloseCommand { get; }
        public BaseViewModelCloseWindows() : base() {
            CloseCommand = new Eto.Forms.RelayCommand(CloseWindow);
        }

        protected virtual void CloseWindow()
        {
            if (Close != null)
            {
                Close();
            }
        }
    }
}
