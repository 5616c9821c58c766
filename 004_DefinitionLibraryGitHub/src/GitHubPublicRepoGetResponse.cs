/*
 * Data contract that reads the optional message and private fields from a repository GET response.
 */
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class GitHubPublicRepoGetResponse
    {
        [DataMember(Name = "message", IsRequired = false)]
        public string Message { get; set; }

        [DataMember(Name = "private", IsRequired = false)]
        public bool Private { get; set; } = true;
    }
}
