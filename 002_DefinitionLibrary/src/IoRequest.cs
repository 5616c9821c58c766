/*
 * Describes a data contract that serializes as a Content object holding one algo string.
 */
using System.Net.Http;
using System.Runtime.Serialization.Json;

using System.Runtime.Serialization;

namespace DefinitionLibrary
{
    [DataContract]
    internal class IoRequest
    {
        [DataMember]
        public IoRequestContent Content { get; set; }
    }

    [DataContract]
    internal class IoRequestContent
    {
        /// <summary>
        /// Serialized under its exact property name, since DataMember sets no Name.
        /// </summary>
        [DataMember]
        public string algo { get; set; }
    }
}
