/*
 * Collects one page of pull-request results for a single category. PRDataPage keeps the page's
 * hasNextPage and endCursor, then passes each dated item of the requested category to Upsert under
 * its slug as a PRUserDate.
 */
using Octokit.GraphQL;
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitionLibrary.Shared;
using Octokit;
using Repository = Octokit.Repository;

namespace DefinitionLibrary.GitHub
{
    class PRUserDate
    {
        /// <summary>
        /// Login, display name and optional UTC date of one pull-request user.
        /// </summary>
        public string Login;
        public string Name;
        public DateTime? DateUtc;

        public PRUserDate(string login, string name, DateTime? date)
        {
            Login = login;
            Name = name;
            DateUtc = date;
        }
    }

    class PRDataPage
    {
        /// <summary>
        /// Defaults are replaced by the constructor arguments.
        /// </summary>
        public bool hasNextPage = false;
        public string endCursor = null;

        /// <summary>
        /// slug and PRUserDate
        /// </summary>
        public Dictionary<string, List<PRUserDate>> Data = new Dictionary<string, List<PRUserDate>>();

        public PRDataPage(bool hsp, string endCursor, PullRequestCategory prCategory, IEnumerable<PRDataPageItem> items)
        {
            hasNextPage = hsp;
            this.endCursor = endCursor;
            
            // Items with no date are dropped first, so item.DateUtc.Value below never throws.
            foreach (var item in items.Where(i => i.DateUtc.HasValue))
            {
                // Items of any other category are skipped, so Data holds only slugs from
                // prCategory.
                if (prCategory == item.Category)
                    Data.Upsert(item.Slug,new PRUserDate(item.Login, item.Name, item.DateUtc.Value));
            }
        }
    }
}
