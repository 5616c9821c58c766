/*
 * Data contracts for a GraphQL pull-request reply shaped data.repository.pullRequests, holding a
 * pageInfo cursor pair and a list of edges. Each edge wraps a node with the head branch name, the
 * author, the body text and the merge commit. Commit dates are kept as strings and parsed only
 * when CommittedDate is read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class MergeCommit
    {
        [DataMember(Name = "committedDate")]
        public string CommittedDateStr { get; set; }
        /// <summary>
        /// Parsed on each read, so a null or malformed CommittedDateStr throws here.
        /// </summary>
        public DateTime CommittedDate => DateTime.Parse(CommittedDateStr);
    }

    [DataContract]
    public class AuthorForPR
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }

        /// <summary>
        /// The GraphQL __typename meta field, naming the concrete type of the author object.
        /// </summary>
        [DataMember(Name = "__typename")]
        public string TypeName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    [DataContract]
    class Node
    {
        [DataMember(Name = "headRefName")]
        public string HeadRefName { get; set; }

        [DataMember(Name = "author")]
        public AuthorForPR Author { get; set; }

        [DataMember(Name = "bodyText")]
        public string BodyText { get; set; }

        /// <summary>
        /// Null in the reply when the pull request has no merge commit, so check it before reading
        /// CommittedDate.
        /// </summary>
        [DataMember(Name = "mergeCommit")]
        public MergeCommit MergeCommit { get; set; }
    }

    [DataContract]
    class Edge
    {
        [DataMember(Name="node")]
        public Node Node { get; set; }
    }

    [DataContract]
    class PullRequests
    {
        /// <summary>
        /// The same PageInfo type as the commit history, giving hasNextPage and endCursor.
        /// </summary>
        [DataMember(Name="pageInfo")]
        public PageInfo PageInfo { get; set; }

        [DataMember(Name="edges")]
        public List<Edge> Edges { get; set; }
    }

    [DataContract]
    class RepositoryForPRs
    {
        [DataMember(Name="pullRequests")]
        public PullRequests PullRequests { get; set; }
    }

    [DataContract]
    class GraphQlDataForPRs
    {
        [DataMember(Name="repository")]
        public RepositoryForPRs Repository { get; set; }
    }

    [DataContract]
    class GetPullRequestsResponse
    {
        [DataMember(Name = "data")]
        public GraphQlDataForPRs Data { get; set; }
    }

}
