/*
 * Declares one remote store of definitions. The store is identified by type, id and label, and it
 * reports owner, publishability, access level and whether it needs an IAuthenticationContext.
 * Definitions are addressed by slug, adding a version and ContentFormat where a call needs them.
 * The calls cover metadata and its history, descriptions, definition and code contents, shallow
 * comparison, publishing, maintainer updates and removal. SaveChangedCachesToFile reports its
 * result as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared {

  public interface IRemoteStorageLocation
  {
    string LocationType { get; }
    string LocationId { get; }
    string Label { get; }
    string Owner { get; }
    bool IsPublishable { get; }
    bool IsOrganisationOwnershipType { get; }
    StorageAccessType StorageAccessType { get; }
    bool RequiresAuth { get; }
    IAuthenticationContext AuthContext { get; }
    /// <summary>
    /// ResolveUrl returns a bool paired with a string instead of a bare URL.
    /// </summary>
    Task<Tuple<bool, string>> ResolveUrl();

    Task GetConnectionInfoForCurrentUser();
    Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo();
    Task<List<UserInfo>> GetAllCurrentCollaboratorsInfo();

    // Retrieve Metadata for the specified, or latest version of a definition.
    Task<MetaData> GetMetaData(string slug, ContentFormat cf);
    Task<MetaData> GetMetaData(string slug, int version, ContentFormat cf);

    /// <summary>
    /// The parameterless overload returns a list of metadata instead of a single record.
    /// </summary>
    Task<List<MetaData>> GetMetaData();
    Task<List<MetaData>> GetMetaDataHistory(string slug, ContentFormat cf);

    Task<string> GetDescriptionMarkdown(string slug);
    /// <summary>
    /// okIfNotFound is optional and false by default, here and in GetCodeContents.
    /// </summary>
    Task<byte[]> GetDefinitionContents(string slug, int version, bool okIfNotFound = false);

    Task<byte[]> GetCodeContents(ContentFormat cf, string slug, int version, bool okIfNotFound = false);

    Task<DefinitionCompareResult> ShallowCompareWithRemote(byte[] content, string slug, int version, ContentFormat cf);

    /// <summary>
    /// finaliseContent maps a DateTime to the final bytes, so the implementation supplies that
    /// DateTime when it asks for the content; description and original document id are optional.
    /// </summary>
    Task<PublishResult> Publish(Func<DateTime, byte[]> finaliseContent, MetaData newMetaData,
      string descriptionMarkdown = null, Guid? originalDocumentId = null);

    Task<bool> UpdateMaintainer(string slug, ContentFormat cf, string maintainer);
    Task<bool> RemoveDefinition(string slug);
    Task<bool> RemoveCode(ContentFormat cf, string slug);
    Task<string> GetPublicDefinitionUrl(string slug, int version = 0);

    string GetDescriptionViewInBrowserUrl(string slug);

    bool SaveChangedCachesToFile();
  }
}
