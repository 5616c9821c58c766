/*
 * Data contracts for a GraphQL commit-history reply shaped data.repository.ref.target.history,
 * with a list of errors alongside data. The history holds commit nodes plus a pageInfo cursor
 * pair, and each node gives the message, authored date, commit oid, author login and the oid of
 * the object at a file path. GraphQLRequest wraps a query and its variables for sending. This
 * file's Repository is the namespace's own class; files that also import Octokit alias Repository
 * to Octokit's type, so a reference there does not mean this one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class GitHubGraphQLResponse
    {
        [DataMember(Name = "data")]
        public RepositoryData Data { get; set; }

        /// <summary>
        /// GraphQL reports failures here, and data may be null or partial when it does.
        /// </summary>
        [DataMember(Name = "errors")]
        public List<GraphQLError> Errors { get; set; }
    }

    [DataContract]
    class GraphQLError
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "path")]
        public List<string> Path { get; set; }

        /// <summary>
        /// Each location gives the line and column in the query text where the error was found.
        /// </summary>
        [DataMember(Name = "locations")]
        public List<ErrorLocation> Locations { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    [DataContract]
    class ErrorLocation
    {
        [DataMember(Name = "line")]
        public int Line { get; set; }

        [DataMember(Name = "column")]
        public int Column { get; set; }
    }

    [DataContract]
    class RepositoryData
    {
        [DataMember(Name = "repository")]
        public Repository Repository { get; set; }
    }

    [DataContract]
    class Repository
    {
        [DataMember(Name = "ref")]
        public TestRef Ref { get; set; }
    }

    [DataContract]
    class TestRef
    {
        [DataMember(Name = "target")]
        public CommitTarget Target { get; set; }
    }

    [DataContract]
    class CommitTarget
    {
        [DataMember(Name = "history")]
        public CommitHistory History { get; set; }
    }

    [DataContract]
    class CommitHistory
    {
        [DataMember(Name = "nodes")]
        public List<CommitNode> Nodes { get; set; }

        [DataMember(Name = "pageInfo")]
        public PageInfo PageInfo { get; set; }
    }

    /// <summary>
    /// The standard GraphQL cursor pair, reused by the pull-request contracts.
    /// </summary>
    [DataContract]
    class PageInfo
    {
        [DataMember(Name = "hasNextPage")]
        public bool HasNextPage { get; set; }

        [DataMember(Name = "endCursor")]
        public string EndCursor { get; set; }
    }

    [DataContract]
    class CommitNode
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "authoredDate")]
        public string AuthoredDateStr { get; set; }
        /// <summary>
        /// Parsed on each read, so a null or malformed AuthoredDateStr throws here.
        /// </summary>
        public DateTime AuthoredDate => DateTime.Parse(AuthoredDateStr);

        /// <summary>
        /// This oid is the commit's own SHA, distinct from File.Object.Oid, which is the SHA of the
        /// object at the file path.
        /// </summary>
        [DataMember(Name = "oid")]
        public string CommitSha1 { get; set; }

        [DataMember(Name = "file")]
        public CommitFile File { get; set; }

        [DataMember(Name = "author")]
        public CommitNodeAuthor Author { get; set; }
    }

    [DataContract]
    class CommitNodeAuthor
    {
        [DataMember(Name = "user")]
        public CommitNodeAuthorUser User { get; set; }
    }

    [DataContract]
    class CommitNodeAuthorUser
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }
    }

    [DataContract]
    class CommitFile
    {
        [DataMember(Name = "object")]
        public CommitObject Object { get; set; }
    }

    [DataContract]
    class CommitObject
    {
        /// <summary>
        /// Oid of the object found at the path inside that commit.
        /// </summary>
        [DataMember(Name = "oid")]
        public string Oid { get; set; }
    }

    [DataContract]
    class GraphQLRequest
    {
        public GraphQLRequest(string query, Dictionary<string, object> variables = null)
        {
            Query = query;
            Variables = variables;
        }

        [DataMember(Name = "query")]
        public string Query { get; set; }

        /// <summary>
        /// The constructor assigns after this initializer, so omitting variables leaves Variables
        /// null, not empty.
        /// </summary>
        [DataMember(Name = "variables")]
        public Dictionary<string, object> Variables { get; set; } = new Dictionary<string, object>();
    }
}
