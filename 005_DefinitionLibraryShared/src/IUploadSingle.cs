/*
 * Identifies one upload target by its relative file path.
 */
namespace DefinitionLibrary.Shared {
  public interface IUploadSingle
  {
    string RelativeFilePath { get; }
  }
}
