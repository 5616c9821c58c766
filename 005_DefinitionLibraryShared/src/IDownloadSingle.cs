/*
 * Identifies one file by its relative path; IDownloadSingleText extends it.
 */
namespace DefinitionLibrary.Shared {
  public interface IDownloadSingle
  {
    string RelativeFilePath { get; }
  }
}
