/*
 * Reports an outcome as a success flag plus an error string, both settable.
 */
namespace DefinitionLibrary.Shared {
  public interface IDownloadResult
  {
    bool Success { get; set; }
    string Error { get; set; }
  }
}
