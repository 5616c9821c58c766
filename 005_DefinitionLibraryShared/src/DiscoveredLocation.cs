/*
 * A settable record of one discovered location: URL, public flag, name and owner.
 */
namespace DefinitionLibrary.Shared {
  public class DiscoveredLocation : IDiscoveredLocation
  {
    public string Url { get; set; }
    public bool IsPublic { get; set; }
    public string Name { get; set; }
    public string Owner { get; set; }
  }
}
