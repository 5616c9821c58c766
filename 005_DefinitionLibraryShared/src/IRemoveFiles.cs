/*
 * Lists the relative file paths of a removal request as an array.
 */
namespace DefinitionLibrary.Shared {
  public interface IRemoveFiles
  {
    string[] RelativeFilePaths { get; }
  }
}
