/*
 * Minimal log record naming a location, slug and version, with version defaulting to 1; members
 * are virtual for subclasses.
 */
using System;

namespace DefinitionLibrary.Shared;

public class LogDataBasic
{
    public LogDataBasic(string locationId, string slug, int version = 1, bool modified = false)
    {
        LocationId = locationId;

        init(slug, version);
    }
    private void init(string slug, int version = 1)
    {
        Slug = slug;
        Version = version;
    }
    public virtual string Slug { get; set; }

    public virtual int Version { get; set; }

    public virtual string LocationId { get; set; }

    public virtual string RepoOwner { get; set; }

    public virtual string RepoName { get; set; }
}
