/*
 * Forwards usage events to Azure Application Insights. Settings arrive through SetFieldValue or
 * SetFieldValues, which store key/value pairs and then call ReviewSetup. ReviewSetup builds a
 * TelemetryClient from the "ConnectionString" entry and sets the valid flag. Each Track method
 * returns at once while valid is false. Otherwise it names an EventTelemetry after the action,
 * adds the plugin version, user login, object details and extra key/value pairs as properties, and
 * sends the event on a background task. Most helpers swallow their exceptions, so a failure leaves
 * a partly filled event instead of throwing.
 */
using DefinitionLibrary.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Forwarder.AzureAppInsights
{
  public class Tracker : ITracker
  {
    /// <summary>
    /// Seeded with the connection-string key and a null value, so FieldNames lists it before
    /// anything is set. Keys added later through SetFieldValue are listed too.
    /// </summary>
    protected Dictionary<string, string> fieldsAndValues = new Dictionary<string, string>() { { connStrKey, null } };
    protected string pluginVersion = "";
    protected string userLogin = "";
    
    /// <summary>
    /// Set only by ReviewSetup. Every Track method checks it first and sends nothing while it is
    /// false.
    /// </summary>
    protected bool valid = false;
    protected TelemetryClient telemetryClient = null;
    
    public string Name => "Azure Application Insights";

    /// <summary>
    /// Builds a new list from the current keys on each call, so changing the returned list does not
    /// touch the settings.
    /// </summary>
    public List<string> FieldNames => fieldsAndValues.Keys.ToList();

    public virtual void SavePluginVersion( string pluginVersion ) => this.pluginVersion = pluginVersion;
    public virtual void SaveUserLogin( string userLogin ) => this.userLogin = userLogin;
    public bool HasUserLogin => !string.IsNullOrEmpty( userLogin );

    public virtual void SetFieldValue( string key, string value )
    {
      UpsertFieldValue( key, value );

      // Runs after every update. It has no effect once valid is true, so a later change to the
      // connection string does not rebuild the client.
      ReviewSetup();
    }

    public virtual void SetFieldValues( Dictionary<string, string> fvs )
    {
      // All pairs are stored before the single ReviewSetup call, so a connection string given
      // together with other fields leads to one setup attempt.
      foreach( var k in fvs.Keys )
        UpsertFieldValue( k, fvs[k] );

      ReviewSetup();
    }

    public virtual void TrackDownload( LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "Download" );
      AddBasicInfo( et );
      AddInfo( et, host, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public virtual void TrackOpenDocument( LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "OpenDocument" );
      AddBasicInfo( et );
      AddInfo( et, host, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public virtual void TrackAddObject( LogDataBasic added, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "AddObject" );
      AddBasicInfo( et );
      AddInfo( et, added, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    /// <summary>
    /// Both entry points share TrackSolve and differ only in the event name.
    /// </summary>
    public virtual void TrackSolveDocument( LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues ) => TrackSolve( "SolveDocument", host, nested, keyValues );
    public virtual void TrackSolveObject( LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues ) => TrackSolve( "SolveObject", host, nested, keyValues );

    protected virtual void TrackSolve( string eventName, LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( eventName );
      AddBasicInfo( et );
      AddInfo( et, host, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    protected virtual void AddExtraKeyValuePairs( EventTelemetry eventTelemetry, string[] keyValues )
    {
      if( keyValues != null && keyValues.Any() )
      {
        // Rounds the pair count up so that a trailing key without a value still gets sent with an
        // empty value. For example, ["a","1","b"] has length 3, so loops is 2, giving a=1 and
        // b="".
        var loops = ( keyValues.Length / 2 ) + ( keyValues.Length % 2 == 0 ? 0 : 1 );
        // This helper has no try/catch. If Properties.Add throws, for example because a key was
        // already added by AddBasicInfo or AddInfo, the exception reaches the caller of the Track
        // method.
        for( int i = 0; i < loops; i++ )
          eventTelemetry.Properties.Add( keyValues[i * 2], ( i * 2 ) + 1 < keyValues.Length ? keyValues[( i * 2 ) + 1] : "" );
      }
    }

    public virtual void TrackInsertCluster( LogDataBasic host, LogDataBasic cluster, params string[] keyValues ) => TrackInsert( "InsertCluster", host, cluster, keyValues );
    public virtual void TrackInsertHops( LogDataBasic host, LogDataBasic cluster, params string[] keyValues ) => TrackInsert( "InsertHops", host, cluster, keyValues );

    protected virtual void TrackInsert( string eventName, LogDataBasic host, LogDataBasic cluster, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( eventName );
      AddBasicInfo( et );
      // The "cluster" and "host" prefixes give names such as clusterSlug and hostVersion. Nested
      // is null, so no numbered Nested properties are added.
      AddInfo( et, cluster, null, "cluster" );
      AddInfo( et, host, null, "host" );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public void TrackPublish( LogDataBasic published, LogDataBasic host = null, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "Publish" );
      AddBasicInfo( et );
      // Host details go through AddPublishedInfo and appear as HostSlug and similar names.
      // TrackUpdateObject instead writes lowercase names such as hostSlug.
      AddPublishedInfo( et, published, host, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public void TrackUpdateObject( LogDataBasic updated, LogDataBasic host = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "UpdateObject" );
      AddBasicInfo( et );
      AddInfo( et, updated );
      if( host != null )
        AddInfo( et, host, null, "host" );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public virtual void TrackCloseDocument( LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "CloseDocument" );
      AddBasicInfo( et );
      AddInfo( et, host, nested );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    public void TrackRemoveFromLibrary( LogDataBasic removed, params string[] keyValues )
    {
      if( !valid )
        return;

      var et = new EventTelemetry( "RemoveFromLibrary" );
      AddBasicInfo( et );
      AddInfo( et, removed );
      AddExtraKeyValuePairs( et, keyValues );
      SendCompletedEventHandler( et );
    }

    /// <summary>
    /// Fire-and-forget: the task is not returned or awaited, so the Track method returns before the
    /// event is sent. TrackEvent and Flush run once per event, and any exception in either is
    /// discarded.
    /// </summary>
    protected virtual void SendCompletedEventHandler( EventTelemetry et ) => Task.Run( () =>
    {
      try
      {
        telemetryClient.TrackEvent( et );
        telemetryClient.Flush();
      }
      catch { }
    } );

    protected static string connStrKey = "ConnectionString";
    protected virtual void ReviewSetup()
    {
      try
      {
        // Setup depends on the key being present, and the field initializer already guarantees
        // that. So the first SetFieldValue call of any key attempts setup with whatever value the
        // entry holds at that moment.
        if( !valid && fieldsAndValues.ContainsKey( connStrKey ) && telemetryClient == null )
        {
          var connStr = fieldsAndValues[connStrKey];
          var config = new TelemetryConfiguration() { ConnectionString = connStr };
          telemetryClient = new TelemetryClient( config );

          // Reached only if building the configuration and client did not throw. After a failure,
          // valid and telemetryClient stay unchanged, so the next SetFieldValue call tries again.
          valid = true;
        }
      }
      catch { }
    }

    protected virtual void AddBasicInfo( EventTelemetry et )
    {
      try
      {
        // Null or empty values are left out, not sent as empty properties.
        if( !string.IsNullOrEmpty( pluginVersion ) )
          et.Properties.Add( "PluginVersion", pluginVersion );
        if( !string.IsNullOrEmpty( userLogin ) )
          et.Properties.Add( "UserLogin", userLogin );
      }
      catch { }
    }

    /// <summary>
    /// topField is prefixed to the host property names. Nested entries are numbered from 1 by their
    /// position in the list.
    /// </summary>
    protected virtual void AddInfo( EventTelemetry et, LogDataBasic host, List<LogDataBasic> nested = null, string topField = "", string listField = "Nested" )
    {
      try
      {
        // When host is null, only the nested entries are written.
        if( host != null )
        {
          et.Properties.Add( topField + "Slug", host.Slug );
          et.Properties.Add( topField + "Version", host.Version.ToString() );
          if( !string.IsNullOrEmpty( host.RepoOwner ) )
            et.Properties.Add( topField + "RepoOwner", host.RepoOwner );
          if( !string.IsNullOrEmpty( host.RepoName ) )
            et.Properties.Add( topField + "RepoName", host.RepoName );
        }
        if( nested != null && !string.IsNullOrEmpty( listField ) )
        {
          for( int i = 1; i <= nested.Count; i++ )
          {
            var nest = nested[i - 1];
            // Skips a nested entry that matches the host by slug (ignoring case) and version. The
            // numbering keeps the list position, so gaps can appear. For example, host "a" v1 with
            // nested [A v1, b v2] writes only NestedSlug2 and NestedVersion2.
            if( host == null || !nest.Slug.Equals( host.Slug, StringComparison.InvariantCultureIgnoreCase ) || nest.Version != host.Version )
            {
              et.Properties.Add( $"{listField}Slug{i}", nest.Slug );
              et.Properties.Add( $"{listField}Version{i}", nest.Version.ToString() );
              // Owner and repo name are sent for a nested entry only when they differ from the
              // host's. With no host, they are always sent when present.
              if( !string.IsNullOrEmpty( nest.RepoOwner ) )
                if( host == null || !nest.RepoOwner.Equals( host?.RepoOwner, StringComparison.InvariantCultureIgnoreCase ) )
                  et.Properties.Add( $"{listField}RepoOwner{i}", nest.RepoOwner );
              if( !string.IsNullOrEmpty( nest.RepoName ) )
                if( host == null || !nest.RepoName.Equals( host?.RepoName, StringComparison.InvariantCultureIgnoreCase ) )
                  et.Properties.Add( $"{listField}RepoName{i}", nest.RepoName );
            }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Unlike AddInfo, every nested entry is written, even one identical to the host. Only owner
    /// and repo name are compared with the host and left out when they are the same.
    /// </summary>
    protected virtual void AddPublishedInfo( EventTelemetry et, LogDataBasic published, LogDataBasic host, List<LogDataBasic> nested = null )
    {
      const string topField = "";
      const string listField = "Nested";
      try
      {
        #region published info
        if( published != null )
        {
          et.Properties.Add( $"{topField}Slug", published.Slug );
          et.Properties.Add( $"{topField}Version", published.Version.ToString() );
          if( !string.IsNullOrEmpty( published.RepoOwner ) )
            et.Properties.Add( $"{topField}RepoOwner", published.RepoOwner );
          if( !string.IsNullOrEmpty( published.RepoName ) )
            et.Properties.Add( $"{topField}RepoName", published.RepoName );
        }
        #endregion published info

        #region host info
        if( host != null )
        {
          et.Properties.Add( $"{topField}HostSlug", host.Slug );
          et.Properties.Add( $"{topField}HostVersion", host.Version.ToString() );
          if( !string.IsNullOrEmpty( host.RepoOwner ) )
            et.Properties.Add( $"{topField}HostRepoOwner", host.RepoOwner );
          if( !string.IsNullOrEmpty( host.RepoName ) )
            et.Properties.Add( $"{topField}HostRepoName", host.RepoName );
        }
        #endregion host info
        #region nested info
        if( nested != null )
        {
          for( int i = 1; i <= nested.Count; i++ )
          {
            var nest = nested[i - 1];
            {
              et.Properties.Add( $"{listField}Slug{i}", nest.Slug );
              et.Properties.Add( $"{listField}Version{i}", nest.Version.ToString() );
              if( !string.IsNullOrEmpty( nest.RepoOwner ) )
                if( host == null || !nest.RepoOwner.Equals( host?.RepoOwner, StringComparison.InvariantCultureIgnoreCase ) )
                  et.Properties.Add( $"{listField}RepoOwner{i}", nest.RepoOwner );
              if( !string.IsNullOrEmpty( nest.RepoName ) )
                if( host == null || !nest.RepoName.Equals( host?.RepoName, StringComparison.InvariantCultureIgnoreCase ) )
                  et.Properties.Add( $"{listField}RepoName{i}", nest.RepoName );
            }
          }
        }
        #endregion nested info
      }
      catch { }
    }

    protected virtual void UpsertFieldValue( string k, string v )
    {
      // Adds the key if it is missing and overwrites its value if it is present. A null key
      // throws, because neither call accepts one.
      if( fieldsAndValues.ContainsKey( k ) )
        fieldsAndValues[k] = v;
      else
        fieldsAndValues.Add( k, v );
    }

    protected virtual string ToJsonString<T>( T obj, DataContractJsonSerializer serialiser = null )
    {
      // A serializer for T is created only when the caller supplies none.
      if( serialiser is null )
        serialiser = new DataContractJsonSerializer( typeof( T ) );
      using( var ms = new MemoryStream() )
      {
        serialiser.WriteObject( ms, obj );
        // Rewinds the stream so the reader starts from the written JSON, not from the end of it.
        ms.Position = 0;
        string json = "";
        using( var sr = new StreamReader( ms ) )
          json = sr.ReadToEnd().Replace( @"\/", "/" );
        // Empty output falls through to the null return below.
        if( !string.IsNullOrEmpty( json ) )
          return json;
      }
      return null;
    }


  }
}
