/*
 * Adds raw byte content to the relative path from IUploadSingle.
 */
namespace DefinitionLibrary.Shared {
  public interface IUploadSingleBinary : IUploadSingle
  {
    byte[] Content { get; }
  }
}
