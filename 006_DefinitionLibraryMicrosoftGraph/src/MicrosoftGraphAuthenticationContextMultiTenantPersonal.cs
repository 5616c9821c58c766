/*
 * Signs in to Microsoft Graph (work, school or personal accounts) with the OAuth device-code grant over
 * plain HTTP, keeps the token in a file under the app-data folder, and sends the Graph requests of the
 * SharePoint / OneDrive locations with it.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DefinitionLibrary.MicrosoftGraph
{
    /// <summary>
    /// Moves through AuthState. GetPublicRepoInfoAndTrySavedAuthToken tries the saved token file
    /// first, and GetAndSaveNewTokenToFile runs the device-code sign-in once that has left
    /// NeedsInteraction. ResetAuth deletes the file and goes back to NotAuthenticated. Every Graph
    /// request reads the shared token field, which Send may replace through RenewToken at any time.
    /// </summary>
    public class MicrosoftGraphAuthenticationContextMultiTenantPersonal : IMicrosoftGraphAuthenticationContextSingleTenant
    {
        public static string ContextType = "Microsoft Graph";
        /// <summary>
        /// offline_access asks for a refresh token, which RenewToken needs; the same scopes are
        /// sent again when renewing.
        /// </summary>
        private const string Scopes = "User.Read Files.ReadWrite.All Sites.Read.All offline_access";

        // Opens the sign-in page for the one-time code.
        public static Action<string> LaunchBrowser { get; set; } = url => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

        private readonly string clientId;
        private readonly IFileLogger logger;
        private readonly Func<IAuthenticationContext, List<string>> getUsedLoginsFn;
        /// <summary>
        /// The last token answer accepted; it is null while not signed in.
        /// </summary>
        private OAuthResponse token;
        private UserInfo userInfo;

        public string AuthenticationContextType => ContextType;
        public string AuthenticationContextId => clientId;
        public AuthState State { get; private set; }
        /// <summary>
        /// Keeps growing across sign-in attempts until ResetAuth clears it.
        /// </summary>
        public List<string> AuthLogs { get; private set; } = new();
        public Action<string> AuthLogCallback { get; set; }
        public UserInfo UserInfo => userInfo;
        public string ClientId => clientId;
        public string TenantId { get; }
        public string DefaultClientId => "YOUR_MICROSOFT_APP_CLIENT_ID";
        public bool HasDiscoverableLocations => true;
        public bool IsAutomaticAuthenticationAvailable => false;

        private string TokenFilePath => Path.Combine(Settings.AppDataFolder, $"msgraph_token_{clientId}_{userInfo?.Login}.bin");
        /// <summary>
        /// With TenantId blank and endpoint "token", this gives the base URL without its trailing
        /// slash, then /common/oauth2/v2.0/token; a tenant id is trimmed and used in place of
        /// "common".
        /// </summary>
        private string SignInUrl(string endpoint) =>
            $"{MicrosoftGraphSettings.SignInBaseUrl.TrimEnd('/')}/{(string.IsNullOrWhiteSpace(TenantId) ? "common" : TenantId.Trim())}/oauth2/v2.0/{endpoint}";

        // wndFn (the parent window for an interactive sign-in) is not needed by the device-code sign-in.
        public MicrosoftGraphAuthenticationContextMultiTenantPersonal(string clientId, IFileLogger logger,
            Func<IAuthenticationContext, List<string>> getUsedLoginsFn, Func<IntPtr> wndFn, string tenantId, string login)
        {
            // A null, empty or all-space clientId falls back to DefaultClientId; otherwise the
            // trimmed value is used.
            this.clientId = string.IsNullOrEmpty(clientId?.Trim()) ? DefaultClientId : clientId.Trim();
            this.logger = logger;
            this.getUsedLoginsFn = getUsedLoginsFn;
            TenantId = tenantId;
            // A known login lets TokenFilePath find that account's saved file before anyone has
            // signed in.
            if (!string.IsNullOrEmpty(login))
                userInfo = new UserInfo { Login = login };
        }

        private void AuthLog(string l)
        {
            AuthLogs.Add(l);
            AuthLogCallback?.Invoke(l);
        }

        public async Task GetPublicRepoInfoAndTrySavedAuthToken()
        {
            // Runs only from NotAuthenticated, so calling it again after a success, a failure or
            // during a run does nothing.
            if (State != AuthState.NotAuthenticated) return;

            State = AuthState.InProgress;
            AuthLog("Authenticating ...");
            try
            {
                if (File.Exists(TokenFilePath))
                {
                    // The file holds the token JSON as UTF-8 bytes, passed through Unprotect
                    // first.
                    token = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(TokenFilePath))).Deserialise<OAuthResponse>();
                    // Calling /me both checks the token and fills userInfo; a 401 there can renew
                    // the token and save it again before this answers.
                    if (await ReadUser())
                    {
                        AuthLog("Saved token is valid. Authentication is complete.");
                        State = AuthState.Authenticated;
                        return;
                    }
                    AuthLog("Saved token is invalid.");
                }
            }
            catch (Exception e)
            {
                AuthLog("Found problem with the saved token. " + e.Message);
                logger?.Log(e);
            }
            // Reached on a missing file, a token /me rejects, or any exception; the caller must
            // then run GetAndSaveNewTokenToFile.
            token = null;
            State = AuthState.NeedsInteraction;
        }

        public async Task<bool> GetAndSaveNewTokenToFile()
        {
            // Unlike the saved-token path, this does not check for InProgress, so it can restart a
            // sign-in from any state other than Authenticated.
            if (State == AuthState.Authenticated) return true;

            State = AuthState.InProgress;
            try
            {
                // First step of the device-code grant: the sign-in endpoint returns the device
                // code to poll with and the user code to show.
                var code = await PostForm("devicecode", new Dictionary<string, string> { ["client_id"] = clientId, ["scope"] = Scopes });
                if (string.IsNullOrEmpty(code?.DeviceCode))
                    throw new InvalidOperationException("No device code received. " + code?.Error);

                AuthLog("\nEnter this one-time code into the browser when prompted: " + code.UserCode + "\n");
                try { LaunchBrowser?.Invoke(code.VerificationUri); }
                catch (Exception e) { AuthLog("Please open " + code.VerificationUri + " in a browser. (" + e.Message + ")"); }
                AuthLog("Waiting for Microsoft to confirm you've entered the code correctly ...");

                // For example, with expires_in 600 the poll stops ten minutes from now, and with
                // it missing or 0 it stops after 900 seconds.
                var expiry = DateTime.UtcNow.AddSeconds(code.ExpiresIn > 0 ? code.ExpiresIn : 900);
                OAuthResponse response;
                while (true)
                {
                    response = await PostForm("token", new Dictionary<string, string>
                    {
                        ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                        ["client_id"] = clientId,
                        ["device_code"] = code.DeviceCode
                    });
                    // Any answer other than authorization_pending ends the poll, whether it is a
                    // token or another error; the line after decides which.
                    if (response?.Error != "authorization_pending" || DateTime.UtcNow > expiry) break;
                    // Waits the interval the endpoint asked for, but at least 1 second, so an
                    // interval of 0 still polls once a second.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, code.Interval)));
                }

                token = response;
                // A token counts only if /me also accepts it, which sets userInfo.Login for the
                // check below.
                if (string.IsNullOrEmpty(token?.AccessToken) || !await ReadUser())
                    throw new InvalidOperationException("Sign-in was not completed. " + response?.Error);
                AuthLog("Received confirmation from Microsoft.");

                // Refuses an account whose login getUsedLoginsFn already lists for this context;
                // the token is dropped unsaved, and the result is NeedsInteraction, not Errored.
                if (getUsedLoginsFn?.Invoke(this)?.Any(ul => ul.Eq(userInfo.Login)) == true)
                {
                    token = null;
                    State = AuthState.NeedsInteraction;
                    AuthLog("This combination of Client ID and Microsoft account has already been used. Please login as another account.");
                    return false;
                }

                // Saved only after the duplicate check, under the file name of the signed-in
                // login.
                SaveToken();
                State = AuthState.Authenticated;
                AuthLog("Authentication token saved to file. Process is complete.");
                return true;
            }
            catch (Exception e)
            {
                token = null;
                // Errored is not NotAuthenticated, so GetPublicRepoInfoAndTrySavedAuthToken will
                // not retry until ResetAuth is called.
                State = AuthState.Errored;
                AuthLog(e.Message);
                logger?.Log(e);
            }
            return false;
        }

        public Task ResetAuth()
        {
            // Deletes the file named after the current login, so another account's file stays.
            if (File.Exists(TokenFilePath)) File.Delete(TokenFilePath);
            token = null;
            State = AuthState.NotAuthenticated;
            AuthLogs.Clear();
            return Task.CompletedTask;
        }

        // The user's own drives and the document libraries of the sites the user can reach.
        public async Task<List<IDiscoveredLocation>> DiscoverLocations()
        {
            // A request that fails counts as an empty list. Only the first page of each collection
            // is read, since NextLink is not followed.
            var drives = (await Get<GraphList<GraphItem>>("/me/drives"))?.Value ?? new List<GraphItem>();
            foreach (var site in (await Get<GraphList<GraphItem>>("/sites?search=*"))?.Value ?? new List<GraphItem>())
                drives.AddRange((await Get<GraphList<GraphItem>>($"/sites/{site.Id}/drives"))?.Value ?? new List<GraphItem>());

            var locations = new List<IDiscoveredLocation>();
            // The same drive can come from /me/drives and from a site, so drives are grouped by Id
            // and the first of each is kept.
            foreach (var drive in drives.GroupBy(d => d.Id).Select(g => g.First()))
            {
                var url = drive.WebUrl;
                if (drive.DriveType.Eq("personal"))
                {
                    var root = await Get<GraphItem>($"/drives/{drive.Id}/root");
                    // A personal drive's URL is built from the drive id and its root item's id; if
                    // the root cannot be read, the URL is null and the drive is skipped.
                    url = root == null ? null : OneDrivePersonalStorageLocation.ToUrl(drive.Id, root.Id);
                }
                if (!string.IsNullOrEmpty(url))
                    locations.Add(new DiscoveredLocation { Url = url, Name = drive.Name, Owner = drive.Owner?.DisplayName, IsPublic = false });
            }
            return locations;
        }

        // Sends a Graph request (path relative to the Graph base URL, or a full URL) with the token, renewing the token once when Graph refuses it.
        internal async Task<HttpResponseMessage> Send(HttpMethod method, string path, byte[] body = null)
        {
            // A path such as "/me" gets the Graph base URL, without its trailing slash, put in
            // front; a value starting with "http", such as a NextLink, is used as it is.
            var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : MicrosoftGraphSettings.GraphBaseUrl.TrimEnd('/') + path;
            for (int attempt = 0; ; attempt++)
            {
                using var client = Helper.CreateHttpClient(logger);
                var request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token?.AccessToken);
                if (body != null)
                    request.Content = new ByteArrayContent(body);

                var response = await client.SendAsync(request);
                // On the first 401 the token is renewed and the loop sends a fresh request; a
                // second 401, a failed renewal or any other status returns the response to the
                // caller, who must dispose it.
                if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0 || !await RenewToken())
                    return response;
                response.Dispose();
            }
        }

        // The answer as T, or null when Graph answers with an error.
        internal async Task<T> Get<T>(string path) where T : class
        {
            using var response = await Send(HttpMethod.Get, path);
            // The response is disposed when this returns, so the body is read before that.
            return response.IsSuccessStatusCode ? await response.Content.Deserialise<T>() : null;
        }

        private async Task<bool> ReadUser()
        {
            var user = await Get<GraphUser>("/me");
            if (user == null) return false;
            userInfo = new UserInfo { Login = user.UserPrincipalName ?? user.Mail, Name = user.DisplayName };
            return true;
        }

        private async Task<bool> RenewToken()
        {
            // With no refresh token there is nothing to renew, and the 401 goes back to the
            // caller.
            if (string.IsNullOrEmpty(token?.RefreshToken)) return false;
            var renewed = await PostForm("token", new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = clientId,
                ["refresh_token"] = token.RefreshToken,
                ["scope"] = Scopes
            });
            if (string.IsNullOrEmpty(renewed?.AccessToken)) return false;
            token = renewed;
            // The renewed token replaces the old one in memory and in the file, so the next start
            // loads it.
            SaveToken();
            return true;
        }

        private async Task<OAuthResponse> PostForm(string endpoint, Dictionary<string, string> form)
        {
            using var client = Helper.CreateHttpClient(logger);
            using var response = await client.PostAsync(SignInUrl(endpoint), new FormUrlEncodedContent(form));
            return await response.Content.Deserialise<OAuthResponse>();
        }

        private void SaveToken()
        {
            Directory.CreateDirectory(Settings.AppDataFolder);
            // Creates the app-data folder first, since the first save may come before it exists.
            File.WriteAllBytes(TokenFilePath, Protect(Encoding.UTF8.GetBytes(token.Serialise())));
        }

        // Where data protection is not available, the token file is kept plain.
        private static byte[] Protect(byte[] data)
        {
            try { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
            catch { return data; }
        }

        private static byte[] Unprotect(byte[] data)
        {
            // If Unprotect fails, the bytes are returned unchanged, so a file that Protect stored
            // plain still loads.
            try { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
            catch { return data; }
        }
    }
}
