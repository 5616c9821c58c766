/*
 * Treats one GitHub repository as a remote store of versioned definitions and code files, and
 * passes every network operation to a GitHub authentication context. The constructor parses the
 * owner and repo from the URL, and ResolveUrl parses them again; every other method passes them
 * through. GetConnectionInfoForCurrentUser fills in the access type, the organisation flag and the
 * publishable flag, which IsPublishablePublic, GetAllCurrentCollaboratorsInfo and Publish read, so
 * it needs to run before them. Metadata fetches fill a per-instance cache keyed by slug and then
 * version, and the versioned GetMetaData reads that cache before fetching the full history.
 * Collaborator names are cached by login in a static dictionary that every instance shares.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DefinitionLibrary.GitHub
{
    public class GitHubStorageLocation : IRemoteStorageLocation
    {
        /// <summary>
        /// Every remote call goes through this context, and Publish reads the current user's login
        /// from it to record as maintainer.
        /// </summary>
        private GitHubAuthenticationContext authContext;
        /// <summary>
        /// Set from Url in the constructor and again by ResolveUrl. It stays null when the URL is
        /// empty or cannot be parsed, and null is then passed on to every remote call.
        /// </summary>
        private string owner;
        private string repo;
        /// <summary>
        /// Public, static and mutable, so a change to it alters LocationType for every instance.
        /// </summary>
        public static string RemoteLocationType = "GitHub";

        public string LocationType { get { return RemoteLocationType; } }
        /// <summary>
        /// Falls back to an empty string so callers never get a null id, even before a URL is set.
        /// </summary>
        public string LocationId { get { return Url ?? ""; } }
        public string Label { get { return repo ?? ""; } }
        public string Owner { get { return owner; } }
        public bool RequiresAuth { get { return true; } }

        public IAuthenticationContext AuthContext { get { return authContext; } }
        public Action<string> LogCallback { get; set; }
        public string Url { get; set; }
        public string TenantId { get; set; }
        private IFileLogger logger { get; }

        public bool IsOrganisationOwnershipType { get; set; }
        public StorageAccessType StorageAccessType { get; set; }
        public bool IsPublishable { get; set; }

        /// <summary>
        /// The login argument is not read. The result is true only when the access type is Public
        /// and IsPublishable is set, and GetConnectionInfoForCurrentUser fills in both of these.
        /// </summary>
        public bool IsPublishablePublic(string login)
        {
            return (StorageAccessType==StorageAccessType.Public && IsPublishable);
        }

        /// <summary>
        /// Publish clears this at the start of each call.
        /// </summary>
        public List<string> Logs = new List<string>();
        public string Repo { get { return repo; } }

        /// <summary>
        /// Builds a github.com link to the slug's ".description.md" file in the repo's
        /// "documentation" folder on the "main" branch, whether or not that file exists.
        /// </summary>
        public string GetDescriptionViewInBrowserUrl(string slug)
        {
            return $"https://github.com/{owner}/{repo}/blob/main/documentation/{slug}.description.md";
        }

        //Note the nested ConcurrentDictionary is just for thread concurrency - the values should be single threaded, I think.
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, MetaData>> MetaData_HistoryByVersionBySlug = new ConcurrentDictionary<string, ConcurrentDictionary<int, MetaData>>();
        /// <summary>
        /// Static, so it is shared by every storage location and every repo. Entries are keyed by
        /// login alone and are never refreshed.
        /// </summary>
        public static ConcurrentDictionary<string, UserInfo> UserInfoByLogin = new ConcurrentDictionary<string, UserInfo>();

        /// <summary>
        /// An unparseable URL is not reported here. The owner and repo simply stay null, and only
        /// ResolveUrl reports the URL as invalid.
        /// </summary>
        public GitHubStorageLocation(GitHubAuthenticationContext authContext, string url, IFileLogger logger)
        {
            this.authContext = authContext;
            this.logger = logger;
            this.Url = url;
            if (!string.IsNullOrEmpty(Url))
            {
                var parsed = Helper.ParseRepoUrl(Url);
                if (parsed != null)
                {
                    this.owner = parsed.Item1;
                    this.repo = parsed.Item2;
                }
            }
        }

        /// <summary>
        /// Storage resolver
        /// </summary>
        /// <returns></returns>
        public async Task<Tuple<bool, string>> ResolveUrl()
        {
            // Overwrites the owner and repo before the access check, so they keep the new values
            // even when the URL turns out to be inaccessible.
            var parsed = Helper.ParseRepoUrl(Url);
            if (parsed == null || string.IsNullOrEmpty(parsed.Item1) || string.IsNullOrEmpty(parsed.Item2))
            {
                return new Tuple<bool, string>(false, "Invalid GitHub URL");
            }
            owner = parsed.Item1;
            repo = parsed.Item2;
            var sat = await authContext.GetStorageAccessType(owner, repo);
            // Every access type other than Untested or Inaccessible counts as resolved, and a
            // resolved result carries a null message.
            var resolved = sat != StorageAccessType.Untested && sat != StorageAccessType.Inaccessible;
            return new Tuple<bool, string>(resolved, resolved ? null : "Inaccessible GitHub URL");
        }

        /// <summary>
        /// Storage resolver that does not rely on the internal authCotext
        /// </summary>
        /// <returns></returns>
        public async static Task<Tuple<bool, string, string>> ResolveUrl(string url, IGitHubAuthenticationContext authContext)
        {
            // Changes no instance state. The URL passed in is returned as the third item whenever
            // it parses, even when the repo turns out to be inaccessible; it is null only for an
            // invalid URL.
            var parsed = Helper.ParseRepoUrl(url);
            if (parsed == null || string.IsNullOrEmpty(parsed.Item1) || string.IsNullOrEmpty(parsed.Item2))
            {
                return new Tuple<bool, string, string>(false, "Invalid GitHub URL", null);
            }
            string owner = parsed.Item1;
            string repo = parsed.Item2;

            var sat = await authContext.GetStorageAccessType(owner, repo);
            var resolved = sat != StorageAccessType.Untested && sat != StorageAccessType.Inaccessible;
            string errorMessage = resolved ? null : "URL is inaccessible";

            return new Tuple<bool, string, string>(resolved, errorMessage, url);
        }

        /// <summary>
        /// When GetRepoInfo returns null, the three properties keep whatever values they already
        /// had. A fresh instance therefore stays with the enum default and two false flags.
        /// </summary>
        public async Task GetConnectionInfoForCurrentUser()
        {
            var info = await authContext.GetRepoInfo(owner, repo, false);
            if (info != null)
            {
                this.StorageAccessType = info.Item1;
                this.IsOrganisationOwnershipType = info.Item2;
                this.IsPublishable = info.Item3;
            }
        }

        /// <summary>
        /// Returns null when the repo is not publishable, and an empty list when the API returns no
        /// collaborators.
        /// </summary>
        public async Task<List<UserInfo>> GetAllCurrentCollaboratorsInfo()
        {
            if (this.IsPublishable)
            {
                var apiCollabs = await authContext.GetCollaborators(owner, repo);
                //We want to ensure the dictionary retains required data such as LoginName ("login")
                var retList = new List<UserInfo>();
                if (apiCollabs != null)
                {
                    foreach (var collaborator in apiCollabs)
                    {
                        // Combine data with already cached entries from the User endpoint to save us time and api calls
                        var name = collaborator.Name;
                        // A collaborator without a name is looked up through the user endpoint,
                        // and the cached result is used when that login has already been fetched.
                        if (string.IsNullOrEmpty(name))
                        {
                            UserInfo userInfo;
                            // Fetches whenever either the key check or the read fails. TryAdd does
                            // nothing when the login is already present, but the fetched user is
                            // still used for this entry.
                            if (!UserInfoByLogin.ContainsKey(collaborator.Login) || !UserInfoByLogin.TryGetValue(collaborator.Login, out userInfo))
                            {
                                userInfo = await authContext.GetUser(collaborator.Login);
                                UserInfoByLogin.TryAdd(collaborator.Login, userInfo);
                            }
                            // When the user record has no name either, the collaborator's own null
                            // or empty name is kept.
                            name = userInfo.Name ?? collaborator.Name;
                        }
                        // Copies only the login and name, so the list holds no other collaborator
                        // fields.
                        retList.Add(new UserInfo() { Login = collaborator.Login, Name = name });
                    }
                }
                return retList;
            }
            return null;
        }

        /// <summary>
        /// Returns PRAuthorDateSummary for each def showing the most recent date a change
        /// was made to the given def and who made that change.
        /// </summary>
        /// <returns></returns>
        public async Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo()
        {
            return await authContext.GetAllLatestAuthoringInfo(owner, repo);
        }


        public async Task<List<MetaData>> GetMetaData()
        {
            var allMetaData = await authContext.GetMetaData(owner, repo);
            // Returns null for both a null result and an empty result, and caches nothing in
            // either case.
            if (allMetaData == null || !allMetaData.Any())
            {
                return null;
            }
            foreach (var i in allMetaData)
            {
                if (MetaData_HistoryByVersionBySlug.ContainsKey(i.Slug) || MetaData_HistoryByVersionBySlug.TryAdd(i.Slug, new ConcurrentDictionary<int, MetaData>()))
                {
                    // An existing entry for the version is left alone, so metadata that was cached
                    // earlier wins over this newer fetch.
                    if (!MetaData_HistoryByVersionBySlug[i.Slug].ContainsKey(i.Version))
                    {
                        MetaData_HistoryByVersionBySlug[i.Slug].TryAdd(i.Version, i);
                    }
                }
            }
            return allMetaData;
        }

        public async Task<string> GetDescriptionMarkdown(string slug)
        {
            return await authContext.GetDescriptionMarkdown(owner, repo, slug);
        }

        /// <summary>
        /// The content format does not affect the lookup. The result is cached under the given slug
        /// and its own version number.
        /// </summary>
        public async Task<MetaData> GetMetaData(string slug, ContentFormat cf)
        {
            var md = await authContext.GetMetaData(owner, repo, slug);
            if (md == null)
            {
                return null;
            }
            // Only reached when the slug is absent and TryAdd also fails. The fetched metadata is
            // still returned, just uncached.
            if (!MetaData_HistoryByVersionBySlug.ContainsKey(slug) && !MetaData_HistoryByVersionBySlug.TryAdd(slug, new ConcurrentDictionary<int, MetaData>()))
            {
                //We still want to return the MD if we can't cache it.
                return md;
            }
            if (!MetaData_HistoryByVersionBySlug[slug].ContainsKey(md.Version))
            {
                MetaData_HistoryByVersionBySlug[slug].TryAdd(md.Version, md);
            }
            return md;
        }

        public async Task<List<MetaData>> GetMetaDataHistory(string slug, ContentFormat cf)
        {
            var metadataList = await authContext.GetMetaDataHistory(owner, repo, slug);
            if (metadataList == null || !metadataList.Any())
            {
                return null;
            }
            // Null items are skipped for caching but stay in the returned list.
            foreach (var i in metadataList.Where(i => i != null))
            {
                if (MetaData_HistoryByVersionBySlug.ContainsKey(i.Slug) || MetaData_HistoryByVersionBySlug.TryAdd(i.Slug, new ConcurrentDictionary<int, MetaData>()))
                {
                    if (!MetaData_HistoryByVersionBySlug[i.Slug].ContainsKey(i.Version))
                    {
                        MetaData_HistoryByVersionBySlug[i.Slug].TryAdd(i.Version, i);
                    }
                }
            }
            return metadataList;
        }

        public async Task<MetaData> GetMetaData(string slug, int version, ContentFormat cf)
        {
            // Looks in the cache first and fetches the slug's whole history on a miss. For
            // example, with versions 1 and 2 cached, a request for version 3 fetches the history
            // and returns version 3 only if the remote has it, or null otherwise. A version the
            // remote lacks is never cached, so each later request for it fetches the history
            // again.
            if (!MetaData_HistoryByVersionBySlug.ContainsKey(slug) || !MetaData_HistoryByVersionBySlug[slug].ContainsKey(version))
            {
                var md = await GetMetaDataHistory(slug, cf);
                if (md != null && md.Any())
                {
                    // GetMetaDataHistory files each item under that item's own Slug. Adding the
                    // items again here under the requested slug makes the lookup below succeed.
                    if (!MetaData_HistoryByVersionBySlug.ContainsKey(slug))
                    {
                        MetaData_HistoryByVersionBySlug.TryAdd(slug, new ConcurrentDictionary<int, MetaData>());
                    }
                    if (MetaData_HistoryByVersionBySlug.ContainsKey(slug))
                    {
                        foreach (var i in md)
                        {
                            if (!MetaData_HistoryByVersionBySlug[slug].ContainsKey(i.Version))
                            {
                                MetaData_HistoryByVersionBySlug[slug].TryAdd(i.Version, i);
                            }
                        }
                    }
                }
            }
            if (MetaData_HistoryByVersionBySlug.ContainsKey(slug) && MetaData_HistoryByVersionBySlug[slug].ContainsKey(version))
            {
                return MetaData_HistoryByVersionBySlug[slug][version];
            }
            return null;
        }

        public async Task<byte[]> GetDefinitionContents(string slug, int version = 0, bool okIfNotFound = false)
        {
            // The definition path comes from RelPath_Content for the Definition format, while
            // GetCodeContents uses the format passed in.
            return await authContext.GetDefinitionOrCodeContents(owner, repo, slug, Helper.RelPath_Content(ContentFormat.Definition, slug), version, okIfNotFound);
        }
        public async Task<byte[]> GetCodeContents(ContentFormat cf, string slug, int version = 0, bool okIfNotFound = false)
        {
            return await authContext.GetDefinitionOrCodeContents(owner, repo, slug, Helper.RelPath_Content(cf, slug), version, okIfNotFound);
        }

        public async Task<string> GetPublicDefinitionUrl(string slug, int version = 0)
        {
            return await authContext.GetPublicDefinitionUrl(owner, repo, slug, version);
        }


        /// <summary>
        /// Compares a candidate version with the remote version provided, based on a comparison of the existence and last-modified date of metaData entries.
        /// </summary>
        /// <param name="slug"></param>
        /// <param name="version">The candidate remote version we'll be comparing with (the local version size = version+1)</param>
        /// <returns></returns>
        public async Task<DefinitionCompareResult> ShallowCompareWithRemote(byte[] content, string slug, int version, ContentFormat cf)
        {
            try
            {
                // Git's SHA-1 of the local content, or null when no content is given; a null value
                // counts as changed unless the remote SHA-1 also equals it under Eq.
                string definitionSha1 = content == null ? null : content.CalculateGitSha1();
                var contentRelPath = Helper.RelPath_Content(cf, slug);
                // Item1 reports whether the request succeeded, and Item2 holds the SHA-1 list of
                // the content file's history.
                var getHistoryRes = await authContext.GetSha1History(owner, repo, contentRelPath, slug, version);
                if (getHistoryRes.Item1 && getHistoryRes.Item2 == null)
                {
                    // A successful connection with no history returns the defaults, Changed false
                    // and VersionDiff 0.
                    return new DefinitionCompareResult() { ValidConnection = true }; //Version doesn't exist on the remote, so don't bother comparing
                }
                else if (!getHistoryRes.Item1)
                {
                    return new DefinitionCompareResult() { ValidConnection = false };//Couldn't connect to host, or access denied.
                }
                var metaDataHistory = getHistoryRes.Item2;
                if (metaDataHistory.Count < version)//This could never happen, since we validate prior to calling this
                {
                    return new DefinitionCompareResult() { ValidConnection = false };
                }

                // Version n is read from index n - 1. For example, with 5 history entries and
                // version 3, index 2 is compared and VersionDiff is 2. A version of 0 makes the
                // index -1, which throws and ends in the catch as an invalid connection.
                var remoteSha1 = metaDataHistory[version - 1];
                //Compare the sha1 of each definition
                bool changed = !DefinitionLibrary.Shared.Extensions.Eq(definitionSha1, remoteSha1);
                int versionDiff = metaDataHistory.Count() - version;

                return new DefinitionCompareResult() { Changed = changed, VersionDiff = versionDiff, ValidConnection = true };
            }
            catch (Exception e)
            {
                // The logger may be null. After logging, control falls through to the
                // invalid-connection result below.
                logger?.Log("Error in ShallowCompareWithRemote in GitHubStorageLocation", e, new object[] { "slug", slug, "version", version, "contentLength", content?.Length ?? 0 });
            }
            return new DefinitionCompareResult() { ValidConnection = false };
        }

        /// <summary>
        /// Sets the maintainer on the caller's metadata object to the current user before anything
        /// can fail, so that change stays even when publishing fails. Preparing the branch returns
        /// success, an error, the new version number and a client repo path.
        /// </summary>
        public async Task<PublishResult> Publish(
            Func<DateTime, byte[]> finaliseContent,
            MetaData newMetaData,
            string descriptionMarkdown =null,
            Guid? originalDocumentId= null)
        {
            newMetaData.Maintainer = authContext.UserInfo.Login;
            Logs.Clear();
            var owner = this.owner;
            var repo = this.repo;

            var brc = await authContext.PrepareRepoAndBranch(
                owner,
                repo,
                newMetaData.Slug,
                IsOrganisationOwnershipType);
            if (!brc.Item1)
            {
                return new PublishResult() { Success = false, Error = brc.Item2 };
            }
            // The content builder receives the metadata timestamp converted to local time, and a
            // null result stops the publish before anything is pushed.
            var content = finaliseContent(newMetaData.DateTimeUtc.ToLocalTime());
            if (content == null)
            {
                return new PublishResult() { Success = false, Error = "Failed to create content to publish. This could be because there are unpublished referenced files." };
            }
            int newVersion = brc.Item3;
            // Must be set before serialising so that the metadata JSON carries the version the
            // branch preparation assigned.
            newMetaData.Version = newVersion;
            string clientRepoPath = brc.Item4;
            string relativePath = $"{Helper.RelPath_Content(newMetaData.ContentFormat, newMetaData.Slug)}";

            //turn MD into json
            var newMDString = newMetaData.SerialiseMetaData();

            // A failure at this step returns Success false with no error text, unlike the earlier
            // failures.
            if (!await authContext.Publish(owner, repo, newMetaData.Slug, newVersion, newMetaData.Note, content, newMDString, descriptionMarkdown, clientRepoPath, newMetaData.ContentFormat))
                return new PublishResult() { Success = false };
            // The revision date uses the same local-time conversion that was passed to
            // finaliseContent.
            var revision = new Revision() { Url = Url, Version = newVersion, Name = newMetaData.Name, Slug = newMetaData.Slug, OriginalDocumentId = originalDocumentId, RelativePath = relativePath, Date = newMetaData.DateTimeUtc.ToLocalTime() };
            return new PublishResult() { Success = true, Revision = revision };
        }


        public async Task<bool> RemoveDefinition(string slug)
        {
            return await authContext.RemoveDefinitionOrCode(ContentFormat.Definition, owner, repo, slug);
        }

        public async Task<bool> RemoveCode(ContentFormat cf, string slug)
        {
            // RemoveDefinition is this same call with the format fixed to Definition.
            return await authContext.RemoveDefinitionOrCode(cf, owner, repo, slug);
        }


        /// <summary>
        /// Returns false when the current metadata cannot be fetched. That fetch also caches the
        /// metadata.
        /// </summary>
        public async Task<bool> UpdateMaintainer(string slug, ContentFormat cf, string newMaintainerLogin)
        {
            var md = await GetMetaData(slug, cf);
            if (md == null)
            {
                return false;
            }

            //turn MD into json
            var newMDString = (new MetaData(md) { Maintainer = newMaintainerLogin }).SerialiseMetaData();
            // For example, a slug "x" with no maintainer gives "Updated maintainer of x from
            // (empty) to newlogin".
            var desc = $"Updated maintainer of {slug} from {md.Maintainer ?? "(empty)"} to {newMaintainerLogin}";

            return await authContext.Update(owner, repo, slug, newMDString, desc);
        }

        /// <summary>
        /// Reports success without writing anything, since the caches here are held only in memory.
        /// </summary>
        public bool SaveChangedCachesToFile()
        {
            return true;
        }


    }
}
