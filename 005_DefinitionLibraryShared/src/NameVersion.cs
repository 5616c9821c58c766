/*
 * Serialisable name and version pair with value equality.
 */
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared;

[DataContract]
public class NameVersion
{
    public NameVersion() { }
    public NameVersion(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public NameVersion(NameVersion toCopy)
    {
        Name = string.Copy(toCopy.Name);
        Version = toCopy.Version;
    }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Version { get; set; }

    public override int GetHashCode()
    {
        return Name.GetHashCode() ^ Version.GetHashCode();
    }

    /// <summary>
    /// Equal only for the same runtime type when both Name and Version pass Eq; the hash XORs both
    /// parts, so both must be non-null to hash.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }

        var nv = (NameVersion)obj;

        return this.Name.Eq(nv.Name) && this.Version.Eq(nv.Version);
    }
}
