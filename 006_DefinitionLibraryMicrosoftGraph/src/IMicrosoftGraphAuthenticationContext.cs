/*
 * Sign-in contexts for SharePoint and OneDrive through Microsoft Graph.
 */
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.MicrosoftGraph
{
    public interface IMicrosoftGraphAuthenticationContext : IAuthenticationContext
    {
    }

    /// <summary>
    /// A context signing in against one tenant; TenantId is kept with the connection group.
    /// </summary>
    public interface IMicrosoftGraphAuthenticationContextSingleTenant : IMicrosoftGraphAuthenticationContext
    {
        string TenantId { get; }
    }
}
