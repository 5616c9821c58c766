// Small working replacement of the Microsoft Graph endpoints the SharePoint / OneDrive part calls, with a
// plain sign-in stand-in (device-code and refresh grants answered at once), on 127.0.0.1. It keeps one user,
// sites, drives and items in memory: uploads are stored, listings and downloads computed from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MicrosoftGraphServer
{
  public class GraphServer : IDisposable
  {
    class Item { public string Id, Name, DriveId, ParentId; public bool IsFolder; public byte[] Content; }
    class Drive { public string Id, Name, Type, WebUrl, RootId, SiteId, Role; } // Role: the user's on the drive
    class Site { public string Id, Host, Path, Name; }

    const int PageSize = 200;
    readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
    readonly Dictionary<string, Drive> drives = new Dictionary<string, Drive>();
    readonly List<Site> sites = new List<Site>();
    readonly Dictionary<string, string> links = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
    readonly HashSet<string> deviceCodes = new HashSet<string>(), accessTokens = new HashSet<string>(), refreshTokens = new HashSet<string>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    HttpListener listener;
    Thread thread;
    int next;

    // The one user, whom every sign-in signs in.
    public string UserLogin { get; set; } = "jo@contoso.com";
    public string UserName { get; set; } = "Jo Bloggs";
    public string BaseUrl { get; private set; }

    // Port 0 takes a free port.
    public void Start( int port = 0 )
    {
      if( port == 0 )
      {
        var probe = new TcpListener( IPAddress.Loopback, 0 );
        probe.Start();
        port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
        probe.Stop();
      }
      BaseUrl = $"http://127.0.0.1:{port}";
      listener = new HttpListener();
      listener.Prefixes.Add( BaseUrl + "/" );
      listener.Start();
      thread = new Thread( () =>
      {
        while( true )
        {
          HttpListenerContext ctx;
          try { ctx = listener.GetContext(); } catch( Exception ) { return; } // closed
          try { lock( this ) Handle( ctx ); } catch( Exception e ) { Console.Error.WriteLine( e ); }
        }
      } ) { IsBackground = true };
      thread.Start();
    }

    public void Stop() { if( listener?.IsListening == true ) listener.Close(); }
    public void Dispose() => Stop();

    // Seeding

    // A personal OneDrive, its id the cid of its URLs.
    public string AddPersonalDrive( string cid, string name = "OneDrive" ) =>
      AddDriveData( new Drive { Id = cid, Name = name, Type = "personal", WebUrl = $"https://onedrive.live.com/?cid={cid}" }, "owner" );

    // A site on host at path (e.g. "contoso.sharepoint.com", "/sites/design"; "/personal/jo_contoso_com" on a -my host).
    public string AddSite( string host, string path, string name )
    {
      lock( this ) { var s = new Site { Id = $"{host},site{++next}", Host = host, Path = path, Name = name }; sites.Add( s ); return s.Id; }
    }

    // A document library of the site; urlName is the last part of its URL (e.g. "Shared Documents").
    public string AddDrive( string siteId, string name, string urlName, string type = "documentLibrary" )
    {
      var s = sites.First( x => x.Id == siteId );
      return AddDriveData( new Drive { Id = "b!drive" + ++next, Name = name, Type = type, SiteId = siteId,
        WebUrl = $"https://{s.Host}{s.Path}/{Uri.EscapeDataString( urlName )}" }, type == "documentLibrary" ? "write" : "owner" );
    }

    // The folder at path (made with its parents as needed; "" is the root); returns its item id.
    public string AddFolder( string driveId, string path )
    {
      lock( this ) return MakePath( drives[driveId], path.Split( new[] { '/' }, StringSplitOptions.RemoveEmptyEntries ), true ).Id;
    }

    // A sharing link (e.g. https://1drv.ms/f/s!abc) that opens the item.
    public void AddSharingLink( string url, string itemId ) { lock( this ) links[url] = itemId; }

    // Lets access tokens run out, as they do after an hour; refresh tokens stay valid.
    public void ExpireAccessTokens() { lock( this ) accessTokens.Clear(); }

    public string WebUrl( string itemId ) { lock( this ) return WebUrl( items[itemId] ); }

    string AddDriveData( Drive d, string role )
    {
      lock( this )
      {
        var root = NewItem( d, null, "root", true );
        d.RootId = root.Id;
        d.Role = role;
        drives[d.Id] = d;
        return d.Id;
      }
    }

    Item NewItem( Drive d, Item parent, string name, bool folder )
    {
      var i = new Item { Id = d.Type == "personal" ? $"{d.Id}!{++next}" : "item" + ++next, Name = name, DriveId = d.Id, ParentId = parent?.Id, IsFolder = folder };
      items[i.Id] = i;
      return i;
    }

    // Items

    IEnumerable<Item> Children( Item folder ) => items.Values.Where( i => i.ParentId == folder.Id ).OrderBy( i => i.Name );

    Item Child( Item folder, string name ) => Children( folder ).FirstOrDefault( i => i.Name.Equals( name, StringComparison.OrdinalIgnoreCase ) );

    Item Walk( Item from, IEnumerable<string> names )
    {
      foreach( var n in names )
        if( ( from = from == null || !from.IsFolder ? null : Child( from, n ) ) == null ) return null;
      return from;
    }

    // The item at the path under the root, made with its parent folders when missing.
    Item MakePath( Drive d, string[] names, bool lastIsFolder, Item from = null )
    {
      from = from ?? items[d.RootId];
      for( int k = 0; k < names.Length; k++ )
        from = Child( from, names[k] ) ?? NewItem( d, from, names[k], lastIsFolder || k < names.Length - 1 );
      return from;
    }

    void Remove( Item i )
    {
      foreach( var c in Children( i ).ToList() ) Remove( c );
      items.Remove( i.Id );
    }

    string WebUrl( Item i )
    {
      var d = drives[i.DriveId];
      if( d.Type == "personal" ) return $"https://onedrive.live.com/?cid={d.Id}&id={i.Id}";
      var path = "";
      for( var x = i; x.ParentId != null; x = items[x.ParentId] ) path = "/" + Uri.EscapeDataString( x.Name ) + path;
      return d.WebUrl + path;
    }

    /// <summary>
    /// The item carries only these fields. Real Graph drive items also carry others, such as eTag,
    /// createdDateTime and lastModifiedDateTime.
    /// </summary>
    object ItemJson( Item i )
    {
      var j = new Dictionary<string, object>
      {
        ["id"] = i.Id, ["name"] = i.Name, ["webUrl"] = WebUrl( i ), ["size"] = i.Content?.Length ?? 0,
        ["parentReference"] = new Dictionary<string, object> { ["driveId"] = i.DriveId, ["id"] = i.ParentId },
      };
      if( i.IsFolder ) j["folder"] = new Dictionary<string, object> { ["childCount"] = Children( i ).Count() };
      else j["file"] = new Dictionary<string, object>();
      if( i.ParentId == null ) j["root"] = new Dictionary<string, object>();
      return j;
    }

    object DriveJson( Drive d ) => new Dictionary<string, object>
    {
      ["id"] = d.Id, ["name"] = d.Name, ["driveType"] = d.Type, ["webUrl"] = d.WebUrl,
      ["owner"] = d.SiteId == null || d.Type != "documentLibrary"
        ? new { user = new { displayName = UserName, email = UserLogin } }
        : (object)new { group = new { displayName = sites.First( s => s.Id == d.SiteId ).Name } },
    };

    object SiteJson( Site s ) => new { id = s.Id, displayName = s.Name, webUrl = $"https://{s.Host}{s.Path}" };

    static object List( IEnumerable<object> values ) => new { value = values.ToList() };

    // Requests

    class Reply { public int Status; public object Body; public Reply( object body, int status = 200 ) { Body = body; Status = status; } }

    static Reply Error( int status, string code ) => new Reply( new { error = new { code, message = code } }, status );

    void Handle( HttpListenerContext ctx )
    {
      var req = ctx.Request;
      var path = Uri.UnescapeDataString( req.Url.AbsolutePath );
      byte[] body;
      using( var ms = new MemoryStream() ) { req.InputStream.CopyTo( ms ); body = ms.ToArray(); }

      Reply reply;
      try
      {
        // The sign-in endpoints and Graph share one host and port here, told apart only by the
        // path. The real services sit on separate hosts.
        if( path.Contains( "/oauth2/v2.0/" ) )
          reply = SignIn( path, Form( Encoding.UTF8.GetString( body ) ) );
        else if( !accessTokens.Contains( req.Headers["Authorization"]?.Replace( "Bearer ", "" ) ?? "" ) )
          reply = Error( 401, "InvalidAuthenticationToken" );
        else
          reply = Graph( req.HttpMethod, path.StartsWith( "/v1.0/" ) ? path.Substring( 5 ) : path, Form( req.Url.Query.TrimStart( '?' ) ), body, req.Url );
      }
      catch( Exception e ) when( e is KeyNotFoundException || e is InvalidOperationException ) { reply = Error( 404, "itemNotFound" ); }
      catch( Exception e ) { reply = Error( 500, e.Message ); }

      var res = ctx.Response;
      res.StatusCode = reply.Status;
      var bytes = reply.Body as byte[];
      if( bytes == null && reply.Body != null )
      {
        bytes = Encoding.UTF8.GetBytes( json.Serialize( reply.Body ) );
        res.ContentType = "application/json";
      }
      if( bytes != null ) res.OutputStream.Write( bytes, 0, bytes.Length );
      res.Close();
    }

    static Dictionary<string, string> Form( string s ) => s.Split( new[] { '&' }, StringSplitOptions.RemoveEmptyEntries )
      .Select( p => p.Split( new[] { '=' }, 2 ) )
      .ToDictionary( p => Uri.UnescapeDataString( p[0].Replace( '+', ' ' ) ), p => p.Length > 1 ? Uri.UnescapeDataString( p[1].Replace( '+', ' ' ) ) : "" );

    Reply SignIn( string path, Dictionary<string, string> form )
    {
      if( path.EndsWith( "/devicecode" ) )
      {
        var code = Guid.NewGuid().ToString( "N" );
        deviceCodes.Add( code );
        var userCode = code.Substring( 0, 8 ).ToUpperInvariant();
        return new Reply( new
        {
          device_code = code, user_code = userCode, verification_uri = BaseUrl + "/devicelogin", expires_in = 900, interval = 1,
          message = $"To sign in, open {BaseUrl}/devicelogin and enter the code {userCode}."
        } );
      }
      form.TryGetValue( "grant_type", out var grant );
      // Unlike the Microsoft identity platform, which answers device-code polls with
      // authorization_pending until the user has entered the code, the device-code grant here
      // succeeds on the first poll, and no one visits the verification page.
      var granted = grant == "urn:ietf:params:oauth:grant-type:device_code" ? deviceCodes.Remove( form["device_code"] )
        : grant == "refresh_token" && refreshTokens.Remove( form["refresh_token"] );
      if( !granted ) return new Reply( new { error = "invalid_grant" }, 400 );

      string access = Guid.NewGuid().ToString( "N" ), refresh = Guid.NewGuid().ToString( "N" );
      accessTokens.Add( access );
      refreshTokens.Add( refresh );
      // The expires_in of 3600 is only reported and never enforced. An access token stays valid
      // until ExpireAccessTokens clears it, while real tokens lapse after the stated time.
      return new Reply( new { token_type = "Bearer", access_token = access, refresh_token = refresh, expires_in = 3600, scope = form.ContainsKey( "scope" ) ? form["scope"] : "" } );
    }

    Reply Graph( string method, string path, Dictionary<string, string> query, byte[] body, Uri url )
    {
      Match m;
      if( path == "/me" )
        return new Reply( new { id = "user1", displayName = UserName, userPrincipalName = UserLogin, mail = UserLogin } );
      if( path == "/me/drives" )
        return new Reply( List( drives.Values.Where( d => d.Type != "documentLibrary" ).Select( DriveJson ) ) );
      if( path == "/sites" )
      {
        var search = query.TryGetValue( "search", out var q ) && q != "*" ? q : "";
        return new Reply( List( sites.Where( s => s.Name.IndexOf( search, StringComparison.OrdinalIgnoreCase ) >= 0 ).Select( SiteJson ) ) );
      }
      if( ( m = Regex.Match( path, @"^/sites/([^/:]+):(/[^:]*?):?$" ) ).Success )
        return new Reply( SiteJson( sites.First( s => s.Host.Equals( m.Groups[1].Value, StringComparison.OrdinalIgnoreCase )
          && s.Path.TrimEnd( '/' ).Equals( m.Groups[2].Value.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase ) ) ) );
      if( ( m = Regex.Match( path, @"^/sites/([^/]+)/drives$" ) ).Success )
        return new Reply( List( drives.Values.Where( d => d.SiteId == m.Groups[1].Value ).Select( DriveJson ) ) );
      if( ( m = Regex.Match( path, @"^/shares/u!([^/]+)/driveItem$" ) ).Success )
      {
        var b64 = m.Groups[1].Value.Replace( '_', '/' ).Replace( '-', '+' );
        var shared = Encoding.UTF8.GetString( Convert.FromBase64String( b64.PadRight( b64.Length + ( 4 - b64.Length % 4 ) % 4, '=' ) ) );
        var item = links.TryGetValue( shared, out var id ) ? items[id]
          : items.Values.First( i => WebUrl( i ).Equals( shared.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase ) );
        return new Reply( ItemJson( item ) );
      }
      if( ( m = Regex.Match( path, @"^/drives/([^/]+)$" ) ).Success )
        return new Reply( DriveJson( drives[m.Groups[1].Value] ) );
      if( ( m = Regex.Match( path, @"^/drives/([^/]+)/(?:root|items/([^/:]+))(?::/([^:]+):?)?(/children|/content|/permissions)?$" ) ).Success )
        return DriveItem( method, drives[m.Groups[1].Value], m.Groups[2].Success ? items[m.Groups[2].Value] : null,
          m.Groups[3].Success ? m.Groups[3].Value.Split( new[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) : new string[0],
          m.Groups[4].Value, query, body, url );
      return Error( 400, "invalidRequest" );
    }

    Reply DriveItem( string method, Drive d, Item from, string[] names, string op, Dictionary<string, string> query, byte[] body, Uri url )
    {
      from = from ?? items[d.RootId];
      if( from.DriveId != d.Id ) return Error( 404, "itemNotFound" );

      if( method == "PUT" && op == "/content" )
      {
        var created = Walk( from, names ) == null;
        var file = MakePath( d, names, false, from );
        if( file.IsFolder ) return Error( 409, "nameAlreadyExists" );
        file.Content = body;
        return new Reply( ItemJson( file ), created ? 201 : 200 );
      }

      var item = Walk( from, names );
      if( item == null ) return Error( 404, "itemNotFound" );
      if( method == "DELETE" )
      {
        // Deletes the item and everything under it at once, with no way back. Graph instead moves
        // a deleted item to the recycle bin.
        Remove( item );
        return new Reply( null, 204 );
      }
      switch( op )
      {
        case "/content":
          // Returns the file's bytes in the reply itself. Graph answers GET on /content with a 302
          // redirect to a download URL.
          return item.IsFolder ? Error( 400, "notAFile" ) : new Reply( item.Content ?? new byte[0] );
        case "/children":
          var children = Children( item ).ToList();
          // The skip token here is a plain item offset, read with int.Parse. Graph's token is
          // opaque. A token that is not a number throws here, and Handle answers that with 500.
          int skip = query.TryGetValue( "$skiptoken", out var t ) ? int.Parse( t ) : 0;
          var page = new Dictionary<string, object> { ["value"] = children.Skip( skip ).Take( PageSize ).Select( ItemJson ).ToList() };
          if( skip + PageSize < children.Count )
            page["@odata.nextLink"] = $"{BaseUrl}{url.AbsolutePath}?$skiptoken={skip + PageSize}";
          return new Reply( page );
        case "/permissions":
          // Lists one permission, the signed-in user's role on the drive, for any item in it.
          // Graph lists the permissions set on the item itself, including sharing links and other
          // users.
          return new Reply( List( new[] { new { roles = new[] { d.Role }, grantedToV2 = new { user = new { email = UserLogin, displayName = UserName } } } } ) );
        default:
          return new Reply( ItemJson( item ) );
      }
    }
  }
}
