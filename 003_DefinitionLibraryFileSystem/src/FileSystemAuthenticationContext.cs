/*
 * Provides an authentication context for local file system storage that always reports itself
 * authenticated and needs no tokens. GetPublicRepoInfoAndTrySavedAuthToken fills UserInfo from the
 * current Windows identity. GetUserPermissions reads that UserInfo, so calling it first gives a
 * null login and name. The token, reset and removal methods finish at once, returning true where a
 * result is expected.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;

namespace DefinitionLibrary.FileSystem
{
    public class FileSystemAuthenticationContext : IAuthenticationContext
    {
        public static string ContextType = "File System";


        readonly IFileLogger logger;

        public Action<string> AuthLogCallback { get; set; }
        public AuthState State => AuthState.Authenticated;
        public bool IsAutomaticAuthenticationAvailable => true;
        public UserInfo UserInfo { get; private set; }
        public List<string> AuthLogs { get; private set; } = new();
        public string AuthenticationContextType => ContextType;
        public string AuthenticationContextId => "FileSystem";
        public string ClientId => null;
        public string TenantId => null;
        public string DefaultClientId => null;
        public bool HasDiscoverableLocations => false;

        public FileSystemAuthenticationContext(IFileLogger logger)
        {
            this.logger = logger;
        }

        public Task GetPublicRepoInfoAndTrySavedAuthToken()
        {
            try
            {
                UserInfo = new();
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // Falls back to Environment.UserName, or "Unknown" when that is empty, and turns
                // dots into spaces: "first.last" becomes "first last".
                if (identity == null)
                {
                    var name = Environment.UserName;
                    UserInfo.Login = string.IsNullOrEmpty(name) ? "Unknown" : name;
                    UserInfo.Name = UserInfo.Login.Replace(".", " ");
                }
                else
                {
                    UserInfo.Login = identity.Name;
                    // Takes the part after the backslash: "DOMAIN\first.last" gives Name "first
                    // last", and a name with no backslash uses the whole string.
                    var parts = identity.Name.Split('\\');
                    UserInfo.Name = (parts.Length > 1 ? parts[1] : parts[0]).Replace(".", " ");
                }
            }
            catch (Exception exc) { logger?.Log(exc); }

            return Task.CompletedTask;
        }

        public Task<bool> GetAndSaveNewTokenToFile() => Task.FromResult(true);
        public Task ResetAuth() => Task.CompletedTask;
        public Task<bool> RemoveFiles(IRemoveFiles arg) => Task.FromResult(true);

        /// <summary>
        /// Returns one entry for the current user with write access, and false as the second tuple
        /// item.
        /// </summary>
        public Task<Tuple<List<UserInfo>, bool>> GetUserPermissions(string driveId, string itemId = null) => Task.FromResult(new Tuple<List<UserInfo>, bool>(new List<UserInfo> {new UserInfo()
        {
            Login = UserInfo?.Login,
            Name = UserInfo?.Name,
            WriteAccess = true,
        }}, false));

        /// <summary>
        /// Returns null rather than an empty list, so callers must check for null.
        /// </summary>
        public Task<List<IDiscoveredLocation>> DiscoverLocations() => Task.FromResult((List<IDiscoveredLocation>)null!);

    }
}
