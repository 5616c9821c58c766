/*
 * Connects the definition library to GitHub. It handles device-flow OAuth sign-in with the token
 * saved to disk encrypted for the current Windows user, finds repositories, and reads metadata,
 * descriptions and content files. It also publishes, updates and removes entries through a branch
 * per slug that is merged into main by pull request. Authentication comes first:
 * GetPublicRepoInfoAndTrySavedAuthToken moves State to Authenticated or NeedsInteraction,
 * GetAndSaveNewTokenToFile handles the interactive case, and both leave AccessToken set for later
 * calls. Reads of a numbered version turn that number into a commit SHA through a static,
 * lock-guarded cache of a file's commit history, which all instances share and which is refreshed
 * after 15 seconds. Publishing needs the version number and parent commit SHA that
 * PrepareRepoAndBranch returns.
 */
using DefinitionLibrary.Shared;
using Octokit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DefinitionLibrary.GitHub
{
    /// <summary>
    /// Per-login state is held in AccessToken, userInfo and Client. The commit-history caches are
    /// static, so every instance in the process reads and writes the same dictionaries under
    /// Lock_Cache.
    /// </summary>
    public class GitHubAuthenticationContext : IGitHubAuthenticationContext
    {
        /// <summary>
        /// Public and mutable. DefaultClientId returns it, and the constructor falls back to it
        /// when the caller passes a null or blank client ID.
        /// </summary>
        public static string GitHubDefaultClientId = "YOUR_GITHUB_OAUTH_CLIENT_ID";
        /// <summary>
        /// Returned as AuthenticationContextType, so callers can tell this context apart from other
        /// IAuthenticationContext implementations.
        /// </summary>
        public static string ContextType = "GitHub";

        /// <summary>
        /// CreateInitialCommit writes this file to main when IsRepoEmpty reports the repository as
        /// empty, so that a main branch exists to branch from.
        /// </summary>
        private static string EmptyRepoInitialFileName = "README.md";
        private static string EmptyRepoInitialFileContent ="A collection of Grasshopper Definitions.";
        /// <summary>
        /// Name of the branch that reads default to and that pull requests target. Version 0 reads
        /// pass this name in place of a commit SHA.
        /// </summary>
        private static string MainBranchName = "main";
        /// <summary>
        /// Guards all three static dictionaries below. Take it before any read or write of them,
        /// because the awaits in the callers can resume on different threads.
        /// </summary>
        private static readonly object Lock_Cache = new object();
        /// <summary>
        /// Keyed by CacheKey (owner/repo/relativePath). Each list is oldest first with one entry
        /// per distinct file revision, so the entry at index version - 1 holds the commit SHA of
        /// that version.
        /// </summary>
        private static readonly Dictionary<string, List<FileSha1Details>> FileSha1sBySlug = new Dictionary<string, List<FileSha1Details>>();
        /// <summary>
        /// Local time of the last refresh that stored a commit date. A cached list younger than
        /// CacheExpiry is returned without calling GitHub.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastApiCallTimeBySlug = new Dictionary<string, DateTime>();
        /// <summary>
        /// Newest commit date in the cached list. It is sent as the GraphQL since argument, so a
        /// refresh fetches only commits from that date on.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LatestCommitDateBySlug = new Dictionary<string, DateTime>();
        /// <summary>
        /// Example: two lookups of the same file 10 seconds apart make one API call; the same
        /// lookups 20 seconds apart make two.
        /// </summary>
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Stays null until a saved or new token passes the current-user check. It is set back to
        /// null whenever a check fails or ResetAuth runs.
        /// </summary>
        private string AccessToken;
        private readonly string clientId;
        /// <summary>
        /// The constructor can seed this with only a login, before any authentication, so that
        /// TokenFilePath points at that account's saved token file.
        /// </summary>
        private UserInfo userInfo;
        /// <summary>
        /// Returns the logins already linked with this context. GetAndSaveNewTokenToFile uses it to
        /// refuse a GitHub account that has been used before.
        /// </summary>
        private Func<IAuthenticationContext, List<string>> GetUsedLoginsFn;

        /// <summary>
        /// Asks for the commit history of one file on main: up to $first commits, optionally from
        /// $sinceDate on. Each node carries the commit oid and the blob oid of the file at that
        /// commit. GetGhFileSha1CommitHistory sends it with $first set to 100.
        /// </summary>
        private static string GhFileSha1CommitHistoryQuery = @"
query ($repoName: String!, $owner: String!, $filePath: String!, $first: Int!, $sinceDate: GitTimestamp) {
  repository(name: $repoName, owner: $owner) {
    ref(qualifiedName: ""main"") {
      target {
        ... on Commit {
          history(first: $first, path: $filePath, since: $sinceDate) {
            nodes {
              message
              authoredDate
              oid
              author {
                user {
                  login
                }
              }
              file(path: $filePath) {
                object {
                  oid
                }
              }
            }
            pageInfo {
              hasNextPage
              endCursor
            }
          }
        }
      }
    }
  }
}";

        /// <summary>
        /// Result of PrepareBranchForPublishing. Error can be null even when Success is false; this
        /// happens when the slug belongs to another maintainer.
        /// </summary>
        private struct BranchPrepResult
        {
            public bool Success;
            public int NewVersion;
            public string ParentCommitSha;
            public string Error;
        }

        public string AuthenticationContextType => ContextType;
        public string AuthenticationContextId => clientId;
        public AuthState State { get; private set; }
        public List<string> AuthLogs { get; private set; } = [];
        public UserInfo UserInfo => userInfo;
        /// <summary>
        /// Always false: any sign-in without a saved token needs the user to enter a device code in
        /// a browser.
        /// </summary>
        public bool IsAutomaticAuthenticationAvailable => false;
        /// <summary>
        /// Called with each message that AuthLog adds, right after it is appended to AuthLogs, so a
        /// UI can show progress live.
        /// </summary>
        public Action<string> AuthLogCallback { get; set; }
        public bool HasDiscoverableLocations => true;

        /// <summary>
        /// The device-flow user code that the user must type into GitHub's verification page. It is
        /// also written to AuthLogs.
        /// </summary>
        public string OneTimeToken { get; private set; }
        /// <summary>
        /// Lives under Settings.AppDataFolder. GetAndTestSavedToken creates that folder when no
        /// token file is found, before GetAndSaveNewTokenToFile ever writes here.
        /// </summary>
        private string TokenFilePath => Path.Combine(Settings.AppDataFolder, tokenFileName);
        /// <summary>
        /// Example: client ID "abc" with login "octo" gives "github_encrypted-token_abc_octo.bin".
        /// With no userInfo the login part is empty, and the path changes whenever userInfo is
        /// replaced.
        /// </summary>
        private string tokenFileName => $"github_encrypted-token_{clientId}_{userInfo?.Login}.bin";

        private GitHubClient Client { get; set; }
        private Octokit.GraphQL.Connection GitHubGraphQlConnection { get; set; }
        private IFileLogger logger { get; }

        public string ClientId => clientId;
        public string TenantId => null;
        public string DefaultClientId => GitHubDefaultClientId;

        /// <summary>
        /// Fixes the client ID, creates an unauthenticated GitHubClient, and seeds userInfo with
        /// the given login so the matching token file can be found later. No network call is made
        /// here.
        /// </summary>
        public GitHubAuthenticationContext(string clientId,
            IFileLogger logger, Func<IAuthenticationContext, List<string>> getUsedLoginsFn, string login)
        {
            this.logger = logger;
            this.GetUsedLoginsFn = getUsedLoginsFn;            
            // Trims the ID, so " abc " becomes "abc"; a null, empty or blank ID falls back to
            // DefaultClientId.
            this.clientId = string.IsNullOrEmpty(clientId?.Trim()) ? DefaultClientId : clientId.Trim();

            // Client stays null when the resulting ID is empty, and every method that uses Client
            // depends on this branch having run.
            if (!string.IsNullOrEmpty(this.clientId))
            {
                // Credentials are added later, once a token is known, by GetAndTestSavedToken or
                // GetAndSaveNewTokenToFile.
                Client = new GitHubClient(new Octokit.ProductHeaderValue("DefinitionLibrary"), new Uri(Helper.GitHubApiBaseUrl));
            }

            if (!string.IsNullOrEmpty(login))
            {
                // userInfo is always null in a fresh constructor, so a non-empty login always
                // produces a UserInfo that carries only that login.
                if (UserInfo == null || string.IsNullOrEmpty(userInfo.Login))
                {
                    if (userInfo == null)
                        userInfo = new UserInfo();

                    if (string.IsNullOrEmpty(userInfo.Login) || !userInfo.Login.Eq(login))
                        userInfo.Login = login;
                }
            }
        }

        /// <summary>
        /// Every progress or error message for sign-in passes through here, so AuthLogs and the
        /// callback always receive the same sequence.
        /// </summary>
        private void AuthLog(string l)
        {
            AuthLogs.Add(l);
            AuthLogCallback?.Invoke(l);
        }

        /// <summary>
        /// Runs only from NotAuthenticated, so repeated calls while a sign-in is in progress, or
        /// after it ends, do nothing. GetAndTestSavedToken always finishes by setting State to
        /// Authenticated or NeedsInteraction.
        /// </summary>
        public async Task GetPublicRepoInfoAndTrySavedAuthToken()
        {
            if (State != AuthState.NotAuthenticated) return;

            State = AuthState.InProgress;
            AuthLog("Authenticating ...");
            await GetAndTestSavedToken();
        }

        /// <summary>
        /// Runs the OAuth device flow: it gets a user code, opens the verification page, waits for
        /// the token, and checks the token by reading the current user. It then rejects a reused
        /// account and saves the token encrypted. In any state other than NeedsInteraction it
        /// returns true without doing anything.
        /// </summary>
        public async Task<bool> GetAndSaveNewTokenToFile()
        {  
            if (State != AuthState.NeedsInteraction)
                return true;

            // Read once, before the flow starts, and compared with the login GitHub reports after
            // the token is issued.
            var usedLogins = GetUsedLoginsFn.Invoke(this);
            var oauthRequest = new OauthDeviceFlowRequest(clientId);
            // The "repo" OAuth scope gives read and write access to the user's private as well as
            // public repositories, which publishing and discovery need.
            oauthRequest.Scopes.Add("repo");

            try
            {
                // The device-flow response holds the user code and the verification URI that the
                // user must visit.
                var oauthDeviceFlowResponse = await Client.Oauth.InitiateDeviceFlow(oauthRequest);
                OneTimeToken = oauthDeviceFlowResponse.UserCode;

                AuthLog("\nEnter this one-time code into the browser when prompted: " + OneTimeToken + "\n");

                if (oauthDeviceFlowResponse != null)
                {
                    LaunchBrowser(oauthDeviceFlowResponse.VerificationUri);

                    AuthLog("Browser launched.  Waiting for GitHub to confirm you've entered the code correctly ...");

                    // Returns only after GitHub confirms that the code was entered. A denied or
                    // expired flow throws, and the outer catch sets State to Errored.
                    var response = await Client.Oauth.CreateAccessTokenForDeviceFlow(clientId, oauthDeviceFlowResponse);

                    if (response != null) 
                    {
                        AuthLog("Received confirmation from GitHub.");
                        AccessToken = response.AccessToken;
                        
                        try
                        {
                            // The token is checked by reading the current user. Success replaces
                            // userInfo with the login and name from GitHub, which also changes
                            // TokenFilePath.
                            Client.Credentials = new Credentials(AccessToken);
                            var user = await Client.User.Current();
                            if (user == null)
                            {
                                AuthLog("Unable to check token.");
                                AccessToken = null;
                            }
                            else
                            {
                                userInfo = new UserInfo { Login = user.Login, Name = user.Name };
                            }
                        }
                        catch (AuthorizationException)
                        {
                            AccessToken = null;
                        }
                        catch (Exception e)
                        {
                            AuthLog("Other non-auth exception thrown: " + e.Message);
                            AccessToken = null;
                            logger?.Log(e, "AccessToken", AccessToken);
                        }

                        // State is still NeedsInteraction here, so the caller can run the flow
                        // again.
                        if (string.IsNullOrEmpty(AccessToken))
                            return false;

                        // Refuses an account already linked with this client ID. State stays
                        // NeedsInteraction and nothing is written to disk.
                        if (!string.IsNullOrEmpty(userInfo.Login) &&
                            usedLogins is not null && usedLogins.Any(ul => ul.Eq(userInfo.Login)))
                        {
                            AccessToken = null;
                            AuthLog("This combination of Client ID and GitHub account has already been used. Please login as another account.");
                            return false;
                        }

                        // State is set before the file is written. If the write throws, the outer
                        // catch changes State to Errored.
                        State = AuthState.Authenticated;
                        
                        // Windows DPAPI with CurrentUser scope: only the same Windows user account
                        // can decrypt the file, which ReadEncryptedToken does.
                        var encryptedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(response.AccessToken), null, DataProtectionScope.CurrentUser);
                        // The file name already includes the login just read from GitHub, so each
                        // client ID and account pair gets its own file.
                        File.WriteAllBytes(TokenFilePath, encryptedData);
                        GitHubGraphQlConnection = new Octokit.GraphQL.Connection(new Octokit.GraphQL.ProductHeaderValue("test"), AccessToken);

                        AuthLog("Authentication token saved to encrypted file. Process is complete.");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Errored is a dead end for GetPublicRepoInfoAndTrySavedAuthToken, which runs only
                // from NotAuthenticated. ResetAuth has to run before a new attempt.
                State = AuthState.Errored;
                AuthLog(e.Message);
            }
            // Reached when GitHub returns a null device-flow response or a null token response.
            return false;
        }

        /// <summary>
        /// Deletes the token file for the current login and clears the token and logs, so
        /// GetPublicRepoInfoAndTrySavedAuthToken can run again. userInfo is kept, so the next run
        /// looks for the same account's file.
        /// </summary>
        public Task ResetAuth()
        {
            if (File.Exists(TokenFilePath)) File.Delete(TokenFilePath);
            AccessToken = null;
            State = AuthState.NotAuthenticated;

            AuthLogs.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns the repositories that pass GetRepositoriesFromGitHub's folder check into locations
        /// sorted by HTML URL. A null result, which means discovery failed, gives an empty list.
        /// </summary>
        public async Task<List<IDiscoveredLocation>> DiscoverLocations()
        {
            var tmpRepositories = await GetRepositoriesFromGitHub();

            // Drops null entries before sorting by HtmlUrl.
            tmpRepositories = tmpRepositories?.Where(r => r is not null).OrderBy(r => r.HtmlUrl)?.ToList();

            var retVal = new List<IDiscoveredLocation>();

            if (tmpRepositories is not null && tmpRepositories.Any())
            {
                foreach (var repo in tmpRepositories)
                {
                    // Owner is the part of FullName before the slash: "octo/defs" gives "octo".
                    retVal.Add(new DiscoveredLocation
                    {
                        Url = repo.HtmlUrl,
                        IsPublic = !repo.IsPrivate,
                        Name = repo.Name,
                        Owner = repo.FullName.Split('/')[0]
                    });
                }
            }

            return retVal;
        }

        /// <summary>
        /// Pages through the signed-in user's repositories and keeps those whose root has both the
        /// metadata folder and at least one content-format folder. The contents of each page are
        /// checked concurrently. Any exception discards everything found so far and returns null.
        /// </summary>
        private async Task<List<RepositoryFromDiscovery>> GetRepositoriesFromGitHub()
        {
            var repositories = new List<RepositoryFromDiscovery>();

            // Folder names for every ContentFormat except Unknown. A repository qualifies by
            // holding at least one of them at its root.
            var contentFormats = Enum.GetValues(typeof(ContentFormat)).Cast<ContentFormat>().Where(cf => cf != ContentFormat.Unknown).ToArray();
            var contentFolders = contentFormats.Select(cf => cf.FolderName()).ToList();   

            using (var httpClient = Helper.CreateHttpClient(logger))
            {
                try
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    // GitHub's REST API accepts the token with the "token" authorization scheme.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                    // GitHub API pagination
                    int page = 1;
                    // Ends only on an empty page. Example: 230 repositories give pages of 100, 100
                    // and 30; page 4 is empty and stops the loop.
                    while (true)
                    {
                        var url = $"{Helper.GitHubApiBaseUrl}/user/repos?per_page={100}&page={page}";
                        var response = await httpClient.GetAsync(url);
                        // A failed page request throws here, and the catch returns null for the
                        // whole discovery.
                        response.EnsureSuccessStatusCode();

                        var responseContent = await response.Content.ReadAsStringAsync();

                        var serializer = new DataContractJsonSerializer(typeof(List<RepositoryFromDiscovery>));
                        List<RepositoryFromDiscovery> repositoryPage;

                        using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(responseContent)))
                        {
                            repositoryPage = (List<RepositoryFromDiscovery>)serializer.ReadObject(stream);
                        }

                        if (repositoryPage is null || repositoryPage.Count is 0) break;
                        
                        // One contents request per repository, all sharing this HttpClient and run
                        // together. A repository whose contents request fails, such as an empty
                        // one, is skipped.
                        await Task.WhenAll(repositoryPage.Select(async repo =>
                        {
                            var repoContentsUrl = $"{Helper.GitHubApiBaseUrl}/repos/{repo.FullName}/contents";

                            var responseRepoContents = await httpClient.GetAsync(repoContentsUrl);
                            if (responseRepoContents.IsSuccessStatusCode)
                            {
                                var jsonContentRepoContents = await responseRepoContents.Content.ReadAsStringAsync();
                                
                                var serializerRepository = new DataContractJsonSerializer(typeof(List<RepositoryContent>));

                                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonContentRepoContents)))
                                {
                                    var repoContentPage = (List<RepositoryContent>)serializerRepository.ReadObject(stream);

                                    // Only directory entries count. Their names are compared with
                                    // Eq against the content-format folder names.
                                    var contentFoldersInRepo = repoContentPage.Where(i => i.Type.Eq("dir"))?.ToList();

                                    var hasCDs = contentFoldersInRepo.Any(d => contentFolders.Any(f => d.Name.Eq(f)));
                                    // The metadata check compares name and type with plain ==, not
                                    // Eq.
                                    var hasMetaDataFolder = repoContentPage.Exists(item => item.Name == Helper.FolderName_Metadata && item.Type == "dir");

                                    if (hasCDs && hasMetaDataFolder)
                                    {
                                        // The tasks complete concurrently and List is not
                                        // thread-safe, so each add is serialised on the list
                                        // itself.
                                        lock (repositories)
                                        {
                                            repositories.Add(repo);
                                        }
                                    }
                                }
                            }
                        }));

                        page++;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error fetching repositories: " + ex.Message);
                    logger?.Log("Error fetching repositories", ex);
                    return null;
                }
            }
            return repositories;
        }

        /// <summary>
        /// Loads the saved token when none is held, then checks it by reading the current user.
        /// With no token file it only makes sure the app data folder exists for a later save. It
        /// always ends by setting State to NeedsInteraction or Authenticated.
        /// </summary>
        private async Task GetAndTestSavedToken()
        {
            var dir = Path.GetDirectoryName(TokenFilePath);

            if (AccessToken == null && File.Exists(TokenFilePath))
            {
                try
                {
                    // Decryption fails for a file written by another Windows user, or for a
                    // damaged file. The error is logged, AccessToken stays null, and State becomes
                    // NeedsInteraction.
                    AccessToken = ReadEncryptedToken();
                }
                catch (Exception e)
                {
                    AuthLog("Found problem with reading binary token file.  " + e.Message);
                    logger?.Log(e, "AccessToken", AccessToken);
                }

                if (!string.IsNullOrEmpty(AccessToken))
                {
                    try
                    {
                        Client.Credentials = new Credentials(AccessToken);
                        var user = await Client.User.Current();

                        if (user == null)
                        {
                            AuthLog("Unable to check token.");
                            AccessToken = null;
                        }
                        else
                        {
                            AuthLog("Saved token is valid.");
                            // Replaces the seeded UserInfo, which held only a login, with the
                            // login and display name reported by GitHub.
                            userInfo = new UserInfo { Login = user.Login, Name = user.Name };
                        }
                    }
                    catch (AuthorizationException)
                    {
                        AuthLog("Saved token is invalid.");
                        AccessToken = null;
                    }
                    catch (Exception e)
                    {
                        AuthLog("Other non-auth exception thrown: " + e.Message);
                        AccessToken = null;
                        logger?.Log(e, "AccessToken", AccessToken);
                    }
                }
            }
            else
            {
                // Reached when there is no token file, or when a token is already held. The folder
                // is needed before GetAndSaveNewTokenToFile writes the token file.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }

            if (AccessToken == null)
            {
                State = AuthState.NeedsInteraction;
            }
            else
            {
                State = AuthState.Authenticated;
                // A valid saved token also sets up the GraphQL connection here, just as a newly
                // issued token does in GetAndSaveNewTokenToFile.
                GitHubGraphQlConnection = new Octokit.GraphQL.Connection(new Octokit.GraphQL.ProductHeaderValue("DefinitionLibrary"), AccessToken);
                AuthLog("Authentication is complete.");
            }
        }

        /// <summary>
        /// Looks up any GitHub login. The returned Login is the caller's string as given, not the
        /// casing GitHub reports. Any failure is logged and gives null.
        /// </summary>
        public async Task<UserInfo> GetUser(string login)
        {
            try
            {
                var user = await Client.User.Get(login);
                return new UserInfo { Login = login, Name = user.Name };
            }
            catch (Exception e)
            {
                logger?.Log("Unable to fetch user info", e);
                return null;
            }
        }

        /// <summary>
        /// Returns visibility, whether an organisation owns the repository, and whether the current
        /// user is a collaborator. It returns null when there is no token, the current user cannot
        /// be resolved, or the repository cannot be read.
        /// </summary>
        public async Task<Tuple<StorageAccessType, bool, bool>> GetRepoInfo(string owner, string repo, bool refreshUser = false)
        {
            if (AccessToken is null) return null;

            // The collaborator check below needs UserInfo.Login, so the user is resolved first.
            // refreshUser forces a new lookup.
            if (UserInfo is null || refreshUser)
                userInfo = await GetCurrentUser();

            if (UserInfo is null) return null;

            // Repository lookup and collaborator check run in parallel. Each catches its own
            // errors, so Task.WhenAll never throws for them.
            var getRepoTask = Task.Run(async () =>
            {
                try
                {
                    return await Client.Repository.Get(owner, repo);
                }
                catch (Exception e)
                {
                    logger?.Log(e, "RepoName", repo, "Owner", owner);
                }
                return null;
            });
            var getCollaboratorsTask = Task.Run(async () =>
            {
                try
                {
                    // GitHub answers forbidden or not-found for users who may not list
                    // collaborators; both become false.
                    return await Client.Repository.Collaborator.IsCollaborator(owner, repo, UserInfo.Login);
                }
                catch (ForbiddenException)
                {
                    return false;
                }
                catch (NotFoundException)
                {
                    return false;
                }
                catch (Exception e)
                {
                    logger?.Log(e, "RepoName", repo, "Owner", owner);
                }
                return false;
            });

            await Task.WhenAll(new Task[] { getRepoTask, getCollaboratorsTask });

            // Only the repository lookup decides whether the result is null. A failed collaborator
            // check just reports false.
            if (getRepoTask?.Result is null)
                return null;

            // Public maps to Public; Private, Internal and null all map to Private.
            var visibility = RepositoryVisibilityToStorageAccessType(getRepoTask.Result.Visibility);
            var isOrganisationOwnershipType = getRepoTask.Result.Owner.Type is AccountType.Organization;

            var isCollab = getCollaboratorsTask.Result;
            return new Tuple<StorageAccessType, bool, bool>(visibility, isOrganisationOwnershipType, isCollab);
        }

        /// <summary>
        /// Lists only collaborators with push permission, as Login and Name pairs. Any failure is
        /// logged and gives null.
        /// </summary>
        public async Task<List<UserInfo>> GetCollaborators(string owner, string repo)
        {
            try
            {
                var readOnlyListOfCollaboratorsTask = await Client.Repository.Collaborator.GetAll(owner, repo,
                    new RepositoryCollaboratorListRequest()
                    {
                        Permission = CollaboratorPermission.Push
                    });

                var retVal = new List<UserInfo>();

                foreach (var collaborator in readOnlyListOfCollaboratorsTask)
                { 
                    var name = collaborator.Name;

                    retVal.Add(new UserInfo
                    {
                        Login = collaborator.Login,
                        Name = name
                    });
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger?.Log(e, "RepoName", repo, "Owner", owner);
            }
            return null;
        }

        /// <summary>
        /// Passes this instance's token and logger to the static overload.
        /// </summary>
        public Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo(string owner, string repo) => GetAllLatestAuthoringInfo(owner, repo, AccessToken, logger);

        /// <summary>
        /// Summarises merged pull requests by head branch name: the latest merge date and the
        /// authors by login. Pages are read 100 pull requests at a time until GitHub reports no
        /// next page. Example: two merged PRs from branch "beam" at T1 &lt; T2 by logins a and b
        /// give one summary dated T2 with both logins. An error stops paging and returns what was
        /// gathered.
        /// </summary>
        internal static async Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo(string owner, string repo, string accessToken, IFileLogger logger)
        {
            var authorsDates = new Dictionary<string, PRAuthorDateSummary>();
            try
            {
                using var httpClient = Helper.CreateHttpClient(logger);
                httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", accessToken);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                string afterCursor = null;
                bool hasNextPage = true;

                while (hasNextPage)
                {
                    // Empty on the first request; later pages resume from the previous page's
                    // endCursor.
                    var afterClause = string.IsNullOrEmpty(afterCursor) ? "" : $", after: \"{afterCursor}\"";
                    // owner and repo are inserted into the query text as given.
                    var query = @"{
  repository(owner: """ + owner + @""", name: """ + repo + @""") {
    pullRequests(first: 100" + afterClause + @") {
      pageInfo {
        hasNextPage
        endCursor
      }
      edges {
        node {
          headRefName
          author {
            login
            __typename
            ... on User {
              name
            }
          }
          bodyText
          mergeCommit {
            committedDate
          }
        }
      }
    }
  }
}";

                    // Wraps the query as a JSON string: newlines become spaces and double quotes
                    // are escaped, so the text fits in one "query" field.
                    var query1 = "{\"query\": \"" + query.Replace(Environment.NewLine, " ").Replace("\"", "\\\"") + "\"}";
                    var content = new StringContent(query1, System.Text.Encoding.UTF8, "application/json");

                    var httpResponse = await httpClient.PostAsync(Helper.GitHubApiBaseUrl + "/graphql", content);
                    httpResponse.EnsureSuccessStatusCode();

                    // Data is null when GitHub returns only errors. The else branch below then
                    // ends paging.
                    var response = await httpResponse.Content.Deserialise<GetPullRequestsResponse>();

                    if (response?.Data?.Repository?.PullRequests != null)
                    {
                        var pullRequests = response.Data.Repository.PullRequests;
                        hasNextPage = pullRequests.PageInfo.HasNextPage;
                        afterCursor = pullRequests.PageInfo.EndCursor;
                        foreach (var node in pullRequests.Edges.Select(e => e.Node))
                        {
                            if (node == null) continue;
                            var basename = node.HeadRefName;
                            var mergedAt = node.MergeCommit?.CommittedDate;
                            var userLogin = node.Author?.Login;
                            // Only User authors carry a name; bots and other author types are
                            // recorded with a null name.
                            var userName = (node.Author is not null && node.Author.TypeName == "User")
                                        ? node.Author.Name
                                        : null;

                            // Pull requests with no merge commit, meaning unmerged or closed, do
                            // not count.
                            if (mergedAt is not null)
                            {
                                // The head branch name is the key. Publish, Update and
                                // RemoveDefinitionOrCode use the slug as the branch name, so this
                                // groups pull requests per slug.
                                if (authorsDates.ContainsKey(basename))
                                {
                                    if (mergedAt.Value > authorsDates[basename].Date)
                                    {
                                        authorsDates[basename].Date = mergedAt.Value;
                                    }

                                    authorsDates[basename].AuthorNamesByLogin.Upsert(userLogin, userName);
                                }
                                else
                                {
                                    var tmpAuthorsDates = new Dictionary<string, string>();
                                    tmpAuthorsDates.Upsert(userLogin, userName);

                                    var newSummary = new PRAuthorDateSummary(basename, mergedAt.Value, tmpAuthorsDates);
                                    authorsDates.Add(basename, newSummary);
                                }
                            }                            
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Log("GetAllLatestAuthoringInfo error", e, "owner", owner, "repo", repo);
            }
            return authorsDates?.Values?.ToList();
        }

        /// <summary>
        /// Reads every metadata file and the root folder listing concurrently. Each entry's
        /// ContentFormat is set from the format folder that holds a file with the same base name.
        /// Example: a file "beam.gh" in a format's folder gives slug "beam", and the metadata for
        /// "beam" gets that format. If a slug appears in several format folders, the last format in
        /// enum order wins.
        /// </summary>
        public async Task<List<MetaData>> GetMetaData(string owner, string repo)
        {
            var currContentFormat = "";
            var folder = "";
            var slug = "";
            try
            {
                var getMetaDataOnlyTask = GetMetaDataOnly(owner, repo);
                var getFilePathsTask = GetFilePathsInSubfolders(owner, repo);

                // The two requests are independent. Either one throwing ends in the catch below,
                // and the method returns null.
                await Task.WhenAll(new Task[] { getMetaDataOnlyTask, getFilePathsTask });

                var metaDataList = getMetaDataOnlyTask.Result;
                var filePathsBySubfolder = getFilePathsTask.Result;

                var d = Enum.GetValues(typeof(ContentFormat)).Cast<ContentFormat>().Where(
                           cf => cf != ContentFormat.Unknown).ToList();

                // A null list from GetMetaDataOnly, or two entries with the same slug, makes this
                // throw, and the whole method returns null.
                var metaDataBySlug = metaDataList.ToDictionary(md => md.Slug, md => md);

                foreach (var cf in d)
                {
                    // Kept in locals so the catch can log the format, folder and slug being
                    // handled when something threw.
                    currContentFormat = cf.ToStr();
                    folder = cf.FolderName();

                    if (filePathsBySubfolder.ContainsKey(folder))
                    {
                        foreach (var file in filePathsBySubfolder[folder])
                        {
                            // Everything after the last dot is dropped: "beam.gh" gives "beam".
                            // Files with no matching metadata are ignored.
                            slug = Path.GetFileNameWithoutExtension(file);
                            if (metaDataBySlug.ContainsKey(slug))
                            {
                                metaDataBySlug[slug].ContentFormat = cf;
                            }
                        }
                    }
                }

                return metaDataList;
            }
            catch (Exception e)
            {
                logger?.Log("GitHub GetMetaData error", e,
                    "cf", currContentFormat,
                    "folder", folder,
                    "slug", slug);
            }
            return null;
        }

        /// <summary>
        /// One GraphQL query reads the text of every blob directly under the metadata folder on
        /// main. Each blob is parsed into MetaData, and entries that parse to null are skipped.
        /// Errors are logged with the query and response, and the method returns null.
        /// </summary>
        private async Task<List<MetaData>> GetMetaDataOnly(string owner, string repo)
        {
            // The GraphQL expression "main:folder" names the tree at that path on the main branch.
            var repoName = $"main:{Helper.FolderName_Metadata}";
            HttpStatusCode? statusCode = null;
            var requestQueryJson = "";
            var responseJson = "";
            var query = "";
            try
            {
                // The quotes are already written as \" so that GetGraphQlQueryResponse can embed
                // the query in a JSON body.
                query = @$"
                    {{
                        repository(name: \""{repo}\"", owner: \""{owner}\"") {{
                            object(expression: \""{repoName}\"") {{
                                __typename
                                ... on Tree {{
                                    entries {{
                                        name
                                        object {{
                                            __typename
                                            ... on Blob {{
                                                text
                                            }}
                                        }}
                                    }}
                                }}
                            }}
                        }}
                    }}";


                var response = await Extensions.GetGraphQlQueryResponse(query, AccessToken);
                
                statusCode = response.StatusCode;
                requestQueryJson = response.RequestQueryJson;
                responseJson = response.ResponseJson;

                var retList = new List<MetaData>();

                if (response == null)
                {
                    logger?.Log("Response object is null when calling the GraphQL endpoint", "query", query);
                }
                else if (response.Success)
                {
                    if (string.IsNullOrEmpty(response.ResponseJson))
                    {
                        logger?.Log("Response JSON content is empty", "query", query);
                    }
                    else
                    {
                        var resp = response.ResponseJson.DeserialiseGraphQlResponse<GraphQlMetaDataResponse>();

                        if (resp?.data?.repository?.@object?.entries is not null)
                        {
                            foreach (var entry in resp?.data?.repository?.@object?.entries)
                            {
                                // The slug is the part before the first dot: "beam.metadata.txt"
                                // gives "beam". A name with no dot makes Substring throw, and the
                                // whole method then returns null.
                                var slug = entry.name.Substring(0, entry.name.IndexOf("."));
                                var mdText = entry.@object.text;
                                MetaData transformed = mdText.DeserialiseMetaData_GitHub(owner, repo, slug, null, logger);

                                if (transformed is not null) retList.Add(transformed);
                            }
                        }
                    }
                }
                else
                {
                    if (response.Exception is not null)
                    {
                        // Rethrown so the catch logs it along with the query, request and response
                        // details gathered above.
                        throw response.Exception;
                    }
                    else
                    {
                        logger?.Log("Unable to retrieve data",
                            "ResponseStatusCode", response.StatusCode?.ToString() ?? "null");
                    }
                }
                return retList;
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "query", query,
                    "requestQueryJson", requestQueryJson,
                    "ResponseStatusCode", statusCode?.ToString() ?? "null",
                    "responseJson", responseJson);
            }
            return null;
        }
        
        /// <summary>
        /// One GraphQL query reads the root of main two levels deep. It returns a map from each
        /// root folder name to the names of the files directly inside it. Example: a root folder
        /// "metadata" holding "beam.metadata.txt" and ".keep" gives {"metadata":
        /// ["beam.metadata.txt"]}. Nothing here is caught, so errors reach GetMetaData's catch.
        /// </summary>
        private async Task<Dictionary<string, List<string>>> GetFilePathsInSubfolders(string owner, string repo)
        {
            // 3-level query retrieves subfolders (metadata, method-3d etc) and their file (but not folder) details
            var query = $@"
{{
  repository(owner: ""{owner}"", name: ""{repo}"") {{
    root: object(expression: ""main:"") {{
      ... on Tree {{
        entries {{
          name
          type
          object {{
            ... on Tree {{
                folderEntries: entries {{
                name
                type
              }}
            }}
          }}
        }}
      }}
    }}
  }}
}}";
            // Same JSON wrapping as in GetAllLatestAuthoringInfo: newlines become spaces and
            // quotes are escaped inside the "query" field.
            var graphqlQuery = "{\"query\": \"" + query.Replace(System.Environment.NewLine, " ").Replace("\"", "\\\"") + "\"}";
            using (var httpClient = Helper.CreateHttpClient(logger))
            {
                httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var content = new StringContent(graphqlQuery, System.Text.Encoding.UTF8, "application/json");
                var httpResponse = await httpClient.PostAsync(Helper.GitHubApiBaseUrl + "/graphql", content);

                // A failed HTTP status throws here and ends GetMetaData with null.
                httpResponse.EnsureSuccessStatusCode();

                var responseContent = await httpResponse.Content.ReadAsStringAsync();


                var response = await httpResponse.Content.Deserialise<GraphQlRepoResponse>();

                var fileListBySubfolder = new Dictionary<string, List<string>>();

                if (response?.Data?.Repository?.Root?.Entries is not null)
                {
                    foreach (var e in response.Data.Repository.Root.Entries.Where(e => e != null))
                    {
                        // we only allow root folders that contain at least one file entry, no root items can be a file and cannot be a symlink or sub-module
                        if (e.Type == "tree")
                        {
                            // Skips root folders whose names start with a dot.
                            if (e.Name?.StartsWith(".") == false)
                            {
                                if (e.Object?.FolderEntries is not null)
                                {
                                    // Only blobs are collected, so nested subfolders are left out.
                                    // Files whose names start with a dot are dropped on the next
                                    // line.
                                    foreach (var f in e.Object.FolderEntries.Where(e => e.Type.Eq("blob")))
                                    {
                                        if (!f.Name.StartsWith(".")) fileListBySubfolder.Upsert(e.Name, f.Name);
                                    }
                                }
                            }
                        }
                    }
                }
                return fileListBySubfolder;
            }
        }
                
        /// <summary>
        /// Reads one slug's metadata file from main and parses it, with the current user's login
        /// passed as author. It returns null when the file is missing, empty or unparseable, or on
        /// any other error, which is logged.
        /// </summary>
        public async Task<MetaData> GetMetaData(string owner, string repo, string slug)
        {
            var author = "";
            var shaToRetrieve = "";

            author = UserInfo?.Login;
            shaToRetrieve = MainBranchName;

            try
            {
                var resp = (await Client.Repository.Content.GetAllContentsByRef(owner, repo, $"{Helper.FolderName_Metadata}/{slug}.metadata.txt", shaToRetrieve)).First();
                if (resp is not null)
                {
                    if (resp.Content.Length > 0)
                    {
                        var metaDataFromMain = resp.Content.DeserialiseMetaData_GitHub(owner, repo, slug, author, logger);
                        if (metaDataFromMain is not null) return metaDataFromMain;
                    }
                }
            }
            catch (NotFoundException) { }
            catch (Exception e)
            {
                logger?.Log(e, "slug", slug, "author", author, "shaToRetrieve", shaToRetrieve);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the official version list of one metadata file from its commit history on main.
        /// Commits are walked newest first, and the walk stops at the first version that is not
        /// exactly one below the previous. A commit whose message mentions "maintainer" is skipped,
        /// and its maintainer is copied onto the next older version. The result is sorted by date,
        /// oldest first. Errors are logged and give null.
        /// </summary>
        public async Task<List<MetaData>> GetMetaDataHistory(string owner, string repo, string slug)
        {
            HttpStatusCode? statusCode = null;
            var requestQueryJson = "";
            var responseJson = "";
            var query = "";
            try
            {
                // The quotes are written already escaped, as \", for GetGraphQlQueryResponse.
                query = $@"repository(name: \""{repo}\"", owner: \""{owner}\"") {{
                    object(expression:\""main\"") {{
                        __typename 
                        ... on Commit {{
                            history(path:\""{Helper.FolderName_Metadata}/{slug}.metadata.txt\"") {{
                                nodes {{
                                    author {{
                                        user {{
                                            login
                                        }}
                                    }} 
                                    authoredDate
                                    message
                                    file(path:\""{Helper.FolderName_Metadata}/{slug}.metadata.txt\"") {{
                                        object {{
                                            __typename 
                                            ... on Blob {{
                                                text
                                            }}
                                        }}
                                    }} 
                                }}
                            }}
                        }}
                    }}
                }}";

                var response = await Extensions.GetGraphQlQueryResponse(query, AccessToken);

                statusCode = response.StatusCode;
                requestQueryJson = response.RequestQueryJson;
                responseJson = response.ResponseJson;

                var retList = new List<MetaData>();

                if (response == null)
                {
                    logger?.Log("Response object is null when calling the GraphQL endpoint", "query", query);
                }
                else if (response.Success)
                {
                    if (!string.IsNullOrEmpty(response.ResponseJson))
                    {
                        var resp = response.ResponseJson.DeserialiseGraphQlResponse<GraphQlMetaDataResponse>();
                        string persistMaintainer = null;

                        // Drops commits where the file is absent and sorts newest first. A
                        // response missing any level of this path throws, and the method returns
                        // null.
                        var nodes = resp.data.repository.@object.history.nodes.Where(n => n.file is not null)?.OrderByDescending(i => i.authoredDate)?.ToList();

                        if (nodes is not null && nodes.Any())
                        {
                            int? previousVersionIfAny = null;

                            // Iterated in reverse chron order since most recent first
                            foreach (var node in nodes)
                            {
                                // Example: newest first, the commits are v3 with message
                                // "maintainer changed" and maintainer B, then v3 with maintainer
                                // A, then v2. The first is skipped, the second becomes v3 with
                                // maintainer B, and v2 follows.
                                var mdText = node.file.@object.text;
                                MetaData transformed = mdText.DeserialiseMetaData_GitHub(owner, repo, slug, node.author?.user?.login, logger);

                                if (transformed is not null)
                                {
                                    if (!string.IsNullOrEmpty(node.message) && node.message.ToLower().Contains("maintainer") &&
                                        string.IsNullOrEmpty(persistMaintainer) && !string.IsNullOrEmpty(transformed.Maintainer))
                                    {
                                        // Track a maintainer change and store it in the next version
                                        persistMaintainer = transformed.Maintainer;
                                        continue;
                                    }

                                    // If we get here it's a (thus far) valid version                                    
                                    if (previousVersionIfAny is not null)
                                    {
                                        // Example: versions 3, 2 and then 5 stop at 5, because 5
                                        // is not 2 - 1; that commit and every older one are left
                                        // out.
                                        if (transformed.Version != previousVersionIfAny - 1)
                                            break;
                                        // The above results in the exlusion any alternate unofficially versioned upload
                                    }
                                    previousVersionIfAny = transformed.Version;

                                    if (!string.IsNullOrEmpty(persistMaintainer))
                                    {
                                        transformed.Maintainer = persistMaintainer;
                                        persistMaintainer = null;
                                    }
                                    // Metadata without its own timestamp takes the commit's
                                    // authored date, so the final sort by DateTimeUtc has a value
                                    // to use.
                                    if (transformed.DateTimeUtc == DateTime.MinValue)
                                    {
                                        transformed.DateTimeUtc = node.authoredDate.UtcDateTime;
                                    }
                                    // The commit message becomes the version's note.
                                    transformed.Note = node.message;
                                    retList.Add(transformed);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (response.Exception is not null)
                    {
                        throw response.Exception;
                    }
                    else
                    {
                        logger?.Log("Unable to retrieve data",
                            "ResponseStatusCode", response.StatusCode.ToString());
                    }
                }

                // Ultimately see that we get back in chron order anyway ...
                retList = retList.OrderBy(i => i.DateTimeUtc).ToList();

                // Returns an empty list when the request succeeded but no usable commits were
                // found.
                return retList;
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "query", query,
                    "requestQueryJson", requestQueryJson,
                    "ResponseStatusCode", statusCode.ToString(),
                    "responseJson", responseJson);
            }
            return null;
        }

        /// <summary>
        /// Reads the slug's description markdown from main. A missing file or any error gives null;
        /// only errors other than not-found are logged.
        /// </summary>
        public async Task<string> GetDescriptionMarkdown(string owner, string repo, string slug)
        {
            try
            {
                var resp = await Client.Repository.Content.GetAllContentsByRef(owner, repo, $"{Helper.FolderName_Documentation}/{slug}.description.md", MainBranchName);
                if (resp != null && resp.Any())
                {
                    return resp.First().Content;
                }
            }
            catch (NotFoundException) { }
            catch (Exception e)
            {
                logger?.Log("Unexpected error in trying to retrieve summary markdown", e, "slug", slug);
            }
            return null;
        }

        /// <summary>
        /// Downloads a content file as bytes. Version 0 reads the latest file on main; version n
        /// reads it at the commit of the nth distinct revision, taken from the commit-history
        /// cache. Returns null when the version cannot be resolved or the download fails.
        /// </summary>
        public async Task<byte[]> GetDefinitionOrCodeContents(string owner, string repo, string slug, string relativePath, int version = 0, bool okIfNotFound = false)
        {
            try
            {
                string shaToRetrieve;
                if (version is 0)
                    shaToRetrieve = MainBranchName;
                else
                {
                    string cachedSha1 = null;
                    lock (Lock_Cache)
                    {
                        // Initially check the cache
                        var cacheKey = CacheKey(owner, repo, relativePath);
                        // Example: a cached list of 3 entries serves version 2 from index 1.
                        // Version 4 misses, so the cache is refreshed from GitHub below.
                        if (FileSha1sBySlug.ContainsKey(cacheKey) && FileSha1sBySlug[cacheKey].Count >= version)
                            cachedSha1 = FileSha1sBySlug[cacheKey][version - 1].CommitSha1;
                    }

                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        // Update the cache SHA1 and deduce the correct value if found
                        var res = await GetFileSha1HistoryAndUpsertCache(owner, repo, relativePath, slug);
                        // A failed refresh is logged with its error text when there is one,
                        // otherwise with the request details alone.
                        if (!res.Item1)
                        {
                            var error = res.Item3;
                            if (string.IsNullOrEmpty(error))
                            {
                                logger?.Log("slug", slug,
                                    "version", version,
                                    "RepoName", repo,
                                    "Owner", owner);
                            }
                            else
                            {
                                logger?.Log(error,
                                    "RepoName", repo,
                                    "Owner", owner,
                                    "slug", slug,
                                    "version", version);
                            }
                            return null;
                        }
                        else if (res.Item2.Count >= version)
                            cachedSha1 = res.Item2[version - 1].CommitSha1;
                    }

                    // Example: after the refresh the list still holds 3 entries, so version 4
                    // cannot be resolved and the method returns null.
                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        logger?.Log("Version is not available even after updating cache",
                            "slug", slug,
                            "version", version);
                        return null;
                    }
                    shaToRetrieve = cachedSha1;
                }

                if (!string.IsNullOrEmpty(shaToRetrieve))
                {
                    using (var httpClient = Helper.CreateHttpClient(logger))
                    {
                        httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                        // The URL points at the file at that ref, which is either a branch name or
                        // a commit SHA. The token header lets private repositories be read too.
                        var fileContentUrl = Helper.GetRawContentUrl(owner, repo, shaToRetrieve, relativePath);
                        var response = await httpClient.GetAsync(fileContentUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsByteArrayAsync();
                        }
                        else
                        {
                            logger?.Log("Error in downloading from the raw GitHub file endpoint",
                                "RepoName", repo,
                                "Owner", owner,
                                "slug", slug,
                                "version", version,
                                "shaToRetrieve", shaToRetrieve);
                        }
                    }
                }
            }
            catch (NotFoundException e)
            {
                logger?.Log("NotFoundException with definition contents", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "slug", slug,
                    "version", version);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "slug", slug,
                    "version", version);
            }
            return null;
        }

        /// <summary>
        /// Resolves a version the same way GetDefinitionOrCodeContents does, but always for the
        /// Definition format's path. It returns the raw file URL without downloading anything. For
        /// version 0 the URL uses the branch name and is not checked against GitHub.
        /// </summary>
        public async Task<string> GetPublicDefinitionUrl(string owner, string repo, string slug, int version = 0)
        {
            try
            {
                var relativePath = Helper.RelPath_Content(ContentFormat.Definition, slug);
                string shaToRetrieve = null;

                if (version == 0)
                    shaToRetrieve = MainBranchName;
                else
                {
                    string cachedSha1 = null;
                    lock (Lock_Cache)
                    {
                        // Initially check the cache
                        var cacheKey = CacheKey(owner, repo, relativePath);
                        if (FileSha1sBySlug.ContainsKey(cacheKey) && FileSha1sBySlug[cacheKey].Count >= version)
                            cachedSha1 = FileSha1sBySlug[cacheKey][version - 1].CommitSha1;
                    }

                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        // Update the cache SHA1 and deduce the correct value if found
                        var res = await GetFileSha1HistoryAndUpsertCache(owner, repo, relativePath, slug);
                        if (!res.Item1)
                        {
                            var error = res.Item3;
                            if (string.IsNullOrEmpty(error))
                            {
                                logger?.Log("Owner", owner,
                                    "repo", repo,
                                    "slug", slug,
                                    "version", version);
                            }
                            else
                            {
                                logger?.Log(error,
                                    "Owner", owner,
                                    "repo", repo,
                                    "slug", slug,
                                    "version", version);
                            }
                            return null;
                        }
                        else if (res.Item2.Count >= version)
                            cachedSha1 = res.Item2[version - 1].CommitSha1;
                    }

                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        logger?.Log("Version is not available even after updating cache",
                            "slug", slug,
                            "version", version);
                        return null;
                    }
                    shaToRetrieve = cachedSha1;
                }
                var fileContentUrl = Helper.GetRawContentUrl(owner, repo, shaToRetrieve, relativePath);
                return fileContentUrl;
            }
            catch (NotFoundException e)
            {
                logger?.Log("NotFoundException with definition contents", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "slug", slug,
                    "version", version);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "slug", slug,
                    "version", version);
            }
            return null;
        }

        /// <summary>
        /// Refreshes the file's history, within the 15-second cache window, and returns the file
        /// blob SHAs oldest first. The result is false when the refresh fails, the list is empty,
        /// or it holds fewer entries than version. Entries for commits where the file was absent
        /// carry a null SHA.
        /// </summary>
        public async Task<Tuple<bool, List<string>>> GetSha1History(string owner, string repo, string relativePath, string slug, int version)
        {
            var hacResult = await GetFileSha1HistoryAndUpsertCache(owner, repo, relativePath, slug);

            if (!hacResult.Item1)
            {
                var error = hacResult.Item3;
                if (string.IsNullOrEmpty(error))
                {
                    logger?.Log("owner", owner,
                        "repo", repo,
                        "slug", slug,
                        "version", version,
                        "relativePath", relativePath);
                }
                else
                {
                    logger?.Log(error,
                        "owner", owner,
                        "repo", repo,
                        "slug", slug,
                        "version", version,
                        "relativePath", relativePath);
                }
                return new Tuple<bool, List<string>>(false, null);
            }

            var fileSha1s = hacResult.Item2;

            if (fileSha1s is null || fileSha1s.Count == 0)
            {
                return new Tuple<bool, List<string>>(false, null);
            }

            var fsList = fileSha1s.Select(d => d.FileSha1).ToList();

            // Example: a history of 2 SHAs with version 3 gives false; with version 0, any
            // non-empty history gives true.
            if (fsList.Count < version)
            {
                return new Tuple<bool, List<string>>(false, null);
            }

            return new Tuple<bool, List<string>>(true, fsList);
        }

        /// <summary>
        /// Makes sure main exists, then prepares the slug branch. It returns (success, error, new
        /// version, parent commit SHA), and Publish needs the last two. The result of
        /// CreateInitialCommit is not checked; if main still cannot be read, branch preparation
        /// reports the failure.
        /// </summary>
        public async Task<Tuple<bool, string, int, string>> PrepareRepoAndBranch(string owner, string repo, string slug, bool isOrganisationOwnershipType)
        {
            if (await IsRepoEmpty(owner, repo))
                await CreateInitialCommit(owner, repo);

            var branchPrep = await PrepareBranchForPublishing(owner, repo, slug, isOrganisationOwnershipType);
            if (!branchPrep.Success)
                return new Tuple<bool, string, int, string>(false, branchPrep.Error, 0, null);

            var newVersion = branchPrep.NewVersion;
            var sha = branchPrep.ParentCommitSha;
            return new Tuple<bool, string, int, string>(true, null, newVersion, sha);
        }

        /// <summary>
        /// Makes one commit on the slug branch holding the content file, the metadata and an
        /// optional description, then moves the branch to it. It then opens a pull request into
        /// main, merges it with retries, and closes it. Returns true only when the merge succeeded;
        /// a failure before the pull request exists returns false.
        /// </summary>
        public async Task<bool> Publish(string owner, string repo, string slug, int version, string note,
            byte[] fileContent, string metaDataStr, string descriptionMarkdown, string baseCommitSha, ContentFormat cf)
        {
            PullRequest pullRequest;
            
            try
            {
                // 2024-09-01 We can only support one content format at a time at the moment
                var filesToCreate = new List<Tuple<string, string, EncodingType>>
                {
                    CreateFileData(Helper.RelPath_Content(cf, slug), Convert.ToBase64String(fileContent), EncodingType.Base64),
                    CreateFileData(Helper.RelPath_Txt(slug), metaDataStr, EncodingType.Utf8)
                };

                // The description file is added only when markdown is given; otherwise any
                // existing description stays as it is in the base tree.
                if (!string.IsNullOrEmpty(descriptionMarkdown))
                {
                    filesToCreate.Add(CreateFileData(Helper.RelPath_Md(slug), descriptionMarkdown, EncodingType.Utf8));
                }

                // The tree starts from baseCommitSha, so files not listed here are carried over
                // unchanged.
                var newTree = new NewTree
                {
                    BaseTree = baseCommitSha
                };

                foreach (var file in filesToCreate)
                {
                    // Binary content is sent Base64-encoded and the text files as UTF-8. Each
                    // resulting blob SHA becomes a tree entry at its path.
                    var newBlob = CreateNewBlob(file.Item2, file.Item3);
                    var blobRef = await Client.Git.Blob.Create(owner, repo, newBlob);
                    newTree.Tree.Add(CreateNewTreeItem(file.Item1, blobRef.Sha));
                }

                var treeResponse = await Client.Git.Tree.Create(owner, repo, newTree);
                // A blank note becomes "Version {version}", for example "Version 3". The commit's
                // only parent is baseCommitSha.
                var newCommit = new NewCommit(string.IsNullOrEmpty(note?.Trim()) ? $"Version {version}" : note.Trim(),
                                                  treeResponse.Sha, baseCommitSha);
                var commit = await Client.Git.Commit.Create(owner, repo, newCommit);

                // The branch moves before the pull request is opened. If a later step throws, the
                // branch already holds the new commit.
                await Client.Git.Reference.Update(owner, repo, "refs/heads/" + slug, new ReferenceUpdate(commit.Sha));

                var newPullRequest = new NewPullRequest("Automated PR by the DefinitionLibrary plug-in",
                                                            slug, MainBranchName);

                pullRequest = await Client.PullRequest.Create(owner, repo, newPullRequest);
            }
            catch (Exception e)
            {
                logger?.Log("Unable to publish", e);
                return false;
            }

            var mergePullRequest = new MergePullRequest
            {
                CommitTitle = $"Version {version} of {slug} merged into {MainBranchName}",
                MergeMethod = PullRequestMergeMethod.Merge
            };

            var merged = true;
            try
            {
                // Not-mergeable failures are retried up to three times in total. Any other error
                // fails at once.
                await MergeWithFixedRetry(owner, repo, pullRequest.Number, mergePullRequest);
            }
            catch (PullRequestNotMergeableException)
            {
                logger?.Log("PullRequestNotMergeableException logged, so trying again");
                merged = false;
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "pullRequest.Number", pullRequest.Number,
                    "Version", version,
                    "Slug", slug,
                    "BranchName", MainBranchName);
                merged = false;
            }

            // The pull request is closed whether or not the merge succeeded. A close failure is
            // only logged and does not change the result.
            var pullRequestUpdate = new PullRequestUpdate
            {
                State = ItemState.Closed
            };

            try
            {
                await Client.PullRequest.Update(owner, repo, pullRequest.Number, pullRequestUpdate);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "pullRequest.Number", pullRequest.Number,
                    "Version", version,
                    "Slug", slug,
                    "BranchName", MainBranchName);
            }

            return merged;
        }

        /// <summary>
        /// Retries the merge only on PullRequestNotMergeableException, with a fixed 3000 ms wait
        /// between attempts: 3 attempts and 2 waits, about 6 seconds at most. Other exceptions
        /// propagate at once.
        /// </summary>
        private async Task<PullRequestMerge> MergeWithFixedRetry(
            string owner,
            string repo,
            int prNumber,
            MergePullRequest mergeOptions)
        {
            int attempt = 0;

            while (attempt < 3)
            {
                try
                {
                    return await Client.PullRequest.Merge(owner, repo, prNumber, mergeOptions);
                }
                catch (PullRequestNotMergeableException)
                {
                    attempt++;

                    if (attempt == 3)
                        throw; // Rethrow after final attempt

                    logger?.Log(
                        $"Attempt {attempt} to merge PR #{prNumber} failed (not mergeable). " +
                        $"Waiting {3000} ms before retry…"
                    );

                    // Fixed 3000 ms back-off
                    await Task.Delay(3000);
                }
            }

            // Should never hit here; either we returned or threw.
            throw new InvalidOperationException($"Unexpected: exceeded {3} attempts merging PR #{prNumber}.");
        }

        /// <summary>
        /// Deletes the content, metadata and description files on the slug branch, one commit each,
        /// then merges that branch into main by pull request, closes it, and deletes the branch.
        /// Returns false if a delete, the merge, the close, or the branch-deletion request throws.
        /// A non-success status on the branch deletion is only logged.
        /// </summary>
        public async Task<bool> RemoveDefinitionOrCode(ContentFormat cf, string owner, string repo, string slug)
        {
            var branchName = slug;
            var filePaths = new List<string>
            {
                Helper.RelPath_Content(cf, slug),
                Helper.RelPath_Txt(slug),
                Helper.RelPath_Md(slug),
            };

            await GetBranchFromRepo(owner, repo, branchName, logErrIfNotFound: false);

            foreach (var filePath in filePaths)
            {
                try
                {
                    var currentFile = await Client.Repository.Content.GetAllContentsByRef(owner, repo, filePath, branchName);

                    // A path with nothing at it is skipped; a missing file raises
                    // NotFoundException, which the catch below also ignores.
                    if (currentFile.Count is 0)
                        continue;

                    // Deleting needs the current blob SHA. The removal message is later matched by
                    // GetRemovalMessagePattern, which drops this commit and all earlier history,
                    // so a re-published slug starts its version count again.
                    var deleteRequest = new DeleteFileRequest(Helper.GenerateRemovalMessage(filePath), currentFile.First().Sha, branchName);

                    await Client.Repository.Content.DeleteFile(owner, repo, filePath, deleteRequest);
                }
                catch (NotFoundException)
                {
                }
                catch (Exception e)
                {
                    logger?.Log(e,
                        "RepoName", repo,
                        "Owner", owner,
                        "FilePath", filePath,
                        "BranchName", branchName);
                    return false;
                }
            }

            var newPullRequest = new NewPullRequest("Automated PR for removing definition " + slug + " by the DefinitionLibrary plug-in",
                                      branchName, MainBranchName);
            // Not inside a try, so a failure to open the pull request propagates to the caller.
            var pullRequest = await Client.PullRequest.Create(owner, repo, newPullRequest);

            var mergePullRequest = new MergePullRequest
            {
                CommitTitle = "Removed definition " + slug + " merged into " + MainBranchName,
                MergeMethod = PullRequestMergeMethod.Merge
            };

            try
            {
                await Client.PullRequest.Merge(owner, repo, pullRequest.Number, mergePullRequest);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "PullRequestNumber", pullRequest.Number,
                    "BranchName", MainBranchName);
                return false;
            }

            var pullRequestUpdate = new PullRequestUpdate()
            {
                State = ItemState.Closed,
            };
            try
            {
                await Client.PullRequest.Update(owner, repo, pullRequest.Number, pullRequestUpdate);
            }
            catch (Exception e)
            {
                logger?.Log("PR update request for removing definition failed", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "PullRequestNumber", pullRequest.Number,
                    "BranchName", MainBranchName);
                return false;
            }

            try
            {
                // With the branch gone, PrepareBranchForPublishing treats the next publish of this
                // slug as new, at version 1 from main.
                var branchDeleteUrl = $"{Helper.GitHubApiBaseUrl}/repos/{owner}/{repo}/git/refs/heads/{branchName}";

                using (var httpClient = Helper.CreateHttpClient(logger))
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                    var response = await httpClient.DeleteAsync(branchDeleteUrl);
                    if (!response.IsSuccessStatusCode)
                    {
                        logger?.Log("Error in deleting branch using the GitHub API",
                            "RepoName", repo,
                            "Owner", owner,
                            "slug", slug);
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Log("\"Failed to delete branch", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "BranchName", branchName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Commits only new metadata text on top of the slug branch head, merges it into main by
        /// pull request, and closes the pull request. The slug branch must exist; a null branch
        /// makes the Commit access throw out of this method. Returns whether the merge succeeded.
        /// </summary>
        public async Task<bool> Update(string owner, string repo, string slug, string metaDataStr, string note)
        {
            var treeItem = Helper.RelPath_Txt(slug);

            var master = (await GetBranchFromRepo(owner, repo, slug, logErrIfNotFound: false)).Commit.Sha;
            var newTree = new NewTree { BaseTree = master };
            var blob = CreateNewBlob(metaDataStr, EncodingType.Utf8);
            var blobRef = await Client.Git.Blob.Create(owner, repo, blob);
            newTree.Tree.Add(CreateNewTreeItem(treeItem, blobRef.Sha));

            var treeResponse = await Client.Git.Tree.Create(owner, repo, newTree);

            // The note becomes the commit message. GetMetaDataHistory treats messages containing
            // "maintainer" as maintainer changes.
            var newCommit = new NewCommit(note, treeResponse.Sha, master);

            // Create semantically meaningful commit 
            var commit = await Client.Git.Commit.Create(owner, repo, newCommit);

            // The new commit's parent is the branch head read above, so the reference update only
            // moves the branch forward.
            await Client.Git.Reference.Update(owner, repo, "refs/heads/" + slug, new ReferenceUpdate(commit.Sha));

            var newPullRequest = new NewPullRequest("Automated PR for updating a maintainer by the DefinitionLibrary plug-in",
                                                    slug, MainBranchName);
            var pullRequest = await Client.PullRequest.Create(owner, repo, newPullRequest);

            var mergePullRequest = new MergePullRequest
            {
                CommitTitle = "Updated maintainer for " + slug + " merged into " + MainBranchName,
                MergeMethod = PullRequestMergeMethod.Merge
            };

            var merged = true;
            try
            {
                // A single merge attempt, with no retry here, unlike Publish.
                await Client.PullRequest.Merge(owner, repo, pullRequest.Number, mergePullRequest);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "pullRequest.Number", pullRequest.Number,
                    "newMetaData.Slug", slug,
                    "BranchName", MainBranchName);
                merged = false;
            }

            var pullRequestUpdate = new PullRequestUpdate()
            {
                State = ItemState.Closed,
            };
            try
            {
                await Client.PullRequest.Update(owner, repo, pullRequest.Number, pullRequestUpdate);
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "pullRequest.Number", pullRequest.Number,
                    "newMetaData.Slug", slug,
                    "BranchName", MainBranchName);
            }
            return merged;
        }

        /// <summary>
        /// Reads the repository through the REST API. Public means no error message and not
        /// private. Other readable repositories are Private. Empty arguments, a non-success status
        /// such as no access, a parse failure or an HttpRequestException all give Inaccessible.
        /// </summary>
        public async Task<StorageAccessType> GetStorageAccessType(string owner, string repoName)
        {
            if (string.IsNullOrEmpty(repoName) || string.IsNullOrEmpty(owner))
            {
                logger?.Log("Empty value(s) found in URL",
                    "repoName", repoName ?? "",
                    "owner", owner ?? "");
                return StorageAccessType.Inaccessible;
            }

            var serialiser = new DataContractJsonSerializer(typeof(GitHubPublicRepoGetResponse));

            using (var httpClient = Helper.CreateHttpClient(logger))
            {
                try
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);               

                    var response = await httpClient.GetAsync($"{Helper.GitHubApiBaseUrl}/repos/{owner}/{repoName}");
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();
                            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseContent)))
                            {
                                var deserialised = (GitHubPublicRepoGetResponse)serialiser.ReadObject(ms);
                                return string.IsNullOrEmpty(deserialised.Message) && !deserialised.Private ? StorageAccessType.Public : StorageAccessType.Private;
                            }
                        }
                        catch { /* silent */}
                    }
                }
                catch (HttpRequestException)
                { /* silent */ }
            }
            return StorageAccessType.Inaccessible;
        }
                
        /// <summary>
        /// Any failure, including no token, is logged and gives null.
        /// </summary>
        private async Task<UserInfo> GetCurrentUser()
        {
            try
            {
                var user = await Client.User.Current();
                return new UserInfo { Name = user.Name, Login = user.Login };
            }
            catch (Exception e)
            {
                logger?.Log(e);
            }
            return null;
        }

        private StorageAccessType RepositoryVisibilityToStorageAccessType(RepositoryVisibility? v)
        {
            return v == RepositoryVisibility.Public ? StorageAccessType.Public : StorageAccessType.Private;
        }

        /// <summary>
        /// Example: owner "o", repo "r" and path "x/y.txt" give "o/r/x/y.txt".
        /// </summary>
        private static string CacheKey(string owner, string repo, string relativePath)
        {
            return $"{owner}/{repo}/{relativePath}";
        }
      
        /// <summary>
        /// Returns a file's revision list, oldest first. Within CacheExpiry it returns a copy of
        /// the cache; otherwise it fetches commits since the newest cached date and merges them
        /// with the cached ones. It then drops everything up to the latest removal commit, keeps
        /// one entry per run of equal file SHAs, and stores the result. When GitHub returns no
        /// commits, the cache is left untouched and the result is success with a null list.
        /// </summary>
        private async Task<Tuple<bool, List<FileSha1Details>, string>> GetFileSha1HistoryAndUpsertCache(string owner, string repo, string relativePath, string slug, bool okIfNotFound = false)
        {
            List<FileSha1Details> cachedItems = null;
            List<FileSha1Details> fileSha1Details = null;
            List<FileSha1Details> fileSha1List = null;
            DateTime? since = null;
            string error = null;      

            var cacheKey = CacheKey(owner, repo, relativePath);

            // Scope 1: check cache
            lock (Lock_Cache)
            {
                // Only a non-empty cached list can be served or extended. An empty or missing list
                // leaves since null, so the full history is fetched.
                if (FileSha1sBySlug.TryGetValue(cacheKey, out cachedItems)
                        && cachedItems is not null && cachedItems.Any())
                {
                    // If within 15 seconds, return the cache
                    if (LastApiCallTimeBySlug.TryGetValue(cacheKey, out var time) && (DateTime.Now - time) < CacheExpiry)
                    {
                        // Returns a copy, so callers cannot change the cached list.
                        return new Tuple<bool, List<FileSha1Details>, string>(true, cachedItems.ToList(), null);
                    }

                    since = LatestCommitDateBySlug.ContainsKey(cacheKey) ? LatestCommitDateBySlug[cacheKey] : null;
                }
            }

            // Scope 2: API retrieval
            try
            {
                // An API failure returns its error at once, and the cache is left as it was.
                var fileSha1CommitHistory = await GetGhFileSha1CommitHistory(relativePath, since, owner, repo, okIfNotFound);
                if (!fileSha1CommitHistory.Item1)
                    return new Tuple<bool, List<FileSha1Details>, string>(false, null, fileSha1CommitHistory.Item3);

                fileSha1Details = fileSha1CommitHistory.Item2;

                if (fileSha1Details is not null && fileSha1Details.Any())
                {
                    var extCachedItems = fileSha1Details.ToList();
                    if (cachedItems is not null && cachedItems.Any())
                    {
                        extCachedItems.AddRange(cachedItems);                        
                    }

                    // Do not process <removal>...</removal> commit messages and anything earlier than them
                    var removalPattern = Helper.GetRemovalMessagePattern(relativePath);
                    // Max over an empty sequence of DateTime? gives null, so with no removal
                    // commit nothing is dropped below.
                    DateTime? mostRecentRemovalDate = extCachedItems.Where(item => removalPattern.IsMatch(item.CommitMessage)).Max(item => (DateTime?)item.CommitDate);
                    // Keeps only commits after the latest removal, sorted oldest first. Example: A
                    // (file x, t1), B (file x, t2) and C (file y, t3) then group to [B, C], so
                    // version 1 is B's commit and version 2 is C's.
                    extCachedItems = extCachedItems.Where(i => mostRecentRemovalDate.HasValue ? i.CommitDate > mostRecentRemovalDate : true).OrderBy(i => i.CommitDate).ToList();

                    // Only ever take the latest sha for a grouping, and trim out trivial changes (other than the first)
                    extCachedItems = extCachedItems.GroupConsecutiveBy(i => i.FileSha1)
                        .Select(g => g.OrderBy(i => i.CommitDate).Last()).ToList();

                    // Null when everything was dropped as removed. The empty list is still stored,
                    // but the times are not, so the next call fetches the full history again.
                    var latestCommitDate = !extCachedItems.Any() ? (DateTime?)null : extCachedItems.Max(item => item.CommitDate);

                    // Scope 3: set cache
                    lock (Lock_Cache)
                    {
                        try
                        {
                            // Update the historical list of retrieved shas and the stale-data timestamp
                            bool sha1Updated = FileSha1sBySlug.Upsert(cacheKey, extCachedItems);
                            // The API-call time is renewed only together with a commit date, so
                            // the 15-second window starts from a refresh that stored data.
                            if (latestCommitDate.HasValue)
                            {
                                bool latestCommitUpdated = LatestCommitDateBySlug.Upsert(cacheKey, latestCommitDate.Value);
                                bool lastApiCallTimeUpdated = LastApiCallTimeBySlug.Upsert(cacheKey, DateTime.Now);

                                if (!sha1Updated || !latestCommitUpdated || !lastApiCallTimeUpdated)
                                {
                                    return new Tuple<bool, List<FileSha1Details>, string>(false, null, $"Failed to update cache, latest commit date, or API call time for slug.");
                                }
                            }
                        }
                        catch
                        {
                            return new Tuple<bool, List<FileSha1Details>, string>(false, null, "Cache update failed due to an unexpected error.");
                        }
                    }
                    fileSha1List = extCachedItems.ToList();
                }
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred when there is one.
                error = e is null ? "Error in retrieving commit history" : (e.InnerException is null ? e.Message : e.InnerException.Message); ;
            }
            return new Tuple<bool, List<FileSha1Details>, string>(string.IsNullOrEmpty(error), fileSha1List, error);
        }

        /// <summary>
        /// Sends GhFileSha1CommitHistoryQuery once, for up to 100 commits, and builds
        /// FileSha1Details from each commit: message, date, author login, commit SHA and file blob
        /// SHA. The list is ordered oldest first. A non-success status or an exception gives false
        /// with an error message, such as "returned status 401 (Unauthorized)".
        /// </summary>
        private async Task<Tuple<bool, List<FileSha1Details>, string>> GetGhFileSha1CommitHistory(string relativePath, DateTime? sinceDate, string owner, string repo, bool okIfNotFound = false)
        {
            var fileSha1Details = new List<FileSha1Details>();
            string error = null;
            List<FileSha1Details> orderedDetails = null;

            var variables = new Dictionary<string, object>
            {
                { "repoName", repo },
                { "owner", owner },
                { "filePath", relativePath },
                { "first", 100 }
            };

            if (sinceDate.HasValue)
            {
                // Round-trip ISO 8601 text, the form GitTimestamp accepts.
                variables["sinceDate"] = sinceDate.Value.ToString("o");
            }

            using (var httpClient = Helper.CreateHttpClient(logger))
            {
                httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                // This request authenticates with the Bearer scheme, while the other REST and
                // GraphQL calls here use "token".
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

                using (var requestStream = new MemoryStream())
                {
                    try
                    {
                        // Create the request object with the query and variables
                        var requestObject = new GraphQLRequest(GhFileSha1CommitHistoryQuery, variables);

                        // UseSimpleDictionaryFormat writes the variables as a plain JSON object,
                        // not as an array of key/value pairs, which is what GraphQL expects.
                        var requestSerializer = new DataContractJsonSerializer(
                            typeof(GraphQLRequest),
                            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

                        requestSerializer.WriteObject(requestStream, requestObject);

                        // Without this reset the stream would be read from its end, and an empty
                        // body would be sent.
                        requestStream.Position = 0; // Reset stream position for reading

                        // Set up the HTTP content
                        var content = new StreamContent(requestStream);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        // Send the request
                        var httpResponse = await httpClient.PostAsync(Helper.GitHubApiBaseUrl + "/graphql", content);

                        if (httpResponse.IsSuccessStatusCode)
                        {
                            // Deserialize the response
                            var responseStream = await httpResponse.Content.ReadAsStreamAsync();
                            var serialiser = new DataContractJsonSerializer(typeof(GitHubGraphQLResponse));
                            var responseData = (GitHubGraphQLResponse)serialiser.ReadObject(responseStream);

                            // Extract the commit history
                            var target = responseData.Data.Repository.Ref.Target;
                            // When the file has no history the list stays empty and the result
                            // still counts as success.
                            if (target?.History != null)
                            {
                                foreach (var node in target.History.Nodes)
                                {
                                    var f = new FileSha1Details(node.Message, node.AuthoredDate, node.Author?.User?.Login, node.CommitSha1, null);

                                    if (node.File is not null)
                                    {
                                        // FileSha1 stays null for commits where the file does not
                                        // exist.
                                        f.FileSha1 = node.File.Object.Oid;
                                    }

                                    fileSha1Details.Add(f);

                                }
                            }
                            orderedDetails = fileSha1Details.OrderBy(d => d.CommitDate).ToList();
                        }
                        else
                        {
                            error = $"GitHub GraphQL endpoint returned status {(int)httpResponse.StatusCode} ({httpResponse.StatusCode})";
                        }
                    }
                    catch (Exception e)
                    {
                        error = e is null ? "Error in retrieving commit history from the GitHub API" : (e.InnerException is null ? e.Message : e.InnerException.Message); ;
                    }
                }
            }

            return new Tuple<bool, List<FileSha1Details>, string>(string.IsNullOrEmpty(error), orderedDetails, error);
        }

        private void LaunchBrowser(string url)
        {
            // Shell execution hands the URL to the system's default handler. Exceptions other than
            // Win32Exception propagate to GetAndSaveNewTokenToFile, which sets State to Errored.
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };

            // Under Mono with no desktop browser Process.Start throws; the code is in the log either way.
            try { Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception) { AuthLog("No browser could be launched: open " + url + " to enter the code."); }
        }

        /// <summary>
        /// Reverses the DPAPI protection applied in GetAndSaveNewTokenToFile. It throws when the
        /// file is missing or was written by another Windows user, and GetAndTestSavedToken catches
        /// this.
        /// </summary>
        private string ReadEncryptedToken()
        {
            var data = File.ReadAllBytes(TokenFilePath);
            var decryptedData = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Decides where the next publish of a slug starts. With no slug branch, it creates one
        /// from main's head at version 1. With an existing branch, it refuses a slug whose
        /// maintainer on main is someone else, and otherwise returns the next version on top of the
        /// branch head.
        /// </summary>
        private async Task<BranchPrepResult> PrepareBranchForPublishing(string owner, string repo, string slug, bool isOrganisationOwnershipType)
        {
            var branch = await GetBranchFromRepo(owner, repo, slug, logErrIfNotFound: false);

            if (branch == null)
            {
                // This means we are uploading a new definition (so no collision)

                var mainBranch = await GetBranchFromRepo(owner, repo, MainBranchName, logErrIfNotFound: true);

                // Main cannot be read, for example when offline, so publishing cannot start.
                if (mainBranch == null)
                {
                    return new BranchPrepResult
                    {
                        Success = false,
                        NewVersion = 0,
                        ParentCommitSha = null,
                        Error = "Unable to obtain main branch name, which could be due " +
                                "to an incompatible repo state or being disconnected from the Internet."
                    };
                }
                else
                {
                    // The new slug branch starts at main's current commit, and that commit is also
                    // returned as the parent for Publish.
                    var reference = new NewReference($"heads/{slug}", mainBranch.Commit.Sha);                        
                    try                            
                    {
                        await Client.Git.Reference.Create(owner, repo, reference);
                    }
                    catch (Exception e)
                    {
                        logger?.Log("Unable to create git reference", e,
                            "RepoName", repo,
                            "Owner", owner,
                            "referenceRef", reference.Ref,
                            "referenceSha", reference.Sha,
                            "UserInfoLogin", UserInfo.Login);
                        return new BranchPrepResult
                        {
                            Success = false,
                            NewVersion = 0,
                            ParentCommitSha = null,
                            Error = $"Unable to create a new branch for {slug}"
                        };
                    }

                    // Resolves permissions issue for organization-owned repos only
                    if (isOrganisationOwnershipType)
                    {
                        // Restricts pushes on the new branch to the signed-in user. A failure is
                        // only logged, and preparation still succeeds.
                        var settings = new BranchProtectionSettingsUpdate(new BranchProtectionPushRestrictionsUpdate(
                            new BranchProtectionUserCollection(new List<string> { UserInfo.Login })));

                        try
                        {
                            await Client.Repository.Branch.UpdateBranchProtection(owner, repo, slug, settings);
                        }
                        catch (Exception e)
                        {
                            logger?.Log(e,
                                "RepoName", repo,
                                "Owner", owner,
                                "referenceRef", reference.Ref,
                                "referenceSha", reference.Sha,
                                "UserInfoLogin", UserInfo.Login);
                        }
                    }

                    return new BranchPrepResult
                    {
                        Success = true,
                        NewVersion = 1,
                        ParentCommitSha = mainBranch.Commit.Sha,
                        Error = null
                    };
                }
            }
            else
            {
                //  This means the name is taken, so make sure the intended maintainer is the same as the repo or vice versa                    
                var metaDataFromRepo = await GetMetaData(owner, repo, slug);

                // The maintainer is read from main, not from the slug branch. Example: main holds
                // version 3 maintained by the current user, so NewVersion is 4 and the parent is
                // the branch head.
                if (!String.IsNullOrEmpty(metaDataFromRepo?.Maintainer) && (metaDataFromRepo != null) &&
                                        !metaDataFromRepo.Maintainer.Eq(UserInfo.Login))
                {
                    // Error is left null, so PrepareRepoAndBranch reports failure with no message.
                    return new BranchPrepResult
                    {
                        Success = false,
                        NewVersion = 0,
                        ParentCommitSha = null,
                        Error = null
                    };
                }
                else
                {
                    return new BranchPrepResult
                    {
                        Success = true,
                        NewVersion = metaDataFromRepo == null || metaDataFromRepo.Version < 1 ? 1 : metaDataFromRepo.Version + 1,
                        ParentCommitSha = branch.Commit.Sha,
                        Error = null
                    };
                }
            }
        }

        /// <summary>
        /// Returns null on any failure. A "not found" API error is logged only when
        /// logErrIfNotFound is set; every other error is always logged.
        /// </summary>
        private async Task<Branch> GetBranchFromRepo(string owner, string repo, string branchName, bool logErrIfNotFound = true)
        {
            Branch branch = null;
            try
            {
                branch = await Client.Repository.Branch.Get(owner, repo, branchName);
            }
            catch (Exception e)
            {
                if (e is ApiException && ((ApiException)e).ApiError is not null && ((ApiException)e).ApiError.Message.ToLower().Contains("not found"))
                {
                    if (logErrIfNotFound)
                        logger?.Log("ApiException showing branch doesn't seem to exist", e,
                            "RepoName", repo,
                            "Owner", owner,
                            "branchName", branchName);
                }
                else
                {
                    logger?.Log("Other non-ApiException", e,
                        "RepoName", repo,
                        "Owner", owner,
                        "branchName", branchName);
                }

                // Return silently regardless
            }
            return branch;
        }

        /// <summary>
        /// Creates README.md on main through the REST contents endpoint, which also creates the
        /// first commit of an empty repository. Returns the sha field of the response's content
        /// object, or null on failure. PrepareRepoAndBranch ignores the result.
        /// </summary>
        private async Task<string> CreateInitialCommit(string owner, string repo)
        {  
            try
            {
                using (var httpClient = Helper.CreateHttpClient(logger))
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                    // The contents API needs the file body Base64-encoded.
                    var base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(EmptyRepoInitialFileContent));
                    var restCallContentsUrl = $"{Helper.GitHubApiBaseUrl}/repos/{owner}/{repo}/contents/{EmptyRepoInitialFileName}";

                    // Builds the JSON body by hand. None of the three values contains quotes, so
                    // InQuotes only has to wrap them.
                    var content = new StringContent($"{{" +
                        $"{"branch".InQuotes()}:{MainBranchName.InQuotes()}," +
                        $"{"message".InQuotes()}:{"Initial commit".InQuotes()}," +
                        $"{"content".InQuotes()}:{base64Content.InQuotes()}}}",
                        Encoding.UTF8, "application/json");

                    var response = await httpClient.PutAsync(restCallContentsUrl, content);

                    string ret = null;

                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var serialiser = new DataContractJsonSerializer(typeof(CreateCommitResponse));
                        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseContent)))
                        {
                            var deserialised = (CreateCommitResponse)serialiser.ReadObject(ms);
                            ret = deserialised.content.sha;
                        }
                    }

                    return ret;
                }
            }
            catch (Exception e)
            {
                logger?.Log(e,
                    "RepoName", repo,
                    "Owner", owner,
                    "BranchName", MainBranchName);
            }
            return null;
        }

        /// <summary>
        /// True when reading main fails with an API error whose message contains "empty" or "not
        /// found", so a repository with commits but no main branch also counts. Any other outcome,
        /// including success, gives false.
        /// </summary>
        private async Task<bool> IsRepoEmpty(string owner, string repo)
        {
            try
            {
                // Only possible state I believe where an ApiException is thrown is if the repo is completely empty 
                // Actually, also occurs when there is disconnection from the Internet                               
                await Client.Repository.Branch.Get(owner, repo, MainBranchName);
            }
            catch (ApiException e)
            {
                if (e.ApiError is not null)
                {
                    var em = e.ApiError.Message.ToLower();

                    if (em.Contains("empty") || em.Contains("not found")) return true;
                }
                logger?.Log("Unexpected ApiException during check for empty repo", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "BranchName", MainBranchName);
            }
            catch (Exception e)
            {
                logger?.Log("Unexpected exception during check for empty repo", e,
                    "RepoName", repo,
                    "Owner", owner,
                    "BranchName", MainBranchName);
            }
            return false;
        }

        /// <summary>
        /// Bundles a path, its content and the blob encoding for the loop in Publish.
        /// </summary>
        private Tuple<string, string, EncodingType> CreateFileData(string p, string c, EncodingType et)
        {
            return new Tuple<string, string, EncodingType>(p, c, et);
        }

        private NewBlob CreateNewBlob(string c, EncodingType et)
        {
            return new NewBlob
            {
                Content = c,
                Encoding = et
            };
        }

        /// <summary>
        /// Mode 100644 is git's mode for a regular, non-executable file.
        /// </summary>
        private NewTreeItem CreateNewTreeItem(string p, string sha)
        {
            return new NewTreeItem
            {
                Path = p,
                Mode = "100644",
                Type = TreeType.Blob,
                Sha = sha
            };
        }
    }
}
