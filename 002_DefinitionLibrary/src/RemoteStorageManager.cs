/*
 * Keeps a registry of authentication contexts, the storage locations each context owns and an
 * optional label per context, and fans work out across every location. Settings are loaded by
 * ReadSettings, which builds contexts and locations from connection groups, and written back by
 * ApplyAuthContextsAndLocationsToSettings, which turns contexts into groups again. Many public
 * methods address a location by an integer index: its position when locationsByContext is walked
 * key by key and each context's list in order. Metadata, definition contents, collaborator and
 * authoring queries return results keyed by that same index, so the dictionary must not change
 * between building an index and using it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary
{
    public class RemoteStorageManager : IRemoteStorageManager
    {
        public Action<string> LogCallback { get; set; }
        public List<string> Logs = new List<string>();
        /// <summary>
        /// Used with null-conditional calls throughout, so a null logger only silences logging.
        /// </summary>
        private readonly IFileLogger logger;
        /// <summary>
        /// Taken only by ReadSettings, so settings loads are serialised against each other but not
        /// against the other methods, which read and write the same collections.
        /// </summary>
        private object cacheLock = new object();

        /// <summary>
        /// Ordered list of known contexts; it can hold contexts that own no locations, such as
        /// those read from groups without URLs.
        /// </summary>
        private List<IAuthenticationContext> authContexts = new List<IAuthenticationContext>();

        /// <summary>
        /// Handed to every Graph and GitHub context built by CreateAuthenticationContext. Callers
        /// can replace it because it is a public field, but only contexts created afterwards
        /// receive the new delegate.
        /// </summary>
        public Func<IAuthenticationContext, List<string>> GetUsedLoginsFn;

        public List<IAuthenticationContext> AuthenticationContexts 
        {
            get
            {
                return authContexts;
            }
        }

        /// <summary>
        /// Builds a new list on every read and sorts it by Label, so its order is not the flat
        /// index order used by GetLocationByIndex and the other index-based methods.
        /// </summary>
        public List<IRemoteStorageLocation> Locations
        {
            get
            {
                return locationsByContext.Values.SelectMany(v => v).OrderBy(v => v.Label).ToList();
            }
        }

        /// <summary>
        /// Enumerating this map, key by key and then through each list, defines the flat location
        /// index that the index-based methods share.
        /// </summary>
        private Dictionary<IAuthenticationContext, List<IRemoteStorageLocation>> locationsByContext = new Dictionary<IAuthenticationContext, List<IRemoteStorageLocation>>();
        /// <summary>
        /// At most one label per context; ApplyAuthContextsAndLocationsToSettings copies it into
        /// the group it creates.
        /// </summary>
        private Dictionary<IAuthenticationContext, string> labelsByContext = new Dictionary<IAuthenticationContext, string>();


        public RemoteStorageManager(IFileLogger logger, string pluginVersion)
        {
            this.logger = logger;
            // Lists the logins already used by other contexts that share this context's client id.
            // For example, if A, B and C share a client id, B has login "user1" and C has no
            // UserInfo, calling it for A returns ["user1"]. It returns null rather than an empty
            // list when no other context shares the id.
            this.GetUsedLoginsFn = auth =>
             {
                var clientId = auth.ClientId;
                var authsWithSameClientId = authContexts
                        ?.Where(ac => ac != null &&
                            ac != auth &&
                            ac.ClientId.Eq(clientId))
                        ?.ToList();

                if (authsWithSameClientId == null || !authsWithSameClientId.Any())
                {
                    return null;
                }

                var retVal = authsWithSameClientId
                    .Where(ac => ac.UserInfo != null)
                    .Select(ac => ac.UserInfo.Login)
                    .ToList();

                return retVal;
            };
        }

        /// <summary>
        /// Registers the context once, even when called repeatedly, and then upserts each location
        /// under it. The result is false when any Upsert reports false, but every location is still
        /// attempted.
        /// </summary>
        public bool Add(IAuthenticationContext context, params IRemoteStorageLocation[] locations)
        {
            bool retVal = true;
            if (!authContexts.Contains(context))
            {
                authContexts.Add(context);
            }

            foreach (var l in locations)
            {
                if (!locationsByContext.Upsert(context, l))
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false at once for an unknown context. Otherwise the context must have a location
        /// list, because the indexer below reads it directly, and the result is false if any given
        /// location was not in that list.
        /// </summary>
        public bool RemoveLocation(IAuthenticationContext context, params IRemoteStorageLocation[] locations)
        {
            if (!authContexts.Contains(context))
            {
                return false;
            }

            bool retVal = true;

            var authIndex = authContexts.IndexOf(context);

            foreach (var l in locations)
            {
                if (!locationsByContext[context].Remove(l))
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Drops the label, the locations and then the context itself, and reports false if any
        /// removal that was attempted failed. Every location after this context in the flat order
        /// moves to a lower index, so indices held by callers become stale.
        /// </summary>
        public bool RemoveAuthenticationContext(IAuthenticationContext context)
        {
            if (!authContexts.Contains(context))
            {
                return false;
            }

            bool retVal = true;

            if (labelsByContext.ContainsKey(context) &&
                !labelsByContext.Remove(context))
            {
                retVal = false;
            }

            if (locationsByContext.ContainsKey(context) &&
                !locationsByContext.Remove(context))
            {
                retVal = false;
            }

            if (!authContexts.Remove(context))
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Uses plain string equality on LocationId, not UrlComparer, so URLs differing only in a
        /// way UrlComparer ignores give -1 here. Example: if the first context has two locations
        /// and the second has one, that one gets index 2.
        /// </summary>
        public int GetLocationIndex(string url)
        {
            int idx = 0;
            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    if (location.LocationId == url)
                    {
                        return idx;
                    }
                    idx++;
                }
            }

            return -1;
        }

        /// <summary>
        /// Walks the same order as GetLocationIndex and returns null for a negative index or one
        /// past the last location.
        /// </summary>
        public IRemoteStorageLocation GetLocationByIndex(int locationIndex)
        {
            int idx = 0;
            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    if (idx == locationIndex)
                    {
                        return location;
                    }
                    idx++;
                }
            }
            return null;
        }

        /// <summary>
        /// The index must be in range, because a null location from GetLocationByIndex makes the
        /// LocationId access throw NullReferenceException.
        /// </summary>
        public string GetUrl(int locationIndex)
        {
            return GetLocationByIndex(locationIndex).LocationId;
        }

        public string GetLabel(IAuthenticationContext authenticationContext)
        {
            if (labelsByContext.ContainsKey(authenticationContext))
            {
                return labelsByContext[authenticationContext];
            }
            return null;
        }

        public void SetLabel(IAuthenticationContext context, string label) =>
            labelsByContext.Upsert(context, label);

        /// <summary>
        /// Rebuilds contexts, locations and labels from connection groups and returns true on every
        /// path. A group with no URLs but a ContextType becomes a bare context with an optional
        /// label. A group with URLs yields one context, created from the first URL whose type is
        /// recognised and reused for the group's later URLs.
        /// </summary>
        public bool ReadSettings(Settings settings)
        {
            var skipLocations = new HashSet<string>();
            var locationCount = 0;
            if (settings?.ConnectionGroups == null)
            {
                return true;
            }


            lock (cacheLock)
            {

                // Groups that are null, or that have neither URLs nor a context type, are skipped.
                foreach (var g in settings.ConnectionGroups.Where(g => g != null && ((g.Urls != null && g.Urls.Any()) || !string.IsNullOrEmpty(g.ContextType))))
                {
                    IAuthenticationContext authContext = null;
                    string contextType = null;
                    if (g.Urls == null || !g.Urls.Any())
                    {
                        // no URLs, create AuthenticationContext from group and skip it
                        if (!string.IsNullOrEmpty(g.ContextType))
                        {
                            contextType = g.ContextType;
                            authContext = CreateAuthenticationContext(
                                contextType,
                                g.ClientId,
                                g.TenantId,
                                g.Login);
                            if (authContext != null)
                            {

                                // Added without a Contains check. A new object is created for each
                                // such group, so reading the same settings twice adds a second
                                // context for each bare group.
                                authContexts.Add(authContext);
                                if (!string.IsNullOrEmpty(g.Label))
                                {
                                    if (labelsByContext == null)
                                    {
                                        labelsByContext = new Dictionary<IAuthenticationContext, string>();
                                    }

                                    labelsByContext.Upsert(authContext, g.Label);
                                }
                            }
                        }
                    }
                    else
                    {
                        // authContext and contextType are declared per group, so after the first
                        // URL sets them, later URLs in the same group share the same context.
                        foreach (var sUrl in g.Urls)
                        {
                            IRemoteStorageLocation loc = null;
                            if (sUrl.IsUrl())
                            {
                                // A web URL is only used when the group has a ClientId; otherwise
                                // that URL is skipped.
                                if (string.IsNullOrEmpty(g.ClientId))
                                {
                                    continue;
                                }
                                var isSPUrl = sUrl.IsSharePointUrl();
                                var isODUrl = sUrl.IsOneDriveUrl(out bool isODP, out bool isODB);
                                var isGHUrl = sUrl.IsGitHubRepoUrl();

                                // GitHub is tested before SharePoint and OneDrive. A web URL
                                // matching none of them leaves contextType as it was, which is
                                // null for the first URL.
                                if (isGHUrl)
                                {
                                    contextType = GitHubAuthenticationContext.ContextType;
                                }
                                else if (isSPUrl ||
                                    isODUrl)
                                {
                                    contextType = MicrosoftGraphAuthenticationContextMultiTenantPersonal.ContextType;
                                }
                            }
                            else if (sUrl.IsLocalOrNetworkPath())
                            {
                                contextType = FileSystemAuthenticationContext.ContextType;

                                // A file path creates its context directly here, so the creation
                                // step below is only reached for web URLs.
                                if (authContext == null)
                                {
                                    authContext = new FileSystemAuthenticationContext(logger);
                                }
                            }


                            // If contextType is still null or unknown, CreateAuthenticationContext
                            // returns null and the URL is ignored without being counted.
                            if (authContext == null)
                            {
                                // authContext should be null, to be created now
                                authContext = CreateAuthenticationContext(
                                    contextType,
                                    g.ClientId,
                                    g.TenantId,
                                    g.Login);
                            }
                            else if (!authContext.AuthenticationContextType.Eq(contextType))
                            {
                                // some sort of mess
                                logger?.Log($"Invalid URL found in an apparent {contextType} connection group", new object[] { "URL", sUrl });
                                continue;
                            }

                            if (authContext != null)
                            {
                                if (!authContexts.Contains(authContext))
                                {
                                    authContexts.Add(authContext);
                                }
                                // The URL from settings is passed as already resolved.
                                // CreateLocation may still return null when the URL kind and the
                                // context type do not pair up.
                                loc = CreateLocation(authContext, sUrl, true);

                                if (loc != null)
                                {
                                    locationsByContext.Upsert(authContext, loc);
                                }

                                if (!string.IsNullOrEmpty(g.Label))
                                {
                                    // Every accepted URL re-applies the group label, so the
                                    // context ends up with that label.
                                    labelsByContext.Upsert(authContext, g.Label);
                                }

                                locationCount++;
                                skipLocations.Add(sUrl);
                            }
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Normalises client ids for comparison by trimming and removing hyphens, so " 12-ab "
        /// becomes "12ab".
        /// </summary>
        private static string FormatClientId(string s) => s?.Trim()?.Replace("-", "");
        /// <summary>
        /// Normalises logins for comparison by trimming and lower-casing, so " User1 " becomes
        /// "user1".
        /// </summary>
        private static string FormatLogin(string l) => l?.Trim()?.ToLower();

        /// <summary>
        /// Appends the URL to the group unless UrlComparer already finds an equal one there. It
        /// creates the list when it is null or empty, which avoids a duplicate scan on the first
        /// URL.
        /// </summary>
        private void UpsertSettingGroupUrls(ConnectionGroup g, string url)
        {
            if (g.Urls == null || !g.Urls.Any())
            {
                g.Urls = new List<string> { url };
                return;
            }

            bool found = false;
            foreach (var gUrl in g.Urls)
            {
                if (UrlComparer.AreUrlsEqual(gUrl, url))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                g.Urls.Add(url);
            }
        }

        /// <summary>
        /// Rewrites settings.ConnectionGroups from the current contexts, creating one group per
        /// distinct client id and login pair. Each group takes URLs from its context's locations,
        /// and its label and tenant come from the first context that created it. A second pass then
        /// marks groups without URLs with the context type, the form ReadSettings reads back as a
        /// bare context.
        /// </summary>
        public void ApplyAuthContextsAndLocationsToSettings(Settings settings)
        {
            if (settings == null)
            {
                settings = new Settings();
            }
            if (settings.ConnectionGroups != null)
            {
                // The list is emptied first, so the lookups below can only match groups created
                // earlier in this same loop, which is how contexts with the same identity merge
                // into one group.
                settings.ConnectionGroups.Clear();
            }

            var contextToGroupDict = new Dictionary<IAuthenticationContext, ConnectionGroup>();

            foreach (var ac in AuthenticationContexts)
            {
                ConnectionGroup group = null;
                if (string.IsNullOrEmpty(ac.ClientId))
                {
                    // no client id for auth context, so just get group without a client id for now
                    group = settings.ConnectionGroups?.FirstOrDefault(cg => string.IsNullOrEmpty(cg.ClientId));
                }
                else
                {
                    // we have a client id for the auth context
                    // look for a non-empty client id that matches
                    // AND a matching login
                    string clientIdToMatch = FormatClientId(ac.ClientId);
                    string loginToMatch = FormatLogin(ac.UserInfo?.Login);

                    // Both sides are normalised before comparing, so "12-AB" with login "User1"
                    // matches "12ab" with "user1". A context whose UserInfo is null matches a
                    // group whose Login is null.
                    group = (settings.ConnectionGroups != null &&
                        settings.ConnectionGroups.Any()) ?
                        settings.ConnectionGroups.Where(g => !string.IsNullOrEmpty(g.ClientId))?.FirstOrDefault(g =>
                        FormatClientId(g.ClientId).Eq(clientIdToMatch) &&
                        FormatLogin(g.Login).Eq(loginToMatch)) :
                        null;
                }


                if (group == null)
                {
                    var newGroup = new ConnectionGroup
                    {
                        ClientId = ac.ClientId,
                        Login = ac.UserInfo?.Login,
                    };

                    // Only single-tenant Graph contexts carry a TenantId into the group.
                    if (ac is IMicrosoftGraphAuthenticationContextSingleTenant gacst)
                    {
                        newGroup.TenantId = gacst.TenantId;
                    }

                    if (locationsByContext.ContainsKey(ac) &&
                        locationsByContext[ac] != null &&
                        locationsByContext[ac].Any())
                    {
                        if (newGroup.Urls == null)
                            newGroup.Urls = new List<string>();

                        foreach (var sUrl in locationsByContext[ac])
                        {
                            UpsertSettingGroupUrls(newGroup, sUrl.LocationId);
                        }
                    }

                    if (labelsByContext.ContainsKey(ac))
                        newGroup.Label = labelsByContext[ac];

                    if (settings.ConnectionGroups == null)
                        settings.ConnectionGroups = new List<ConnectionGroup>();

                    settings.ConnectionGroups.Add(newGroup);
                    // Only groups created here are recorded, so the ContextType pass below never
                    // touches a group that another context merged into.
                    contextToGroupDict.Add(ac, newGroup);
                }
                else
                {
                    // We have a matching group, so update the Urls
                    if (locationsByContext.ContainsKey(ac))
                    {
                        // For a merged context, only URLs are added; its label and tenant are not
                        // written.
                        foreach (var loc in locationsByContext[ac])
                        {
                            UpsertSettingGroupUrls(group, loc.LocationId);
                        }
                    }
                }
            }

            // now go through all of the auth contexts and see if any have urls.
            // if so, set the context type to null
            // else, set the context type to the auth context's type
            foreach (var key in contextToGroupDict.Keys.Where(k => k != null))
            {
                bool hasUrls = contextToGroupDict[key].Urls != null && 
                    contextToGroupDict[key].Urls.Any();
                // A group with URLs gets a null ContextType, because ReadSettings derives the type
                // from each URL; a group without URLs keeps the context's type so it can be
                // rebuilt.
                contextToGroupDict[key].ContextType = hasUrls ? 
                    null : 
                    key.AuthenticationContextType;
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, so changes made by the caller alter
        /// this manager's state. An unknown context gets a new empty list that is not stored.
        /// </summary>
        public List<IRemoteStorageLocation> GetRemoteStorageLocations(IAuthenticationContext context)
        {
            if (locationsByContext == null ||
                !locationsByContext.ContainsKey(context))
            {
                return new List<IRemoteStorageLocation>();
            }

            return locationsByContext[context];
        }

        /// <summary>
        /// Drops the timing parts of the parallel result and keeps only the metadata paired with
        /// each location's flat index.
        /// </summary>
        public async Task<List<Tuple<MetaData, int>>> GetMetaData()
        {
            var tuple = await GetMetaData_Parallel();
            return tuple?.Item1;
        }


        /// <summary>
        /// Runs the serial and parallel loaders alternately four times, collecting per-location and
        /// overall milliseconds for each run, and returns the metadata of the last serial run.
        /// </summary>
        public async Task<List<Tuple<MetaData, int>>> GetMetaData_testing()
        {

            var parallels = new List<Tuple<ConcurrentDictionary<string, int>, int>>();
            var serials = new List<Tuple<ConcurrentDictionary<string, int>, int>>();
            List<Tuple<MetaData, int>> rs = null;
            for (int i = 0; i < 4; i++)
            {

                var ts = await GetMetaData_Serial();
                serials.Add(new Tuple<ConcurrentDictionary<string, int>, int>(ts.Item2, ts.Item3));

                var t1 = await GetMetaData_Parallel();
                parallels.Add(new Tuple<ConcurrentDictionary<string, int>, int>(t1.Item2, t1.Item3));
                var t2 = await GetMetaData_Parallel();
                parallels.Add(new Tuple<ConcurrentDictionary<string, int>, int>(t2.Item2, t2.Item3));

                var ts2 = await GetMetaData_Serial();
                serials.Add(new Tuple<ConcurrentDictionary<string, int>, int>(ts2.Item2, ts2.Item3));

                rs = ts2.Item1;

            }

            return rs;
        }

        /// <summary>
        /// Starts one Task.Run per location and awaits them all. The result is a tuple of the
        /// metadata paired with each location's flat index, milliseconds per LocationId, and the
        /// total milliseconds.
        /// </summary>
        private async Task<Tuple<List<Tuple<MetaData, int>>, ConcurrentDictionary<string, int>, int>> GetMetaData_Parallel()
        {
            var durations = new ConcurrentDictionary<string, int>();
            var overallStart = DateTime.Now;
            var locations = new List<IRemoteStorageLocation>();
            // The flattened list follows the same order as the index methods, and Task.WhenAll
            // returns results in task order, so results[i] belongs to locations[i] and to flat
            // index i.
            foreach (var context in locationsByContext.Keys)
            {
                locations.AddRange(locationsByContext[context]);
            }

            var tasks = new List<Task<List<MetaData>>>();
            foreach (var location in locations)
            {
                var t = Task.Run(async () =>
                {
                    var start = DateTime.Now;
                    var rs = await location.GetMetaData();
                    var d = DateTime.Now - start;
                    // TryAdd keeps the first duration if two locations share a LocationId.
                    durations.TryAdd(location.LocationId, (int)d.TotalMilliseconds);
                    return rs;
                });
                tasks.Add(t);
            }

            var retList = new List<Tuple<MetaData, int>>();
            // If any location's GetMetaData throws, the exception comes out of this await and no
            // partial list is returned.
            var results = await Task.WhenAll(tasks.ToArray());

            for (int i = 0; i < results.Length; i++)
            {
                // A null result from a location is logged with its id and contributes nothing, but
                // the indices of the other locations do not shift.
                if (results[i] == null)
                {
                    logger?.Log("Null results for GetMetaData",
                        new object[] { "LocationId", locations[i].LocationId });
                    continue;
                }

                foreach (var metaData in results[i])
                {
                    retList.Add(new Tuple<MetaData, int>(metaData, i));
                }
            }

            return new Tuple<List<Tuple<MetaData, int>>, ConcurrentDictionary<string, int>, int>(
                retList,
                durations,
                (int)((DateTime.Now - overallStart).TotalMilliseconds));

        }


        /// <summary>
        /// Returns the same shape as the parallel loader, but awaits each location before starting
        /// the next, so the total time is roughly the sum of the single times.
        /// </summary>
        private async Task<Tuple<List<Tuple<MetaData, int>>, ConcurrentDictionary<string, int>, int>> GetMetaData_Serial()
        {
            var durations = new ConcurrentDictionary<string, int>();
            var overallStart = DateTime.Now;

            var results = new List<List<MetaData>>();
            foreach (var context in locationsByContext.Keys)
            {

                foreach (var location in locationsByContext[context])
                {
                    var t = Task.Run(async () =>
                    {
                        var start = DateTime.Now;
                        var rs = await location.GetMetaData();
                        var d = DateTime.Now - start;
                        durations.TryAdd(location.LocationId, (int)d.TotalMilliseconds);
                        return rs;
                    });
                    // A result is stored for every location, null ones included, so a position in
                    // results equals the flat location index.
                    results.Add(await t);

                }
            }

            var retList = new List<Tuple<MetaData, int>>();

            for (int i = 0; i < results.Count; i++)
            {
                if (results[i] == null)
                {
                    // Null results are skipped here without being logged, unlike the parallel
                    // loader.
                    continue;
                }

                foreach (var metaData in results[i])
                {
                    retList.Add(new Tuple<MetaData, int>(metaData, i));
                }
            }

            return new Tuple<List<Tuple<MetaData, int>>, ConcurrentDictionary<string, int>, int>(
                retList,
                durations,
                (int)((DateTime.Now - overallStart).TotalMilliseconds));

        }

        /// <summary>
        /// Lists the flat indices of publishable locations. For example, if the locations in order
        /// are publishable, not publishable and publishable, the result is [0, 2].
        /// </summary>
        public List<int> GetPublishableIndices()
        {
            var retVal = new List<int>();
            var idx = 0;
            if (locationsByContext == null ||
                !locationsByContext.Keys.Any())
            {
                return retVal;
            }

            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    if (location.IsPublishable)
                    {
                        retVal.Add(idx);
                    }
                    idx++;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Starts a contents request at every location at once, building the task list in flat
        /// index order, and hands it to FindFirstNonNullResult to choose the result.
        /// </summary>
        public async Task<Tuple<byte[], int>> GetDefinitionContents(string slug, int version)
        {
            List<Task<byte[]>> tasks = new List<Task<byte[]>>();
            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    tasks.Add(location.GetDefinitionContents(slug, version, true));
                }
            }

            var result = await tasks.FindFirstNonNullResult();

            return result;
        }

        /// <summary>
        /// Queries every location concurrently and keys each location's collaborator list by its
        /// flat index. Task.WhenAll keeps task order, so the counter below matches that index. A
        /// null list is stored as is.
        /// </summary>
        public async Task<Dictionary<int, List<UserInfo>>> GetAllCurrentCollaboratorsInfo()
        {
            var retDict = new Dictionary<int, List<UserInfo>>();
            var tasks = new List<Task<List<UserInfo>>>();
            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    tasks.Add(location.GetAllCurrentCollaboratorsInfo());
                }
            }

            var taskResults = await Task.WhenAll(tasks.ToArray());
            var currIndexOffset = 0;
            foreach (var taskResult in taskResults)
            {
                retDict.Add(currIndexOffset, taskResult);
                currIndexOffset++;
            }

            return retDict;
        }

        /// <summary>
        /// Follows the same index scheme as the collaborator query, but filters each location's
        /// summaries so that null entries and entries without a Slug are dropped.
        /// </summary>
        public async Task<Dictionary<int, List<PRAuthorDateSummary>>> GetAllLatestAuthoringInfo()
        {
            // this assumes the integer id is just an incrementing 0-based index. This works but I feel a little dirty about it

            var retDict = new Dictionary<int, List<PRAuthorDateSummary>>();
            var tasks = new List<Task<List<PRAuthorDateSummary>>>();
            foreach (var context in locationsByContext.Keys)
            {
                foreach (var location in locationsByContext[context])
                {
                    tasks.Add(location.GetAllLatestAuthoringInfo());
                }
            }

            var taskResults = await Task.WhenAll(tasks.ToArray());
            var currIndexOffset = 0;
            foreach (var taskResult in taskResults)
            {
                var tr = taskResult.Where(s => s != null && !string.IsNullOrEmpty(s.Slug)).ToList();
                retDict.Add(currIndexOffset, tr);
                currIndexOffset++;
            }

            return retDict;
        }

        /// <summary>
        /// As with GetUrl, an out-of-range index gives a null location and the call throws
        /// NullReferenceException.
        /// </summary>
        public Task<string> GetPublicDefinitionUrl(int locationIndex, string slug, int version = 0) => GetLocationByIndex(locationIndex).GetPublicDefinitionUrl(slug, version);

        /// <summary>
        /// Sets the log callback on contexts that appear as keys of locationsByContext. A context
        /// present only in authContexts, such as a bare context read from settings, keeps its
        /// previous callback. Locations always returns a list, so the null check never returns
        /// early.
        /// </summary>
        public void SetAuthCallbacks(Action<string> fn)
        {
            if (Locations == null)
            {
                return;
            }
            foreach (var context in locationsByContext.Keys)
            {
                context.AuthLogCallback = fn;
            }
        }

        /// <summary>
        /// Picks the location type from the URL kind together with the context's interface, testing
        /// SharePoint, then OneDrive, then GitHub, and treating local or network paths as
        /// file-system locations. Returns null when no pairing fits, for example a GitHub URL with
        /// a Graph context. The casts require the concrete context types named, or an
        /// InvalidCastException is thrown.
        /// </summary>
        public IRemoteStorageLocation CreateLocation(IAuthenticationContext authContext, string url, bool urlIsResolvedAlready)
        {
            IRemoteStorageLocation rsl = null;
            if (url.IsUrl())
            {
                var isSPUrl = url.IsSharePointUrl();
                var isODUrl = url.IsOneDriveUrl(out bool isODP, out bool isODB);
                var isGHUrl = url.IsGitHubRepoUrl();

                if (isSPUrl && authContext is IMicrosoftGraphAuthenticationContext)
                {
                    rsl = new SharePointStorageLocation((MicrosoftGraphAuthenticationContextMultiTenantPersonal)authContext, url, urlIsResolvedAlready, logger, DefinitionLibraryInfo.PluginVersion);
                }
                else if (isODUrl && authContext is IMicrosoftGraphAuthenticationContext)
                {
                    // isODP reports a personal OneDrive URL; any other OneDrive URL gets the
                    // business location type.
                    if (isODP)
                    {
                        rsl = new OneDrivePersonalStorageLocation((MicrosoftGraphAuthenticationContextMultiTenantPersonal)authContext, url, urlIsResolvedAlready, logger, DefinitionLibraryInfo.PluginVersion);
                    }
                    else
                    {
                        rsl = new OneDriveBusinessStorageLocation((MicrosoftGraphAuthenticationContextMultiTenantPersonal)authContext, url, urlIsResolvedAlready, logger, DefinitionLibraryInfo.PluginVersion);
                    }
                }

                else if (isGHUrl && authContext is IGitHubAuthenticationContext)
                {
                    rsl = new GitHubStorageLocation((GitHubAuthenticationContext)authContext, url, logger);
                }
            }
            else if (url.IsLocalOrNetworkPath())
            {
                rsl = new FileSystemStorageLocation((FileSystemAuthenticationContext)authContext, url, logger, DefinitionLibraryInfo.PluginVersion);
            }

            return rsl;
        }

        /// <summary>
        /// Maps a context type string onto a new context object and returns null for a blank or
        /// unrecognised type. Graph and GitHub contexts receive GetUsedLoginsFn so they can see the
        /// logins other contexts with the same client id already use.
        /// </summary>
        public IAuthenticationContext CreateAuthenticationContext(string contextType, string clientId, string tenantId, string login)
        {
            if (string.IsNullOrWhiteSpace(contextType))
            {
                return null;
            }

            if (contextType.Eq(MicrosoftGraphAuthenticationContextMultiTenantPersonal.ContextType))
            {
                // The delegate reads the current process's main window handle each time it is
                // invoked, not once here.
                Func<IntPtr> wndFn = () => { return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; };

                return new MicrosoftGraphAuthenticationContextMultiTenantPersonal(
                    clientId,
                    logger,
                    GetUsedLoginsFn,
                    wndFn,
                    tenantId,
                    login);
            }
            else if (contextType.Eq(GitHubAuthenticationContext.ContextType))
            {
                return new GitHubAuthenticationContext(clientId, logger, GetUsedLoginsFn, login);
            }
            else if (contextType.Eq(FileSystemAuthenticationContext.ContextType))
            {
                return new FileSystemAuthenticationContext(logger);
            }

            return null;
        }

        /// <summary>
        /// Searches contexts in authContexts order and returns the first one owning a location
        /// whose LocationId matches by UrlComparer, or null when none does or when the url is
        /// empty.
        /// </summary>
        public IAuthenticationContext GetAuthenticationContextByUrl(string url)
        {
            if (AuthenticationContexts == null ||
                AuthenticationContexts.Count == 0 ||
                string.IsNullOrEmpty(url))
            {
                return null;
            }
            return AuthenticationContexts.FirstOrDefault(ac => 
            {
                var remoteStorageLocs = GetRemoteStorageLocations(ac);
                if (remoteStorageLocs == null)
                    return false;

                return remoteStorageLocs.Any(l => UrlComparer.AreUrlsEqual(l.LocationId, url));
            });
        }

        /// <summary>
        /// Uses the same search as GetAuthenticationContextByUrl but returns the matching location.
        /// Because it compares with UrlComparer, it can find a URL that GetLocationIndex, which
        /// uses exact equality, does not.
        /// </summary>
        public IRemoteStorageLocation GetLocationByUrl(string url)
        {
            if (AuthenticationContexts == null ||
                AuthenticationContexts.Count == 0 ||
                string.IsNullOrEmpty(url))
            {
                return null;
            }

            foreach (var context in AuthenticationContexts)
            {
                var rsls = GetRemoteStorageLocations(context);
                foreach (var rsl in rsls)
                {
                    if (UrlComparer.AreUrlsEqual(rsl.LocationId, url))
                    {
                        return rsl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks every location to save its caches, continuing past failures, and returns false if
        /// any one of them reported failure.
        /// </summary>
        public bool SaveChangedCachesToFile()
        {
            bool retVal = true;
            foreach (var loc in Locations)
            {
                if (!loc.SaveChangedCachesToFile())
                {
                    retVal = false;
                }
            }
            return retVal;
        }


    }
}
