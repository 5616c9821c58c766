/*
 * One serialised metadata entry with short member names, keeping its timestamp as an ISO string
 * and its content format as a folder name.
 */
using System;
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared;

[DataContract]
public class MetaDataContainerItem
{
    [DataMember(Name = "md", IsRequired = true)]
    public string MetaDataStr { get; set; }

    [DataMember(Name = "dt", IsRequired = true)]
    public string DateTimeStr { get; set; }

    /// <summary>
    /// The setter stores UTC in round-trip "o" form; the getter parses it back adjusted to UTC.
    /// </summary>
    public DateTime DateTime
    {
        get
        {
            return DateTime.Parse(DateTimeStr, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        }
        set
        {
            DateTimeStr = value.ToUniversalTime().ToString("o");
        }
    }

    [DataMember(Name = "note", IsRequired = false, EmitDefaultValue = false)]
    public string Note { get; set; }

    [DataMember(Name = "by", IsRequired = false, EmitDefaultValue = false)]
    public string Author { get; set; }

    [DataMember(Name = "dir", IsRequired = false, EmitDefaultValue = false)]
    public string Folder { get; set; }

    private ContentFormat contentFormat;
    /// <summary>
    /// contentFormat is not serialised, so after loading it is rebuilt lazily from Folder while it
    /// holds the default; the setter rewrites Folder only when the format actually changes.
    /// </summary>
    public ContentFormat ContentFormat 
    { 
        get
        {
            if (contentFormat == default(ContentFormat))
                contentFormat = Folder.ToContentFormat();

            return contentFormat;
        }
        set
        {
            if (contentFormat != value || value == default(ContentFormat))
            {
                Folder = value.FolderName();
                contentFormat = value;
            }
        }
    }
}
