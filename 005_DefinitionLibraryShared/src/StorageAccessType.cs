/*
 * Lists a store's access levels; Untested has value zero, the default.
 */
namespace DefinitionLibrary.Shared {
  public enum StorageAccessType
  {
    Untested,
    Private,
    Internal,
    Public,
    Inaccessible,
  }
}
