/*
 * Identifies a definition by name, slug and version, with optional repository owner and name, as a
 * data contract. Equality and hashing use only name, slug and version, so two instances that
 * differ only in their repository fields count as equal.
 */
using System;
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared {
  [DataContract]
  public class SlugNameVersion
  {
    #region fields
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Slug { get; set; }
    [DataMember]
    public int Version { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public string RepoOwner { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public string RepoName { get; set; }
    #endregion

    #region constructors
    public SlugNameVersion()
    {
    }
    public SlugNameVersion(string name, string slug, int version)
    {
      this.Name = name;
      this.Slug = slug;
      this.Version = version;
    }
    public SlugNameVersion(string name, string slug, int version, string repoOwner, string repoName) : this(name, slug, version)
    {
      this.RepoOwner = repoOwner;
      this.RepoName = repoName;
    }
    /// <summary>
    /// Accepts a null source, in which case every field stays null and Version becomes 0. A null or
    /// empty Name or Slug is left null rather than copied, and non-empty ones are copied with
    /// string.Copy.
    /// </summary>
    public SlugNameVersion(SlugNameVersion toCopy)
    {
      if (!string.IsNullOrEmpty(toCopy?.Name))
        this.Name = string.Copy(toCopy.Name);

      if (!string.IsNullOrEmpty(toCopy?.Slug))
        this.Slug = string.Copy(toCopy.Slug);

      this.Version = toCopy?.Version ?? 0;
      this.RepoOwner = toCopy?.RepoOwner;
      this.RepoName = toCopy?.RepoName;
    }
    #endregion

    public override int GetHashCode()
    {
      // XORs the hashes of the three members that Equals compares; a null Name or Slug contributes
      // 0.
      return (Name?.GetHashCode() ?? 0) ^ (Slug?.GetHashCode() ?? 0) ^ Version.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      // The exact GetType check means an instance of a derived type never equals a base instance.
      if (obj == null || GetType() != obj.GetType())
      {
        return false;
      }
      var b = (SlugNameVersion)obj;
      // Repository owner and name are not compared.
      return Name.Eq(b.Name) && Slug.Eq(b.Slug) && Version == b.Version;
    }
  }
}
