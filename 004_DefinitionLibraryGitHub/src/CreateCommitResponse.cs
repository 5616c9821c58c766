/*
 * Data contracts that read only the SHA nested under the content object of a commit response,
 * ignoring other fields.
 */
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class CreateCommitResponseContent
    {
        [DataMember(IsRequired = false)] public string sha { get; set; }
    }

    [DataContract]
    class CreateCommitResponse
    {
        [DataMember(IsRequired = false)] public CreateCommitResponseContent content { get; set; }
    }
    
}
