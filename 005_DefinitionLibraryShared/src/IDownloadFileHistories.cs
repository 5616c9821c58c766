/*
 * Carries an array of relative file paths, its only member.
 */
namespace DefinitionLibrary.Shared {
  public interface IDownloadFileHistories
  {
    string[] RelativeFilePaths { get; }
  }
}
