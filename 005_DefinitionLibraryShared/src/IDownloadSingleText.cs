/*
 * Adds a content type string to the single relative path from IDownloadSingle.
 */
namespace DefinitionLibrary.Shared {
  public interface IDownloadSingleText : IDownloadSingle
  {
    string ContentType { get; }
  }
}
