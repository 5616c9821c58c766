/*
 * One SharePoint / OneDrive folder as a storage location, through Microsoft Graph's drive-item API.
 * Inside the folder it keeps the file-system location's layout: metadata/{slug}.metadata.json (the
 * history), gh|cs|py2|py3/{slug}.{NNN}.{ext} per version, documentation/{slug}.description.md.
 * The kinds differ only in how their URL resolves to a drive and a folder (FindFolder).
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DefinitionLibrary.MicrosoftGraph
{
    /// <summary>
    /// Storage location backed by one Graph drive folder. The folder's drive id, item id and web
    /// URL are filled in lazily by ResolveUrl. Every item request goes through Request, which
    /// resolves first, so callers need not call ResolveUrl beforehand. Most public methods run
    /// inside Try, which logs any exception and returns a fallback (null, false or a failure
    /// result) instead of throwing.
    /// </summary>
    public abstract class MicrosoftGraphStorageLocation : IRemoteStorageLocation
    {
        /// <summary>
        /// Protected so that the subclasses' FindFolder overrides can issue their own Graph
        /// requests through the same signed-in context.
        /// </summary>
        protected readonly MicrosoftGraphAuthenticationContextMultiTenantPersonal authContext;
        private readonly IFileLogger logger;
        private readonly string pluginVersion;
        private readonly bool urlIsResolvedAlready;
        /// <summary>
        /// Keyed by e-mail and filled only by GetAllCurrentCollaboratorsInfo;
        /// GetAllLatestAuthoringInfo reads it to turn author logins into display names, falling
        /// back to the login when no entry exists.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserInfo> UserInfoByLogin = new();
        /// <summary>
        /// A null folderId means "not resolved yet"; ResolveUrl sets it last, so a failure partway
        /// leaves the location unresolved and the next request retries.
        /// </summary>
        private string url, driveId, folderId, folderWebUrl;

        protected MicrosoftGraphStorageLocation(MicrosoftGraphAuthenticationContextMultiTenantPersonal authContext, string url,
            bool urlIsResolvedAlready, IFileLogger logger, string pluginVersion)
        {
            this.authContext = authContext;
            this.url = url;
            this.urlIsResolvedAlready = urlIsResolvedAlready;
            this.logger = logger;
            this.pluginVersion = pluginVersion;
            // The raw URL serves as the label until ResolveUrl replaces it with drive and folder
            // names.
            Label = url;
        }

        public abstract string LocationType { get; }
        public string LocationId => url;
        public string Label { get; private set; }
        public string Owner { get; private set; } = "";
        public bool IsPublishable { get; private set; }
        public virtual bool IsOrganisationOwnershipType => false;
        public StorageAccessType StorageAccessType { get; private set; }
        public bool RequiresAuth => true;
        public IAuthenticationContext AuthContext => authContext;

        // The folder item the URL names (null when there is none).
        private protected abstract Task<GraphItem> FindFolder(string url);

        // The URL the location keeps once a URL entered by the user has been resolved.
        private protected virtual string CanonicalUrl(GraphItem folder) => folder.WebUrl;

        /// <summary>
        /// Returns (true, null) on success or (false, message) on failure and never throws. An
        /// unauthenticated context is refused before any request is made.
        /// </summary>
        public async Task<Tuple<bool, string>> ResolveUrl()
        {
            if (authContext.State != AuthState.Authenticated)
                return Tuple.Create(false, "Please authenticate before using " + url);
            try
            {
                var folder = await FindFolder(url);
                // The item must carry the Folder facet, so a URL naming a file is rejected, and it
                // must report its drive id.
                if (folder?.Folder == null || folder.ParentReference?.DriveId == null)
                    return Tuple.Create(false, "No folder found at " + url);

                driveId = folder.ParentReference.DriveId;
                folderWebUrl = folder.WebUrl;
                // The drive is fetched only for its owner and name, which feed Owner and Label.
                var drive = await authContext.Get<GraphItem>($"/drives/{Uri.EscapeDataString(driveId)}");
                Owner = drive?.Owner?.DisplayName ?? "";
                // At a drive's root the label is the drive name, e.g. "Documents"; for a folder
                // "Defs" in that drive it is "Documents/Defs".
                Label = folder.Root != null ? drive?.Name ?? folder.Name : $"{drive?.Name}/{folder.Name}";
                // A URL loaded already resolved is kept verbatim so LocationId stays stable; a
                // user-entered URL is replaced by the canonical form, which changes LocationId.
                if (!urlIsResolvedAlready)
                    url = CanonicalUrl(folder);
                folderId = folder.Id;
                return Tuple.Create(true, (string)null);
            }
            catch (Exception ex)
            {
                logger?.Log("Unable to resolve " + url, ex);
                return Tuple.Create(false, ex.Message);
            }
        }

        // A document library of a site, found by the last part of its URL (or its name), and a folder in it.
        private protected async Task<GraphItem> FindInSite(string host, string sitePath, string library, IEnumerable<string> folders)
        {
            // Graph addresses a site by "hostname:server-relative path", e.g.
            // /sites/contoso.sharepoint.com:/sites/team.
            var site = await authContext.Get<GraphItem>($"/sites/{host}:{sitePath}");
            if (site == null) return null;

            var drives = (await authContext.Get<GraphList<GraphItem>>($"/sites/{site.Id}/drives"))?.Value;
            // Matches either the drive's display name or the unescaped last segment of its web
            // URL, so a drive whose WebUrl ends in "Shared%20Documents" matches "Shared Documents"
            // even when its Name differs.
            var drive = drives?.FirstOrDefault(d => d.Name.Eq(library) ||
                Uri.UnescapeDataString(d.WebUrl?.TrimEnd('/').Split('/').Last() ?? "").Eq(library));
            if (drive == null) return null;

            // With no folder segments the path is empty and the drive's root item itself is
            // returned.
            var path = Escape(folders);
            return await authContext.Get<GraphItem>($"/drives/{drive.Id}/root" + (path.Length > 0 ? ":/" + path : ""));
        }

        // Any sharing link or item URL, through Graph's shares.
        private protected Task<GraphItem> FindShared(string sharedUrl) => authContext.Get<GraphItem>("/shares/u!" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(sharedUrl)).TrimEnd('=').Replace('/', '_').Replace('+', '-') + "/driveItem");

        /// <summary>
        /// A resolved folder counts as Private; an unresolvable one as Inaccessible. Write access
        /// is probed by uploading and then deleting a temporary file named after the local part of
        /// the user's login. The location is publishable only when the delete finds the file; any
        /// exception in the probe yields false.
        /// </summary>
        public async Task GetConnectionInfoForCurrentUser()
        {
            var resolved = folderId != null || (await ResolveUrl()).Item1;
            StorageAccessType = resolved ? StorageAccessType.Private : StorageAccessType.Inaccessible;
            IsPublishable = resolved && await Try(async () =>
            {
                var probe = $"test_write{authContext.UserInfo?.Login?.Split('@').First().ToSlug()}.tmp";
                await Upload(probe, "test");
                return await Delete(probe);
            }, "checking write access");
        }

        /// <summary>
        /// Histories come oldest first, so Last() is the newest date; authors are de-duplicated
        /// before being mapped to names.
        /// </summary>
        public Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo() => Try(async () =>
            (await HistoryBySlug()).Select(kv => new PRAuthorDateSummary(kv.Key, kv.Value.Last().DateTimeUtc,
                kv.Value.Select(m => m.Author).Where(a => a != null).Distinct()
                    .ToDictionary(a => a, a => UserInfoByLogin.TryGetValue(a, out var ui) ? ui.Name : a))).ToList(),
            nameof(GetAllLatestAuthoringInfo));

        // The users that may write to the folder.
        public Task<List<UserInfo>> GetAllCurrentCollaboratorsInfo() => Try(async () =>
        {
            await Resolved();
            // Only direct grants to a user with an e-mail and a write or owner role are kept;
            // grants without a user, such as sharing links, are skipped.
            var permissions = await authContext.Get<GraphList<GraphPermission>>(FolderPath + "/permissions");
            foreach (var p in permissions?.Value ?? new List<GraphPermission>())
            {
                var user = p.GrantedTo?.User;
                if (user?.Email != null && p.Roles != null && p.Roles.Any(r => r == "write" || r == "owner"))
                    UserInfoByLogin[user.Email] = new UserInfo { Login = user.Email, Name = user.DisplayName, WriteAccess = true };
            }
            // Returns everything accumulated so far, including entries from earlier calls, sorted
            // by login.
            return UserInfoByLogin.Values.OrderBy(v => v.Login).ToList();
        }, nameof(GetAllCurrentCollaboratorsInfo));

        /// <summary>
        /// Takes the newest revision of each slug; null when reading the metadata folder failed.
        /// </summary>
        public async Task<List<MetaData>> GetMetaData() => (await HistoryBySlug())?.Values.Select(v => v.Last()).ToList();

        /// <summary>
        /// The last container entry wins, since entries are appended in the order they were
        /// written.
        /// </summary>
        public async Task<MetaData> GetMetaData(string slug, ContentFormat cf) => (await GetMetaDataHistory(slug, cf))?.LastOrDefault();

        /// <summary>
        /// When several entries share a version number, the one appended last is returned.
        /// </summary>
        public async Task<MetaData> GetMetaData(string slug, int version, ContentFormat cf) =>
            (await GetMetaDataHistory(slug, cf))?.LastOrDefault(m => m.Version == version);

        /// <summary>
        /// Null both when no metadata file exists and when it can't be read or holds another
        /// format.
        /// </summary>
        public async Task<List<MetaData>> GetMetaDataHistory(string slug, ContentFormat cf)
        {
            var h = await ReadHistory(slug, cf);
            return h.ok ? h.history : null;
        }

        public Task<string> GetDescriptionMarkdown(string slug) => Try(async () =>
        {
            // A missing description file yields null rather than an error.
            var bytes = await Download(Helper.RelPath_Md(slug));
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }, nameof(GetDescriptionMarkdown));

        public Task<byte[]> GetDefinitionContents(string slug, int version, bool okIfNotFound = false) =>
            GetCodeContents(ContentFormat.Definition, slug, version, okIfNotFound);

        /// <summary>
        /// A missing file and a failed request both come back as null.
        /// </summary>
        public Task<byte[]> GetCodeContents(ContentFormat cf, string slug, int version, bool okIfNotFound = false) =>
            Try(() => Download(Helper.RelPath_Content(cf, slug, version)), nameof(GetCodeContents));

        /// <summary>
        /// Invalid when the history can't be read, is empty, or lacks the requested version.
        /// "Latest" is chosen by date, then version. E.g. latest 5 compared with version 3 gives
        /// VersionDiff 2.
        /// </summary>
        public Task<DefinitionCompareResult> ShallowCompareWithRemote(byte[] content, string slug, int version, ContentFormat cf) => Try(async () =>
        {
            var invalid = new DefinitionCompareResult { ValidConnection = false };
            var (ok, history, _) = await ReadHistory(slug, cf);
            var latest = history?.OrderByDescending(md => md.DateTimeUtc).ThenByDescending(md => md.Version).FirstOrDefault();
            var match = history?.FirstOrDefault(md => md.Version == version);
            if (!ok || latest == null || match == null)
                return invalid;

            var sha1Remote = match.Sha1;
            if (string.IsNullOrEmpty(sha1Remote))
            {
                // Just in case Sha1 was null, determine it from the content
                var remote = await Download(Helper.RelPath_Content(cf, slug, version));
                if (remote == null || remote.Length == 0)
                    return invalid;
                // Hashes the remote bytes the same git-style way as the local content so the two
                // values compare.
                sha1Remote = remote.CalculateGitSha1();
            }
            return new DefinitionCompareResult { Changed = !sha1Remote.Eq(content?.CalculateGitSha1()), VersionDiff = latest.Version - version };
        }, nameof(ShallowCompareWithRemote), new DefinitionCompareResult { ValidConnection = false });

        /// <summary>
        /// Refuses to publish when the existing history is unreadable or of another format, so one
        /// slug never mixes formats. Versions are numbered from the highest existing one, e.g. 1,
        /// 2, 4 gives 5; with no history the first version is 1.
        /// </summary>
        public async Task<PublishResult> Publish(Func<DateTime, byte[]> finaliseContent, MetaData newMetaData,
            string descriptionMarkdown = null, Guid? originalDocumentId = null)
        {
            var (ok, history, container) = await ReadHistory(newMetaData.Slug, newMetaData.ContentFormat);
            if (!ok)
                return new PublishResult { Success = false };
            container ??= new MetaDataContainer { Items = new List<MetaDataContainerItem>() };
            var version = history == null || !history.Any() ? 1 : history.Max(i => i.Version) + 1;

            return await Try(async () =>
            {
                // The hash is taken from the finalised bytes, so it matches exactly what gets
                // uploaded.
                var content = finaliseContent(newMetaData.DateTimeUtc.ToLocalTime());
                newMetaData.Sha1 = content.CalculateGitSha1();
                newMetaData.Maintainer = authContext.UserInfo.Login;
                newMetaData.Version = version;
                // The content is written before the history. If the history upload then fails, the
                // version file exists but no entry lists it, and the fallback result is returned.
                await Upload(Helper.RelPath_Content(newMetaData.ContentFormat, newMetaData.Slug, version), content);

                container.Items.Add(new MetaDataContainerItem
                {
                    MetaDataStr = newMetaData.SerialiseMetaData(),
                    DateTime = newMetaData.DateTimeUtc,
                    Author = authContext.UserInfo.Login,
                    Note = newMetaData.Note,
                    ContentFormat = newMetaData.ContentFormat
                });
                // The whole container is rewritten, including every earlier entry, even ones that
                // failed to deserialise.
                await Upload(Helper.RelPath_Json(newMetaData.Slug), container.Serialise());

                // Without new markdown, the existing description is left untouched.
                if (!string.IsNullOrEmpty(descriptionMarkdown))
                    await Upload(Helper.RelPath_Md(newMetaData.Slug), descriptionMarkdown);

                // RelativePath uses the unversioned content path, while Version carries the
                // number.
                return new PublishResult
                {
                    Success = true,
                    Revision = new Revision(pluginVersion)
                    {
                        RelativePath = Helper.RelPath_Content(newMetaData.ContentFormat, newMetaData.Slug),
                        Version = version,
                        Name = newMetaData.Name,
                        Slug = newMetaData.Slug,
                        OriginalDocumentId = originalDocumentId,
                        Url = LocationId,
                        Date = newMetaData.DateTimeUtc.ToLocalTime()
                    }
                };
            }, nameof(Publish), new PublishResult { Success = false, Error = "Error in writing to " + Label });
        }

        /// <summary>
        /// Records the change as a new history entry copied from the newest revision; no content
        /// file is written. Returns false when there is no metadata file, or when no entry could be
        /// deserialised (Last() then throws inside Try).
        /// </summary>
        public Task<bool> UpdateMaintainer(string slug, ContentFormat cf, string maintainer) => Try(async () =>
        {
            var (ok, history, container) = await ReadHistory(slug, cf);
            if (!ok || container == null)
                return false;

            var lastRevision = history.OrderBy(i => i.DateTimeUtc).Last();
            container.Items.Add(new MetaDataContainerItem
            {
                MetaDataStr = new MetaData(lastRevision) { Maintainer = maintainer }.SerialiseMetaData(),
                DateTime = DateTime.UtcNow,
                Note = "Updated maintainer from " + lastRevision.Maintainer + " to " + maintainer,
                Author = authContext.UserInfo?.Login,
                ContentFormat = lastRevision.ContentFormat
            });
            await Upload(Helper.RelPath_Json(slug), container.Serialise());
            return true;
        }, nameof(UpdateMaintainer));

        public Task<bool> RemoveCode(ContentFormat cf, string slug) => RemoveDefinitionOrCode(cf, slug);

        public Task<bool> RemoveDefinition(string slug) => RemoveDefinitionOrCode(ContentFormat.Definition, slug);

        // Removes every version, the history and the description; false when there is no version or no history.
        private Task<bool> RemoveDefinitionOrCode(ContentFormat cf, string slug) => Try(async () =>
        {
            // The content subfolder of this format, e.g. gh.
            var folder = Helper.RelPath_Content(cf);
            // Only files named exactly {slug}.{number}.{ext} are collected, so another slug
            // sharing a prefix is left alone.
            var versions = (await List(folder))?.Where(f => f.File != null && IsVersionOf(f.Name, slug)).Select(f => folder + "/" + f.Name).ToList();
            // The history file is deleted before the versions; if there are no versions or no
            // metadata file, nothing is removed.
            if (versions == null || !versions.Any() || !await Delete(Helper.RelPath_Json(slug)))
                return false;

            // Results of these deletes are ignored, so a missing description or a vanished version
            // does not change the outcome.
            foreach (var p in versions)
                await Delete(p);
            await Delete(Helper.RelPath_Md(slug));
            return true;
        }, nameof(RemoveDefinition));

        public Task<string> GetPublicDefinitionUrl(string slug, int version = 0) => Try(async () =>
        {
            // Version 0 means the latest published definition version.
            if (version == 0) version = (await GetMetaData(slug, ContentFormat.Definition))?.Version ?? 0;
            await Resolved();
            return (await authContext.Get<GraphItem>(ItemPath(Helper.RelPath_Content(ContentFormat.Definition, slug, version))))?.WebUrl;
        }, nameof(GetPublicDefinitionUrl));

        /// <summary>
        /// A folder URL that has a query string can't be extended with a path, so the folder URL
        /// itself is returned.
        /// </summary>
        public string GetDescriptionViewInBrowserUrl(string slug) =>
            folderWebUrl == null || folderWebUrl.Contains("?") ? folderWebUrl : folderWebUrl + "/" + Helper.RelPath_Md(slug);

        public bool SaveChangedCachesToFile() => true; // Not using any caches

        /// <summary>
        /// "abc.003.gh" matches slug "abc"; "abc.description.md" (non-numeric middle part) and
        /// "abc.003" (two parts) do not, and neither does a slug containing a dot.
        /// </summary>
        private static bool IsVersionOf(string fileName, string slug)
        {
            var parts = fileName.Split('.');
            return parts.Length == 3 && parts[0] == slug && int.TryParse(parts[1], out _);
        }

        // The history of each slug in the metadata folder, oldest first.
        private Task<Dictionary<string, List<MetaData>>> HistoryBySlug() => Try(async () =>
        {
            // Each slug is the file name up to its first dot, e.g. "abc.metadata.json" gives
            // "abc".
            var files = await List(Helper.RelPath_Json()) ?? new List<GraphItem>();
            var slugs = files.Where(f => f.File != null && f.Name.EndsWith(".metadata.json"))
                .Select(f => f.Name.Substring(0, f.Name.IndexOf('.'))).Distinct().ToList();
            // Reads every history in parallel with format Unknown, so all formats are accepted.
            // Task.WhenAll keeps results in slug order, which the index loop below relies on.
            var histories = await Task.WhenAll(slugs.Select(s => ReadHistory(s, ContentFormat.Unknown)));

            var bySlug = new Dictionary<string, List<MetaData>>();
            for (int i = 0; i < slugs.Count; i++)
                if (histories[i].ok && histories[i].history?.Any() == true)
                    bySlug[slugs[i]] = histories[i].history.OrderBy(md => md.DateTimeUtc).ToList();
            return bySlug;
        }, "reading the metadata");

        // ok with no history when there is no metadata file; not ok when it can't be read or holds another content format.
        private async Task<(bool ok, List<MetaData> history, MetaDataContainer container)> ReadHistory(string slug, ContentFormat cf)
        {
            try
            {
                var bytes = await Download(Helper.RelPath_Json(slug));
                if (bytes == null)
                    return (true, null, null);

                var container = Encoding.UTF8.GetString(bytes).Deserialise<MetaDataContainer>();
                // Also rejects a container with no entries. A requested format must match every
                // entry; Unknown skips that check.
                if (container?.Items == null || !container.Items.Any() || (cf != ContentFormat.Unknown && container.Items.Any(i => i.ContentFormat != cf)))
                    return (false, null, null);

                var history = new List<MetaData>();
                foreach (var item in container.Items)
                {
                    // Entries that fail to deserialise are skipped, so the history can be shorter
                    // than container.Items.
                    var md = item.MetaDataStr.DeserialiseMetaData(slug, LocationId);
                    if (md == null) continue;
                    md.Note = item.Note;
                    md.Author = item.Author;
                    // The container entry's own fields override those inside the serialised
                    // metadata string.
                    md.DateTimeUtc = item.DateTime;
                    md.ContentFormat = item.ContentFormat;
                    history.Add(md);
                }
                return (true, history, container);
            }
            catch (Exception ex)
            {
                logger?.Log("Exception during reading meta data container", ex, "slug", slug);
            }
            return (false, null, null);
        }

        /// <summary>
        /// Catches every exception, logs it with the location id, and returns the fallback: the
        /// type's default (null or false) unless one is given.
        /// </summary>
        private async Task<T> Try<T>(Func<Task<T>> fn, string what, T fallback = default)
        {
            try
            {
                return await fn();
            }
            catch (Exception ex)
            {
                logger?.Log($"Error in {what} in {LocationType} location", ex, "LocationId", LocationId);
                return fallback;
            }
        }

        /// <summary>
        /// Throws rather than returning, so the calling Try logs the failure and returns its
        /// fallback.
        /// </summary>
        private async Task Resolved()
        {
            if (folderId == null && !(await ResolveUrl()).Item1)
                throw new InvalidOperationException("Unable to reach " + url);
        }

        /// <summary>
        /// Escapes each segment separately so slashes stay path separators, e.g. "my file" becomes
        /// "my%20file".
        /// </summary>
        private static string Escape(IEnumerable<string> segments) => string.Join("/", segments.Select(Uri.EscapeDataString));

        private string FolderPath => $"/drives/{Uri.EscapeDataString(driveId)}/items/{Uri.EscapeDataString(folderId)}";

        /// <summary>
        /// "gh/abc.001.gh" becomes FolderPath + ":/gh/abc.001.gh"; Request may then append a suffix
        /// such as ":/content".
        /// </summary>
        private string ItemPath(string relPath) => FolderPath + ":/" + Escape(relPath.Split('/'));

        // A request on the item at relPath in the folder (or on a full URL given by Graph); null when there is no such item.
        private async Task<HttpResponseMessage> Request(HttpMethod method, string relPath, string suffix = "", byte[] body = null)
        {
            await Resolved();
            // Absolute URLs are paging links from Graph, which already carry their query, so no
            // suffix is added.
            var path = Uri.IsWellFormedUriString(relPath, UriKind.Absolute) ? relPath : ItemPath(relPath) + suffix;
            var response = await authContext.Send(method, path, body);
            // Any status other than 404 that is not a success throws; a successful response is
            // returned undisposed for the caller to dispose.
            if (response.StatusCode != HttpStatusCode.NotFound)
                return response.EnsureSuccessStatusCode();
            response.Dispose();
            return null;
        }

        // The file's bytes, or null when there is no such file.
        private async Task<byte[]> Download(string relPath)
        {
            using var response = await Request(HttpMethod.Get, relPath, ":/content");
            return response == null ? null : await response.Content.ReadAsByteArrayAsync();
        }

        private Task Upload(string relPath, string text) => Upload(relPath, Encoding.UTF8.GetBytes(text));

        // Creates or replaces the file (and the folders on its path).
        private async Task Upload(string relPath, byte[] content)
        {
            // A 404 on upload is turned into an exception, so an upload never fails silently.
            using var response = await Request(HttpMethod.Put, relPath, ":/content", content) ?? throw new HttpRequestException("Unable to write " + relPath);
        }

        // False when there is no such item.
        private async Task<bool> Delete(string relPath)
        {
            // True only when the item existed and was deleted; a missing item gives false, and
            // other errors throw.
            using var response = await Request(HttpMethod.Delete, relPath);
            return response != null;
        }

        // The items in a folder, page by page; null when there is no such folder.
        private async Task<List<GraphItem>> List(string relDir)
        {
            var items = new List<GraphItem>();
            // The first request uses the relative folder; later ones follow Graph's absolute next
            // link until it is null.
            for (var next = relDir; next != null;)
            {
                using var response = await Request(HttpMethod.Get, next, ":/children");
                // A 404 on any page discards the pages already read and returns null.
                if (response == null) return null;
                var page = await response.Content.Deserialise<GraphList<GraphItem>>();
                // A page without a value list counts as empty.
                items.AddRange(page.Value ?? new List<GraphItem>());
                next = page.NextLink;
            }
            return items;
        }
    }
}
