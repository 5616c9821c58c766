/*
 * Extends Settings with compute service URLs, key, concurrency and timeout, and copies a subset of
 * settings both ways between itself and a plain Settings. The constructor copies in connection
 * groups and tracking id, and ApplyTo writes them back.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared {
  [DataContract]
  public class SettingsForShareableCode : Settings
  {
    #region fields
    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public List<string> RhinoComputeUrls { get; set; }
    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public string RhinoComputeApiKey { get; set; }
    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public int RhinoComputeMaxConcurrentRequests { get; set; }
    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public int RhinoComputeTimeoutSeconds { get; set; }
    #endregion

    #region constructors
    /// <summary>
    /// Copies only ConnectionGroups and TrackingId; the list reference is shared, not cloned, and
    /// the other inherited members keep their initial values.
    /// </summary>
    public SettingsForShareableCode(Settings settings)
    {
      ConnectionGroups = settings.ConnectionGroups;
      TrackingId = settings.TrackingId;
    }

    public void ApplyTo(Settings settings)
    {
      // A null ConnectionGroups leaves the target's groups alone, while TrackingId is always
      // overwritten, even with null.
      if (ConnectionGroups != null)
      {
        settings.ConnectionGroups = ConnectionGroups;
      }
      settings.TrackingId = TrackingId;
    }
    #endregion
  }
}
