// Small working replacement of the telemetry ingestion endpoint for running the telemetry forwarders here, on 127.0.0.1.
// The SDK posts newline-delimited JSON (gzip per Content-Encoding) to {IngestionEndpoint}v2/track; event items are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelemetryIngestion
{
  public class TelemetryEvent
  {
    public string Name { get; set; }
    public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    public override string ToString()
    {
      var sb = new StringBuilder( Name );
      foreach( var kv in Properties )
        sb.Append( $" {kv.Key}={kv.Value}" );
      return sb.ToString();
    }
  }

  public class TelemetryServer : IDisposable
  {
    readonly List<TelemetryEvent> events = new List<TelemetryEvent>();
    HttpListener listener;
    Thread thread;

    public int Port { get; private set; }
    public string InstrumentationKey { get; } = Guid.NewGuid().ToString();
    public string IngestionEndpoint => $"http://127.0.0.1:{Port}/";
    public string ConnectionString => $"InstrumentationKey={InstrumentationKey};IngestionEndpoint={IngestionEndpoint}";
    public event Action<TelemetryEvent> EventReceived;

    public List<TelemetryEvent> Events { get { lock( events ) return new List<TelemetryEvent>( events ); } }

    public void Start( int port = 0 )
    {
      if( port == 0 )
      {
        var probe = new TcpListener( IPAddress.Loopback, 0 );
        probe.Start();
        port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
        probe.Stop();
      }
      Port = port;
      listener = new HttpListener();
      listener.Prefixes.Add( IngestionEndpoint );
      listener.Start();
      thread = new Thread( Serve ) { IsBackground = true };
      thread.Start();
    }

    public bool WaitForEvents( int count, int timeoutMs )
    {
      var end = DateTime.UtcNow.AddMilliseconds( timeoutMs );
      lock( events )
      {
        while( events.Count < count )
        {
          var left = end - DateTime.UtcNow;
          if( left <= TimeSpan.Zero )
            return false;
          Monitor.Wait( events, left );
        }
        return true;
      }
    }

    public void Stop()
    {
      try { listener?.Close(); } catch { }
      listener = null;
    }

    public void Dispose() => Stop();

    void Serve()
    {
      var l = listener;
      while( l.IsListening )
      {
        HttpListenerContext ctx;
        try { ctx = l.GetContext(); } catch { return; }
        try { Handle( ctx ); } catch { ctx.Response.StatusCode = 500; }
        try { ctx.Response.Close(); } catch { }
      }
    }

    void Handle( HttpListenerContext ctx )
    {
      var req = ctx.Request;
      var path = req.Url.AbsolutePath;
      if( req.HttpMethod != "POST" || !( path.EndsWith( "/v2/track" ) || path.EndsWith( "/v2.1/track" ) ) )
      {
        ctx.Response.StatusCode = 404;
        return;
      }
      Stream body = req.InputStream;
      if( string.Equals( req.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase ) )
        body = new GZipStream( body, CompressionMode.Decompress );
      string text;
      using( var sr = new StreamReader( body, Encoding.UTF8 ) )
        text = sr.ReadToEnd();

      var json = new JavaScriptSerializer();
      int received = 0;
      foreach( var line in text.Split( new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries ) )
      {
        received++;
        var item = json.DeserializeObject( line ) as Dictionary<string, object>;
        var data = Get( item, "data" );
        if( Get( data, "baseType" ) as string != "EventData" )
          continue;
        var baseData = Get( data, "baseData" ) as Dictionary<string, object>;
        var ev = new TelemetryEvent { Name = Get( baseData, "name" ) as string };
        if( Get( baseData, "properties" ) is Dictionary<string, object> props )
          foreach( var kv in props )
            ev.Properties[kv.Key] = kv.Value?.ToString();
        lock( events )
        {
          events.Add( ev );
          Monitor.PulseAll( events );
        }
        EventReceived?.Invoke( ev );
      }

      // The instrumentation key and the item fields are never checked, and every non-empty line
      // counts as both received and accepted, so the reply never lists errors. The real endpoint
      // can reject items, for example for an unknown key. Items other than custom events are
      // counted here but dropped.
      var answer = Encoding.UTF8.GetBytes( $"{{\"itemsReceived\":{received},\"itemsAccepted\":{received},\"errors\":[]}}" );
      ctx.Response.StatusCode = 200;
      ctx.Response.ContentType = "application/json; charset=utf-8";
      ctx.Response.ContentLength64 = answer.Length;
      ctx.Response.OutputStream.Write( answer, 0, answer.Length );
    }

    static object Get( object dict, string key ) =>
      dict is Dictionary<string, object> d && d.TryGetValue( key, out var v ) ? v : null;
  }
}
