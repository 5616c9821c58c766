/*
 * Connects the plug-in to one or more GitHub repositories, held as int-keyed connections, so it
 * can authenticate a user, read definitions and publish or remove them. Authentication uses a
 * saved token encrypted with DPAPI or the OAuth device flow; GetAllRepoInfo then fills UserInfo
 * and each connection's access type and publishability. A version of a slug is the entry at index
 * version-1 in an oldest-first list of commits touching gh/{slug}.gh. That list lives in static
 * caches guarded by Lock_Cache and is refreshed at most every 15 seconds. Writes go through a
 * branch named after the slug: blobs, a tree and a commit are created, the branch ref is moved,
 * and a pull request into main is merged and closed. Metadata is CRLF-separated text, read and
 * written by static methods that handle an older delimiter layout and a newer section-letter
 * layout.
 */
using DefinitionLibrary.Shared;
using Microsoft.Extensions.DependencyInjection;
using Octokit;
using Octokit.GraphQL;
using System;
using System.Collections.Concurrent;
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
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DefinitionLibrary.GitHub
{
    public class GitHubContext : IRemoteContext
    {
        /// <summary>
        /// Lower-case twin of BranchName. Only GetPublicDefinitionUrl reads it, so both fields need
        /// the same value for latest-version URLs to point at the branch every other read uses.
        /// </summary>
        public static string branchName = "main";
        /// <summary>
        /// In the older metadata layout, a line equal to this value separates the nested, lineage
        /// and tags sections. DeserialiseMetaData also checks for it when deciding whether the
        /// third line is a maintainer.
        /// </summary>
        public static string MetaDataSectionDelimiter = "-";
        /// <summary>
        /// Name and text of the single file CreateInitialCommit puts into an empty repository.
        /// Publish needs it there, because a branch cannot be created until the repository has at
        /// least one commit.
        /// </summary>
        public static string EmptyRepoInitialFileName = "README.md";
        public static string EmptyRepoInitialFileContent = "A collection of Grasshopper Definitions.";

        /// <summary>
        /// Starts without credentials, so calls made before a token is set are anonymous.
        /// GetAndTestSavedToken and GetAndSaveNewTokenToFile attach the token once one is
        /// available.
        /// </summary>
        public Octokit.GitHubClient Client { get; private set; }
        /// <summary>
        /// Stays null until authentication succeeds. GetAllCollaboratorsInfo uses it as its signal
        /// that the user is authenticated and returns null while it is unset.
        /// </summary>
        public Octokit.GraphQL.Connection GitHubGraphQlConnection { get; private set; }

        /// <summary>
        /// One lock shared by the three static dictionaries below. They are static, so every
        /// GitHubContext instance in the process reads and updates the same cache.
        /// </summary>
        private static readonly object Lock_Cache = new object();
        /// <summary>
        /// Keyed by CacheKey ("owner/repo/slug"). Each value is the deduplicated, oldest-first list
        /// of commits touching gh/{slug}.gh after the removal filter, so entry [version-1] holds
        /// the commit for that version.
        /// </summary>
        private static readonly Dictionary<string, List<FileSha1Details>> FileSha1sBySlug = new Dictionary<string, List<FileSha1Details>>();
        /// <summary>
        /// Time of the last refresh that found commits. A cached list younger than CacheExpiry is
        /// returned without any network call.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastApiCallTimeBySlug = new Dictionary<string, DateTime>();
        /// <summary>
        /// Newest CommitDate in the cached list. It is sent as the GraphQL "since" value so a
        /// refresh only fetches commits at or after it.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LatestCommitDateBySlug = new Dictionary<string, DateTime>();
        /// <summary>
        /// With a 15-second window, repeated version lookups in a short burst reuse one fetch,
        /// while later lookups still see newly merged versions.
        /// </summary>
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Asks for up to $first commits on main that touch $filePath, optionally limited by
        /// $sinceDate. Each commit returns its message, authored date, commit oid, author login and
        /// the oid of the file's blob at that commit, which is what the comparisons use.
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
        /// Passed to every Revision that Publish builds.
        /// </summary>
        private string pluginVersion;

        /// <summary>
        /// Null until a saved or newly issued token passes a current-user check. Raw HttpClient
        /// calls send it as a "token" or "Bearer" Authorization header, and the GraphQL helper
        /// receives it directly.
        /// </summary>
        public string AccessToken { get; private set; }
        /// <summary>
        /// The user code from the device flow, shown to the user so they can type it into the
        /// browser page.
        /// </summary>
        public string OneTimeToken { get; private set; }
        public static string TokenFilePath
        {
            get
            {
                return Path.Combine(Settings.AppDataFolder, tokenFileName);
            }
        }
        /// <summary>
        /// Returns 0 while Connections is null. Most index guards compare against it so they avoid
        /// touching a null dictionary.
        /// </summary>
        public int NumConnections
        {
            get
            {
                return Connections?.Count ?? 0;
            }
        }

        public Action<string> LogCallback { get; set; } = null;
        public Action<string> AuthLogCallback { get; set; } = null;
        /// <summary>
        /// Moves from NotAuthenticated to InProgress, then to NeedsInteraction or Authenticated.
        /// The device flow can then move NeedsInteraction to Authenticated or Errored, and
        /// ResetAuth returns it to NotAuthenticated.
        /// </summary>
        public AuthState State { get; private set; }
        public UserInfo UserInfo { get; private set; }
        private static string tokenFileName = @"encrypted-token.bin";

        public static string BranchName = @"main";
        /// <summary>
        /// Process-wide cache of user lookups by login. GetAllCollaboratorsInfo fills it so that
        /// repeated listings do not fetch the same user profile again.
        /// </summary>
        public static ConcurrentDictionary<string, UserInfo> UserInfoByLogin = new ConcurrentDictionary<string, UserInfo>();

        /// <summary>
        /// Builds the commit message RemoveDefinition uses for each file it deletes.
        /// GetFileSha1HistoryAndUpsertCache matches this message to find where a definition was
        /// removed; for example, "gh/foo.gh" gives "Removing gh/foo.gh as part of definition
        /// removal".
        /// </summary>
        public static string GenerateRemovalMessage(string filePath)
        {
            return string.Format(RemovalMessageFormat, filePath);
        }
        /// <summary>
        /// Escaping makes the path's dots and slashes match literally, and the ^…$ anchors mean
        /// only a message equal to the whole removal text counts.
        /// </summary>
        public static Regex GetRemovalMessagePattern(string filePath)
        {
            return new Regex("^" + Regex.Escape(GenerateRemovalMessage(filePath)) + "$");
        }

        public IFileLogger Logger { get; }
        public ConcurrentDictionary<int, ConnectionItemForRemoteContext> Connections { get; private set; }

        /// <summary>
        /// Replaces the connection set. Each ConnectionItem is wrapped in a fresh
        /// ConnectionItemForRemoteContext, so access type and publishability worked out for the old
        /// set are dropped. A null list leaves Connections null and makes no network call.
        /// </summary>
        public async Task UpdateConnections(List<ConnectionItem> newConnections)
        {
            Connections = newConnections
                ?.Select(nc => new ConnectionItemForRemoteContext(nc))
                .ToConcurrentDictionary();
            if (newConnections != null)
            {
                // The user is fetched again because the new set may be used under a different
                // login. The call then refills each new connection's access type, ownership type
                // and publishability.
                await GetAllRepoInfo(refreshUser: true);
            }
        }

        /// <summary>
        /// Format for the removal commit message; {0} is the repository-relative file path.
        /// </summary>
        private const string RemovalMessageFormat = "Removing {0} as part of definition removal";

        /// <summary>
        /// Messages meant for the user. Publish, RemoveDefinition, UpdateMaintainer and the start
        /// of authentication clear it, so it only holds the latest operation's messages.
        /// </summary>
        public List<string> Logs = new List<string>();
        public List<string> AuthLogs { get; private set; } = new List<string>();

        /// <summary>
        /// No network work happens here. Authentication and repository probing come later, through
        /// GetPublicRepoInfoAndTrySavedAuthToken and the device-flow or repo-info calls.
        /// </summary>
        public GitHubContext(List<ConnectionItem> connections, IFileLogger logger, string pluginVersion)
        {
            Client = new GitHubClient(new Octokit.ProductHeaderValue("DefinitionLibrary"), new Uri(Helper.GitHubApiBaseUrl));
            Connections = connections
                ?.Select(nc => new ConnectionItemForRemoteContext(nc))
                .ToConcurrentDictionary();
            Logger = logger;
            this.pluginVersion = pluginVersion;
        }

        /// <summary>
        /// Indexes beyond the end give null. Only the upper bound is checked.
        /// </summary>
        public string GetRepoUrl(int connectionIndex)
        {
            if (connectionIndex >= NumConnections) return null;
            return Connections[connectionIndex].Url;
        }
        public bool ValidRepoUrl(string url)
        {
            Regex githubPattern = new Regex(@"^(https?:\/\/)?(www\.)?github\.com\/[^\/]+\/[^\/]+\/?$", RegexOptions.IgnoreCase);
            return githubPattern.IsMatch(url);
        }
        /// <summary>
        /// Linear search by Url using the Eq extension for comparison. Returns -1 when there are no
        /// connections or none match.
        /// </summary>
        public int GetConnectionIndex(string repoUrl)
        {
            if (Connections == null || Connections.Keys == null)
            {
                return -1;
            }

            foreach (int index in Connections?.Keys)
            {
                if (Connections[index].Url.Eq(repoUrl))
                {
                    return index;
                }
            }

            // If the repoUrl is not found in Connections, return an invalid index value
            return -1;
        }
        /// <summary>
        /// Stays empty until GetAllRepoInfo has set UserInfo. IsPublishable is only set to true for
        /// repositories where that user is a collaborator.
        /// </summary>
        public List<int> GetPublishableIndices()
        {
            var retList = new List<int>();
            if (Connections == null) return retList; // This should never be a problem but just in case
            if (UserInfo == null) return retList;
            // Walks positions 0..Count-1 and indexes the dictionary with them, which relies on the
            // connection keys being exactly those positions.
            for (int i = 0; i < Connections.Count; i++)
            {
                if (Connections[i].IsPublishable)
                {
                    retList.Add(i);
                }
            }
            return retList;
        }
        public RepoAccessType GetRepoAccessType(int connectionIndex)
        {
            // An index past the end reports Untested rather than throwing.
            if (Connections.Count <= connectionIndex) return RepoAccessType.Untested;
            return Connections[connectionIndex].RepoAccessType;
        }
        /// <summary>
        /// Deletes the saved encrypted token and clears the in-memory token. State goes back to
        /// NotAuthenticated, which lets GetPublicRepoInfoAndTrySavedAuthToken run again.
        /// </summary>
        public void ResetAuth()
        {
            if (File.Exists(TokenFilePath))
            {
                File.Delete(TokenFilePath);
            }
            AccessToken = null;
            State = AuthState.NotAuthenticated;
            AuthLogs.Clear();
        }
        public async Task GetPublicRepoInfoAndTrySavedAuthToken()
        {
            // Acts as a re-entry guard. State becomes InProgress before the first await, so a
            // second call made while authentication is running returns at once.
            if (State != AuthState.NotAuthenticated) return;
            Logs.Clear();
            State = AuthState.InProgress;
            AuthLog("Authenticating ...");

            // The saved-token check and the anonymous public-repo probes are independent, so both
            // run at the same time; the probes need no token.
            var savedPublicTokenTask = GetAndTestSavedToken();
            var publicRepoOutcomesTask = TryConnectingToSavedPublicConnections();

            await Task.WhenAll(savedPublicTokenTask, publicRepoOutcomesTask);
        }
        /// <summary>
        /// Does nothing until a token exists. Otherwise it fetches the user and each connection's
        /// visibility and collaborator status.
        /// </summary>
        public async Task GetUserAndPrivateRepoInfo()
        {
            if (AccessToken != null) await GetAllRepoInfo();
        }

        /// <summary>
        /// Reads and decrypts the saved token, then proves it works by fetching the current user.
        /// Any failure on the way clears AccessToken. The method always ends in NeedsInteraction or
        /// Authenticated; when no token file exists, the folder is created so a later save can
        /// write the file.
        /// </summary>
        private async Task GetAndTestSavedToken()
        {
            string filePath = TokenFilePath;
            string directoryPath = Path.GetDirectoryName(filePath);

            // Check if the token file exists
            if (AccessToken == null && File.Exists(filePath))
            {
                try
                {
                    // DPAPI with CurrentUser scope means the file can only be decrypted by the
                    // same Windows user account that wrote it; anything else throws and is logged
                    // below.
                    AccessToken = ReadEncryptedToken();
                }
                catch (Exception ex)
                {
                    AuthLog($"Found problem with reading binary token file.  {ex.Message}");
                    Logger.Log(ex, nameof(AccessToken), AccessToken);
                }
                if (!string.IsNullOrEmpty(AccessToken))
                {
                    try
                    {
                        // The credentials are attached before the test call because
                        // Client.User.Current needs them. An AuthorizationException means GitHub
                        // rejected the token.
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
                        }
                    }
                    catch (Octokit.AuthorizationException)
                    {
                        AuthLog("Saved token is invalid.");
                        AccessToken = null;
                    }
                    catch (Exception ex)
                    {
                        AuthLog($"Other non-auth exception thrown: {ex.Message}");
                        AccessToken = null;
                        Logger.Log(ex, nameof(AccessToken), AccessToken);
                    }

                }
            }
            else if (!Directory.Exists(directoryPath))
            {
                // Create the directory if it doesn't exist
                Directory.CreateDirectory(directoryPath);
            }

            // Now that we are sure there is a valid folder in the right location
            if (AccessToken == null)
            {
                // NeedsInteraction tells the caller that GetAndSaveNewTokenToFile must run the
                // device flow.
                State = AuthState.NeedsInteraction;
            }
            else
            {
                State = AuthState.Authenticated;
                // The GraphQL connection is created only on success, so its presence also marks an
                // authenticated session.
                GitHubGraphQlConnection = new Octokit.GraphQL.Connection(new Octokit.GraphQL.ProductHeaderValue("DefinitionLibrary"), AccessToken);
                AuthLog("Authentication is complete.");
            }
        }
        /// <summary>
        /// Probes every connection without a token. Results can only upgrade a connection to
        /// Public; an Inaccessible result leaves the existing value alone. Returns false only when
        /// there are no connections.
        /// </summary>
        public async Task<bool> TryConnectingToSavedPublicConnections()
        {
            if (Connections == null || !Connections.Any())
            {
                // No connections available
                return false;
            }

            // One serializer instance is shared by all the concurrent probes started in the loop.
            var serialiser = new DataContractJsonSerializer(typeof(GitHubPublicRepoGetResponse));
            var tasks = new Dictionary<int, Task<RepoAccessType>>();

            // Task dictionary keys are the loop positions, which are also used as connection keys.
            // This works because the connection keys run 0..Count-1.
            for (int i = 0; i < Connections.Count; i++)
            {
                // Create tasks to check the public repo connections
                tasks.Add(i, (ConnectToPublicRepo(Connections[i].Owner, Connections[i].Repo, serialiser))
                    .ContinueWith(previousTask => previousTask.Result ? RepoAccessType.Public : RepoAccessType.Inaccessible));

            }
            serialiser = null;


            // Wait for all tasks to complete
            await Task.WhenAll(tasks.Values);

            foreach (int i in tasks.Keys)
            {
                if (tasks[i].Result == RepoAccessType.Public)
                {
                    Connections[i].RepoAccessType = RepoAccessType.Public;
                }
            }

            return true;
        }
        /// <summary>
        /// Makes an unauthenticated GET of /repos/{owner}/{repo}. Returns true only for a success
        /// status whose body has no message and is not marked private; HTTP errors and unreadable
        /// bodies give false.
        /// </summary>
        private async Task<bool> ConnectToPublicRepo(string owner, string repoName, DataContractJsonSerializer serialiser)
        {
            if (string.IsNullOrEmpty(repoName) || string.IsNullOrEmpty(owner))
            {
                Logger.Log("Empty value(s) found in URL", "repoName", repoName ?? "", "owner", owner ?? "");
                return false;
            }
            var httpClientFactory = Helper.ServiceProvider.GetService<IHttpClientFactory>();

            using (HttpClient client = httpClientFactory.CreateClient())
            {
                try
                {
                    // GitHub's REST API rejects requests that have no User-Agent header.
                    client.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");

                    var response = await client.GetAsync($"{Helper.GitHubApiBaseUrl}/repos/{owner}/{repoName}");
                    if (response.IsSuccessStatusCode)
                    {
                        // Need to deserialize just the "private" property to check if the repo is private or public.
                        try
                        {
                            var jsonResponse = await response.Content.ReadAsStringAsync();
                            using (var mStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonResponse)))
                            {
                                var repoInfo = (GitHubPublicRepoGetResponse)serialiser.ReadObject(mStream);
                                return string.IsNullOrEmpty(repoInfo.Message) && !repoInfo.Private;
                            }
                        }
                        catch { }
                    }
                }
                catch (HttpRequestException) { }
                return false;
            }
        }

        /// <summary>
        /// Fetches the user when needed, then for every connection fetches the repository and the
        /// collaborator flag concurrently. The results set RepoAccessType,
        /// IsOrganisationOwnershipType and IsPublishable; a connection whose lookup failed keeps
        /// its earlier values.
        /// </summary>
        public async Task GetAllRepoInfo(bool refreshUser = false)
        {
            if (UserInfo == null || refreshUser)
            {
                UserInfo = await GetCurrentUser();
            }
            // Both lookups below need UserInfo.Login, so without a user nothing is changed.
            if (UserInfo == null) return; // Cannot contiue without the user's identity
            // Initiate the tasks to populate the Repository and Collaborators fields of the ConnectionItems
            var repoByConnectionIndexTask = GetItemWithIndexAcrossConnections<Octokit.Repository>(
                async (connection, connectionIndex) =>
                {
                    try
                    {
                        return await Client.Repository.Get(connection.Owner, connection.Repo);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner);
                    }
                    return null;

                });
            // A ForbiddenException or NotFoundException is expected when the user cannot see the
            // repository's collaborators, so it quietly counts as "not a collaborator".
            var collaboratorsByConnectionIndexTask = GetItemWithIndexAcrossConnections<bool>(
                async (connection, connectionIndex) =>
                {
                    try
                    {
                        return await Client.Repository.Collaborator.IsCollaborator(connection.Owner, connection.Repo, UserInfo.Login);
                    }
                    catch (ForbiddenException) { }
                    catch (NotFoundException) { }
                    catch (Exception ex)
                    {
                        Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner);
                    }
                    return false;
                });

            // Both dictionaries are keyed by task position, which matches connection keys only
            // while those run 0..Count-1 in enumeration order.
            await Task.WhenAll(repoByConnectionIndexTask, collaboratorsByConnectionIndexTask);

            // Now modify the ConnectionItems
            if ((Connections?.Any() ?? false))
            {
                for (int i = 0; i < Connections.Count; i++)
                {
                    var repoByConnectionIndex = repoByConnectionIndexTask.Result;
                    if (repoByConnectionIndex.ContainsKey(i))
                    {
                        // Any visibility other than Public, including a missing value, is recorded
                        // as Private.
                        Connections[i].RepoAccessType = RepositoryVisibilityToRepoAccessType(repoByConnectionIndex[i].Visibility);
                        // Organisation-owned repositories later get push-restricted branch
                        // protection in PrepareBranchForPublishing.
                        Connections[i].IsOrganisationOwnershipType = repoByConnectionIndex[i].Owner.Type.GetValueOrDefault() == AccountType.Organization;
                    }
                    var collaboratorsByConnectionIndex = collaboratorsByConnectionIndexTask.Result;
                    // The bool results are never null, so every connection has an entry. This only
                    // ever sets IsPublishable to true and never resets it; UpdateConnections gets
                    // fresh values because it builds new items.
                    if (collaboratorsByConnectionIndex.ContainsKey(i) && collaboratorsByConnectionIndex[i])
                    {
                        Connections[i].IsPublishable = true;
                    }
                }
            }
        }
        /// <summary>
        /// For each publishable connection, lists collaborators with push permission and maps them
        /// to UserInfo, filling a missing name or email from UserInfoByLogin or a user lookup.
        /// Returns null before authentication. Connections that fail or yield no users are left out
        /// of the result.
        /// </summary>
        public async Task<Dictionary<int, List<UserInfo>>> GetAllCollaboratorsInfo()
        {
            if (GitHubGraphQlConnection == null) return null;

            var collaboratorsByConnectionIndex = await GetListByIndexAcrossConnections<UserInfo>(
            async (conn, connIndex) =>
            {
                if (!Connections[connIndex].IsPublishable) return null;

                string compiledQuery = "";
                try
                {
                    // The Push filter limits the list to collaborators who can push, which is the
                    // access that publishing to the repository needs.
                    var repoCollaborators = await Client.Repository.Collaborator.GetAll(conn.Owner, conn.Repo, new RepositoryCollaboratorListRequest() { Permission = CollaboratorPermission.Push });
                    // We need to re-map these to UserInfo
                    var retList = new List<UserInfo>();
                    foreach (var collaborator in repoCollaborators)
                    {
                        string name = collaborator.Name;
                        string email = collaborator.Email;
                        // The collaborator listing often has no name or email, so the profile is
                        // looked up by login. Lookups are cached so repeated listings don't
                        // refetch the same profile.
                        if (string.IsNullOrEmpty(name))
                        {
                            UserInfo caching;
                            if (!UserInfoByLogin.ContainsKey(collaborator.Login) || !UserInfoByLogin.TryGetValue(collaborator.Login, out caching))
                            {
                                caching = await GetUser(collaborator.Login);
                                UserInfoByLogin.TryAdd(collaborator.Login, caching);
                            }
                            name = caching.Name ?? collaborator.Name;
                            email = caching.Email ?? collaborator.Email;
                        }

                        retList.Add(new UserInfo()
                        {
                            Email = email,
                            Login = collaborator.Login,
                            Name = name
                        });
                    }
                    return retList;
                }
                catch (Exception ex)
                {
                    this.Logs.Add("Unable to retrieve meta data : " + ex.Message);
                    Logger.Log(ex, "RepoName", conn.Repo, "Owner", conn.Owner, "query", compiledQuery);
                }

                return null;
            });

            return collaboratorsByConnectionIndex;
        }

        /// <summary>
        /// Runs the OAuth device flow with the "repo" scope. It shows the user code, opens the
        /// verification page, waits for GitHub to confirm, checks the token and saves it encrypted.
        /// Returns true at once if authentication is not waiting for interaction; any exception
        /// sets State to Errored and returns false.
        /// </summary>
        public async Task<bool> GetAndSaveNewTokenToFile(string clientId)
        {
            if (State != AuthState.NeedsInteraction) return true;
            var request = new OauthDeviceFlowRequest(clientId);
            request.Scopes.Add("repo");

            try
            {
                var response = await Client.Oauth.InitiateDeviceFlow(request);
                OneTimeToken = response.UserCode;
                AuthLog("\nEnter this one-time code into the browser when prompted: " + OneTimeToken + "\n");
                if (response != null)
                {
                    // Open the browser to complete verification
                    LaunchBrowser(response.VerificationUri);
                    AuthLog("Browser launched.  Waiting for GitHub to confirm you've entered the code correctly ...");
                    // This await completes only once the user has entered the code in the browser,
                    // or the flow fails and throws into the outer catch.
                    var token = await Client.Oauth.CreateAccessTokenForDeviceFlow(clientId, response);
                    if (token != null)  // token?.AccessToken is the OAuth token you can use for your requests to the API
                    {
                        AuthLog("Received confirmation from GitHub.");
                        AccessToken = token.AccessToken;
                        try
                        {
                            Client.Credentials = new Credentials(AccessToken);
                            var user = await Client.User.Current();
                            if (user == null)
                            {
                                AuthLog("Unable to check token.");
                                AccessToken = null;
                            }
                        }
                        catch (Octokit.AuthorizationException)
                        {
                            AccessToken = null;
                        }
                        catch (Exception ex)
                        {
                            AuthLog($"Other non-auth exception thrown: {ex.Message}");
                            AccessToken = null;
                            Logger.Log(ex, nameof(AccessToken), AccessToken);
                        }
                        // The token from the response is encrypted for the current Windows user
                        // and written to TokenFilePath. ReadEncryptedToken reverses this on the
                        // next start, so the device flow is not needed again.
                        State = AuthState.Authenticated;
                        // Convert string to byte array
                        byte[] originalBytes = Encoding.UTF8.GetBytes(token.AccessToken);

                        // Encrypt bytes with DPAPI
                        byte[] encryptedBytes = ProtectedData.Protect(originalBytes, null, DataProtectionScope.CurrentUser);

                        // Write the encrypted bytes to a file
                        File.WriteAllBytes(TokenFilePath, encryptedBytes);

                        GitHubGraphQlConnection = new Octokit.GraphQL.Connection(new Octokit.GraphQL.ProductHeaderValue("test"), AccessToken);

                        AuthLog("Authentication token saved to encrypted file. Process is complete.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                State = AuthState.Errored;
                AuthLog(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the URL in the default browser. On .NET
        /// Core it defaults to false, and starting a URL without it fails.
        /// </summary>
        private void LaunchBrowser(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true // To open the URL in the default browser
            });
        }

        /// <summary>
        /// Runs one GraphQL query per connection to read the text of every blob in the metadata
        /// folder on main. Each parsed entry is paired with its connection index, and a connection
        /// that fails contributes nothing. Author is left null, since the current content says
        /// nothing about who wrote it.
        /// </summary>
        public async Task<List<Tuple<MetaData, int>>> GetMetaData()
        {
            // Create a GraphQL query
            string path = $"main:{"metadata"}";
            var retList = await GetListAcrossConnections<Tuple<MetaData, int>>(async (conn, connIndex) =>
            {
                if (conn == null || Connections == null || Connections[connIndex] == null) return null;

                HttpStatusCode? statusCode = null;
                string requestQueryJson = "";
                string responseJson = "";
                string query = "";
                try
                {
                    // Repo and owner are inserted straight into the query text, with quotes
                    // written as backslash-escaped pairs.
                    query = $@"
                    {{
                        repository(name: \""{conn.Repo}\"", owner: \""{conn.Owner}\"") {{
                            object(expression: \""{path}\"") {{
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

                    // The request goes through a GetGraphQlQueryResponse extension with the token,
                    // not through GitHubGraphQlConnection.
                    var graphQlReturn = await query.GetGraphQlQueryResponse(AccessToken);

                    // Check the response for errors
                    var tuples = new List<Tuple<MetaData, int>>();

                    statusCode = graphQlReturn.StatusCode;
                    requestQueryJson = graphQlReturn.RequestQueryJson;
                    responseJson = graphQlReturn.ResponseJson;

                    if (graphQlReturn == null)
                    {
                        Logger.Log("Response object is null when calling the GraphQL endpoint", "query", query);
                    }
                    else if (graphQlReturn.Success)
                    {
                        // Process the query results
                        if (string.IsNullOrEmpty(graphQlReturn.ResponseJson))
                        {
                            Logger.Log("Response JSON content is empty", "query", query);
                        }
                        else
                        {
                            var responseObject = graphQlReturn.ResponseJson.DeserialiseGraphQlResponse<GraphQlMetaDataResponse>();

                            if (responseObject?.data?.repository?.@object?.entries != null)
                            {
                                // Each entry's slug is its name up to the first dot, so
                                // "foo.metadata.txt" gives "foo". A name without a dot makes
                                // Substring throw, and the catch below then drops this
                                // connection's whole result.
                                foreach (var entry in responseObject?.data?.repository?.@object?.entries)
                                {
                                    // Get the slug, etc. from the file name
                                    string slug = (entry.name.Substring(0, entry.name.IndexOf(".")));
                                    // DeserialiseMetaData returns null when the first line has no
                                    // parsable version, so such files are skipped.
                                    var metaData = DeserialiseMetaData(entry.@object.text, conn.Owner, conn.Repo, slug, null, Logger);
                                    if (metaData != null)
                                    {
                                        tuples.Add(new Tuple<MetaData, int>(metaData, connIndex));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Handle errors
                        if (graphQlReturn.Exception != null)
                        {
                            // Rethrowing sends the exception to the catch below, which logs it
                            // with the query and response and returns null for this connection.
                            throw graphQlReturn.Exception;
                        }
                        else
                        {
                            Logger.Log("Unable to retrieve data", "ResponseStatusCode", graphQlReturn.StatusCode);
                        }
                    }

                    return tuples;
                }
                catch (Exception ex)
                {
                    Logs.Add("Unable to retrieve meta data : " + ex.Message);
                    Logger.Log(ex, "RepoName", conn.Repo, "Owner", conn.Owner, "query", query, "requestQueryJson", requestQueryJson, "ResponseStatusCode", statusCode, "responseJson", responseJson);
                }

                return null;
            });

            return retList;
        }

        /// <summary>
        /// A valid connectionIndex limits the search to that connection; otherwise every connection
        /// is tried and the first non-null content in key order wins. A missing documentation file
        /// counts as null and is not logged.
        /// </summary>
        public async Task<string> GetDescriptionMarkdown(string slug, int? connectionIndex)
        {
            List<ConnectionItem> connections =
                connectionIndex.HasValue && connectionIndex >= 0 && connectionIndex < Connections.Count ?
                new List<ConnectionItem>() { Connections[connectionIndex.Value] } :
                null;

            return await GetFirstItemAcrossConnections(
            async (conn, connIndex) =>
            {
                try
                {
                    var contentsList = await Client.Repository.Content.GetAllContentsByRef(conn.Owner, conn.Repo, $"documentation/{slug}.description.md", "main");
                    if (contentsList != null && contentsList.Any())
                    {
                        return contentsList.First().Content;
                    }
                }
                catch (NotFoundException) { }
                catch (Exception ex)
                {
                    Logger.Log("Unexpected error in trying to retrieve summary markdown", ex, "slug", slug);
                }
                return null;
            }, connections);
        }

        /// <summary>
        /// Version null or 0 reads metadata at the head of main. Version N reads it at the commit
        /// stored at index N-1 of the slug's gh-file commit list, refreshing the cache when that
        /// entry is missing. Author is set to the signed-in user's login, not the commit author.
        /// </summary>
        public async Task<Tuple<MetaData, int>> GetMetaData(string slug, int? version, int? connectionIndex)
        {
            string author = "";
            string shaToRetrieve = "";
            author = UserInfo?.Login;
            if (version == null || version == 0)
            {
                shaToRetrieve = BranchName;
            }

            List<ConnectionItem> connections =
                connectionIndex.HasValue && connectionIndex >= 0 && connectionIndex < Connections.Count ?
                new List<ConnectionItem>() { Connections[connectionIndex.Value] } :
                null;

            return await GetFirstItemAcrossConnections(
            async (conn, connIndex) =>
            {
                // If version has been specified and it's >=1 then we need to check if it's in the local cache and otherwise do a bunch of things:
                // * Ensure that the cache is up to date
                // * Check whether the specified version of MetaData is valid in the cache
                // * If so then we proceed ahead.  Otherwise return null;

                try
                {
                    // Example: for version 3 with five cached commits, cachedSha1 becomes
                    // list[2].CommitSha1. With only two cached, the cache is refreshed, and if it
                    // is still too short the call returns null.
                    if (version != null && version.Value > 0)
                    {
                        // Check whether the specified version of MetaData is valid in the cache
                        string cachedSha1 = null;
                        var cacheKey = CacheKey(connIndex, slug);
                        lock (Lock_Cache)
                        {
                            if ((FileSha1sBySlug.ContainsKey(cacheKey)) && (FileSha1sBySlug[cacheKey].Count >= version.Value))
                            {
                                cachedSha1 = FileSha1sBySlug[cacheKey][version.Value - 1].CommitSha1;
                            }
                        }
                        if (string.IsNullOrEmpty(cachedSha1))
                        {
                            // We have to obtain the full commits list
                            var result = await GetFileSha1HistoryAndUpsertCache(connIndex, slug);
                            if (!result.Item1)
                            {
                                string msg = result.Item3;
                                if (string.IsNullOrEmpty(msg))
                                {
                                    Logger.Log("ConnectionIndex", connIndex, "slug", slug, "version", version);
                                }
                                else
                                {
                                    Logger.Log(msg, "ConnectionIndex", connectionIndex, "slug", slug, "version", version);
                                }
                                return null;
                            }
                            if (result.Item2.Count >= version.Value)
                            {
                                cachedSha1 = result.Item2[version.Value - 1].CommitSha1;
                            }
                        }
                        if (string.IsNullOrEmpty(cachedSha1))
                        {
                            Logger.Log("Version is not available even after updating cache", "slug", slug, "version", version, "author", author);
                            return null;
                        }
                        else
                        {
                            shaToRetrieve = cachedSha1;
                        }
                    }

                    // The metadata file is read at the chosen ref. A NotFoundException, for
                    // example when the file did not exist at that commit, is dropped without
                    // logging.
                    var r = (await Client.Repository.Content.GetAllContentsByRef(conn.Owner, conn.Repo, $"metadata/{slug}.metadata.txt", shaToRetrieve)).First();
                    if (r != null && r.Content.Length > 0)
                    {
                        var metaData = DeserialiseMetaData(r.Content, conn.Owner, conn.Repo, slug, author, Logger);
                        if (metaData != null)
                        {
                            return new Tuple<MetaData, int>(metaData, connIndex);
                        }
                    }
                }
                catch (NotFoundException) { }
                catch (Exception ex)
                {
                    Logger.Log(ex, "slug", slug, "version", version?.ToString() ?? "null", "author", author, "shaToRetrieve", shaToRetrieve);
                }
                return null;
            }, connections);
        }
        /// <summary>
        /// Rebuilds every version of a slug's metadata from the metadata file's commit history on
        /// main and returns the records oldest first. A commit whose message mentions "maintainer"
        /// is not counted as a version; its Maintainer is passed to the next older record instead.
        /// The walk stops at the first gap in the version numbers.
        /// </summary>
        public async Task<List<MetaData>> GetMetaDataHistory(int connIndex, string slug)
        {
            HttpStatusCode? statusCode = null;
            string requestQueryJson = "";
            string responseJson = "";
            string query = "";
            if (connIndex < 0 || connIndex >= NumConnections || Connections[connIndex] == null) return null;

            var conn = Connections[connIndex];
            try
            {
                query = $@"repository(name: \""{conn.Repo}\"", owner: \""{conn.Owner}\"") {{
                    object(expression:\""main\"") {{
                        __typename 
                        ... on Commit {{
                            history(path:\""metadata/{slug}.metadata.txt\"") {{
                                nodes {{
                                    author {{
                                        user {{
                                            login
                                        }}
                                    }} 
                                    authoredDate
                                    message
                                    file(path:\""metadata/{slug}.metadata.txt\"") {{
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

                var graphQlReturn = await query.GetGraphQlQueryResponse(AccessToken);

                // Check the response for errors
                var list = new List<MetaData>();

                statusCode = graphQlReturn.StatusCode;
                requestQueryJson = graphQlReturn.RequestQueryJson;
                responseJson = graphQlReturn.ResponseJson;

                if (graphQlReturn == null)
                {
                    Logger.Log("Response object is null when calling the GraphQL endpoint", "query", query);
                }
                else if (graphQlReturn.Success)
                {
                    // Process the query results
                    if (!string.IsNullOrEmpty(graphQlReturn.ResponseJson))
                    {
                        var responseObject = graphQlReturn.ResponseJson.DeserialiseGraphQlResponse<GraphQlMetaDataResponse>();
                        string lastMaintainer = null;
                        // Commits where the file has no content at that point, such as deletions,
                        // are dropped. The rest are walked newest first.
                        var nodes = responseObject.data.repository.@object.history.nodes
                            .Where(n => n.file != null) // Filter to include only those nodes where the file exists
                            .OrderByDescending(i => i.authoredDate)?.ToList(); // Descending by date
                        if (nodes != null && nodes.Any())
                        {
                            int? lastVersion = null;
                            foreach (var node in nodes)
                            {
                                var metaData = DeserialiseMetaData(node.file.@object.text, conn.Owner, conn.Repo, slug, node.author.user.login, Logger);
                                if (metaData != null)
                                {
                                    // Example, newest first: "Update maintainer" (v3, maintainer
                                    // bob), then a v3 commit, then v2. The first sets
                                    // lastMaintainer to bob and is skipped; the v3 commit takes
                                    // bob and is added; v2 follows since 2 = 3-1. A following v5
                                    // would stop the walk. Two maintainer commits in a row make
                                    // the second one count as a version.
                                    if (!string.IsNullOrEmpty(node.message) && node.message.ToLower().Contains("maintainer") && string.IsNullOrEmpty(lastMaintainer) && !string.IsNullOrEmpty(metaData.Maintainer))
                                    {
                                        // Carry the maintainer over to the next record
                                        lastMaintainer = metaData.Maintainer;
                                    }
                                    else
                                    {
                                        if (lastVersion.HasValue)
                                        {
                                            if (metaData.Version != (lastVersion - 1)) break; // Stop once the version sequence is broken
                                        }
                                        lastVersion = metaData.Version;
                                        if (!string.IsNullOrEmpty(lastMaintainer))
                                        {
                                            metaData.Maintainer = lastMaintainer;
                                            lastMaintainer = null;
                                        }
                                        // The date and note come from the commit itself, not from
                                        // the metadata text.
                                        metaData.DateTimeUtc = node.authoredDate.UtcDateTime;
                                        metaData.Note = node.message;
                                        list.Add(metaData);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Handle errors
                    if (graphQlReturn.Exception != null)
                    {
                        throw graphQlReturn.Exception;
                    }
                    else
                    {
                        Logger.Log("Unable to retrieve data", "ResponseStatusCode", graphQlReturn.StatusCode);
                    }
                }
                // The newest-first walk is reversed so callers receive the records oldest first.
                list = list.OrderBy(i => i.DateTimeUtc)?.ToList();
                return list;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "RepoName", conn.Repo, "Owner", conn.Owner, "query", query, "requestQueryJson", requestQueryJson, "ResponseStatusCode", statusCode, "responseJson", responseJson);
            }

            return null;
        }
        /// <summary>
        /// Returns null on any failure, including calls made without valid credentials, so callers
        /// treat null as "no user".
        /// </summary>
        public async Task<UserInfo> GetCurrentUser()
        {
            try
            {
                var mainUser = await Client.User.Current();
                return new UserInfo()
                {
                    Name = mainUser.Name,
                    Email = mainUser.Email,
                    Login = mainUser.Login
                };
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return null;
        }

        /// <summary>
        /// Fetches main. An API error whose message contains "empty" or "not found" counts as
        /// empty, so a repository that has branches but no main also takes the initial-commit path
        /// in Publish.
        /// </summary>
        private async Task<bool> IsRepoEmpty(int connectionIndex)
        {
            if (connectionIndex < 0 || connectionIndex >= NumConnections) return false;
            var connection = Connections[connectionIndex];
            try
            {
                await Client.Repository.Branch.Get(connection.Owner, connection.Repo, BranchName);
            }
            catch (ApiException ex)
            {
                if (ex.ApiError != null)
                {
                    string message = ex.ApiError.Message.ToLower();
                    if (message.Contains("empty") || message.Contains("not found")) return true;
                }
                Logger.Log("Unexpected ApiException during check for empty repo", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "BranchName", BranchName);
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected exception during check for empty repo", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "BranchName", BranchName);
            }
            return false;
        }

        /// <summary>
        /// POSTs GhFileSha1CommitHistoryQuery directly to the GraphQL endpoint and maps each commit
        /// to FileSha1Details: message, date, login, commit SHA and the file's blob SHA. The list
        /// comes back oldest first. On failure the tuple is (false, null, message), preferring the
        /// inner exception's message.
        /// </summary>
        public async Task<Tuple<bool, List<FileSha1Details>, string>> GetGhFileSha1CommitHistory(int connIndex, string slug, DateTime? sinceDate)
        {
            var fileSha1Details = new List<FileSha1Details>();
            if (connIndex < 0 || connIndex >= NumConnections) return new Tuple<bool, List<FileSha1Details>, string>(false, null, "Invalid connection index");

            var connection = Connections[connIndex];
            string error = null;
            List<FileSha1Details> orderedDetails = null;

            // Only the first page of at most 100 commits is read. A slug whose gh file has more
            // commits on main, and no cached date to narrow the query, loses its newest ones.
            var variables = new Dictionary<string, object>
            {
                { "repoName", connection.Repo },
                { "owner", connection.Owner },
                { "filePath", $"gh/{slug}.gh" },
                { "first", 100 } // We're only interested in the full commit list if there's no cached item, which implies there must be < 100 commits; otherwise GitHub hitting will indicate the latest known
            };

            // Optionally add sinceDate if it's provided
            if (sinceDate.HasValue)
            {
                // The "o" round-trip format gives an ISO 8601 timestamp for the GitTimestamp
                // variable. The latest cached commit can come back again; the merge in
                // GetFileSha1HistoryAndUpsertCache absorbs such repeats.
                variables["sinceDate"] = sinceDate.Value.ToString("o");
            }

            var httpClientFactory = Helper.ServiceProvider.GetService<IHttpClientFactory>();
            using (var _httpClient = httpClientFactory.CreateClient())
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

                using (var requestStream = new MemoryStream())
                {
                    try
                    {
                        // UseSimpleDictionaryFormat writes the variables dictionary as a plain
                        // JSON object ({"owner": ...}), which GraphQL expects, instead of an array
                        // of key/value pairs.
                        var repoInfoSerialiser = new DataContractJsonSerializer(typeof(GraphQLRequest), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                        repoInfoSerialiser.WriteObject(requestStream, new GraphQLRequest(GhFileSha1CommitHistoryQuery, variables));

                        // The serializer leaves the stream positioned at its end. Without
                        // rewinding it, the request body would be empty.
                        requestStream.Position = 0;
                        var requestContent = new StreamContent(requestStream);
                        requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        var response = await _httpClient.PostAsync(Helper.GitHubApiBaseUrl + "/graphql", requestContent);
                        // A non-success status throws here and becomes the error string. So does a
                        // null Data, Repository or Ref in the parsing below.
                        response.EnsureSuccessStatusCode();

                        var stream = await response.Content.ReadAsStreamAsync(); // Directly obtaining the stream
                        var deserializer = new DataContractJsonSerializer(typeof(GitHubGraphQLResponse));
                        GitHubGraphQLResponse responseObject = (GitHubGraphQLResponse)deserializer.ReadObject(stream);

                        var commitTarget = responseObject.Data.Repository.Ref.Target;
                        if (commitTarget?.History != null)
                        {
                            foreach (var node in commitTarget.History.Nodes)
                            {
                                var detail = new FileSha1Details(node.Message, node.AuthoredDate, node.Author?.User?.Login, node.CommitSha1, null);
                                if (node.File != null)
                                {
                                    // FileSha1 stays null when the commit has no file at that
                                    // path; such entries group together in the cache merge.
                                    detail.FileSha1 = node.File.Object.Oid;
                                }
                                fileSha1Details.Add(detail); // Add each detail directly to the list
                            }
                        }
                        orderedDetails = fileSha1Details.OrderBy(d => d.CommitDate).ToList();

                    }
                    catch (Exception ex)
                    {
                        error = ex == null ? "Error in retrieving commit history from the GitHub API" : ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                    }
                }
            }
            return new Tuple<bool, List<FileSha1Details>, string>(string.IsNullOrEmpty(error), orderedDetails, error);
        }

        /// <summary>
        /// Cache key "owner/repo/slug". The same slug in different repositories stays separate,
        /// while two connections to the same repository share one entry.
        /// </summary>
        private string CacheKey(int connIndex, string slug) => $"{Connections[connIndex].Owner}/{Connections[connIndex].Repo}/{slug}";

        /// <summary>
        /// Returns the slug's version list. Within CacheExpiry it copies the cache; otherwise it
        /// fetches commits since the newest cached date and merges them with the cache. It keeps
        /// the newest commit per blob and drops anything up to the latest removal commit before
        /// storing the result.
        /// </summary>
        internal async Task<Tuple<bool, List<FileSha1Details>, string>> GetFileSha1HistoryAndUpsertCache(int connIndex, string slug)
        {
            List<FileSha1Details> cachedItems = null;
            List<FileSha1Details> retrievedItems = null;
            List<FileSha1Details> fileSha1List = null;
            DateTime? latestCommitDate = null;
            string error = null;
            var cacheKey = CacheKey(connIndex, slug);

            // Initial cache check with lock
            lock (Lock_Cache)
            {
                // The lock is held only for reading. It is released before the network call, so
                // two callers can fetch the same slug at once, and the later writer's upsert wins.
                if (FileSha1sBySlug.TryGetValue(cacheKey, out cachedItems) && cachedItems != null && cachedItems.Any())
                {

                    // Check if the last API call was made recently
                    if (LastApiCallTimeBySlug.TryGetValue(cacheKey, out DateTime lastApiCallTime) &&
                        (DateTime.Now - lastApiCallTime) < CacheExpiry)
                    {
                        // Return cached items if the last API call was made within the cache expiry time
                        return new Tuple<bool, List<FileSha1Details>, string>(true, cachedItems.ToList(), null);
                    }

                    // A since-date is only used when the cache is non-empty. A cold cache fetches
                    // the full first page of up to 100 commits.
                    latestCommitDate = LatestCommitDateBySlug.ContainsKey(cacheKey) ? (DateTime?)LatestCommitDateBySlug[cacheKey] : null;
                }
            }

            try
            {
                var result = await GetGhFileSha1CommitHistory(connIndex, slug, latestCommitDate);
                if (!result.Item1)
                {
                    // A failed fetch leaves the cache untouched and passes the error on.
                    return new Tuple<bool, List<FileSha1Details>, string>(false, null, result.Item3);
                }

                retrievedItems = result.Item2;
                // When no commits come back, the cache and its timestamps are left unchanged, and
                // the method reports success with a null list.
                if (retrievedItems != null && retrievedItems.Any())
                {
                    var retrievedItemsList = retrievedItems.ToList();
                    if ((cachedItems != null) && (cachedItems.Any()))
                    {
                        retrievedItemsList.AddRange(cachedItems);
                    }
                    // Grouping by blob SHA keeps only the newest commit for each distinct file
                    // content. Example: A (blob x, day 1), B (blob y, day 2), C (blob x, day 3)
                    // gives B then C, so version 1 maps to B and version 2 to C. Commits repeated
                    // from the cache merge the same way.
                    retrievedItemsList = retrievedItemsList.GroupBy(item => item.FileSha1)
                                .Select(group => group.OrderByDescending(item => item.CommitDate).First()) // Get the item with the highest CommitDate in each group
                                .OrderBy(item => item.CommitDate) // Order the resulting collection by CommitDate
                                .ToList();

                    // Check list for deletion message

                    // Get the full removal message
                    var removalPattern = GetRemovalMessagePattern($"gh/{slug}.gh");
                    // Max over nullable dates gives null when no commit message matches the
                    // removal pattern.
                    DateTime? mostRecentRemovalDate = retrievedItemsList.Where(item => removalPattern.IsMatch(item.CommitMessage)).Max(item => (DateTime?)item.CommitDate);

                    // Filter commits to remove those before the deletion message since the previously registered file will have been deleted
                    var filteredCommits = (retrievedItemsList.Where(item =>
                    {
                        // Only commits strictly after the latest removal survive, and the removal
                        // commit itself is dropped. Example: commits on days 1, 2, removal on day
                        // 3, and day 5 leave only day 5, so a definition published again after
                        // removal restarts at version 1.
                        if (mostRecentRemovalDate.HasValue)
                        {
                            return item.CommitDate > mostRecentRemovalDate;
                        }
                        return true; // No removal commit found, so no need to filter
                    }).ToList());

                    DateTime? latestCommitDateTemp = filteredCommits.Any() ? filteredCommits.Max(item => item.CommitDate) : (DateTime?)null;

                    // The write happens under the lock so readers never see the list without its
                    // matching dates.
                    lock (Lock_Cache)
                    {
                        try
                        {
                            // Atomically update the cache
                            bool retrievedItemsUpdate = FileSha1sBySlug.Upsert(cacheKey, filteredCommits);
                            // When the filter leaves nothing, an empty list is stored and the
                            // dates are left as they were. The next call then sees an empty cache
                            // and does a full fetch.
                            if (latestCommitDateTemp != null)
                            {
                                bool latestCommitDateUpdate = LatestCommitDateBySlug.Upsert(cacheKey, latestCommitDateTemp.Value);
                                bool lastApiCallUpdate = LastApiCallTimeBySlug.Upsert(cacheKey, DateTime.Now);


                                if (!retrievedItemsUpdate || !latestCommitDateUpdate || !lastApiCallUpdate)
                                {
                                    return new Tuple<bool, List<FileSha1Details>, string>(false, null, "Failed to update cache, latest commit date, or API call time for slug.");
                                }
                            }
                        }
                        catch
                        {
                            return new Tuple<bool, List<FileSha1Details>, string>(false, null, "Cache update failed due to an unexpected error.");
                        }
                    }
                    // The caller gets its own copy, separate from the list now held in the cache.
                    fileSha1List = filteredCommits.ToList();
                }
            }
            catch (Exception ex)
            {
                error = ex == null ? "Error in retrieving commit history" : ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }

            return new Tuple<bool, List<FileSha1Details>, string>(string.IsNullOrEmpty(error), fileSha1List, error);
        }

        /// <summary>
        /// Creates README.md on BranchName through the contents API, using
        /// EmptyRepoInitialFileContent as base64. Returns the "sha" under the response's "content"
        /// object, or null on a non-success status or an exception; Publish ignores the value.
        /// </summary>
        public async Task<string> CreateInitialCommit(int connectionIndex)
        {
            var connection = Connections[connectionIndex];
            try
            {
                // Create the repository contents

                var httpClientFactory = Helper.ServiceProvider.GetService<IHttpClientFactory>();
                using (HttpClient client = httpClientFactory.CreateClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                    // Prepare API request parameters
                    var base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(EmptyRepoInitialFileContent));
                    var apiUrl = $"{Helper.GitHubApiBaseUrl}/repos/{connection.Owner}/{connection.Repo}/contents/{EmptyRepoInitialFileName}";
                    // The JSON body is put together by hand with InQuotes. The branch, message and
                    // base64 content contain no characters that need JSON escaping.
                    var content = new StringContent("{" + "branch".InQuotes() + ":" + BranchName.InQuotes() + "," + "message".InQuotes() + ":" + "Initial commit".InQuotes() + "," + "content".InQuotes() + ":" + base64Content.InQuotes() + "}", Encoding.UTF8, "application/json");

                    // Send file creation request to GitHub
                    var createResponse = await client.PutAsync(apiUrl, content);
                    string initialCommitSha = null;
                    if (createResponse.IsSuccessStatusCode)
                    {
                        var createResponseContent = await createResponse.Content.ReadAsStringAsync();
                        var commitSerialiser = new DataContractJsonSerializer(typeof(CreateCommitResponse));
                        using (var mStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(createResponseContent)))
                        {
                            var commitInfo = (CreateCommitResponse)commitSerialiser.ReadObject(mStream);
                            initialCommitSha = commitInfo.content.sha;
                        }
                    }
                    return initialCommitSha;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "BranchName", BranchName);
            }
            return null;
        }

        /// <summary>
        /// Queries the connections one after another rather than concurrently. A null result from a
        /// connection adds nothing to the list.
        /// </summary>
        public async Task<List<PRAuthorDateSummary>> GetAllPRsAndAuthorsFromRepo()
        {
            var summaries = new List<PRAuthorDateSummary>();
            foreach (var connection in Connections?.Values ?? Enumerable.Empty<ConnectionItemForRemoteContext>())
                summaries.AddRange(await GitHubAuthenticationContext.GetAllLatestAuthoringInfo(connection.Owner, connection.Repo, AccessToken, Logger) ?? new List<PRAuthorDateSummary>());
            return summaries;
        }

        /// <summary>
        /// Returns null on failure. Errors that mention an empty repository are expected and are
        /// not logged.
        /// </summary>
        public async Task<List<string>> GetAllBranchNamesFromRepo(int connectionIndex)
        {
            if (connectionIndex >= Connections.Count) return null;
            var connection = Connections[connectionIndex];
            try
            {
                var branches = await Client.Repository.Branch.GetAll(connection.Owner, connection.Repo);
                return branches.Select(b => b.Name).ToList();
            }
            catch (Exception ex)
            {
                if (!IsDueToEmptyRepo(ex))
                {
                    Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null on any failure. "Not found" errors are logged only when logErrIfNotFound is
        /// true, so callers can probe whether a branch exists without filling the log.
        /// </summary>
        public async Task<Branch> GetBranchFromRepo(int connectionIndex, string branchName, bool logErrIfNotFound = true)
        {
            if (connectionIndex < 0 || connectionIndex >= NumConnections) return null;
            var connection = Connections[connectionIndex];
            var logProps = new List<object>() { "RepoName", connection.Repo, "Owner", connection.Owner, "branchName", branchName };
            try
            {
                return await Client.Repository.Branch.Get(connection.Owner, connection.Repo, branchName);
            }
            catch (Exception ex)
            {
                // Check whether this might be because the branch doesn't exist
                if ((ex is ApiException) && ((ApiException)ex).ApiError != null && ((ApiException)ex).ApiError.Message.ToLower().Contains("not found"))
                {
                    if (logErrIfNotFound)
                        Logger.Log("ApiException showing branch doesn't seem to exist", ex, logProps.ToArray());
                }
                else
                {
                    // Anything not masked by the above sections needs to be logged
                    Logger.Log("Other non-ApiException", ex, logProps.ToArray());
                }
            }
            return null;
        }
        /// <summary>
        /// True only for an ApiException whose message contains "empty", the wording GitHub uses
        /// for an empty repository.
        /// </summary>
        private bool IsDueToEmptyRepo(Exception ex)
        {
            return (ex is ApiException) && ((ApiException)ex).ApiError != null && ((ApiException)ex).ApiError.Message.ToLower().Contains("empty");
        }
        /// <summary>
        /// Version 0 downloads gh/{slug}.gh at the head of BranchName. Version N downloads it at
        /// the commit stored at index N-1 of the cached commit list, refreshing the cache when that
        /// entry is missing. The bytes come from Helper.GetRawContentUrl through an authorised
        /// HttpClient; any failure returns null.
        /// </summary>
        public async Task<byte[]> GetDefinitionContents(int connectionIndex, string slug, int version = 0) // 0 means latest MetaData version
        {
            if (connectionIndex < 0 || connectionIndex >= NumConnections) return null;
            var connection = Connections[connectionIndex];
            try
            {
                string shaToRetrieve;
                if (version == 0)
                {
                    // Make it the latest version
                    shaToRetrieve = BranchName;
                }
                else
                {
                    // Check whether the specified version of MetaData is valid in the cache
                    string cachedSha1 = null;
                    var cacheKey = CacheKey(connectionIndex, slug);
                    lock (Lock_Cache)
                    {
                        if ((FileSha1sBySlug.ContainsKey(cacheKey)) && (FileSha1sBySlug[cacheKey].Count >= version))
                        {
                            cachedSha1 = FileSha1sBySlug[cacheKey][version - 1].CommitSha1;
                        }
                    }
                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        // We have to obtain the full commits list
                        var result = await GetFileSha1HistoryAndUpsertCache(connectionIndex, slug);
                        if (!result.Item1)
                        {
                            string error = result.Item3;
                            if (string.IsNullOrEmpty(error))
                            {
                                Logger.Log("slug", slug, "version", version);
                            }
                            else
                            {
                                Logger.Log(error, "slug", slug, "version", version);
                            }
                            return null;
                        }
                        // result.Item2 can be null when the refresh succeeded but found no
                        // commits, which ends in the general catch and a null return.
                        if (result.Item2.Count >= version)
                        {
                            cachedSha1 = result.Item2[version - 1].CommitSha1;
                        }
                    }
                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        Logger.Log("Version is not available even after updating cache", "slug", slug, "version", version);
                        return null;
                    }
                    shaToRetrieve = cachedSha1;
                }

                if (!string.IsNullOrEmpty(shaToRetrieve))
                {
                    var httpClientFactory = Helper.ServiceProvider.GetService<IHttpClientFactory>();

                    using (HttpClient client = httpClientFactory.CreateClient())
                    {
                        client.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                        var url = Helper.GetRawContentUrl(connection.Owner, connection.Repo, shaToRetrieve, slug);
                        var response = await client.GetAsync(url);
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsByteArrayAsync();
                        }
                        Logger.Log("Error in downloading from the raw GitHub file endpoint", "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug, "version", version, "shaToRetrieve", shaToRetrieve);
                    }
                }
            }
            catch (NotFoundException ex)
            {
                Logger.Log("NotFoundException with definition contents", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug, "version", version);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug, "version", version);
            }
            return null;
        }

        /// <summary>
        /// Works out the same ref as GetDefinitionContents but returns the raw URL without
        /// downloading. Version 0 uses the lower-case branchName field.
        /// </summary>
        public async Task<string> GetPublicDefinitionUrl(int connIndex, string slug, int version = 0) // 0 means latest MetaData version
        {
            if (connIndex < 0 || connIndex >= NumConnections) return null;
            var connection = Connections[connIndex];
            try
            {
                string shaToRetrieve = null;
                if (version == 0)
                {
                    // Make it the latest version
                    shaToRetrieve = branchName;
                }
                else
                {
                    // Check whether the specified version of MetaData is valid in the cache
                    string cachedSha1 = null;
                    var cacheKey = CacheKey(connIndex, slug);
                    lock (Lock_Cache)
                    {
                        if ((FileSha1sBySlug.ContainsKey(cacheKey)) && (FileSha1sBySlug[cacheKey].Count >= version))
                        {
                            cachedSha1 = FileSha1sBySlug[cacheKey][version - 1].CommitSha1;
                        }
                    }
                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        // We have to obtain the full commits list
                        var result = await GetFileSha1HistoryAndUpsertCache(connIndex, slug);
                        if (!result.Item1)
                        {
                            string error = result.Item3;
                            if (string.IsNullOrEmpty(error))
                            {
                                Logger.Log("ConnectionIndex", connIndex, "slug", slug, "version", version);
                            }
                            else
                            {
                                Logger.Log(error, "ConnectionIndex", connIndex, "slug", slug, "version", version);
                            }
                            return null;
                        }
                        if (result.Item2.Count >= version)
                        {
                            cachedSha1 = result.Item2[version - 1].CommitSha1;
                        }
                    }
                    if (string.IsNullOrEmpty(cachedSha1))
                    {
                        Logger.Log("Version is not available even after updating cache", "slug", slug, "version", version);
                        return null;
                    }
                    shaToRetrieve = cachedSha1;
                }
                var url = Helper.GetRawContentUrl(connection.Owner, connection.Repo, shaToRetrieve, slug);
                return url;
            }
            catch (NotFoundException ex)
            {
                Logger.Log("NotFoundException with definition contents", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug, "version", version);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug, "version", version);
            }
            return null;
        }
        /// <summary>
        /// Reads metadata at the head of main and returns its Version, or 0 when no metadata is
        /// found on any selected connection.
        /// </summary>
        public async Task<int> GetLatestVersion(int connectionIndex, string slug)
        {
            var result = await GetMetaData(slug, null, connectionIndex);
            return result == null || result.Item1 == null ? 0 : result.Item1.Version;
        }

        /// <summary>
        /// Compares local bytes against the blob of a given version using git blob SHA-1s, and
        /// reports how many versions exist beyond it. Example: with five remote entries and version
        /// 3, VersionDiff is 2, and Changed is true when the local hash differs from
        /// entry[2].FileSha1.
        /// </summary>
        public async Task<GitHubCompareResult> ShallowCompareWithRemote(byte[] content, int connectionIndex, string slug, int version)
        {
            // Compute git SHA for the content 
            string localSha1 = content?.CalculateGitSha1();
            var result = await GetFileSha1HistoryAndUpsertCache(connectionIndex, slug);

            if (!result.Item1)
            {
                string error = result.Item3;
                if (string.IsNullOrEmpty(error))
                {
                    Logger.Log("ConnectionIndex", connectionIndex, "slug", slug, "version", version);
                }
                else
                {
                    Logger.Log(error, "ConnectionIndex", connectionIndex, "slug", slug, "version", version);
                }
                // A failed history fetch reports a valid connection with Changed left false, so
                // the content is treated as unchanged.
                return new GitHubCompareResult() { ValidConnection = true }; // defaults to not changed (account for Internet connection being down for now), which is the safe option
            }
            var remoteDetails = result.Item2;
            if (remoteDetails == null || remoteDetails.Count == 0)
            {
                return new GitHubCompareResult() { ValidConnection = false }; // That means there's something wrong with the mapping of the slug to a filename or a file is just missing
            }

            var remoteShas = remoteDetails.Select(d => d.FileSha1).ToList();
            if (remoteShas.Count < version)
            {
                return new GitHubCompareResult() { ValidConnection = false }; // in the same vein of the previous comment
            }

            // Obtain the hash for the specified version
            var remoteSha1 = remoteShas[version - 1];
            bool changed = !localSha1.Eq(remoteSha1);

            // Calculate the version difference
            int versionDiff = remoteShas.Count() - version;

            return new GitHubCompareResult() { Changed = changed, VersionDiff = versionDiff, ValidConnection = true };
        }

        /// <summary>
        /// Publishes one definition version. It makes the repository non-empty if needed, prepares
        /// the slug branch and works out the next version. It then writes the gh, metadata and
        /// optional description files as one commit on that branch, and merges and closes a pull
        /// request into BranchName. Merge or close failures are added to Logs, but the result still
        /// reports success.
        /// </summary>
        public async Task<GitHubPublishResult> Publish(Func<Revision, byte[]> FinaliseContent, MetaData newMetaData, string descriptionMarkdown, int connectionIndex, Guid? originalDocumentId = default)
        {
            if (connectionIndex >= Connections.Count) return new GitHubPublishResult() { Success = false };
            var connection = Connections[connectionIndex];

            // Owner and repo come from parsing the connection URL and are stored on the metadata,
            // so SerialiseMetaData can leave out owner and repo fields for references that point
            // at the same repository.
            var repoInfo = Helper.ParseRepoUrl(connection.Url);
            newMetaData.RepoOwner = repoInfo.Item1;
            newMetaData.RepoName = repoInfo.Item2;

            // Check if repo is empty and make an initial commit if so, because branches cannot be created in an empty repo
            Logs.Clear();
            // Branches cannot be created in a repository with no commits, so a README is committed
            // first.
            if (await IsRepoEmpty(connectionIndex))
            {
                await CreateInitialCommit(connectionIndex);
            }

            var prepareBranchTask = PrepareBranchForPublishing(connectionIndex, newMetaData.Slug);
            await Task.WhenAll(prepareBranchTask);
            var prepareBranchResults = prepareBranchTask.Result;
            if (!prepareBranchResults.Success)
            {
                return new GitHubPublishResult() { Success = false, Error = prepareBranchResults.Error };
            }
            // The Revision uses this computed version. The commit message and serialised metadata
            // use newMetaData.Version exactly as the caller passed it.
            int newVersion = prepareBranchResults.NewVersion;
            string baseCommitSha = prepareBranchResults.ParentCommitSha;

            var revision = new Revision(pluginVersion)
            {
                Url = connection.Url,
                RelativePath = $"gh/{newMetaData.Slug}.gh",
                Version = newVersion,
                Name = newMetaData.Name,
                Slug = newMetaData.Slug,
                OriginalDocumentId = originalDocumentId
            };

            // The callback receives the Revision so it can build the final file bytes. A null
            // result stops the publish before anything is written to GitHub.
            var finalisedContent = FinaliseContent(revision);
            if (finalisedContent == null)
            {
                return new GitHubPublishResult() { Success = false, Error = "Failed to create content to publish. This could be because there are unpublished referenced files." };
            }

            var filesToCreate = new List<Tuple<string, string, EncodingType>>()
            {
                CreateFileData($"gh/{newMetaData.Slug}.gh", Convert.ToBase64String(finalisedContent), EncodingType.Base64),
                CreateFileData($"metadata/{newMetaData.Slug}.metadata.txt", SerialiseMetaData(newMetaData), EncodingType.Utf8)
            };
            if (!string.IsNullOrEmpty(descriptionMarkdown))
            {
                filesToCreate.Add(CreateFileData($"documentation/{newMetaData.Slug}.description.md", descriptionMarkdown, EncodingType.Utf8));
            }

            // Only the listed paths are added or replaced on top of BaseTree; every other path is
            // taken unchanged from the base.
            var newTree = new NewTree { BaseTree = baseCommitSha };
            foreach (var ftp in filesToCreate)
            {
                var newBlob = CreateNewBlob(ftp.Item2, ftp.Item3);
                // Each blob is uploaded separately and referenced in the tree by its returned SHA.
                // The gh file is sent as base64 so its binary bytes survive.
                var blobRef = await Client.Git.Blob.Create(connection.Owner, connection.Repo, newBlob);
                newTree.Tree.Add(CreateNewTreeItem(ftp.Item1, blobRef.Sha));
            }

            var treeResponse = await Client.Git.Tree.Create(connection.Owner, connection.Repo, newTree);
            // Uses the trimmed Note as the commit message, or "Version N" when the note is empty.
            var commitMessage = new NewCommit(string.IsNullOrEmpty(newMetaData.Note?.Trim()) ? $"Version {newMetaData.Version}" : newMetaData.Note.Trim(), treeResponse.Sha, baseCommitSha);
            var commit = await Client.Git.Commit.Create(connection.Owner, connection.Repo, commitMessage);

            // Update the pr branch reference to the new commit
            await Client.Git.Reference.Update(connection.Owner, connection.Repo, $"refs/heads/{newMetaData.Slug}", new ReferenceUpdate(commit.Sha));

            // Create a pull request
            var pullRequestForAutomation = new NewPullRequest("Automated PR by the DefinitionLibrary plug-in", newMetaData.Slug, BranchName);
            // The pull request runs from the slug branch, whose ref has just been moved to the new
            // commit, into BranchName.
            var pullRequest = await Client.PullRequest.Create(connection.Owner, connection.Repo, pullRequestForAutomation);

            // Merge using merge commit
            var mergeRequest = new MergePullRequest { CommitTitle = $"Version {newMetaData.Version} of {newMetaData.Slug} merged into {BranchName}", MergeMethod = PullRequestMergeMethod.Merge };
            try
            {
                // A merge commit is used so main's history contains the slug-branch commit, whose
                // gh-file blob then shows up in the version list.
                await Client.PullRequest.Merge(connection.Owner, connection.Repo, pullRequest.Number, mergeRequest);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR merge request for {newMetaData.Slug} : " + ex.Message);
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "pullRequest.Number", pullRequest.Number, "newMetaData.Version", newMetaData.Version, "newMetaData.Slug", newMetaData.Slug, "BranchName", BranchName);
            }

            // Close the pull request
            var close = new PullRequestUpdate { State = ItemState.Closed };
            try
            {
                await Client.PullRequest.Update(connection.Owner, connection.Repo, pullRequest.Number, close);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR update request for {newMetaData.Slug} : " + ex.Message);
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "pullRequest.Number", pullRequest.Number, "newMetaData.Version", newMetaData.Version, "newMetaData.Slug", newMetaData.Slug, "BranchName", BranchName);
            }

            return new GitHubPublishResult() { Success = true, Revision = revision };
        }

        /// <summary>
        /// Result of PrepareBranchForPublishing: whether publishing may continue, the version to
        /// assign, the commit the new commit builds on, and an optional error message.
        /// </summary>
        private struct BranchPrep
        {
            public bool Success;
            public int NewVersion;
            public string ParentCommitSha;
            public string Error;
        }
        /// <summary>
        /// If the slug branch does not exist, it is created from the head of main. The new version
        /// is 1, and organisation repositories restrict pushes to the current user. If the branch
        /// exists, the maintainer in main's metadata must be empty or equal the current login. The
        /// parent is then the branch head and the version is main's metadata version plus one.
        /// </summary>
        private async Task<BranchPrep> PrepareBranchForPublishing(int connectionIndex, string slug)
        {
            if (connectionIndex < 0 || connectionIndex >= NumConnections) return new BranchPrep() { Success = false };
            var connection = Connections[connectionIndex];

            var existingBranch = await GetBranchFromRepo(connectionIndex, slug, false);

            string baseCommitSha;
            int newVersion;

            if (existingBranch == null)
            {
                // Get the main (designated branch name) head SHA to use as the base for the new branch
                var mainBranch = await GetBranchFromRepo(connectionIndex, BranchName, true);
                if (mainBranch == null)
                {
                    return new BranchPrep() { Success = false, Error = $"Unable to obtain main branch name, which could be due to an incompatible repo state or being disconnected from the Internet." };
                }

                // Create a branch with the name of the slug
                var reference = new NewReference($"heads/{slug}", mainBranch.Commit.Sha);
                // "heads/{slug}" creates refs/heads/{slug}, the branch that Publish later moves
                // and uses as the pull request head.
                await Client.Git.Reference.Create(connection.Owner, connection.Repo, reference);

                // Push restrictions apply only to organisation-owned repositories. A failure here
                // is logged, and publishing goes on without the protection.
                if (Connections[connectionIndex].IsOrganisationOwnershipType)
                {
                    // Create branch protection rules, specifying that only the current user has the permission to push to the branch
                    var branchProtectionUpdate = new BranchProtectionSettingsUpdate(new BranchProtectionPushRestrictionsUpdate(new BranchProtectionUserCollection(new List<string>() { UserInfo.Login })));

                    // Apply the branch protection rules
                    try
                    {
                        await Client.Repository.Branch.UpdateBranchProtection(
                            connection.Owner,
                            connection.Repo,
                            slug,
                            branchProtectionUpdate
                        );
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "reference.Ref", reference.Ref, "reference.Sha", reference.Sha, "UserInfo.Login", UserInfo.Login);
                    }
                }
                baseCommitSha = mainBranch.Commit.Sha;
                newVersion = 1;
            }
            else
            {
                // Check whether the current user is authorised to commit to the slug branch
                var existingMetaData = (await GetMetaData(slug, null, connectionIndex))?.Item1;
                // Publishing is blocked when another login is named as maintainer. The result
                // carries no error text, so Publish returns a failure with a null Error.
                if (!string.IsNullOrEmpty(existingMetaData?.Maintainer) && !existingMetaData.Maintainer.Eq(UserInfo.Login))
                {
                    return new BranchPrep() { Success = false };
                }

                baseCommitSha = existingBranch.Commit.Sha;
                var existingRevision = await GetMetaData(slug, null, connectionIndex);
                // Example: main's metadata at version 4 gives 5; missing metadata or a version
                // below 1 gives 1.
                newVersion = (existingRevision == null || existingRevision.Item1 == null || existingRevision.Item1.Version < 1) ? 1 : existingRevision.Item1.Version + 1;
            }
            return new BranchPrep() { Success = true, NewVersion = newVersion, ParentCommitSha = baseCommitSha };
        }
        /// <summary>
        /// Deletes the slug's metadata, gh and description files on the slug branch, each in its
        /// own commit carrying the removal message. It then merges and closes a pull request into
        /// BranchName and deletes the slug branch. Missing files are skipped; any other failure
        /// returns false.
        /// </summary>
        public async Task<bool> RemoveDefinition(int connectionIndex, string slug)
        {
            Logs.Clear();
            if (connectionIndex >= Connections.Count) return false;
            var connection = Connections[connectionIndex];

            // This local branchName hides the static field of the same name. Here it holds the
            // slug, meaning the slug branch.
            string branchName = slug;
            var filePaths = new List<string>
            {
                $"metadata/{slug}.metadata.txt",
                $"gh/{slug}.gh",
                $"documentation/{slug}.description.md" // Note this file may not exist
            };

            // Retrieve the slug branch
            await GetBranchFromRepo(connectionIndex, branchName, false);

            foreach (var filePath in filePaths)
            {
                try
                {
                    // Reading the file on the slug branch supplies the blob SHA that the delete
                    // request must quote.
                    var contents = await Client.Repository.Content.GetAllContentsByRef(connection.Owner, connection.Repo, filePath, branchName);
                    if (contents.Count == 0)
                    {
                        Logs.Add($"File {filePath} not found in branch {branchName}.");
                        continue;
                    }

                    // The removal message is what GetFileSha1HistoryAndUpsertCache looks for, so
                    // versions published before this removal are hidden from the version list once
                    // it reaches main.
                    var deleteRequest = new DeleteFileRequest(GenerateRemovalMessage(filePath), contents.First().Sha, branchName);
                    await Client.Repository.Content.DeleteFile(connection.Owner, connection.Repo, filePath, deleteRequest);
                }
                catch (NotFoundException)
                {
                    Logs.Add($"File {filePath} not found; skipping.");
                }
                catch (Exception ex)
                {
                    Logs.Add($"Error deleting {filePath}: {ex.Message}");
                    Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "FilePath", filePath, "BranchName", branchName);
                    return false;
                }
            }

            // Create a pull request for the removal process
            var removalPullRequest = new NewPullRequest($"Automated PR for removing definition {slug} by the DefinitionLibrary plug-in", branchName, BranchName);
            var removalPullRequestResult = await Client.PullRequest.Create(connection.Owner, connection.Repo, removalPullRequest);

            // Merge using merge commit
            var mergeRequest = new MergePullRequest { CommitTitle = $"Removed definition {slug} merged into {BranchName}", MergeMethod = PullRequestMergeMethod.Merge };
            try
            {
                await Client.PullRequest.Merge(connection.Owner, connection.Repo, removalPullRequestResult.Number, mergeRequest);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR merge request for removing definition {slug} failed: " + ex.Message);
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "PullRequestNumber", removalPullRequestResult.Number, "BranchName", BranchName);
                return false;
            }

            // Close the pull request
            var closeRequest = new PullRequestUpdate { State = ItemState.Closed };
            try
            {
                await Client.PullRequest.Update(connection.Owner, connection.Repo, removalPullRequestResult.Number, closeRequest);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR update request for removing definition {slug} failed: " + ex.Message);
                Logger.Log("PR update request for removing definition failed", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "PullRequestNumber", removalPullRequestResult.Number, "BranchName", BranchName);
                return false;
            }

            // Delete the slug branch
            try
            {
                // The branch is deleted through a raw REST DELETE on its ref.
                string apiUrl = $"{Helper.GitHubApiBaseUrl}/repos/{connection.Owner}/{connection.Repo}/git/refs/heads/{branchName}";

                var httpClientFactory = Helper.ServiceProvider.GetService<IHttpClientFactory>();
                using (var client = httpClientFactory.CreateClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "DefinitionLibrary");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", AccessToken);

                    var response = await client.DeleteAsync(apiUrl);
                    // A non-success status is only logged. The method still records the branch as
                    // deleted and returns true.
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log("Error in deleting branch using the GitHub API", "RepoName", connection.Repo, "Owner", connection.Owner, "slug", slug);
                    }
                }
                Logs.Add($"Branch {branchName} deleted successfully.");
            }
            catch (Exception ex)
            {
                Logs.Add($"Failed to delete branch {branchName}: {ex.Message}");
                Logger.Log("\"Failed to delete branch", ex, "RepoName", connection.Repo, "Owner", connection.Owner, "BranchName", branchName);
                return false;
            }
            return true;
        }

        private NewBlob CreateNewBlob(string c, Octokit.EncodingType et)
        {
            return new NewBlob { Content = c, Encoding = et };
        }
        /// <summary>
        /// Mode 100644 marks the entry as a regular, non-executable file.
        /// </summary>
        private NewTreeItem CreateNewTreeItem(string p, string sha)
        {
            return new NewTreeItem { Path = p, Mode = "100644", Type = TreeType.Blob, Sha = sha };
        }
        /// <summary>
        /// Bundles a repository path, its content and how that content is encoded, for Publish's
        /// blob loop.
        /// </summary>
        private Tuple<string, string, EncodingType> CreateFileData(string p, string c, EncodingType et)
        {
            return new Tuple<string, string, EncodingType>(p, c, et);
        }
        /// <summary>
        /// Records an authentication message and forwards it to the UI callback, if one is set.
        /// </summary>
        private void AuthLog(string l)
        {
            AuthLogs.Add(l);
            AuthLogCallback?.Invoke(l);
        }
        private void Log(string l)
        {
            Logs.Add(l);
            LogCallback?.Invoke(l);
        }
        /// <summary>
        /// Reverses the save in GetAndSaveNewTokenToFile. ProtectedData.Unprotect throws a
        /// CryptographicException when the file was written by another user or is corrupt;
        /// GetAndTestSavedToken catches it.
        /// </summary>
        private string ReadEncryptedToken()
        {
            // Read the encrypted bytes from the file
            byte[] encryptedBytes = File.ReadAllBytes(TokenFilePath);

            // Decrypt the bytes with DPAPI
            byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);

            // Convert the decrypted bytes to a string
            string originalString = Encoding.UTF8.GetString(decryptedBytes);

            return originalString;
        }

        /// <summary>
        /// Returns null on any failure, for example an unknown login.
        /// </summary>
        private async Task<UserInfo> GetUser(string login)
        {
            try
            {
                var user = await Client.User.Get(login);
                return new UserInfo()
                {
                    Login = login,
                    Name = user.Name,
                    Email = user.Email,
                };
            }
            catch (Exception ex)
            {
                Logger.Log("Unable to fetch user info", ex);
                return null;
            }
        }

        /// <summary>
        /// Sets a new maintainer on the slug branch. It commits a rewritten metadata file on top of
        /// the branch head, then merges and closes a pull request into BranchName. The commit
        /// message contains "maintainer", which is how GetMetaDataHistory recognises it as a
        /// hand-over rather than a new version.
        /// </summary>
        public async Task<bool> UpdateMaintainer(int connectionIndex, string slug, string newMaintainerLogin)
        {
            Logs.Clear();
            if (connectionIndex >= Connections.Count) return false;
            var connection = Connections[connectionIndex];

            var metaData = (await GetMetaData(slug, null, connectionIndex)).Item1;
            // Both names refer to the same MetaData object; the maintainer is set on it directly.
            var newMetaData = metaData;
            newMetaData.Maintainer = newMaintainerLogin;

            // Tree item for the metadata file
            string treeItemMetaData = $"metadata/{slug}.metadata.txt";
            string fileContentsMetaData = SerialiseMetaData(newMetaData);

            // The slug branch name is given as the base tree, so the slug branch's files stay and
            // only the metadata file is replaced.
            var newTree = new NewTree { BaseTree = slug };
            var newBlobMetaData = CreateNewBlob(fileContentsMetaData, EncodingType.Utf8);

            var blobRefMetaData = await Client.Git.Blob.Create(connection.Owner, connection.Repo, newBlobMetaData);
            newTree.Tree.Add(CreateNewTreeItem(treeItemMetaData, blobRefMetaData.Sha));

            var treeResponse = await Client.Git.Tree.Create(connection.Owner, connection.Repo, newTree);

            var prepareBranchTask = await GetBranchFromRepo(connectionIndex, slug, false);
            string baseCommitSha = prepareBranchTask.Commit.Sha;
            var commitMessage = new NewCommit($"Updating maintainer of {slug} to {newMaintainerLogin}", treeResponse.Sha, baseCommitSha);
            var commit = await Client.Git.Commit.Create(connection.Owner, connection.Repo, commitMessage);

            // Update the pr branch reference to the new commit
            await Client.Git.Reference.Update(connection.Owner, connection.Repo, $"refs/heads/{newMetaData.Slug}", new ReferenceUpdate(commit.Sha));

            // Create a pull request
            var pullRequestForAutomation = new NewPullRequest("Automated PR for updating a maintainer by the DefinitionLibrary plug-in", newMetaData.Slug, BranchName);
            var pullRequest = await Client.PullRequest.Create(connection.Owner, connection.Repo, pullRequestForAutomation);

            // Merge using merge commit
            var mergeRequest = new MergePullRequest { CommitTitle = $"Updated maintainer for {slug} merged into {BranchName}", MergeMethod = PullRequestMergeMethod.Merge };
            try
            {
                await Client.PullRequest.Merge(connection.Owner, connection.Repo, pullRequest.Number, mergeRequest);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR merge request for updating maintainer for {newMetaData.Slug} : " + ex.Message);
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "pullRequest.Number", pullRequest.Number, "newMetaData.Version", newMetaData.Version, "newMetaData.Slug", newMetaData.Slug, "BranchName", BranchName);
            }

            // Close the pull request
            var close = new PullRequestUpdate { State = ItemState.Closed };
            try
            {
                await Client.PullRequest.Update(connection.Owner, connection.Repo, pullRequest.Number, close);
            }
            catch (Exception ex)
            {
                Logs.Add($"PR update request for maintainer of {slug} : " + ex.Message);
                Logger.Log(ex, "RepoName", connection.Repo, "Owner", connection.Owner, "pullRequest.Number", pullRequest.Number, "newMetaData.Version", newMetaData.Version, "newMetaData.Slug", newMetaData.Slug, "BranchName", BranchName);
            }
            return true;
        }

        /// <summary>
        /// Runs fn concurrently for each selected connection and joins the non-null lists. A null
        /// subset selects every connection, an empty subset selects none, and Contains matches
        /// against the items held in Connections.
        /// </summary>
        private async Task<List<T>> GetListAcrossConnections<T>(Func<ConnectionItemForRemoteContext, int, Task<List<T>>> fn, List<ConnectionItem> connectionSubset = null)
        {
            var allValues = new List<T>();
            if (Connections == null || !Connections.Any()) return allValues;

            var repoTasks = new List<Task<List<T>>>();
            foreach (int index in Connections.Keys)
            {
                var conn = Connections[index];
                if (connectionSubset == null || (connectionSubset.Any() && connectionSubset.Contains(conn)))
                {
                    repoTasks.Add(fn(conn, index));
                }
            }
            await Task.WhenAll(repoTasks);
            foreach (var result in repoTasks.Where(t => t.Result != null))
            {
                allValues.AddRange(result.Result);
            }
            return allValues;
        }
        /// <summary>
        /// Runs fnTask for every connection and keeps the non-null results, keyed by task position.
        /// Value-type results such as bool are never null, so every connection gets an entry.
        /// </summary>
        private async Task<Dictionary<int, T>> GetItemWithIndexAcrossConnections<T>(Func<ConnectionItemForRemoteContext, int, Task<T>> fnTask)
        {
            var retDict = new Dictionary<int, T>();
            if (Connections == null || !Connections.Any()) return retDict;

            var repoTasks = new List<Task<T>>();
            foreach (int index in Connections.Keys)
            {
                var conn = Connections[index];
                if (conn == null)
                {
                    repoTasks.Add(null);
                    continue;
                }

                repoTasks.Add(fnTask(conn, index));
            }
            await Task.WhenAll(repoTasks);
            for (int i = 0; i < repoTasks.Count; i++)
            {
                if (repoTasks[i].Result != null)
                {
                    retDict.Add(i, repoTasks[i].Result);
                }
            }
            return retDict;
        }
        /// <summary>
        /// Waits for every selected call to finish, then returns the first non-null result in
        /// connection order, not the first to complete. Returns default(T) when all are null or
        /// there are no connections.
        /// </summary>
        private async Task<T> GetFirstItemAcrossConnections<T>(Func<ConnectionItemForRemoteContext, int, Task<T>> fn, List<ConnectionItem> connectionSubset = null)
        {
            if (Connections == null || !Connections.Any()) return default(T);

            var repoTasks = new List<Task<T>>();
            foreach (int index in Connections.Keys)
            {
                var conn = Connections[index];
                if (connectionSubset == null || (connectionSubset.Any() && connectionSubset.Contains(conn)))
                {
                    repoTasks.Add(fn(conn, index));
                }
            }
            await Task.WhenAll(repoTasks);
            var myTasks = repoTasks.Where(rt => rt.Result != null);
            return myTasks != null && myTasks.Any() ? myTasks.FirstOrDefault().Result : default(T);
        }
        /// <summary>
        /// Keys are positions in the filtered task list, which equal connection keys only when no
        /// subset is given. A list is kept only if it has at least one non-null item, and the
        /// stored list still contains any nulls.
        /// </summary>
        private async Task<Dictionary<int, List<T>>> GetListByIndexAcrossConnections<T>(Func<ConnectionItemForRemoteContext, int, Task<List<T>>> fn, List<ConnectionItem> connectionSubset = null)
        {
            var retDict = new Dictionary<int, List<T>>();
            if (Connections == null || !Connections.Any()) return retDict;

            var repoTasks = new List<Task<List<T>>>();
            foreach (int index in Connections.Keys)
            {
                var conn = Connections[index];
                if (connectionSubset == null || (connectionSubset.Any() && connectionSubset.Contains(conn)))
                {
                    repoTasks.Add(fn(conn, index));
                }
            }
            await Task.WhenAll(repoTasks);
            for (int i = 0; i < repoTasks.Count; i++)
            {
                if ((repoTasks[i].Result != null) && (repoTasks[i].Result.Any()))
                {
                    var vals = repoTasks[i].Result.Where(l => l != null);
                    var valsList = vals?.ToList();
                    if (valsList != null && valsList.Any())
                    {
                        retDict.Add(i, repoTasks[i].Result);
                    }
                }
            }
            return retDict;
        }
        /// <summary>
        /// Merges the per-connection dictionaries by key, taking the union of the HashSets for keys
        /// found in more than one connection.
        /// </summary>
        private async Task<Dictionary<U, HashSet<V>>> GetDictionaryWithHashSetValuesAcrossConnections<U, V>(Func<ConnectionItemForRemoteContext, int, Task<Dictionary<U, HashSet<V>>>> fn)
        {
            var allDict = new Dictionary<U, HashSet<V>>();
            if (Connections == null || !Connections.Any()) return allDict;

            var repoTasks = new List<Task<Dictionary<U, HashSet<V>>>>();
            foreach (int index in Connections.Keys)
            {
                var conn = Connections[index];
                repoTasks.Add(fn(conn, index));
            }
            await Task.WhenAll(repoTasks);
            foreach (var result in repoTasks.Where(t => t.Result != null))
            {
                foreach (var key in result.Result.Keys)
                {
                    if (!allDict.ContainsKey(key))
                    {
                        allDict.Add(key, new HashSet<V>());
                    }
                    foreach (var val in result.Result[key])
                    {
                        allDict[key].Add(val);
                    }
                }
            }
            return allDict;
        }
        /// <summary>
        /// Only an explicit Public maps to Public. Private, Internal and a missing value all map to
        /// Private.
        /// </summary>
        private RepoAccessType RepositoryVisibilityToRepoAccessType(RepositoryVisibility? v)
        {
            // Assuming that anything non-public is blocked from unauthorised access
            if (v == null || v != RepositoryVisibility.Public) return RepoAccessType.Private;
            return RepoAccessType.Public;
        }
        public static MetaData DeserialiseMetaData(string text, string repoOwner, string repoName, string slug, string author, IFileLogger logger = null)
        {
            MetaData retVal = null;
            try
            {
                retVal = new MetaData(slug, author, repoOwner, repoName);
                // Lines are split only on CRLF, so text with bare LF line endings arrives as one
                // line, and its version field then fails to parse.
                var lines = text?.Split("\r\n")?.Select(l => l.Trim())?.ToArray();
                if (lines == null || lines.Length == 0)
                {
                    return null;
                }

                // "MyDef, 3" gives Name "MyDef" and Version 3. "a,b,3" fails, because the second
                // field "b" is not a number.
                var v1Split = lines[0].Split(',').Select(v => v.Trim()).ToArray(); // Version check
                if (!int.TryParse(v1Split[1], out var nameVersion))
                {
                    return null;
                }
                retVal.Name = v1Split[0];
                retVal.Version = nameVersion;
                if (lines.Length == 1) return retVal;

                // "True,False" sets Clusterable true and Hopable false. A value that does not
                // parse leaves that property at its default.
                var tfSplit = lines[1].Split(',').Select(v => v.Trim()).ToArray();
                if (bool.TryParse(tfSplit[0], out bool _clusterable))
                {
                    retVal.Clusterable = _clusterable;
                }

                if ((tfSplit.Length > 1) && bool.TryParse(tfSplit[1], out bool _hopable))
                {
                    retVal.Hopable = _hopable;
                }
                if (lines.Length == 2) return retVal; // Note that remaining lines will be processed below.
                int startLine = 2;
                // The third line is the maintainer unless it is a two-character section header
                // ending in ":" (such as "N:") or the "-" delimiter. For example, "alice" is taken
                // as maintainer, but "T:" starts the sections.
                if (((lines[2].Length == 2 && !lines[2].EndsWith(":")) || lines[2].Length != 2) && lines[2] != MetaDataSectionDelimiter)
                {
                    retVal.Maintainer = lines[2].Trim();
                    startLine++;
                }
                if (lines.Length == startLine)
                    return retVal;

                // A leading "-" marks the older layout, which gets null repo defaults. Anything
                // else is the section-letter layout, where missing owner and repo values default
                // to this file's repository.
                if (lines[startLine] == MetaDataSectionDelimiter)
                {
                    // Version 1
                    DeserialiseMetaData_v1(retVal, lines.Skip(startLine), null, null);
                }
                else
                {
                    DeserialiseMetaData_v2(retVal, lines.Skip(startLine), repoOwner, repoName);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Log("Error in deserialising meta data", ex, "text", text, "repoOwner", repoOwner, "repoName", repoName, "author", author);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Older layout. Sections follow the first, second and third "-" lines and hold nested
        /// items, lineage and tags. Example: ["-", "a,A,1", "-", "-", "t1", "t2"] has delimiters at
        /// 0, 2 and 3, giving nested "a,A,1", an empty lineage and tags t1 and t2.
        /// </summary>
        public static void DeserialiseMetaData_v1(MetaData metaData, IEnumerable<string> linesArg, string repoOwnerDefault, string repoNameDefault)
        {
            var lines = linesArg.ToArray();

            List<int> delineatorIndices = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Eq(MetaDataSectionDelimiter))
                {
                    delineatorIndices.Add(i);
                }
            }

            // Determine the start and end of the nested items section

            if (((delineatorIndices?.Count ?? 0) > 0) && ((lines.Length > (delineatorIndices[0] + 1))))
            {
                int nestedStartIndex = delineatorIndices[0] + 1;
                // With only one delimiter, the nested section runs to the end of the text;
                // otherwise it ends just before the second delimiter.
                int nestedEndIndex = (delineatorIndices.Count == 1 ? (lines.Length - 1) : (delineatorIndices[1] - 1));
                CommonDeserialiseNested(metaData, lines, nestedStartIndex, nestedEndIndex, repoOwnerDefault, repoNameDefault);
            }

            if (((delineatorIndices?.Count ?? 0) > 1) && ((lines.Length > (delineatorIndices[1] + 1))))
            {
                int lineageStartIndex = delineatorIndices[1] + 1; // The item after the delineator
                int lineageEndIndex = (delineatorIndices.Count == 2 ? (lines.Length - 1) : (delineatorIndices[2] - 1));
                CommonDeserialiseLineage(metaData, lines, lineageStartIndex, lineageEndIndex, repoOwnerDefault, repoNameDefault);
            }

            // Retrieve tags
            if (((delineatorIndices?.Count ?? 0) > 2) && (lines.Length > (delineatorIndices[2] + 1)))
            {
                // Takes every line after the third delimiter: lines.Length - 1 - index is exactly
                // that count.
                metaData.Tags = lines.Skip(delineatorIndices[2] + 1)
                    .Take(lines.Length - 1 - delineatorIndices[2])
                    .ToList();
            }
        }
        /// <summary>
        /// Section-letter layout: a two-character line "X:" opens a section. Each section's end
        /// index is the next header's own index, so that header falls inside the range. N, L and P
        /// skip or stop at it, but T would take it as a tag, which is why SerialiseMetaData writes
        /// T last.
        /// </summary>
        public static void DeserialiseMetaData_v2(MetaData metaData, IEnumerable<string> linesArg, string repoOwnerDefault, string repoNameDefault)
        {
            var lines = linesArg.ToArray();
            var sectionIdentifierIndices = new List<int>();
            var sectionIdentifiers = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 2 && lines[i][1] == ':')
                {
                    sectionIdentifierIndices.Add(i);
                    sectionIdentifiers.Add(lines[i][0].ToString());
                }
            }
            // Example: ["C:", "Nick", "N:", "a,A,1", "T:", "x"] has headers at 0, 2 and 4, starts
            // at 1, 3 and 5, and ends at 2, 4 and 5. C reads "Nick", N parses "a,A,1" and stops at
            // "T:", and T yields ["x"].
            var actualSectionIndices = sectionIdentifierIndices.Select(i => i + 1).ToList();
            var actualSectionEndIndices = actualSectionIndices.Skip(1).Select(i => i - 1).ToList();
            actualSectionEndIndices.Add(lines.Length - 1);

            for (int i = 0; i < sectionIdentifierIndices.Count; i++)
            {
                if (sectionIdentifiers[i] == "N")
                {
                    CommonDeserialiseNested(metaData, lines, actualSectionIndices[i], actualSectionEndIndices[i], repoOwnerDefault, repoNameDefault);
                }
                else if (sectionIdentifiers[i] == "L")
                {
                    CommonDeserialiseLineage(metaData, lines, actualSectionIndices[i], actualSectionEndIndices[i], repoOwnerDefault, repoNameDefault);
                }
                else if (sectionIdentifiers[i] == "T")
                {
                    metaData.Tags = lines.Skip(actualSectionIndices[i])
                        .Take(actualSectionEndIndices[i] - actualSectionIndices[i] + 1)
                        .ToList();
                }
                else if (sectionIdentifiers[i] == "C")
                {
                    // C holds a single line, the nickname; only the line right after the header is
                    // read.
                    metaData.NickName = lines[actualSectionIndices[i]]?.Trim();
                }
                else if (sectionIdentifiers[i] == "O")
                {
                    if (lines[actualSectionIndices[i]].Any())
                    {
                        var split = lines[actualSectionIndices[i]].Split(',');
                        // The O line is "slug,name,version[,owner[,repo]]", as ConstructSNVLine
                        // writes it. An empty or missing owner or repo falls back to the host
                        // repository; a non-numeric version drops the entry.
                        if (split.Length >= 3 && int.TryParse(split[2], out var ver))
                        {
                            string repoOwner = (split.Length >= 4 && !string.IsNullOrEmpty(split[3]) ? split[3] : repoOwnerDefault);
                            string repoName = (split.Length >= 5 && !string.IsNullOrEmpty(split[4]) ? split[4] : repoNameDefault);
                            metaData.OriginalHost = new SlugNameVersion(split[1], split[0], ver, repoOwner, repoName);
                        }
                    }
                }
                else if (sectionIdentifiers[i] == "P")
                {
                    if (metaData.Plugins == null) metaData.Plugins = new List<NameVersion>();
                    // Each P line must have exactly two comma-separated fields, name and version;
                    // other lines are skipped.
                    for (int j = actualSectionIndices[i]; j <= actualSectionEndIndices[i]; j++)
                    {
                        string[] split = lines[j].Split(',');
                        if (split.Length == 2)
                        {
                            metaData.Plugins.Add(new NameVersion(split[0], split[1]));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Each line is "slug,name,version[,owner[,repo]]". Parsing stops at the first line with
        /// fewer than three fields or a non-numeric version, such as the next section's header. An
        /// empty owner falls back to the default, but a fifth field is taken as the repo name even
        /// when it is empty.
        /// </summary>
        private static void CommonDeserialiseNested(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex, string repoOwnerDefault, string repoNameDefault)
        {
            for (int j = startSectionIndex; j <= endSectionIndex; j++)
            {
                var splitNested = lines[j].Split(',');
                // Sanity check
                if (splitNested.Length < 3 || !int.TryParse(splitNested[2], out int _))
                {
                    break;
                }

                if (metaData.Nested == null) metaData.Nested = new List<SlugNameVersion>();
                string repoOwner = (splitNested.Length >= 4 && !string.IsNullOrEmpty(splitNested[3]) ? splitNested[3] : repoOwnerDefault);
                string repoName = (splitNested.Length >= 5 ? splitNested[4] : repoNameDefault);
                metaData.Nested.Add(new SlugNameVersion(splitNested[1], splitNested[0], int.Parse(splitNested[2]), repoOwner, repoName));
            }
        }
        /// <summary>
        /// Same line format as the nested section. Here both an empty owner and an empty repo fall
        /// back to the defaults.
        /// </summary>
        private static void CommonDeserialiseLineage(MetaData metaData, string[] lines, int startSectionIndex, int endSectionIndex, string repoOwnerDefault, string repoNameDefault)
        {
            for (int j = startSectionIndex; j <= endSectionIndex; j++)
            {
                var splitLineage = lines[j].Split(',');
                // Sanity check
                if (splitLineage.Length < 3 || !int.TryParse(splitLineage[2], out int _))
                {
                    break;
                }

                if (metaData.Lineage == null) metaData.Lineage = new List<SlugNameVersion>();
                string repoOwner = (splitLineage.Length >= 4 && !string.IsNullOrEmpty(splitLineage[3])) ? splitLineage[3] : repoOwnerDefault;
                string repoName = (splitLineage.Length >= 5 && !string.IsNullOrEmpty(splitLineage[4])) ? splitLineage[4] : repoNameDefault;
                metaData.Lineage.Add(new SlugNameVersion(splitLineage[1], splitLineage[0], int.Parse(splitLineage[2]), repoOwner, repoName));
            }
        }

        /// <summary>
        /// Writes the older layout: name and version, clusterable and an optional maintainer, then
        /// always three "-" delimiters before nested, lineage and tags. References have no owner or
        /// repo fields, and Hopable is not written.
        /// </summary>
        public static string SerialiseMetaData_old(MetaData metaData)
        {
            bool hasNested = (metaData.Nested?.Count ?? 0) > 0;
            bool hasLineage = (metaData.Lineage?.Count ?? 0) > 0;
            bool hasTags = (metaData.Tags?.Count ?? 0) > 0;
            var lines = new List<string>() {
                    $"{metaData.Name},{metaData.Version}", // Version check
                    $"{metaData.Clusterable}"
                };
            if (!string.IsNullOrEmpty(metaData.Maintainer))
            {
                lines.Add($"{metaData.Maintainer}");
            }
            lines.Add(MetaDataSectionDelimiter); // Beginning delineator
            if (hasNested)
            {
                metaData.Nested.ForEach(snv => { lines.Add($"{snv.Slug},{snv.Name},{snv.Version}"); });
            }
            lines.Add(MetaDataSectionDelimiter); // Delineator
            if (hasLineage)
            {
                metaData.Lineage.ForEach(snv => { lines.Add($"{snv.Slug},{snv.Name},{snv.Version}"); });
            }
            lines.Add(MetaDataSectionDelimiter); // Delineator
            if (hasTags)
            {
                lines.AddRange(metaData.Tags);
            }
            return string.Join("\r\n", lines);
        }
        /// <summary>
        /// Writes the section-letter layout: name and version, clusterable and hopable, then an
        /// optional maintainer and only the non-empty sections. Tags come last because the reader's
        /// tags range would otherwise run into the next header. Example: "Def,2", "True,False",
        /// "alice", "N:", "a,A,1", "T:", "x".
        /// </summary>
        public static string SerialiseMetaData(MetaData metaData)
        {
            bool hasNested = (metaData.Nested?.Count ?? 0) > 0;
            bool hasLineage = (metaData.Lineage?.Count ?? 0) > 0;
            bool hasTags = (metaData.Tags?.Count ?? 0) > 0;
            bool hasPlugins = (metaData.Plugins?.Count ?? 0) > 0;

            var lines = new List<string>()
            {
                $"{metaData.Name},{metaData.Version}", // Version check
                $"{metaData.Clusterable},{metaData.Hopable}"
            };
            if (!string.IsNullOrEmpty(metaData.Maintainer))
            {
                lines.Add($"{metaData.Maintainer}");
            }
            if (!string.IsNullOrEmpty(metaData.NickName))
            {
                lines.Add("C:");
                lines.Add(metaData.NickName);
            }
            if (hasNested)
            {
                lines.Add("N:");
                metaData.Nested.ForEach(snv =>
                {
                    lines.Add(ConstructSNVLine(snv, metaData.RepoOwner, metaData.RepoName));
                });
            }
            if (hasLineage)
            {
                lines.Add("L:");
                metaData.Lineage.ForEach(snv =>
                {
                    lines.Add(ConstructSNVLine(snv, metaData.RepoOwner, metaData.RepoName));
                });
            }
            if (metaData.OriginalHost != null)
            {
                lines.Add("O:");
                lines.Add(ConstructSNVLine(metaData.OriginalHost, metaData.RepoOwner, metaData.RepoName));
            }
            if (hasPlugins)
            {
                lines.Add("P:");
                metaData.Plugins.ForEach(p => { lines.Add(p.Name + "," + p.Version); });
            }

            if (hasTags)
            {
                lines.Add($"T:");
                lines.AddRange(metaData.Tags);
            }
            return string.Join("\r\n", lines);
        }
        /// <summary>
        /// Writes "slug,name,version" and adds owner and repo only where they differ from the host.
        /// For host alice/defs: bob/defs gives "s,n,1,bob"; alice/other gives "s,n,1,,other", and
        /// the empty owner field falls back to the host owner when read back.
        /// </summary>
        private static string ConstructSNVLine(SlugNameVersion snv, string hostRepoOwner, string hostRepoName)
        {
            string ret = $"{snv.Slug},{snv.Name},{snv.Version}";
            var item1Changed = ChooseStr(snv.RepoOwner, hostRepoOwner, out var result1);
            var item2Changed = ChooseStr(snv.RepoName, hostRepoName, out var result2);
            if (item1Changed || item2Changed)
            {
                ret += "," + result1;
            }
            if (item2Changed)
            {
                ret += "," + result2;
            }
            return ret;
        }

        /// <summary>
        /// True only when specified is non-empty and either no default exists or the two differ by
        /// Eq. result is set only in that case and is otherwise null.
        /// </summary>
        private static bool ChooseStr(string specified, string defaultStr, out string result)
        {
            result = null;
            // Following determines whether this SNV should be parsed with non-default values
            if ((!string.IsNullOrEmpty(specified) && string.IsNullOrEmpty(defaultStr)) ||
                (!string.IsNullOrEmpty(specified) && !string.IsNullOrEmpty(defaultStr) && !specified.Eq(defaultStr)))
            {
                result = specified;
                return true;
            }
            return false;
        }
    }
}
