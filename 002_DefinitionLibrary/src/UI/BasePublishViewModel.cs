/*
 * Base for rows in the publish view. Subclasses supply a sample Revision and compute Visibility
 * from the three display flags. UpdateVisibility stores those flags and then raises a Visibility
 * change notification, so bindings re-read the subclass result.
 */
using DefinitionLibrary.Shared;
using System.Windows;

namespace DefinitionLibrary.UI
{
    public abstract class BasePublishViewModel : BaseViewModel
    {
        public abstract Revision ExampleRevision { get; }

        protected bool displayChanged = true;
        protected bool displayPotentialSnippets = false;
        protected bool displayUnchanged = false;
        protected bool isTopLevelCandidate = false;

        public bool IsTopLevelCandidate => isTopLevelCandidate;

        public virtual string DescriptionMarkdown => null;

        public abstract Visibility Visibility { get; }

        /// <summary>
        /// The flags are stored before the notification because bindings read Visibility as soon as
        /// the change is raised.
        /// </summary>
        public virtual void UpdateVisibility(bool displayChanged, bool displayPotentialSnippets, bool displayUnchanged)
        {
            this.displayChanged = displayChanged;
            this.displayPotentialSnippets = displayPotentialSnippets;
            this.displayUnchanged = displayUnchanged;

            OnPropertyChanged(nameof(Visibility));
        }
    }
}
