/*
 * Contract for managing remote storage: authentication contexts, each with its remote storage
 * locations, plus the labels and settings around them. Locations are reached by an int index, by
 * url or per context. Settings flow both ways, read in through ReadSettings and written back
 * through ApplyAuthContextsAndLocationsToSettings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// Plain id strings; CreateAuthenticationContext takes the same three values plus a context
    /// type string.
    /// </summary>
    public interface IAuthenticationContextIds
    {
        string ClientId { get; }
        string TenantId { get; }
        string Login { get; }
    }

    public interface IAuthenticationContextWithTenantId : IAuthenticationContext
    {
        string TenantId { get; }
    }

    public interface IRemoteStorageManager 
    {
        Action<string> LogCallback { get; set; }

        List<IAuthenticationContext> AuthenticationContexts { get; }

        /// <summary>
        /// Locations are a params array, so one call can add or remove several locations for a
        /// context.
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

        Task<List<Tuple<MetaData, int>>> GetMetaData();
        string GetUrl(int locationIndex);
        List<int> GetPublishableIndices();
        Task<string> GetPublicDefinitionUrl(int locationIndex, string slug, int version = 0);

        void SetAuthCallbacks(Action<string> fn);
        void ApplyAuthContextsAndLocationsToSettings(Settings settings);

        IRemoteStorageLocation CreateLocation(IAuthenticationContext context, string url, bool urlIsResolved);
        IAuthenticationContext CreateAuthenticationContext(string contextType, string clientId, string tenantId, string login);
        Task<Dictionary<int, List<UserInfo>>> GetAllCurrentCollaboratorsInfo();
        Task<Dictionary<int, List<PRAuthorDateSummary>>> GetAllLatestAuthoringInfo();

        int GetLocationIndex(string url);

        Task<Tuple<byte[], int>> GetDefinitionContents(string slug, int version);
        
        bool SaveChangedCachesToFile();
    }
}
