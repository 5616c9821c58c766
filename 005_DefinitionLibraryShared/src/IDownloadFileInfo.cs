/*
 * Like IDownloadFileHistories, it holds just an array of relative file paths.
 */
namespace DefinitionLibrary.Shared {
  public interface IDownloadFileInfo
  {
    string[] RelativeFilePaths { get; }
  }
}
