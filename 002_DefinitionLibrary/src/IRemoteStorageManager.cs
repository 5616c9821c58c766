/*
 * Declares the manager for remote storage. Each authentication context has its own storage
 * locations, which are found by URL or by integer location index. The manager adds, removes and
 * labels them and moves them to and from Settings. It also fetches metadata, collaborator and
 * authoring info keyed by location index, and loads definition contents by slug and version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary
{
    public interface IRemoteStorageManager
    {
        Action<string> LogCallback { get; set; }
        List<IAuthenticationContext> AuthenticationContexts { get; }
        
        /// <summary>
        /// Locations are passed as a params array, so one call can add or remove several, or none.
        /// </summary>
        bool Add(IAuthenticationContext context, params IRemoteStorageLocation[] locations);
        bool RemoveLocation(IAuthenticationContext context, params IRemoteStorageLocation[] locations);
        bool RemoveAuthenticationContext(IAuthenticationContext context);

        IRemoteStorageLocation GetLocationByIndex(int locationIndex);
        List<IRemoteStorageLocation> GetRemoteStorageLocations(IAuthenticationContext context);
        IAuthenticationContext GetAuthenticationContextByUrl(string url);
        IRemoteStorageLocation GetLocationByUrl(string url);
        string GetLabel(IAuthenticationContext context);
        void SetLabel(IAuthenticationContext context, string label);
        bool ReadSettings(Settings settings);
        Task<List<Tuple<MetaData,int>>> GetMetaData();
        string GetUrl(int locationIndex);
        List<int> GetPublishableIndices();
        /// <summary>
        /// version defaults to 0 when omitted.
        /// </summary>
        Task<string> GetPublicDefinitionUrl(int locationIndex, string slug, int version = 0);
        void SetAuthCallbacks(Action<string> fn);
        void ApplyAuthContextsAndLocationsToSettings(Settings settings);
        IRemoteStorageLocation CreateLocation(IAuthenticationContext context, string url, bool urlIsResolved);
        IAuthenticationContext CreateAuthenticationContext(string contextType, string clientId, string tenantId, string login);
        Task<Dictionary<int, List<UserInfo>>> GetAllCurrentCollaboratorsInfo();
        Task<Dictionary<int, List<PRAuthorDateSummary>>> GetAllLatestAuthoringInfo();
        int GetLocationIndex(string url);
        /// <summary>
        /// Returns a nullable tuple pairing the contents as bytes with an integer.
        /// </summary>
        Task<Tuple<byte[], int>?> GetDefinitionContents(string slug, int version);

        bool SaveChangedCachesToFile();
    }
}
