// Small working replacement of the telemetry ingestion endpoint for running the telemetry forwarders here, on 127.0.0.1.
// Manual run: mono TelemetryServer.exe [port]; prints the connection string to use and each event as it arrives.
using System;
using System.Threading;

namespace TelemetryIngestion
{
  static class Program
  {
    static void Main( string[] args )
    {
      var server = new TelemetryServer();
      server.EventReceived += e => Console.WriteLine( e );
      server.Start( args.Length > 0 ? int.Parse( args[0] ) : 0 );
      Console.WriteLine( "Listening; connection string:" );
      Console.WriteLine( server.ConnectionString );
      Thread.Sleep( Timeout.Infinite );
    }
  }
}
