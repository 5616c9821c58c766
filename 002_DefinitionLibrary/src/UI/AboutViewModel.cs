/*
 * Read-only view model for the about window that exposes the plugin name, version, description,
 * author and documentation link from DefinitionLibraryInfo for binding. It closes its window
 * through the inherited Close action.
 */
using Eto.Forms;
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class AboutViewModel : BaseViewModelCloseWindows
    {
        public string Name { get { return DefinitionLibraryInfo.PluginName; } }
        public string Version {  get { return DefinitionLibraryInfo.PluginVersion; } }
        public string Description {  get { return DefinitionLibraryInfo.PluginDescription; } }
        public string AuthorName { get { return DefinitionLibraryInfo.PluginAuthorName; } }        
        public string AuthorContact {  get { return DefinitionLibraryInfo.PluginAuthorContact; } }
        public string DocumentUrlExplanation {  get { return "Documentation is avaiable at"; } }
        public string DocumentationUrl { get { return DefinitionLibraryInfo.ReleasesRepoUrl; } }        
        readonly ICommand OpenDocumentUrlCommand;        

        public AboutViewModel() : base()
        {
            // The command wraps OpenDocumentUrl, which starts DocumentationUrl as a process so the
            // default handler opens the releases link.
            OpenDocumentUrlCommand = new RelayCommand(OpenDocumentUrl);
        }

        private void OpenDocumentUrl()
        {
            Process.Start(DocumentationUrl);
        }

        protected override void CloseWindow()
        {
            // When no window has assigned Close yet, the close command does nothing.
            if (Close != null)
            {
                Close();
            }
        }
    }
}
