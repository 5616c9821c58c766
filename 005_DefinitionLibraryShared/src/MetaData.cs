/*
 * Metadata describing one published definition, extending SlugNameVersion with authorship, tags,
 * lineage, plugins and content format. Constructors build it from a slug, from a display name plus
 * options, or as a copy of another instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Shared;
public class MetaData : SlugNameVersion
{
    public MetaData(string slug)
    {
        Slug = slug;

        // Name is derived from the slug only when one is given; a null slug leaves Name null.
        base.Name = slug == null ? null : slug.FromSlug();
    }

    public MetaData(string slug, string author)
    {
        Slug = slug;

        base.Name = slug == null ? null : slug.FromSlug();
        Author = author;
    }

    public MetaData(string slug, string author, string repoOwner, string repoName) : this(slug, author)
    {
        RepoOwner = repoOwner;
        RepoName = repoName;
    }

    /// <summary>
    /// New definitions start at version 1 with the slug derived from name. An empty author leaves
    /// Author and Maintainer null, and nested entries are copied into a new list.
    /// </summary>
    public MetaData(string name, string author, bool clusterable, bool hopable, ContentFormat cf, string url = null, IEnumerable<SlugNameVersion> nested = null)
    {
        Name = name;
        Slug = name.ToSlug();
        Version = 1;

        ContentFormat = cf;

        if (!string.IsNullOrEmpty(author))
        {
            Author = author;
            Maintainer = author;
        }

        Clusterable = clusterable;
        Hopable = hopable;

        if (nested != null)
        {
            Nested = nested.ToList();
        }
    }

    /// <summary>
    /// Lists are rebuilt with new element objects, so adding or removing items in the copy does not
    /// touch the source; null or empty lists and empty strings come through as null.
    /// </summary>
    public MetaData(MetaData toCopy) : base(toCopy)
    {

        NickName = toCopy.NickName;
        Clusterable = toCopy.Clusterable;
        Hopable = toCopy.Hopable;

        ContentFormat = toCopy.ContentFormat;

        this.DateTimeUtc = toCopy.DateTimeUtc;

        if ((toCopy.Nested?.Count ?? 0) > 0)
        {
            Nested = toCopy.Nested.Select(n => new SlugNameVersion(n)).ToList();
        }

        if ((toCopy.Tags?.Count ?? 0) > 0)
        {
            Tags = toCopy.Tags.Select(t => string.Copy(t)).ToList();
        }

        if (!string.IsNullOrEmpty(toCopy.Author))
            this.Author = string.Copy(toCopy.Author);

        if (!string.IsNullOrEmpty(toCopy.Maintainer))
            this.Maintainer = string.Copy(toCopy.Maintainer);

        if (!string.IsNullOrEmpty(toCopy.Note))
            this.Note = string.Copy(toCopy.Note);

        if ((toCopy.Lineage?.Count ?? 0) > 0)
        {
            Lineage = toCopy.Lineage.Select(n => new SlugNameVersion(n)).ToList();
        }

        if ((toCopy.Plugins?.Count ?? 0) > 0)
        {
            Plugins = toCopy.Plugins.Select(p => new NameVersion(p)).ToList();
        }

        if (toCopy.OriginalHost != null)
            this.OriginalHost = new SlugNameVersion(toCopy.OriginalHost);

        if (!string.IsNullOrEmpty(toCopy.Sha1))
            this.Sha1 = toCopy.Sha1;
    }

    public string NickName { get; set; }
    public bool Clusterable { get; set; }

    public bool Hopable { get; set; }

    public List<SlugNameVersion> Nested { get; set; }

    public List<string> Tags { get; set; }

    public string Author { get; set; }

    public string Maintainer { get; set; }

    /// <summary>
    /// Copied as is and used as Revision.Date when a revision is built from this metadata.
    /// </summary>
    public DateTime DateTimeUtc { get; set; }
    public string Note { get; set; }

    public List<SlugNameVersion> Lineage { get; set; }

    public List<NameVersion> Plugins { get; set; }

    public SlugNameVersion OriginalHost { get; set; }

    public string Sha1 { get; set; }

    public ContentFormat ContentFormat { get; set; }
}
