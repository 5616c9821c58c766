/*
 * Carries one set of connection settings through data contract serialization, pairing a list of
 * URLs with a single client id and login.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{
    [DataContract]
    public class ConnectionGroup
    {
        /// <summary>
        /// A null value here is left out of the output, while ClientId, Login and Urls are written
        /// even when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Label { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string TenantId { get; set; }

        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public List<string> Urls { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ContextType { get; set; }

    }
}
