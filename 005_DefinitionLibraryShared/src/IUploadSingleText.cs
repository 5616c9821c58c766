/*
 * Adds string content and its content type to IUploadSingle.
 */
namespace DefinitionLibrary.Shared {
  public interface IUploadSingleText : IUploadSingle
  {
    string Content { get; }
    string ContentType { get; }
  }
}
