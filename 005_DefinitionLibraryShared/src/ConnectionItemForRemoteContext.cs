/*
 * Wraps a connection's Url and lazily derives owner and repo names from its last two path
 * segments. Both names are computed together once, on the first read of either property.
 */
using System;

namespace DefinitionLibrary.Shared
{
    public class ConnectionItemForRemoteContext : ConnectionItem
    {
        public bool IsOrganisationOwnershipType { get; set; }
        public RepoAccessType RepoAccessType { get; set; }
        public bool IsPublishable { get; set; }
        /// <summary>
        /// True only when the repo was found public and is also marked publishable.
        /// </summary>
        public bool IsPublishablePublic(string login) => RepoAccessType == RepoAccessType.Public && IsPublishable;

        bool set = false;
        string owner;
        public string Owner
        {
            get
            {
                if (!set)
                {
                    Set();
                }
                return owner;
            }
        }

        string repo;

        public string Repo
        {
            get
            {
                if (!set)
                {
                    Set();
                }
                return repo;
            }
        }

        private void Set()
        {
            if (set) return;

            // Trailing slashes are trimmed first, so "a/b/c/" splits to a, b, c, giving owner b
            // and repo c; a Url with no slash yields one segment and indexing l - 2 throws.
            var split = Url.TrimEnd('/').Split('/');
            var l = split.Length;

            this.owner = split[l - 2];
            this.repo = split[l - 1];

            set = true;
        }

        /// <summary>
        /// Only Url is copied; the flags keep their defaults (false, Untested).
        /// </summary>
        public ConnectionItemForRemoteContext(ConnectionItem ci)
        {
            this.Url = ci.Url;
        }
    }
}
