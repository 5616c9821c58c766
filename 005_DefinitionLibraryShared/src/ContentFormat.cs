/*
 * Enumerates content kinds with explicit values; Unknown is 0, the default for an unset field.
 */
namespace DefinitionLibrary.Shared {
  public enum ContentFormat
  {
    Unknown = 0,
    Definition = 1,
    CSharp = 2,
    IronPython = 3,
    Python3 = 4
  }
}
