/*
 * Stores versioned definitions and code files for one directory on the local or network file
 * system, and answers the storage-location interface from those files. Each slug has a JSON
 * container holding its full metadata history, and all history queries go through the private
 * GetMetaDataHistory overload. Publish, UpdateMaintainer and the removal methods work on the same
 * container, content files and optional description markdown, all reached through ToLocalPath.
 * Collaborators are read from the directory's Windows access rules, and access for the current
 * user is found by probing reads and writes in GetConnectionInfoForCurrentUser. That call sets
 * StorageAccessType and IsPublishable; until it runs, IsPublishable is false.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DefinitionLibrary.FileSystem
{
    public class FileSystemStorageLocation : IRemoteStorageLocation
    {
        /// <summary>
        /// Set only by the constructor, despite not being readonly. Publish reads UserInfo.Login
        /// without a null check, while UpdateMaintainer and TryCheckAccess use null-conditional
        /// access.
        /// </summary>
        private FileSystemAuthenticationContext authContext;
        /// <summary>
        /// Root directory of the location. It also serves as LocationId, Label and the Url of every
        /// published Revision.
        /// </summary>
        private readonly string path;
        private readonly IFileLogger logger;
        private readonly string pluginVersion;
        /// <summary>
        /// Login-to-display-name cache shared by GetAllLatestAuthoringInfo and
        /// GetAllCurrentCollaboratorsInfo. The second one adds or removes entries according to
        /// Allow and Deny rules.
        /// </summary>
        private ConcurrentDictionary<string, UserInfo> UserInfoByLogin = new ConcurrentDictionary<string, UserInfo>();
        /// <summary>
        /// Time limit for walking the directory's access rules in GetAllCurrentCollaboratorsInfo.
        /// </summary>
        private int NumAccessPermissionTimeoutSeconds = 10;

        public static string RemoteLocationType = "File System";

        public string LocationType => RemoteLocationType;
        public string LocationId => path;
        public string Owner { get => ""; }
        public string Label => path;
        public bool RequiresAuth => false;
        public IAuthenticationContext AuthContext => authContext;
        public bool IsPublishable { get; private set; }
        public bool IsOrganisationOwnershipType { get => false; }
        public StorageAccessType StorageAccessType { get; private set; }

        public string GetDescriptionViewInBrowserUrl(string slug) => "file:///" + path.Replace("\\", "/") + "/documentation/" + slug + ".description.md";

        public async Task<string> GetPublicDefinitionUrl(string slug, int version = 0)
        {
            // A version of 0 means "latest": it is replaced by the newest history entry's version.
            // If no metadata exists, it stays 0.
            if (version == 0) version = (await GetMetaData(slug, ContentFormat.Definition))?.Version ?? 0;
            return "file:///" + path.Replace("\\", "/") + "/" + Helper.RelPath_Content(ContentFormat.Definition, slug, version);
        }


        public FileSystemStorageLocation(FileSystemAuthenticationContext authContext, string path, IFileLogger logger, string pluginVersion)
        {
            this.path = path;
            this.logger = logger;
            this.authContext = authContext;
            this.pluginVersion = pluginVersion;
        }

        /// <summary>
        /// Nothing to resolve for a file-system location, so success is reported with no message.
        /// </summary>
        public Task<Tuple<bool, string>> ResolveUrl() => Task.FromResult(new Tuple<bool, string>(true, null));
        public StorageAccessType GetAccessType()
        {
            // Read / write is determined by location settings loaded in GetConnectionInfoForCurrentUser
            return StorageAccessType.Private;
        }

        public Task<List<MetaData>> GetMetaData()
        {
            // Takes the last entry of each slug's date-ordered history, i.e. the newest revision
            // per slug. If the scan failed, the whole result is null.
            List<MetaData> latestMetaDataBySlug = GetMetaDataHistoryForAllSlugs()?.Values?.Select(v => v.Last()).ToList();
            return Task.FromResult(latestMetaDataBySlug);
        }

        /// <summary>
        /// Builds each slug's history, sorted by ascending DateTimeUtc, from every metadata
        /// container in the JSON folder. Returns null if listing or reading throws.
        /// </summary>
        private Dictionary<string /*slug*/, List<MetaData>> GetMetaDataHistoryForAllSlugs()
        {
            Dictionary<string, List<MetaData>> metaDataBySlug = new Dictionary<string, List<MetaData>>();
            var relativeDir = Helper.RelPath_Json();
            var dir = ToLocalPath(relativeDir);
            string fileName = "";
            try
            {
                // Creating the folder lets a fresh location return an empty dictionary instead of
                // failing.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                foreach (var fp in Directory.GetFiles(dir))
                {
                    // The extension is stripped first, so a file named abc.metadata.json becomes
                    // abc.metadata, which passes the check below and gives slug abc.
                    fileName = Path.GetFileNameWithoutExtension(fp);

                    if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".metadata"))
                    {
                        var i = fileName.IndexOf('.');
                        var slug = fileName.Substring(0, i);
                        // ContentFormat.Unknown accepts containers of any format. Slugs whose
                        // container has no file, fails to read, or yields no usable entries are
                        // left out.
                        if (GetMetaDataHistory(slug, ContentFormat.Unknown, out var metaDataHistory, out var metaDataContainer) && metaDataHistory != null && !metaDataBySlug.ContainsKey(slug))
                        {
                            metaDataBySlug.Add(slug, metaDataHistory.OrderBy(md => md.DateTimeUtc).ToList());
                        }
                    }
                }
                return metaDataBySlug;
            }
            catch (Exception ex)
            {
                logger?.Log("An error occurred while retrieving file names", ex, new object[] { "FileName", fileName, "dir", dir ?? "null" });
            }
            return null;
        }

        public async Task<MetaData> GetMetaData(string slug, ContentFormat cf)
        {
            var history = await GetMetaDataHistory(slug, cf);
            if (history == null)
            {
                return null;
            }
            // List.Reverse works in place on the freshly built list, so FirstOrDefault returns the
            // entry appended last to the container. That is file order, not date order.
            history.Reverse();
            return history?.FirstOrDefault();
        }

        public async Task<MetaData?> GetMetaData(string slug, int version, ContentFormat cf)
        {
            var history = await GetMetaDataHistory(slug, cf);
            if (history == null)
            {
                return null;
            }
            // Because the list is reversed, when several entries share a version, the one appended
            // later wins. UpdateMaintainer appends entries that reuse the latest version.
            history?.Reverse();
            return history?.FirstOrDefault(m => m.Version == version);
        }

        public Task<List<MetaData?>?> GetMetaDataHistory(string slug, ContentFormat cf)
        {
            // Collapses both "no container file" and "read failed" into a null result. Callers
            // that must tell them apart use the private overload.
            return Task.FromResult(GetMetaDataHistory(slug, cf, out var metaDataHistory, out var metaDataContainer) ? metaDataHistory : null);
        }

        /// <summary>
        /// Returns true with a null history when the slug's container file does not exist, and
        /// false when the container is empty, unreadable, or has an entry whose format differs from
        /// a specific cf. It returns true with a list when at least one entry deserialises.
        /// </summary>
        private bool GetMetaDataHistory(string slug, ContentFormat cf, out List<MetaData?> metaDataHistory, out MetaDataContainer? metaDataContainer)
        {
            metaDataHistory = null;
            metaDataContainer = null;

            try
            {
                var relativePath = Helper.RelPath_Json(slug);
                var localPath = ToLocalPath(relativePath);
                if (!File.Exists(localPath))
                {
                    // Note that IF the file does not exist, this method will NOT return an empty list.
                    return true;
                }

                var fileStr = File.ReadAllText(localPath);
                
                metaDataContainer = fileStr.Deserialise<MetaDataContainer>();
                // With a specific cf, every item must have that format; a single mismatch rejects
                // the whole container.
                if (metaDataContainer == null || metaDataContainer.Items == null || !metaDataContainer.Items.Any() || (cf != ContentFormat.Unknown && metaDataContainer.Items.Any(i => i.ContentFormat != cf)))
                {
                    return false;
                }

                foreach (var item in metaDataContainer.Items)
                {
                    // Entries whose metadata string does not deserialise are skipped. If all are
                    // skipped, the method still returns true with a null history.
                    var markdownMd = item.MetaDataStr.DeserialiseMetaData(slug, LocationId);
                    if (markdownMd != null)
                    {
                        // Author, note, date and format come from the container item, so they
                        // override any values embedded in the serialised metadata string.
                        markdownMd.Note = item.Note;
                        markdownMd.Author = item.Author;
                        markdownMd.DateTimeUtc = item.DateTime;
                        markdownMd.ContentFormat = item.ContentFormat;
                        if (metaDataHistory == null)
                        {
                            metaDataHistory = new List<MetaData?>();
                        }
                        metaDataHistory.Add(markdownMd);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.Log("Exception during reading meta data container", ex, new object[] { "slug", slug });
            }
            return false;
        }



        public Task<string> GetDescriptionMarkdown(string slug)
        {
            // The description markdown is optional. A missing file gives a null result, not an
            // exception.
            var relMarkdownDir = Helper.RelPath_Md(slug);
            var localMarkdownPath = ToLocalPath(relMarkdownDir);
            if (File.Exists(localMarkdownPath))
            {
                return Task.FromResult(File.ReadAllText(localMarkdownPath));
            }
            return Task.FromResult<string>(null);
        }

        public Task<byte[]> GetDefinitionContents(string slug, int version = 0, bool okIfNotFound = false)
            => GetDefinitionOrCodeContents(ContentFormat.Definition, slug, version, okIfNotFound);

        public Task<byte[]> GetCodeContents(ContentFormat cf, string slug, int version = 0, bool okIfNotFound = false)
        {
            return GetDefinitionOrCodeContents(cf, slug, version, okIfNotFound);
        }

        /// <summary>
        /// Version 0 is passed unchanged to Helper.RelPath_Content. A missing file gives null
        /// regardless of okIfNotFound, and read errors are not caught here.
        /// </summary>
        private Task<byte[]> GetDefinitionOrCodeContents(ContentFormat cf, string slug, int version = 0, bool okIfNotFound = false)
        {
            var relFilePath = Helper.RelPath_Content(cf, slug, version);
            var localFilePath = ToLocalPath(relFilePath);
            if (!File.Exists(localFilePath))
            {
                return Task.FromResult<byte[]>(null);
            }

            return Task.FromResult(File.ReadAllBytes(localFilePath));
        }

        public async Task<DefinitionCompareResult> ShallowCompareWithRemote(byte[] content, string slug, int version, ContentFormat cf)
        {
            try
            {
                // A null content gives a null hash, which is then compared with the stored hash.
                var argSha1 = content?.CalculateGitSha1();
                // The discard drops the container; only the parsed history is needed for the
                // comparison.
                if (!GetMetaDataHistory(slug, cf, out var metaDataHistory, out var _))
                {
                    return new DefinitionCompareResult { ValidConnection = false };
                }

                // Get most recent revision
                var latest = metaDataHistory?.OrderByDescending(md => md.DateTimeUtc)
                    .ThenByDescending(md => md.Version)
                    .First();
                // Null when no container exists, because GetMetaDataHistory returns true with a
                // null history in that case.
                if (latest == null)
                {
                    return new DefinitionCompareResult { ValidConnection = false }; // Slug not found
                }
                
                // Get the requested version
                var match = metaDataHistory?.FirstOrDefault(md => md.Version == version);
                if (match == null)
                {
                    return new DefinitionCompareResult { ValidConnection = false }; // Slug not found
                }

                // Positive when the requested version is behind. For example, latest 5 and
                // requested 3 give a difference of 2.
                var versionDiff = latest.Version - version;
                var sha1Remote = match.Sha1;
                if (string.IsNullOrEmpty(match.Sha1))
                {
                    // Just in case Sha1 was null, try to determine it from the content
                    var contentRemote = cf == ContentFormat.Definition ? await GetDefinitionContents(slug, version, false) : await GetCodeContents(cf, slug, version);
                    if (contentRemote == null || contentRemote.Length == 0)
                    {
                        return new DefinitionCompareResult { ValidConnection = false };
                    }
                    sha1Remote = contentRemote.CalculateGitSha1();
                    if (string.IsNullOrEmpty(sha1Remote))
                    {
                        return new DefinitionCompareResult { ValidConnection = false };
                    }
                }
                return new DefinitionCompareResult
                {
                    Changed = !sha1Remote.Eq(argSha1),
                    VersionDiff = versionDiff,
                };
            }
            catch (Exception ex)
            {
                logger?.Log("Error in ShallowCompareWithRemote in FileSystemStorageLocation", ex, new object[] { "slug", slug, "version", version, "contentLength", content?.Length ?? 0 });
            }
            return new DefinitionCompareResult { ValidConnection = false };
        }

        /// <summary>
        /// Appends a new version: the content file is written first, then the updated container,
        /// then the description markdown if one was given. A failure partway through leaves the
        /// files already written in place.
        /// </summary>
        public Task<PublishResult> Publish(Func<DateTime, byte[]> finaliseContent, MetaData newMetaData, string descriptionMarkdown = null, Guid? originalDocumentId = null)
        {
            if (!GetMetaDataHistory(newMetaData.Slug, newMetaData.ContentFormat, out var metaDataHistoryUnused, out var metaDataContainer))
            {
                return Task.FromResult(new PublishResult { Success = false });
            }
            // A missing container file means this is the slug's first publish, so an empty
            // container is started.
            metaDataContainer = metaDataContainer ?? new MetaDataContainer { Items = new List<MetaDataContainerItem>() };

            // The next version is one above the highest existing one. For example, history
            // versions 1, 2 and 4 give 5, and no history gives 1.
            var version = metaDataHistoryUnused == null || !metaDataHistoryUnused.Any() ? 1 : metaDataHistoryUnused.Max(i => i.Version) + 1;

            try
            {
                // Write the content file
                var content = finaliseContent(newMetaData.DateTimeUtc.ToLocalTime());
                // The path without a version number is the one returned as Revision.RelativePath.
                // The file itself is written to the versioned path below.
                var relCodePath = Helper.RelPath_Content(newMetaData.ContentFormat, newMetaData.Slug);
                newMetaData.Sha1 = content.CalculateGitSha1();
                newMetaData.Maintainer = authContext.UserInfo.Login;
                newMetaData.Version = version;
                newMetaData.SerialiseMetaData();
                var relContentPath = Helper.RelPath_Content(newMetaData.ContentFormat, newMetaData.Slug, version);

                // Determine what the file name should be
                var localContentPath = ToLocalPath(relContentPath);
                var directory = Path.GetDirectoryName(localContentPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write the file. Overwrite if necessary
                File.WriteAllBytes(localContentPath, content);

                // Update the MetaData history in the container
                var relJsonDir = Helper.RelPath_Json();
                var metaDataContainerItem = new MetaDataContainerItem
                {
                    MetaDataStr = newMetaData.SerialiseMetaData(),
                    DateTime = newMetaData.DateTimeUtc,
                    Author = authContext.UserInfo.Login,
                    Note = newMetaData.Note,
                    ContentFormat = newMetaData.ContentFormat
                };
                metaDataContainer.Items.Add(metaDataContainerItem);
                var metaDataContainerStr = metaDataContainer.Serialise();
                var relativeJsonPath = Helper.RelPath_Json(newMetaData.Slug);
                var localJsonPath = ToLocalPath(relativeJsonPath);
                directory = Path.GetDirectoryName(localJsonPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The whole container is rewritten with the new item at the end, which later
                // readers treat as the latest entry.
                File.WriteAllText(localJsonPath, metaDataContainerStr);

                if (!string.IsNullOrEmpty(descriptionMarkdown))
                {
                    var relMarkdownPath = Helper.RelPath_Md(newMetaData.Slug);
                    var localMarkdownPath = ToLocalPath(relMarkdownPath);
                    directory = Path.GetDirectoryName(localMarkdownPath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    File.WriteAllText(localMarkdownPath, descriptionMarkdown);
                }

                return Task.FromResult(new PublishResult
                {
                    Success = true,
                    Revision = new Revision
                    {
                        RelativePath = relCodePath,
                        Version = version,
                        Name = newMetaData.Name,
                        Slug = newMetaData.Slug,
                        OriginalDocumentId = originalDocumentId,
                        Url = path,
                        Date = newMetaData.DateTimeUtc.ToLocalTime()
                    }
                });
            }
            catch (Exception ex)
            {
                logger?.Log("Error in writing to files", ex);
            }
            return Task.FromResult(new PublishResult { Success = false, Error = "Error in writing to files" });
        }

        public Task<bool> UpdateMaintainer(string slug, ContentFormat cf, string maintainer) 
        {
            // Fails when the container is unreadable or has no file, so only slugs that already
            // have a container can change maintainer.
            if (!GetMetaDataHistory(slug, cf, out var metaDataHistory, out var metaDataContainer) || metaDataContainer == null)
            {
                return Task.FromResult(false);
            }

            // The newest revision by date is copied. Only its maintainer changes; its version is
            // kept.
            var lastRevision = metaDataHistory.OrderBy(i => i.DateTimeUtc).LastOrDefault();
            var oldMaintainer = lastRevision.Maintainer;

            var userInfo = new MetaData(lastRevision) { Maintainer = maintainer};
            var metaDataContainerItem = new MetaDataContainerItem
            {
                MetaDataStr = userInfo.SerialiseMetaData(),
                DateTime = DateTime.UtcNow,
                Note = "Updated maintainer from " + oldMaintainer + " to " + maintainer,
                Author = authContext.UserInfo?.Login,
                ContentFormat = lastRevision.ContentFormat
            };
            metaDataContainer.Items.Add(metaDataContainerItem);
            var metaDataContainerStr = metaDataContainer.Serialise();
            var localJsonPath = ToLocalPath(Helper.RelPath_Json(slug));
            File.WriteAllText(localJsonPath, metaDataContainerStr);
            // Success is judged by the container file still existing after the write. Write errors
            // are not caught here.
            return Task.FromResult(File.Exists(localJsonPath));
        }

        public Task<bool> RemoveCode(ContentFormat cf, string slug) => RemoveDefinitionOrCode(cf, slug);

        public Task<bool> RemoveDefinition(string slug) => RemoveDefinitionOrCode(ContentFormat.Definition, slug);

        /// <summary>
        /// Deletes every versioned content file of the slug in the format's folder, plus its
        /// container and description markdown. It refuses when either the content files or the
        /// container is missing.
        /// </summary>
        private Task<bool> RemoveDefinitionOrCode(ContentFormat cf, string slug)
        {
            var pathsToDelete = new List<string>();

            // A mustHaveSubstring of null means no substring filter. Two expected dots mean file
            // names with at least one dot before the extension.
            var codeFilePathsOnRemote = GetAllFilePathsForSlugInRelativeFolder(slug, Helper.RelPath_Content(cf), null, 2);
            if (codeFilePathsOnRemote == null)
            {
                return Task.FromResult(false);
            }

            var relativeJsonPath = Helper.RelPath_Json(slug);
            var localJsonPath = ToLocalPath(relativeJsonPath);
            if (!File.Exists(localJsonPath))
            {
                return Task.FromResult(false);
            }
            pathsToDelete.AddRange(codeFilePathsOnRemote);
            pathsToDelete.Add(localJsonPath);

            // The markdown file is an optional file. Including it here.
            var relativeMarkdownPath = Helper.RelPath_Md(slug);
            var localMarkdownPath = ToLocalPath(relativeMarkdownPath);
            if (File.Exists(localMarkdownPath))
            {
                pathsToDelete.Add(localMarkdownPath);
            }

            // Do the deletion
            try
            {
                // Deletions run in order. An exception stops the loop after the earlier files are
                // already gone, and false is returned.
                foreach (var p in pathsToDelete)
                {
                    File.Delete(p);
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                logger?.Log("Error when trying to delete file", ex);
            }

            return Task.FromResult(false);
        }

        public Task<List<PRAuthorDateSummary>> GetAllLatestAuthoringInfo()
        {
            try
            {
                // A null result from the scan makes the Keys access throw; the catch then logs it
                // and returns null.
                var historyBySlug = GetMetaDataHistoryForAllSlugs();
                var tuples = new List<PRAuthorDateSummary>();
                foreach (var slug in historyBySlug.Keys)
                {
                    // Authors are taken from every revision of the slug, not just the latest one.
                    var logins = historyBySlug[slug].Select(m => m.Author).Distinct().ToList();
                    var nameByLogin = new Dictionary<string, string>();
                    foreach (var login in logins)
                    {
                        if (UserInfoByLogin.ContainsKey(login))
                        {
                            nameByLogin.Add(login, UserInfoByLogin[login].Name);
                        }
                        else
                        {
                            // Unknown logins are turned into names and cached, so later calls and
                            // other slugs reuse them.
                            var name = ToName(login);
                            if (!UserInfoByLogin.ContainsKey(login))
                            {
                                UserInfoByLogin[login] = new UserInfo() { Login = login, Name = name };
                            }
                            nameByLogin.Add(login, name);
                        }
                    }
                    // The history is ordered by ascending date, so Last gives the slug's most
                    // recent change time.
                    tuples.Add(new PRAuthorDateSummary(slug, historyBySlug[slug].Last().DateTimeUtc, nameByLogin));
                }
                return Task.FromResult(tuples);
            }
            catch(Exception ex)
            {
                logger?.Log("Error in GetAllLatestAuthoringInfo", ex, new object[] { "LocationId", LocationId });
            }
            return Task.FromResult<List<PRAuthorDateSummary>>(null);
        }

        /// <summary>
        /// Lists accounts whose access rules on the root directory grant write or full modify
        /// rights. It returns null on timeout or on any error.
        /// </summary>
        public async Task<List<UserInfo>?> GetAllCurrentCollaboratorsInfo()
        {
            // This is best effort.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(NumAccessPermissionTimeoutSeconds));
            try
            {
                var collaborators = new Dictionary<string, UserInfo>();
                var deniedLogins = new HashSet<string>();
                await Task.Run(() =>
                {
                    var directoryInfo = new DirectoryInfo(path);
                    // Rules are read as SecurityIdentifier values, both explicit and inherited.
                    // The casts below then skip any rule that is not in that form.
                    var dirAccessRules = directoryInfo.GetAccessControl().GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));

                    foreach (System.Security.AccessControl.FileSystemAccessRule rule in dirAccessRules)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        var ntAccount = rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
                        if (ntAccount == null)
                        {
                            continue;
                        }

                        System.Security.Principal.IdentityReference identity = null;
                        try
                        {
                            // Translation failures, such as for SIDs with no account name, are
                            // swallowed, and the rule is skipped.
                            identity = ntAccount.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount;
                        }
                        catch { }

                        if (identity == null)
                        {
                            continue;
                        }

                        var login = identity.Value;
                        var name = ToName(login);

                        // Check if the rule grants write access or modify rights
                        if ((rule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Write) != 0 ||
                            (rule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Modify) == System.Security.AccessControl.FileSystemRights.Modify)
                        {
                            UserInfo ui;

                            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                            {
                                UserInfoByLogin.Upsert(login, new UserInfo() { Name = name, Login = login });
                                collaborators[login] = new UserInfo() { Name = name, Login = login };
                            }
                            else if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny)
                            {
                                // A login that is denied anywhere is excluded from the final list,
                                // whatever order its Allow and Deny rules appear in.
                                deniedLogins.Add(login);
                                UserInfoByLogin.TryRemove(login, out ui);
                            }
                        }
                    }
                }, cts.Token);

                // Sorted by login so the list order is stable between calls.
                return collaborators.Values.Where(v => !deniedLogins.Contains(v.Login)).OrderBy(v => v.Login).ToList();
            }
            catch (OperationCanceledException)
            {
                logger?.Log("Operation timed out while checking access to path", new object[] { "Path", path });
            }
            catch (Exception ex)
            {
                logger?.Log("Error retrieving users with write access", ex, new object[] { "Path", path });
            }

            return null;
        }

        public Task GetConnectionInfoForCurrentUser()
        {
            // Read access decides whether the location is usable, and write access decides whether
            // it is publishable. A failed check, such as one with no current login, makes the
            // location Inaccessible.
            if (TryCheckAccess(out var hasReadAccess, out var hasWriteAccess) && hasReadAccess)
            {
                StorageAccessType = StorageAccessType.Private;
                IsPublishable = hasWriteAccess;
            }
            else
            {
                StorageAccessType = StorageAccessType.Inaccessible;
                IsPublishable = false;
            }

            return Task.CompletedTask;
        }

        public bool SaveChangedCachesToFile()
        {
            // Not using any caches
            return true;
        }


        private string ToName(string login) =>  login.Contains(@"\") ? login.Split('\\')[1] : login;

        /// <summary>
        /// Takes the slug from before the first dot and the version from after the last dot of the
        /// name without its extension. For example, abc.def.3.json gives slug abc and version 3. It
        /// returns false when parsing fails.
        /// </summary>
        private bool GetComponentsOfFilePath(string fp, string fileNameMustContainSubstring, int expectedNumDots, out string slug, out int version)
        {
            version = 0;
            slug = null;
            if (string.IsNullOrEmpty(fp) || (!string.IsNullOrEmpty(fileNameMustContainSubstring) && !fp.Contains(fileNameMustContainSubstring)))
            {
                return false;
            }

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fp);

            var indices = fileNameWithoutExtension.IndicesOf('.');
            var numDotsInFileName = indices.Count;
            // With expectedNumDots of 2, at least one dot must remain once the extension is
            // removed.
            if (indices == null || numDotsInFileName < expectedNumDots - 1)
            {
                return false;
            }
            slug = fileNameWithoutExtension.Substring(0, indices.FirstOrDefault());
            if (string.IsNullOrEmpty(slug))
            {
                return false;
            }
            return int.TryParse(fileNameWithoutExtension.Substring(indices.Last() + 1), out version);
        }

        /// <summary>
        /// Groups a folder's matching files by slug, with each slug's paths listed in ascending
        /// version order. It returns null when the folder is missing or listing fails, and throws
        /// on an empty folder argument.
        /// </summary>
        private Dictionary<string, List<string>> GetFilePathsBySlugInRelativeFolder(string folder, string mustHaveSubstring, int expectedNumDots)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("Folder argument cannot be null or empty.", nameof(folder));
            }

            var localDir = ToLocalPath(folder);
            if (!Directory.Exists(localDir))
            {
                return null;
            }

            var filePathByChangeIncrementBySlug = new Dictionary<string, Dictionary<int, string>>();
            try
            {
                foreach (var fp in Directory.GetFiles(localDir))
                {
                    if(GetComponentsOfFilePath(fp, mustHaveSubstring, expectedNumDots, out var slug, out var changeIncrement))
                    {
                        filePathByChangeIncrementBySlug.Upsert(slug, changeIncrement, fp);
                    }
                }

                var relativePathsBySlug = new Dictionary<string, List<string>>();
                foreach (var slug in filePathByChangeIncrementBySlug.Keys.OrderBy(x => x))
                {
                    // Versions sort numerically, so version 10 comes after version 9 rather than
                    // after version 1.
                    relativePathsBySlug.Upsert(slug, filePathByChangeIncrementBySlug[slug].Keys.OrderBy(ci => ci).Select(ci => filePathByChangeIncrementBySlug[slug][ci]).ToList());
                }

                return relativePathsBySlug;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while retrieving file names: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Null means either that the folder could not be read or that the slug has no files there.
        /// </summary>
        private List<string> GetAllFilePathsForSlugInRelativeFolder(string slug, string folder, string mustHaveSubstring, int expectedNumDots)
        {
            var filePathsBySlug = GetFilePathsBySlugInRelativeFolder(folder, mustHaveSubstring, expectedNumDots);
            if (filePathsBySlug == null || !filePathsBySlug.ContainsKey(slug))
            {
                return null;
            }
            return filePathsBySlug[slug];
        }

        /// <summary>
        /// Relative paths from Helper may use forward slashes; they are converted to backslashes
        /// before being joined to the root. For example, json/abc.json becomes json\abc.json under
        /// the root.
        /// </summary>
        private string ToLocalPath(string originalRelativePath)
        {
            // Sanitize path - use the right slashes
            var relativePath = originalRelativePath.Replace("/", @"\");

            // Combine with the absolute root of this location
            var absPath = Path.Combine(path, relativePath);

            return absPath;
        }

        /// <summary>
        /// Returns false only when no login-based slug can be made. Otherwise it returns true, and
        /// the two flags report what the probes found.
        /// </summary>
        protected bool TryCheckAccess(out bool hasReadAccess, out bool hasWriteAccess)
        {
            hasReadAccess = false;
            hasWriteAccess = false;

            // Only the part of the login before the first '@' is used, passed through ToSlug, to
            // name the probe file.
            var userLocalSlug = authContext.UserInfo?.Login?.Split('@')?.First()?.ToSlug();
            if (string.IsNullOrEmpty(userLocalSlug))
            {
                return false;
            }
            
            try
            {
                if (Directory.Exists(path) || File.Exists(path))
                {
                    // Enumerating entries forces an actual read, so a directory that exists but
                    // cannot be listed counts as unreadable.
                    Directory.EnumerateFileSystemEntries(path).Any();
                    hasReadAccess = true;
                }
            }
            catch
            {
                hasReadAccess = false;
            }

            try
            {
                // The probe file name includes the user's slug, so each user writes a separately
                // named file. It is deleted straight away, and success of both steps counts as
                // write access.
                string testWritePath = Path.Combine(path, "test_write" + userLocalSlug + ".tmp");
                File.WriteAllText(testWritePath, "test");
                File.Delete(testWritePath);
                hasWriteAccess = true;
            }
            catch
            {
                hasWriteAccess = false;
            }

            return true;
        }
    }
}
