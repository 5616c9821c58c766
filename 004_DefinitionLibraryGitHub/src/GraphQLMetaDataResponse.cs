/*
 * Data contracts for a GraphQL reply shaped data.repository.object, where each ObjectData may hold
 * text, a list of entries or a commit history, depending on what the query selected. Entries hold
 * their own ObjectData, so the tree nests to any depth the query requested. History nodes each
 * carry the author login, the authored date, the message and the object found at a file path.
 * Dates enter through a string property that parses into a DateTimeOffset field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class ObjectData
    {
        /// <summary>
        /// All three members are optional, so each is null when the reply omits it.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string text { get; set; }
        [DataMember(IsRequired = false)]
        public List<Entry> entries { get; set; }
        [DataMember(IsRequired = false)]
        public HistoryData history { get; set; }
    }

    [DataContract]
    class HistoryData
    {
        [DataMember]
        public List<NodeData> nodes { get; set; }
    }

    [DataContract]
    class NodeData
    {
        [DataMember]
        public AuthorData author { get; set; }

        /// <summary>
        /// No DataMember here, so the serializer ignores this field and fills it only through
        /// rawAuthoredDate.
        /// </summary>
        public DateTimeOffset authoredDate;

        /// <summary>
        /// Maps the JSON authoredDate string to the authoredDate field above.
        /// </summary>
        [DataMember(Name = "authoredDate")]
        public string rawAuthoredDate
        {
            get => authoredDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // Runs during deserialization, so a null or unparseable date makes the read throw.
            set => authoredDate = DateTimeOffset.Parse(value);
        }

        [DataMember]
        public string message { get; set; }

        [DataMember]
        public FileData file { get; set; }
    }

    [DataContract]
    class AuthorData
    {
        [DataMember]
        public User_GraphQl user { get; set; }
    }

    [DataContract]
    class User_GraphQl
    {
        [DataMember]
        public string login { get; set; }
    }

    [DataContract]
    class FileData
    {
        /// <summary>
        /// The @ escapes the C# keyword, so the JSON member name is object.
        /// </summary>
        [DataMember]
        public ObjectData @object { get; set; }
    }

    [DataContract]
    class Entry
    {
        [DataMember(IsRequired = false)]
        public string name { get; set; }
        [DataMember(IsRequired = false)]
        public ObjectData @object { get; set; }
    }

    [DataContract]
    class RepositoryDataForMetaData
    {
        [DataMember]
        public ObjectData @object { get; set; }
    }

    [DataContract]
    class MetaDataResponseData
    {
        [DataMember]
        public RepositoryDataForMetaData repository { get; set; }
    }

    [DataContract]
    class GraphQlMetaDataResponse
    {
        [DataMember]
        public MetaDataResponseData data { get; set; }
    }

}
