/*
 * Declares what a remote repository backend offers: authentication state and logs, conversion
 * between connection indices and repo urls, and async reads and writes of definitions, metadata,
 * versions and branches. Most operations address a repository by its integer connection index,
 * which GetConnectionIndex and GetRepoUrl translate to and from a url. RepoAccessType records what
 * is known of a repo's visibility, with Untested as its default value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared
{
    public enum RepoAccessType
    {
        Untested,
        Private,
        Public,
        Inaccessible
    }
    public interface IRemoteContext
    {
        Action<string> AuthLogCallback { get; set; }
        Action<string> LogCallback { get; set; }
        List<string> AuthLogs { get; }
        AuthState State { get; }
        int NumConnections { get; }
        UserInfo UserInfo { get; }
        string AccessToken { get; }
        string OneTimeToken { get; }

        bool ValidRepoUrl(string rrl);
        string GetRepoUrl(int connectionIndex);
        int GetConnectionIndex(string repoUrl);
        List<int> GetPublishableIndices();
        Task<Dictionary<int, List<UserInfo>>> GetAllCollaboratorsInfo();
        void ResetAuth();
        Task GetPublicRepoInfoAndTrySavedAuthToken();
        Task GetUserAndPrivateRepoInfo();
        Task<bool> GetAndSaveNewTokenToFile(string clientId);
        Task<List<Tuple<MetaData, int>>> GetMetaData();
        Task<Tuple<MetaData, int>> GetMetaData(string slug, int? version, int? connectionIndex);
        Task<List<PRAuthorDateSummary>> GetAllPRsAndAuthorsFromRepo();
        Task<List<MetaData>> GetMetaDataHistory(int connectionIndex, string slug);
        Task<string> GetDescriptionMarkdown(string slug, int? connectionIndex);
        Task<byte[]> GetDefinitionContents(int connectionIndex, string slug, int version = 0);
        Task<string> GetPublicDefinitionUrl(int connectionIndex, string slug, int version = 0);
        RepoAccessType GetRepoAccessType(int connectionIndex);
        Task<int> GetLatestVersion(int connectionIndex, string slug);
        /// <summary>
        /// Compares the given bytes against a stored version and reports validity, change and a
        /// version difference.
        /// </summary>
        Task<GitHubCompareResult> ShallowCompareWithRemote(byte[] content, int connectionIndex, string slug, int version);
        /// <summary>
        /// FinaliseContent receives a Revision and returns the bytes to upload; the result carries
        /// success, the Revision or an error text.
        /// </summary>
        Task<GitHubPublishResult> Publish(Func<Revision, byte[]> FinaliseContent, MetaData newMetaData, string descriptionMarkdown, int connectionIndex, Guid? originalDocumentId);
        Task UpdateConnections(List<ConnectionItem> newConnections);
        Task<bool> UpdateMaintainer(int connectionIndex, string slug, string maintainer);
        Task<List<string>> GetAllBranchNamesFromRepo(int connectionIndex);
        Task<bool> RemoveDefinition(int connectionIndex, string slug);
    }
}
