/*
 * Wraps a single URL as a serializable data contract member.
 */
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared
{
    [DataContract]
    public class ConnectionItem
    {
        [DataMember]
        public string Url { get; set; }
    }
}
