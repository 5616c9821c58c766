/*
 * Data contracts for a commit-list response, whose items carry a sha, a commit holding the message
 * and author date, and an author login, together with plain unattributed classes for SHA, version
 * and history summaries. The date getters parse the raw strings on each read instead of at
 * deserialization. Sha1Details pairs a SHA with a date and login, VersionSha1Details adds a
 * version number, and VersionSummary holds a list of VersionSummaryItem entries that each list
 * nested slugs with versions, plus tags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class GitHubCommitResponse
    {
        /// <summary>
        /// Maps the top-level items array of the response.
        /// </summary>
        [DataMember(Name = "items")]
        public List<GitHubCommitItem> Items { get; set; }
    }

    [DataContract]
    class GitHubCommitItem
    {
        [DataMember(Name = "sha")]
        public string Sha { get; set; }

        /// <summary>
        /// The nested commit object holds message and git author date, while the sibling author
        /// below holds only the account login.
        /// </summary>
        [DataMember(Name = "commit")]
        public CommitDetails CommitDetails { get; set; }

        [DataMember(Name = "author")]
        public AuthorDetails AuthorDetails { get; set; }
    }

    [DataContract]
    class CommitDetails
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "author")]
        public CommitDetailsAuthor Author { get; set; }
    }

    [DataContract]
    class AuthorDetails
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }
    }

    [DataContract]
    class CommitDetailsAuthor
    {
        [DataMember(Name = "date")]
        public string DateString { get; set; }

        /// <summary>
        /// Parsed on every read, so a null or malformed DateString throws here, not when the JSON
        /// is read.
        /// </summary>
        public DateTime Date => DateTime.Parse(DateString);
    }

    /// <summary>
    /// Carries a success flag with the version-tagged commits.
    /// </summary>
    class GetVersionSha1sResponse
    {
        public GetVersionSha1sResponse(bool success, List<VersionSha1Details> commits)
        {
            Success = success;
            Commits = commits;
        }

        public bool Success { get; set; }
        public List<VersionSha1Details> Commits { get; set; }
    }

    class Sha1Details
    {
        public Sha1Details(string sha1, DateTime date, string authorLogin)
        {
            Sha1 = sha1;
            Date = date;
            Login = authorLogin;
        }

        public string Sha1 { get; set; }
        public DateTime Date { get; set; }
        public string Login { get; set; }
    }

    /// <summary>
    /// Adds an integer version number to a SHA, date and login.
    /// </summary>
    class VersionSha1Details : Sha1Details
    {
        public VersionSha1Details(int version, string sha1, DateTime date, string authorLogin) : base(sha1, date, authorLogin)
        {
            Version = version;
        }

        public int Version { get; set; }
    }

    class VersionSummary
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public List<VersionSummaryItem> History { get; set; }
    }

    /// <summary>
    /// All values arrive through the constructor, and Nested and Tags are kept as the given list
    /// instances.
    /// </summary>
    class VersionSummaryItem
    {
        public VersionSummaryItem(int version, string author, DateTime dateTimeUtc, List<NestedSummary> nested, 
            List<string> tags)
        {
            Version = version;
            Author = author;
            DateTimeUtc = dateTimeUtc;
            Nested = nested;
            Tags = tags;
        }

        public int Version { get; set; }
        public string Author { get; set; }
        public DateTime DateTimeUtc { get; set; }
        public List<NestedSummary> Nested { get; set; }
        public List<string> Tags { get; set; }
    }

    class NestedSummary
    {
        /// <summary>
        /// The parameterless constructor leaves Slug null and Version zero until they are assigned.
        /// </summary>
        public NestedSummary() { }

        public NestedSummary(string slug, int version)
        {
            Slug = slug;
            Version = version;
        }

        public string Slug { get; set; }
        public int Version { get; set; }
    }
}
