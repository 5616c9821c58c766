/*
 * Builds bindable rows from MetaData for result lists. The abstract base stores the metadata,
 * location index and a formatting culture, and builds the visible tag list once at construction.
 * SearchResultViewModel adds name, version, location details, author text and a plugin list, and
 * casts the metadata to SlugNameVersion for its first four properties.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace DefinitionLibrary.UI
{
    public abstract class ResultWithTagsViewModel : BaseViewModel
    {
        protected readonly MetaData md;

        public virtual ObservableCollection<string> Tags { get; }

        public virtual int LocationIndex { get; private set; }

        protected bool isSelected;
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        public ResultWithTagsViewModel(MetaData md, int locationIndex, IEnumerable<string> tagsToHide, CultureInfo ci = null)
        {
            this.md = md;
            this.LocationIndex = locationIndex;

            // Hiding applies only when the first entry of tagsToHide is non-empty; then each tag
            // that Eq matches against any hidden tag is dropped, so tags ["x","y"] with hide ["y"]
            // leave ["x"]. Tags is never null: it is empty when md has no tags.
            var hasTags = md.Tags?.Count > 0;
            var hasTagsToHide = tagsToHide != null && tagsToHide.Any() && !string.IsNullOrEmpty(tagsToHide.First());
            if (hasTags && hasTagsToHide)
            {
                Tags = new ObservableCollection<string>(md.Tags.Where(t => tagsToHide.All(tth => !t.Eq(tth))));
            }
            else if (hasTags)
            {
                Tags = new ObservableCollection<string>(md.Tags);
            }
            else
            {
                Tags = new ObservableCollection<string>();
            }

            if (ci != null)
                this.ci = ci;
        }

        /// <summary>
        /// This is initialised before the constructor body runs, so it is the current UI culture
        /// unless a ci argument replaces it.
        /// </summary>
        protected CultureInfo ci = CultureInfo.CurrentUICulture;
    }

    public class SearchResultViewModel : ResultWithTagsViewModel
    {
        public string Name => ((SlugNameVersion)md).Name;
        /// <summary>
        /// Shows the version in parentheses, so version 3 becomes "(3)".
        /// </summary>
        public string Versions => $"({((SlugNameVersion)md).Version})";
        public int LatestVersion => ((SlugNameVersion)md).Version;
        public string Slug => ((SlugNameVersion)md).Slug;

        public bool Clusterable => md.Clusterable;
        public bool Hopable => md.Hopable;
        public string LocationId => locationId;
        public string Label => label;
        public string Platform => platform;
        public string Owner => owner;
        public bool IsEnabled => true;
        public string Maintainer => md.Maintainer;
        public ContentFormat ContentFormat => md.ContentFormat;
        public string ContentFormatStr => ContentFormat.FolderName();

        public string AuthorName { get; private set; }
        public string MaintainerName { get; private set; }
        public string LatestPublishDate { get { var dt = md.DateTimeUtc; dt = dt.ToLocalTime(); return dt.ToString(ci); } }
        public DateTime LatestPublishDateTime => md.DateTimeUtc.ToLocalTime();
        /// <summary>
        /// Empty when both names are empty, and the single name when only one is set. When both are
        /// set it gives "A/B" if Eq finds them different, and otherwise just AuthorName.
        /// </summary>
        public string AuthorMaintainer => !string.IsNullOrEmpty(AuthorName) || !string.IsNullOrEmpty(MaintainerName) ? (!string.IsNullOrEmpty(AuthorName) && string.IsNullOrEmpty(MaintainerName) ? AuthorName : (string.IsNullOrEmpty(AuthorName) && !string.IsNullOrEmpty(MaintainerName) ? MaintainerName : (!AuthorName.Eq(MaintainerName) ? $"{AuthorName}/{MaintainerName}" : $"{AuthorName}"))) : "";

        private List<string> plugins;
        public List<string> Plugins => plugins;

        public SearchResultViewModel(MetaData md, string locationId, string label, string platform, string owner, int locationIndex, string authorName, string maintainerName, IEnumerable<string> tagsToHide, CultureInfo ci = null) : base(md, locationIndex, tagsToHide, ci)
        {
            AuthorName = authorName;
            MaintainerName = maintainerName;
            // Null when md.Plugins is null. Otherwise it skips null entries and names containing
            // "Grasshopper" (case-sensitive), then joins name and version with a space, so "Foo"
            // and "1.2" give "Foo 1.2".
            plugins = md.Plugins?.Where(p=>p != null && !(p.Name?.Contains("Grasshopper") ?? false))?.Select(p => string.Join(" ", p?.Name, p?.Version)).Where(s => !string.IsNullOrEmpty(s)).ToList();
            this.locationId = locationId;
            this.label = label;
            this.platform = platform;
            this.owner = owner;
        }

        private string label;
        private string platform;
        private string owner;
        private string locationId;
    }

}
