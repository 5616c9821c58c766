/*
 * Data-contract wrapper that serialises a list of metadata container items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared;

[DataContract]
public class MetaDataContainer
{
    [DataMember]
    public List<MetaDataContainerItem> Items { get; set; }
}
