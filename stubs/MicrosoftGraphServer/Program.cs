// Small working replacement of Microsoft Graph for running the SharePoint / OneDrive part here, on 127.0.0.1.
// Manual run: mono MicrosoftGraphServer.exe [port]; seeds one user with a personal OneDrive, a OneDrive for work
// and a SharePoint document library, each with a "Definitions" folder, and prints the settings and location URLs.
using System;
using System.Threading;

namespace MicrosoftGraphServer
{
  static class Program
  {
    static void Main( string[] args )
    {
      var server = new GraphServer();
      server.Start( args.Length > 0 ? int.Parse( args[0] ) : 0 );

      var personal = server.AddFolder( server.AddPersonalDrive( "C0FFEE1234" ), "Definitions" );
      var my = server.AddSite( "contoso-my.sharepoint.com", "/personal/jo_contoso_com", "Jo Bloggs" );
      var business = server.AddFolder( server.AddDrive( my, "Documents", "Documents", "business" ), "Definitions" );
      var site = server.AddSite( "contoso.sharepoint.com", "/sites/design", "Design" );
      var library = server.AddFolder( server.AddDrive( site, "Documents", "Shared Documents" ), "Definitions" );

      Console.WriteLine( $"DEFINITIONLIBRARY_GRAPH_BASE_URL={server.BaseUrl}/v1.0" );
      Console.WriteLine( $"DEFINITIONLIBRARY_SIGNIN_BASE_URL={server.BaseUrl}" );
      Console.WriteLine( $"Signed-in user: {server.UserLogin}; locations:" );
      foreach( var id in new[] { personal, business, library } )
        Console.WriteLine( "  " + server.WebUrl( id ) );
      Thread.Sleep( Timeout.Infinite );
    }
  }
}
