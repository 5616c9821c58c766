/*
 * The parts of Microsoft Graph's and the sign-in endpoint's JSON answers that this part reads.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.MicrosoftGraph
{
    /// <summary>
    /// One page of a Graph collection: Value holds the items, and NextLink is set when Graph has
    /// more pages to fetch.
    /// </summary>
    [DataContract]
    internal class GraphList<T>
    {
        [DataMember(Name = "value")] public List<T> Value { get; set; }
        [DataMember(Name = "@odata.nextLink")] public string NextLink { get; set; }
    }

    /// <summary>
    /// Has no members, so only whether it is null matters; a non-null Folder, File or Root shows
    /// that the JSON carried that facet.
    /// </summary>
    [DataContract]
    internal class GraphFacet { }

    [DataContract]
    internal class GraphReference
    {
        /// <summary>
        /// The id of the drive that holds the item's parent.
        /// </summary>
        [DataMember(Name = "driveId")] public string DriveId { get; set; }
    }

    // A drive item, a drive or a site: each fills the members it has.
    [DataContract]
    internal class GraphItem
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "webUrl")] public string WebUrl { get; set; }
        [DataMember(Name = "folder")] public GraphFacet Folder { get; set; }
        [DataMember(Name = "file")] public GraphFacet File { get; set; }
        [DataMember(Name = "root")] public GraphFacet Root { get; set; }
        /// <summary>
        /// Set on drive items; it is empty on drives and sites.
        /// </summary>
        [DataMember(Name = "parentReference")] public GraphReference ParentReference { get; set; }
        [DataMember(Name = "driveType")] public string DriveType { get; set; }
        [DataMember(Name = "owner")] public GraphIdentitySet Owner { get; set; }
    }

    [DataContract]
    internal class GraphIdentity
    {
        [DataMember(Name = "displayName")] public string DisplayName { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }

    [DataContract]
    internal class GraphIdentitySet
    {
        [DataMember(Name = "user")] public GraphIdentity User { get; set; }
        [DataMember(Name = "group")] public GraphIdentity Group { get; set; }
        /// <summary>
        /// Prefers the user's name over the group's, and is null when neither is set.
        /// </summary>
        public string DisplayName => User?.DisplayName ?? Group?.DisplayName;
    }

    [DataContract]
    internal class GraphUser
    {
        /// <summary>
        /// At sign-in the user's login is taken from UserPrincipalName, or from Mail when that is
        /// missing.
        /// </summary>
        [DataMember(Name = "displayName")] public string DisplayName { get; set; }
        [DataMember(Name = "userPrincipalName")] public string UserPrincipalName { get; set; }
        [DataMember(Name = "mail")] public string Mail { get; set; }
    }

    [DataContract]
    internal class GraphPermission
    {
        [DataMember(Name = "roles")] public List<string> Roles { get; set; }
        /// <summary>
        /// Read from the JSON member "grantedToV2" under a shorter property name.
        /// </summary>
        [DataMember(Name = "grantedToV2")] public GraphIdentitySet GrantedTo { get; set; }
    }

    /// <summary>
    /// Device-code and token answers of the sign-in endpoint (an error answer fills Error).
    /// </summary>
    [DataContract]
    internal class OAuthResponse
    {
        [DataMember(Name = "device_code")] public string DeviceCode { get; set; }
        [DataMember(Name = "user_code")] public string UserCode { get; set; }
        [DataMember(Name = "verification_uri")] public string VerificationUri { get; set; }
        /// <summary>
        /// Interval and ExpiresIn are in seconds and stay 0 when the answer omits them; the
        /// device-code poll then falls back to 1 second and 900 seconds.
        /// </summary>
        [DataMember(Name = "interval")] public int Interval { get; set; }
        [DataMember(Name = "expires_in")] public int ExpiresIn { get; set; }
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// Holds the OAuth error code, such as "authorization_pending" while the device-code
        /// sign-in waits for the user.
        /// </summary>
        [DataMember(Name = "error")] public string Error { get; set; }
    }
}
