/*
 * Declares a remote context that spans several connections, each addressed by an integer index.
 * GetUrl and GetConnectionIndex map between an index and its URL, and most definition calls take
 * that index with a slug. The context also holds auth state, tokens and log callbacks. It declares
 * the metadata, content, comparison, publish and removal calls that IRemoteStorageLocation
 * declares for a single location.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared {
  public interface IRemoteContext_old
  {
    List<string> AuthLogs { get; }
    Action<string> AuthLogCallback { get; set; }
    Action<string> LogCallback { get; set; }

    AuthState State { get; }
    int NumConnections { get; }
    UserInfo UserInfo { get; }
    string AccessToken { get; }
    string OneTimeToken { get; }

    string GetUrl(int connectionIndex);
    int GetConnectionIndex(string url);
    List<int> GetPublishableIndices();

    Task<string> GetPublicDefinitionUrl(int connectionIndex, string slug, int version = 0);
    Task GetPublicRepoInfoAndTrySavedAuthToken();
    Task<bool> GetAndSaveNewTokenToFile(string clientId);
    Task GetConnectionInfoForCurrentUser();
    void ResetAuth();

    Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo();

    /// <summary>
    /// Collaborators come back grouped in a dictionary keyed by an int.
    /// </summary>
    Task<Dictionary<int, List<UserInfo>>> GetAllCurrentCollaboratorsInfo();

    /// <summary>
    /// Each metadata item comes paired with an int, while the overload below takes slug and
    /// connection index as inputs.
    /// </summary>
    Task<List<Tuple<MetaData, int>>> GetMetaData();

    Task<MetaData> GetMetaData(string slug, int connectionIndex);

    Task<List<MetaData>> GetMetaDataHistory(int connectionIndex, string slug);


    /// <summary>
    /// connectionIndex is nullable here, unlike the other per-slug calls.
    /// </summary>
    Task<string> GetDescriptionMarkdown(string slug, int? connectionIndex);

    Task<byte[]> GetDefinitionContents(int connectionIndex, string slug, int version = 0);

    StorageAccessType GetRepoAccessType(int connectionIndex);
    Task<DefinitionCompareResult> ShallowCompareWithRemote(byte[] content, int connectionIndex, string slug, int version);

    /// <summary>
    /// Publish takes a callback that produces the final bytes rather than the bytes themselves,
    /// plus an optional original document id.
    /// </summary>
    Task<PublishResult> Publish(Func<byte[]> FinaliseContent, MetaData newMetaData,
      string descriptionMarkdown, int connectionIndex, Guid? originalDocumentId);
    Task UpdateConnections(List<ConnectionItem> newConnections);
    Task<bool> RemoveDefinition(int connectionIndex, string slug);

  }
}
