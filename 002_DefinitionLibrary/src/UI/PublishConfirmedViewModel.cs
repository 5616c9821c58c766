/*
 * Holds the revision, location label, platform and owner captured when a candidate row is
 * published, and shows them as a one-line confirmation row. It shows only while the inherited
 * displayChanged flag is set; isTopLevelCandidate is likewise stored in an inherited field.
 */
using DefinitionLibrary.Shared;
using System.Windows;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// published row, bound from PublishViewModel
    /// </summary>
    public class PublishConfirmedViewModel : BasePublishViewModel
    {
        private readonly Revision revision;
        private readonly string label;
        private readonly string platform;
        private readonly string owner;

        /// <summary>
        /// Created from publish
        /// </summary>
        public PublishConfirmedViewModel(Revision revision, 
            string label, string platform, string owner, bool isTopLevelCandidate)
        {
            this.revision = revision;
            this.label = label;
            this.platform = platform;
            this.owner = owner;
            this.isTopLevelCandidate = isTopLevelCandidate;
        }

        public override Revision ExampleRevision => revision;
        public override string DescriptionMarkdown => base.DescriptionMarkdown;

        /// <summary>
        /// Owner text is appended only when it is non-empty; for example, name "Foo", version 3,
        /// label "Main", platform "P" and an empty owner give "Foo v3 published successfully to
        /// Main | P".
        /// </summary>
        public string ConfirmationMessage =>
            $"{revision.Name} v{revision.Version} published successfully to {label} | {platform}"
             + (string.IsNullOrEmpty(owner) ? "" : " | " + owner);

        public override Visibility Visibility => (displayChanged)
            ? Visibility.Visible
            : Visibility.Collapsed;

    }
}
