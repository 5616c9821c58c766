/*
 * Extends the shared authentication context with a one-time token and a check of repository access
 * type.
 */
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.GitHub
{
    public interface IGitHubAuthenticationContext : IAuthenticationContext
    {
        string OneTimeToken { get; }

        /// <summary>
        /// The static ResolveUrl treats Untested and Inaccessible as failure.
        /// </summary>
        System.Threading.Tasks.Task<StorageAccessType> GetStorageAccessType(string owner, string repoName);


    }
}
