/*
 * Declares a usage tracker with a name and named fields, which are set one at a time or in bulk
 * from a dictionary. It also stores the user login and plugin version. Each tracked event has its
 * own Track method, covering download, open, solve, publish and removal among others. Every event
 * takes LogDataBasic items for the objects involved, often an optional nested list, and trailing
 * params string key-value arguments.
 */
using System.Collections.Generic;

namespace DefinitionLibrary.Shared {
  public interface ITracker
  {
    string Name { get; }
    List<string> FieldNames { get; }

    void SetFieldValue(string key, string value);
    void SetFieldValues(Dictionary<string, string> fieldsAndValues);

    bool HasUserLogin { get; }
    void SaveUserLogin(string userLogin);
    void SavePluginVersion(string pluginVersion);

    void TrackDownload(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues);
    void TrackOpenDocument(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues);
    /// <summary>
    /// Cluster and hops insertion take one cluster item instead of a nested list.
    /// </summary>
    void TrackInsertCluster(LogDataBasic host, LogDataBasic cluster, params string[] keyValues);
    void TrackInsertHops(LogDataBasic host, LogDataBasic cluster, params string[] keyValues);
    void TrackSolveDocument(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues);
    void TrackSolveObject(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues);
    /// <summary>
    /// Publish and update put the changed item first and make host optional, while most other
    /// events take the host first.
    /// </summary>
    void TrackPublish(LogDataBasic published, LogDataBasic host = null, List<LogDataBasic> nested = null,
      params string[] keyValues);
    void TrackAddObject(LogDataBasic added, List<LogDataBasic> nested = null, params string[] keyValues);
    void TrackUpdateObject(LogDataBasic updated, LogDataBasic host = null, params string[] keyValues);
    void TrackCloseDocument(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues);
    void TrackRemoveFromLibrary(LogDataBasic removed, params string[] keyValues);
  }
}
