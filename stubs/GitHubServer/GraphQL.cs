// Part of a small working replacement of GitHub's API for running the GitHub part here, on 127.0.0.1: answers the
// GraphQL queries the GitHub part sends, recognised by their fields (not a GraphQL engine), with arguments read inline
// or from the variables, and computed from the repository's data:
//   repository { ref(qualifiedName) { target { history(first, path, since) { nodes { ... file(path) { object { oid } } } } } } }
//   repository { [alias:] object(expression: "rev" | "rev:path") { ... on Tree { entries { ... [alias:] entries } } / ... on Commit { history } } }
//   repository { pullRequests(first, after) { pageInfo edges { node { headRefName author bodyText mergeCommit { committedDate } } } } }
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static GitHubStub.GitHubServer;

namespace GitHubStub
{
    static class GraphQL
    {
        public static object Answer(GitHubServer server, string query, Dictionary<string, object> vars, string me)
        {
            query = query ?? "";
            string owner = Arg(query, "owner", vars), name = Arg(query, "name", vars);
            var repo = server.Repos.TryGetValue(owner + "/" + name, out var r) && server.CanRead(r, me) ? r : null;
            if (repo == null)
                return D("data", D("repository", null), "errors", new[] { D("type", "NOT_FOUND", "path", new[] { "repository" },
                    "message", $"Could not resolve to a Repository with the name '{owner}/{name}'.") });
            var q = new Query { Server = server, Repo = repo, Text = query, Vars = vars };
            var result = new Dictionary<string, object>();
            var obj = Regex.Match(query, @"(?:(\w+)\s*:\s*)?\bobject\s*\(");
            if (query.Contains("pullRequests")) result["pullRequests"] = q.PullRequests();
            else if (query.Contains("ref(")) result["ref"] = q.Ref(Arg(query, "qualifiedName", vars));
            else if (obj.Success) result[obj.Groups[1].Success ? obj.Groups[1].Value : "object"] = q.ObjectAt(Arg(query, "expression", vars));
            else return D("data", null, "errors", new[] { D("message", "This query is not one that this replacement of GitHub answers.") });
            return D("data", D("repository", result));
        }

        // The value of `name: "..."`, `name: 123` or `name: $var` (first occurrence).
        static string Arg(string query, string name, Dictionary<string, object> vars)
        {
            var m = Regex.Match(query, @"\b" + name + @"\s*:\s*(?:""([^""]*)""|\$(\w+)|(-?\d+))");
            if (!m.Success) return null;
            if (!m.Groups[2].Success) return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
            return vars != null && vars.TryGetValue(m.Groups[2].Value, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        class Query
        {
            public GitHubServer Server;
            public Repo Repo;
            public string Text;
            public Dictionary<string, object> Vars;

            bool Wants(string field) => Regex.IsMatch(Text, @"\b" + field + @"\b");

            public object Ref(string name)
            {
                var c = Repo.ResolveCommit(name);
                return c == null ? null : D("name", name, "target", CommitObject(c));
            }

            public object ObjectAt(string expression)
            {
                var i = (expression ?? "").IndexOf(':');
                var c = Repo.ResolveCommit(i < 0 ? expression : expression.Substring(0, i));
                if (c == null) return null;
                if (i < 0) return CommitObject(c);
                var e = Repo.Find(c.Tree, expression.Substring(i + 1));
                return e == null ? null : Obj(e, 0);
            }

            Dictionary<string, object> CommitObject(Commit c)
            {
                // Both dates come from the one commit date, whereas GitHub reports authoredDate
                // and committedDate separately, and they can differ.
                var d = D("__typename", "Commit", "oid", c.Sha, "message", c.Message, "authoredDate", Date(c.Date), "committedDate", Date(c.Date));
                if (Text.Contains("history(")) d["history"] = History(c);
                return d;
            }

            // A blob (with its text when asked) or a tree whose entries are listed as deep as the query nests `entries`.
            Dictionary<string, object> Obj(Entry e, int depth)
            {
                if (e.Type == "blob")
                {
                    var blob = D("__typename", "Blob", "oid", e.Sha);
                    var bytes = Repo.Blob(e.Sha);
                    if (Wants("text")) blob["text"] = bytes.Contains((byte)0) ? null : Encoding.UTF8.GetString(bytes);
                    return blob;
                }
                var tree = D("__typename", "Tree", "oid", e.Sha);
                var keys = Regex.Matches(Text, @"(?:(\w+)\s*:\s*)?\bentries\b").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : "entries").ToList();
                if (depth < keys.Count)
                    tree[keys[depth]] = Repo.Tree(e.Sha).OrderBy(x => x.Key, StringComparer.Ordinal)
                        .Select(x => D("name", x.Key, "type", x.Value.Type, "oid", x.Value.Sha, "object", Obj(x.Value, depth + 1))).ToList();
                return tree;
            }

            object History(Commit start)
            {
                var path = Arg(Text, "path", Vars) ?? "";
                var sinceText = Arg(Text, "since", Vars);
                var since = sinceText == null ? DateTime.MinValue
                    : DateTime.Parse(sinceText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Each argument is the first one of that name anywhere in the query text, so a
                // `first` meant for another field can be taken here. GitHub binds every argument
                // to its own field.
                var first = int.TryParse(Arg(Text, "first", Vars), out var f) ? f : int.MaxValue;
                var all = Repo.History(start.Sha, path).Where(c => c.Date >= since).ToList();
                var nodes = all.Take(first).Select(c =>
                {
                    var file = Repo.Find(c.Tree, path);
                    return D("oid", c.Sha, "message", c.Message, "authoredDate", Date(c.Date), "committedDate", Date(c.Date),
                        "author", D("name", c.AuthorName, "email", c.AuthorEmail, "date", Date(c.Date), "user", c.AuthorLogin == null ? null : D("login", c.AuthorLogin)),
                        "file", file == null ? null : D("path", path, "oid", file.Sha, "object", Obj(file, 0)));
                }).ToList();
                // GitHub gives opaque cursors. Here endCursor is plain text: the start sha, a
                // space, then the last node's index, so "<sha> 9" after ten nodes. History reads
                // no `after` to resume from it.
                return D("nodes", nodes, "totalCount", all.Count,
                    "pageInfo", D("hasNextPage", all.Count > nodes.Count, "endCursor", nodes.Count == 0 ? null : start.Sha + " " + (nodes.Count - 1)));
            }

            public object PullRequests()
            {
                var first = int.TryParse(Arg(Text, "first", Vars), out var f) ? f : 100;
                // The cursor is the pull request's number, so `after: "12"` resumes at number 13.
                // A cursor that is not an integer counts as 0, where GitHub would reject a cursor
                // it did not issue.
                var after = int.TryParse(Arg(Text, "after", Vars), out var a) ? a : 0;
                var rest = Repo.Pulls.Where(p => p.Number > after).OrderBy(p => p.Number).ToList();
                var page = rest.Take(first).ToList();
                var edges = page.Select(p =>
                {
                    var author = Server.Accounts[p.Author];
                    return D("cursor", p.Number.ToString(), "node", D("number", p.Number, "title", p.Title, "bodyText", p.Body ?? "",
                        "state", p.MergedAt != null ? "MERGED" : p.State.ToUpperInvariant(), "headRefName", p.Head, "baseRefName", p.Base,
                        "author", D("login", author.Login, "__typename", author.IsOrganization ? "Organization" : "User", "name", author.Name),
                        "mergedAt", p.MergedAt == null ? null : Date(p.MergedAt.Value),
                        "mergeCommit", p.MergeSha == null ? null : D("oid", p.MergeSha, "committedDate", Date(Repo.Commit(p.MergeSha).Date))));
                }).ToList();
                return D("totalCount", Repo.Pulls.Count, "edges", edges,
                    "pageInfo", D("hasNextPage", rest.Count > page.Count, "endCursor", page.Count == 0 ? null : page.Last().Number.ToString()));
            }
        }
    }
}
