/*
 * Shared GitHub types: a holder for the outcome of a raw GraphQL POST, a record of a commit and
 * file SHA, and data contracts for repository content entries and for repository listings.
 * GitHubGraphQlReturnData is filled by GetGraphQlQueryResponse, and the other types are plain
 * values or JSON mappings.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using DefinitionLibrary.Shared;
using Octokit;
using Octokit.GraphQL;

// ReSharper disable RedundantNameQualifier

// ReSharper disable InconsistentNaming

#pragma warning disable 1591

namespace DefinitionLibrary.GitHub
{
    /// <summary>
    /// GetGraphQlQueryResponse starts this with Success false and StatusCode null, and leaves them
    /// so if the request throws, storing the exception in Exception instead; ResponseJson is null
    /// when the body could not be read.
    /// </summary>
    class GitHubGraphQlReturnData
    {
        public HttpStatusCode? StatusCode;
        public bool Success;
        public string RequestQueryJson;
        public string ResponseJson;
        public Exception Exception;
    }

    public class FileSha1Details
    {
        /// <summary>
        /// Only the message and date are required, so new FileSha1Details(msg, date) leaves the
        /// login and both SHAs null.
        /// </summary>
        public FileSha1Details(string commitMessage, DateTime commitDate, string authorLogin = null,
            string commitSha1 = null, string fileSha1 = null)
        {
            CommitMessage = commitMessage;
            CommitDate = commitDate;
            CommitSha1 = commitSha1;
            FileSha1 = fileSha1;
            AuthorLogin = authorLogin;
        }

        public string CommitMessage { get; set; }
        public DateTime CommitDate { get; set; }
        public string CommitSha1 { get; set; }
        public string FileSha1 { get; set; }
        public string AuthorLogin { get; set; }
    }

    /// <summary>
    /// GitHub Data for Consolidated Document
    /// </summary>
    [DataContract]
    public class RepositoryContent
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }
    }

    /// <summary>
    /// Maps one repository from a listing by id, name, full_name, html_url and private; the id is a
    /// long.
    /// </summary>
    [DataContract]
    class RepositoryFromDiscovery
    {
        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "full_name")]
        public string FullName { get; set; }

        [DataMember(Name = "html_url")]
        public string HtmlUrl { get; set; }

        [DataMember(Name = "private")]
        public bool IsPrivate { get; set; }
    }
}
