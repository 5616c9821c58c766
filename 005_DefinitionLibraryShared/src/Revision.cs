/*
 * Serialisable record of one published revision: slug, name and version plus URL, relative path,
 * plugin version, date and source document id. Dates are stored as text so they survive the data
 * contract.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DefinitionLibrary.Shared;

[DataContract]
public class Revision : SlugNameVersion
{
    /// <summary>
    /// Private but still serialised by the data contract; left out when null.
    /// </summary>
    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    private string url;

    [DataMember]
    public string RelativePath { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public string PluginVersion { get; set; }

    [IgnoreDataMember]
    public DateTime Date
    {
        get
        {
            // With no stored date the getter returns the current local time; assigning
            // default(DateTime) clears DateStr so the date is omitted.
            if (!String.IsNullOrEmpty(DateStr))
                return DateTime.Parse(DateStr);
            else
                return DateTime.Now;
        }
        set
        {
            if (value == default(DateTime))
                DateStr = null;
            else
                DateStr = value.ToString("o");
        }
    }

    [DataMember(Name = "Date", IsRequired = false, EmitDefaultValue = false)]
    public string DateStr { get; set; }

    [DataMember(IsRequired = false)]
    public Guid? OriginalDocumentId { get; set; } = null;

    public Revision() { }

    public Revision(string pluginVersion) { PluginVersion = pluginVersion; }

    public Revision(MetaData md, string url, string relPath, Guid? originalDocumentId)
    {
        Slug = md.Slug;
        Version = md.Version;
        Name = md.Name;
        Url = url;
        // A default DateTimeUtc leaves DateStr null, so Date then reads as the current time.
        Date = md.DateTimeUtc;
        RelativePath = relPath;
        OriginalDocumentId = originalDocumentId;
    }

    public Revision(Revision toCopy)
    {
        Url = toCopy.Url;
        RelativePath = toCopy.RelativePath;
        Version = toCopy.Version;
        Name = toCopy.Name;
        Slug = toCopy.Slug;
        DateStr = toCopy.DateStr;
        PluginVersion = toCopy.PluginVersion;
        OriginalDocumentId = toCopy.OriginalDocumentId;
    }

    public string Url
    {
        get
        {
            // When no URL was set, one is built from RepoOwner and RepoName and cached in the
            // field, after which it is serialised too.
            if (string.IsNullOrEmpty(url))
            {
                if (!string.IsNullOrEmpty(RepoOwner) && !string.IsNullOrEmpty(RepoName))
                {
                    url = Helper.CreateRepoUrl(RepoOwner, RepoName);
                }
            }

            return url;
        }
        set
        {
            url = value;
        }
    }
}
