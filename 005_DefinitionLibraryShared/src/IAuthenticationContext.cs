/*
 * Declares an authentication session and its state, which AuthState reports as one of five stages.
 * Callers get the signed-in UserInfo, client ids and auth logs, and they can set a log callback.
 * The session offers async calls to try a saved token, to get and save a new token, and to reset.
 * Locations can also be discovered as IDiscoveredLocation items.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared {
  public enum AuthState
  {
    NotAuthenticated,
    InProgress,
    NeedsInteraction,
    Authenticated,
    Errored
  }

  public interface IAuthenticationContext
  {
    string AuthenticationContextType { get; }
    string AuthenticationContextId { get; }
    
    List<string> AuthLogs { get; }
    Action<string> AuthLogCallback { get; set; }
    AuthState State { get; }
    Task GetPublicRepoInfoAndTrySavedAuthToken();
    Task<bool> GetAndSaveNewTokenToFile();

    Task ResetAuth();

    string ClientId { get; }
    UserInfo UserInfo { get; }

    /// <summary>
    /// Read HasDiscoverableLocations before calling DiscoverLocations.
    /// </summary>
    bool HasDiscoverableLocations { get; }
    bool IsAutomaticAuthenticationAvailable { get; }
    Task<List<IDiscoveredLocation>> DiscoverLocations();
    string DefaultClientId { get; }
  }
}
