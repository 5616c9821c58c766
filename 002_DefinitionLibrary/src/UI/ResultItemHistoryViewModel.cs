/*
 * Wraps one published version's metadata for a history list, reading version, timestamp, note and
 * flags straight from the shared MetaData. md must be a SlugNameVersion, or Version and SNV throw
 * InvalidCastException.
 */
using DefinitionLibrary.Shared;
using System.Collections.Generic;
using System.Globalization;

namespace DefinitionLibrary.UI
{
    public class ResultItemHistoryViewModel : ResultWithTagsViewModel
    {
        public int Version => ((SlugNameVersion)md).Version;
        public System.DateTime PublishedDateTimeUtc => md.DateTimeUtc;
        /// <summary>
        /// Converts the stored UTC time to local time and formats it with the culture chosen in the
        /// base class.
        /// </summary>
        public string DateTime { get { var dt = md.DateTimeUtc; dt = dt.ToLocalTime(); return dt.ToString(ci); } }
        public string Note { get => md.Note; }
        public string NickName { get => md.NickName; }

        public bool Clusterable => md.Clusterable;
        public bool Hopable => md.Hopable;
        public bool IsEnabled => true;

        public SlugNameVersion SNV => (SlugNameVersion)md;

        public ResultItemHistoryViewModel(MetaData md, int connIndex, IEnumerable<string> tagsToHide, System.Globalization.CultureInfo ci = null) : base(md, connIndex, tagsToHide, ci)
        {
        }
    }
}
