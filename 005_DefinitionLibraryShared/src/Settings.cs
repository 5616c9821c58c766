/*
 * Holds user settings as a data contract, in which members marked DataMember belong to the
 * serialised form and IgnoreDataMember members exist only at run time. Static members give the
 * settings file name and build the app data and logs folder paths under the per-user
 * ApplicationData folder. Property initialisers supply defaults for the download directory, log
 * directory and tracking consent.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{
  [DataContract]
  public class Settings
  {
    #region internal only settings
    /// <summary>
    /// A runtime-only count that is excluded from the serialised data.
    /// </summary>
    [IgnoreDataMember]
    public int NumConnectionsInLastFileRead { get; set; }
    #endregion

    #region globals
    /// <summary>
    /// A public static field, so it can be reassigned, and it is not part of any instance's
    /// serialised data.
    /// </summary>
    [IgnoreDataMember]
    public static string SettingsFileName = "settings.json";

    [IgnoreDataMember]
    public static string AppDataFolder
    {
      get
      {
        // Recomputed on each get by joining the per-user ApplicationData folder with the app
        // folder name.
        return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "DefinitionLibrary"));
      }
    }
    [IgnoreDataMember]
    public static string AppDataLogsFolder => Path.Combine(AppDataFolder, "Logs");
    #endregion
    
    #region fields
    [DataMember]
    public string ClientId { get; set; }

    /// <summary>
    /// With EmitDefaultValue=false, a null list is left out when written.
    /// </summary>
    [DataMember(IsRequired=false, EmitDefaultValue=false)]
    public List<ConnectionItem> Connections { get; set; }
    [DataMember]
    public List<ConnectionGroup> ConnectionGroups { get; set; }
    
    [DataMember(IsRequired=false,EmitDefaultValue=false)]
    public string TrackingId { get; set; }

    /// <summary>
    /// Defaults to the user's Personal (documents) folder, and IsRequired=false lets input omit it.
    /// </summary>
    [DataMember(IsRequired = false)]
    public string DefaultDownloadDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

    /// <summary>
    /// Defaults to AppDataLogsFolder; a null value is left out when written.
    /// </summary>
    [DataMember(IsRequired=false, EmitDefaultValue=false)]
    public string LogDirectory { get; set; } = AppDataLogsFolder;

    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public bool TrackingConsent { get; set; } = true;

    [DataMember(IsRequired = false, EmitDefaultValue = false)]
    public Dictionary<string, string> UISettings { get; set; }
    #endregion
  }
}
