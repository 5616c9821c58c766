/*
 * Describes a discovered location by URL, visibility, name and owner; every member is settable.
 */
namespace DefinitionLibrary.Shared {
  public interface IDiscoveredLocation
  {
    string Url { get; set; }
    bool IsPublic { get; set; }
    string Name { get; set; }
    string Owner { get; set; }
  }
}
