// Small working replacement of GitHub's API for running the GitHub part here, on 127.0.0.1: the REST calls that Octokit
// (under /api/v3/) and the code's own HttpClient (under the bare base URL) make, POST /graphql (GraphQL.cs), raw file
// content at /raw/{owner}/{repo}/{ref-or-sha}/{path}, and a stand-in OAuth device flow that grants a token at once.
// Repositories keep real git data (GitData.cs): what is written can be read back, listed and its history computed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GitHubStub
{
    public class GitHubServer : IDisposable
    {
        internal readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Repo> Repos = new Dictionary<string, Repo>(StringComparer.OrdinalIgnoreCase); // "owner/name"
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); // token -> login
        readonly Dictionary<string, string> deviceCodes = new Dictionary<string, string>(); // device code -> login it grants
        readonly object gate = new object();
        HttpListener listener;
        long nextId = 1;
        DateTime lastTime;

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Prefix of the html_url values (the code parses repository URLs of this form).</summary>
        public string HtmlBaseUrl { get; set; } = "https://github.com";
        /// <summary>The user whom the OAuth device flow signs in.</summary>
        public string DeviceFlowLogin { get; set; }

        public GitHubServer(int port = 0) { Port = port; }

        /// <summary>mono GitHubServer.exe [port] [login [repo ...]]: starts it, with a user who signs in and owns the repos.</summary>
        public static void Main(string[] args)
        {
            var server = new GitHubServer(args.Length > 0 ? int.Parse(args[0]) : 0).Start();
            if (args.Length > 1)
            {
                server.AddUser(args[1]);
                server.DeviceFlowLogin = args[1];
                foreach (var repo in args.Skip(2)) server.AddRepository(args[1], repo);
            }
            Console.WriteLine("DEFINITIONLIBRARY_GITHUB_API_BASE_URL=" + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public GitHubServer Start()
        {
            for (var attempt = 0; ; attempt++)
            {
                var port = Port;
                if (port == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { listener.Start(); Port = port; break; }
                catch (Exception) when (Port == 0 && attempt < 5) { listener.Close(); }
            }
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() { try { listener?.Close(); } catch (ObjectDisposedException) { } }
        public void Dispose() => Stop();

        // ---- Seeding and reading back, for tests ----

        public void AddUser(string login, string name = null) => AddAccount(login, name, false);
        public void AddOrganization(string login, string name = null) => AddAccount(login, name, true);

        void AddAccount(string login, string name, bool organization)
        {
            lock (gate) Accounts[login] = new Account { Id = nextId++, Login = login, Name = name, IsOrganization = organization };
        }

        /// <summary>An empty repository (no branch yet); the owner account is made a user if unknown.</summary>
        public void AddRepository(string owner, string name, bool isPrivate = false)
        {
            lock (gate)
            {
                if (!Accounts.ContainsKey(owner)) AddUser(owner);
                Repos[owner + "/" + name] = new Repo { Id = nextId++, Owner = Accounts[owner].Login, Name = name, Private = isPrivate };
            }
        }

        /// <summary>permission: "pull", "triage", "push", "maintain" or "admin". The owner of a user's repository is admin.</summary>
        public void AddCollaborator(string owner, string repo, string login, string permission = "push")
        {
            lock (gate)
            {
                if (!Accounts.ContainsKey(login)) AddUser(login);
                Repos[owner + "/" + repo].Collaborators[login] = permission;
            }
        }

        public string IssueToken(string login)
        {
            lock (gate)
            {
                var token = "gho_" + Guid.NewGuid().ToString("N");
                tokens[token] = Accounts[login].Login;
                return token;
            }
        }

        /// <summary>Commits one file (null content removes it) on a branch, creating the branch if missing; returns the commit sha.</summary>
        public string PutFile(string owner, string repo, string branch, string path, byte[] content, string message, string login = null)
        {
            lock (gate) return CommitFile(Repos[owner + "/" + repo], branch, path, content, message, login ?? owner);
        }

        public byte[] GetFile(string owner, string repo, string refOrSha, string path)
        {
            lock (gate)
            {
                var r = Repos[owner + "/" + repo];
                var c = r.ResolveCommit(refOrSha);
                var e = c == null ? null : r.Find(c.Tree, path);
                return e?.Type == "blob" ? r.Blob(e.Sha) : null;
            }
        }

        public string GetBranch(string owner, string repo, string branch)
        {
            lock (gate) return Repos[owner + "/" + repo].Branch(branch);
        }

        // ---- HTTP ----

        class Reply
        {
            public int Status;
            public object Json;
            public byte[] Bytes;
        }

        static Reply Ok(object json, int status = 200) => new Reply { Status = status, Json = json };
        static Reply Err(int status, string message) => Ok(D("message", message, "documentation_url", "https://docs.github.com/rest"), status);
        static Reply NoContent() => new Reply { Status = 204, Bytes = new byte[0] };

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var req = ctx.Request;
                var body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd().Trim();
                var raw = req.RawUrl;
                var qi = raw.IndexOf('?');
                var query = Form(qi < 0 ? "" : raw.Substring(qi + 1));
                var path = (qi < 0 ? raw : raw.Substring(0, qi)).Split('/').Where(s => s.Length > 0).Select(Uri.UnescapeDataString).ToList();
                if (path.Count > 1 && path[0] == "api" && path[1] == "v3") path.RemoveRange(0, 2);
                else if (path.Count > 1 && path[0] == "api" && path[1] == "graphql") path.RemoveAt(0);
                var args = body.StartsWith("{") ? Json().DeserializeObject(body) as Dictionary<string, object> : Form(body);
                lock (gate) reply = Route(req.HttpMethod, path, query, args ?? new Dictionary<string, object>(), Caller(req.Headers["Authorization"]));
            }
            catch (Exception e)
            {
                reply = Err(500, e.Message);
            }
            try
            {
                var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(Json().Serialize(reply.Json));
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.Bytes != null ? "application/octet-stream" : "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { /* the client went away */ }
        }

        static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };

        static Dictionary<string, object> Form(string text) =>
            text.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2))
                .GroupBy(kv => Unescape(kv[0])).ToDictionary(g => g.Key, g => (object)(g.Last().Length > 1 ? Unescape(g.Last()[1]) : ""));

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        // The signed-in login, null when no token was sent (also "Authorization: token" with no value), "" for an unknown token.
        string Caller(string authorization)
        {
            var space = (authorization ?? "").IndexOf(' ');
            var token = space < 0 ? "" : authorization.Substring(space + 1).Trim();
            return token.Length == 0 ? null : tokens.TryGetValue(token, out var login) ? login : "";
        }

        Reply Route(string method, List<string> p, Dictionary<string, object> q, Dictionary<string, object> a, string me)
        {
            var first = p.Count > 0 ? p[0] : "";
            if (first == "login") return Login(method, string.Join("/", p), a);
            if (me == "") return Err(401, "Bad credentials");
            if (first == "graphql" && method == "POST")
                return me == null ? Err(401, "This endpoint requires you to be authenticated.")
                    : Ok(GraphQL.Answer(this, Str(a, "query"), a.TryGetValue("variables", out var v) ? v as Dictionary<string, object> : null, me));
            if (first == "user" && method == "GET" && p.Count <= 2)
            {
                if (me == null) return Err(401, "Requires authentication");
                if (p.Count == 1) return Ok(UserJson(me));
                if (p[1] == "repos")
                {
                    // Unlike GitHub, per_page is not capped at 100 here, and the reply carries no
                    // Link header, so a client that pages by following Link headers sees only the
                    // first page. GitHub's type, affiliation, visibility and sort parameters are
                    // ignored here.
                    int page = int.TryParse(Str(q, "page"), out var pg) ? pg : 1, per = int.TryParse(Str(q, "per_page"), out var pp) ? pp : 30;
                    return Ok(Repos.Values.Where(r => Permission(r, me) != null).OrderBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
                        .Skip((page - 1) * per).Take(per).Select(r => RepoJson(r, me)).ToList());
                }
            }
            if (first == "users" && p.Count == 2 && method == "GET")
                return Accounts.ContainsKey(p[1]) ? Ok(UserJson(p[1])) : Err(404, "Not Found");
            if ((first == "repos" || first == "raw") && p.Count >= 3)
            {
                var repo = Repos.TryGetValue(p[1] + "/" + p[2], out var r) && CanRead(r, me) ? r : null;
                if (first == "raw")
                {
                    var c = repo?.ResolveCommit(p.Count > 3 ? p[3] : null);
                    var e = c == null ? null : repo.Find(c.Tree, string.Join("/", p.Skip(4)));
                    return e?.Type == "blob" ? new Reply { Status = 200, Bytes = repo.Blob(e.Sha) } : new Reply { Status = 404, Bytes = Encoding.UTF8.GetBytes("404: Not Found") };
                }
                if (repo == null) return Err(404, "Not Found");
                if (method != "GET" && Rank(Permission(repo, me)) < 2)
                    return me == null ? Err(401, "Requires authentication") : Err(403, $"Permission to {repo.FullName} denied to {me}.");
                return RepoRoute(method, repo, p.Skip(3).ToList(), q, a, me);
            }
            return Err(404, "Not Found");
        }

        Reply Login(string method, string path, Dictionary<string, object> a)
        {
            if (path == "login/device/code" && method == "POST")
            {
                var code = Guid.NewGuid().ToString("N");
                deviceCodes[code] = DeviceFlowLogin;
                return Ok(D("device_code", code, "user_code", code.Substring(0, 4).ToUpperInvariant() + "-" + code.Substring(4, 4).ToUpperInvariant(),
                    "verification_uri", BaseUrl + "/login/device", "expires_in", 900, "interval", 1));
            }
            if (path == "login/oauth/access_token" && method == "POST")
            {
                var code = Str(a, "device_code");
                if (code == null || !deviceCodes.TryGetValue(code, out var login))
                    return Ok(D("error", "expired_token", "error_description", "The device code is unknown or was used already."));
                deviceCodes.Remove(code);
                if (login == null || !Accounts.ContainsKey(login))
                    return Ok(D("error", "access_denied", "error_description", "No known user is set to sign in (DeviceFlowLogin)."));
                return Ok(D("access_token", IssueToken(login), "token_type", "bearer", "scope", "repo"));
            }
            if (path == "login/device" && method == "GET") return Ok(D("message", "Nothing to enter: this server grants the device flow at once."));
            return Err(404, "Not Found");
        }

        Reply RepoRoute(string m, Repo repo, List<string> p, Dictionary<string, object> q, Dictionary<string, object> a, string me)
        {
            var n = p.Count;
            var what = n > 0 ? p[0] : "";
            if (n == 0 && m == "GET") return Ok(RepoJson(repo, me));
            if (what == "contents") return Contents(m, repo, string.Join("/", p.Skip(1)), q, a, me);
            if (what == "collaborators" && m == "GET")
            {
                if (n == 2) return Permission(repo, p[1]) != null ? NoContent() : Err(404, "Not Found");
                if (Rank(Permission(repo, me)) < 2) return Err(403, "Must have push access to view repository collaborators.");
                var min = Math.Max(0, Rank(Str(q, "permission")));
                var logins = (Accounts[repo.Owner].IsOrganization ? new string[0] : new[] { repo.Owner }).Concat(repo.Collaborators.Keys);
                return Ok(logins.Where(l => Rank(Permission(repo, l)) >= min).Select(l =>
                {
                    var u = UserJson(l);
                    var rank = Rank(Permission(repo, l));
                    u["permissions"] = D("pull", rank >= 0, "triage", rank >= 1, "push", rank >= 2, "maintain", rank >= 3, "admin", rank >= 4);
                    u["role_name"] = Permission(repo, l);
                    return u;
                }).ToList());
            }
            // GitHub pages this list at 30 branches by default. Here every branch comes back in
            // one reply, sorted by name.
            if (what == "branches" && m == "GET" && n == 1)
                return Ok(repo.Refs.Keys.Where(k => k.StartsWith("heads/")).Select(k => k.Substring(6)).OrderBy(b => b, StringComparer.Ordinal)
                    .Select(b => BranchJson(repo, b)).ToList());
            if (what == "branches" && n >= 2)
            {
                if (repo.Branch(p[1]) == null) return Err(404, "Branch not found");
                if (n == 2 && m == "GET") return Ok(BranchJson(repo, p[1]));
                // GitHub requires required_status_checks, enforce_admins,
                // required_pull_request_reviews and restrictions in this body. Here only
                // restrictions.users is read and kept, and teams, apps and the other settings are
                // ignored. The reply holds only the URL and the users.
                if (n == 3 && p[2] == "protection" && m == "PUT")
                {
                    var restrictions = a.TryGetValue("restrictions", out var rv) ? rv as Dictionary<string, object> : null;
                    var users = restrictions == null ? null : List(restrictions, "users").Select(u => u.ToString()).ToList();
                    repo.Protection[p[1]] = users;
                    return Ok(D("url", ApiUrl(repo, "branches/" + p[1] + "/protection"),
                        "restrictions", users == null ? null : D("users", users.Where(Accounts.ContainsKey).Select(UserJson).ToList(), "teams", new object[0], "apps", new object[0])));
                }
            }
            if (what == "git" && n >= 2) return Git(m, repo, p, a, me);
            if (what == "pulls") return Pulls(m, repo, p, a, me);
            return Err(404, "Not Found");
        }

        Reply Contents(string m, Repo repo, string path, Dictionary<string, object> q, Dictionary<string, object> a, string me)
        {
            if (m == "GET")
            {
                var refName = Str(q, "ref") ?? repo.DefaultBranch;
                var c = repo.ResolveCommit(refName);
                if (c == null) return Err(404, repo.Refs.Count == 0 ? "This repository is empty." : "No commit found for the ref " + refName);
                var e = repo.Find(c.Tree, path);
                if (e == null) return Err(404, "Not Found");
                if (e.Type == "blob") return Ok(ContentJson(repo, path, e, refName, true));
                return Ok(repo.Tree(e.Sha).OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => ContentJson(repo, path.Length == 0 ? x.Key : path + "/" + x.Key, x.Value, refName, false)).ToList());
            }
            if (m != "PUT" && m != "DELETE") return Err(404, "Not Found");
            var branch = Str(a, "branch") ?? repo.DefaultBranch;
            var head = repo.Branch(branch);
            if (head == null && repo.Refs.Count > 0) return Err(404, "Branch " + branch + " not found");
            if (!MayPush(repo, branch, me)) return Err(409, "Protected branch update failed for refs/heads/" + branch + ".");
            var old = repo.Find(repo.Commit(head)?.Tree, path)?.Sha;
            if (m == "DELETE" && old == null) return Err(404, "Not Found");
            if (old != null && Str(a, "sha") == null) return Err(422, "Invalid request.\n\n\"sha\" wasn't supplied.");
            if (old != null && Str(a, "sha") != old) return Err(409, path + " does not match " + Str(a, "sha"));
            // GitHub rejects a PUT or DELETE of contents that has no message with 422. Here a
            // missing message is accepted, and NewCommit stores it as an empty commit message.
            var content = m == "PUT" ? Convert.FromBase64String(Str(a, "content") ?? "") : null;
            var sha = CommitFile(repo, branch, path, content, Str(a, "message"), me);
            var file = content == null ? null : ContentJson(repo, path, repo.Find(repo.Commit(sha).Tree, path), branch, false);
            return Ok(D("content", file, "commit", CommitJson(repo, sha)), m == "PUT" && old == null ? 201 : 200);
        }

        string CommitFile(Repo repo, string branch, string path, byte[] content, string message, string login)
        {
            var head = repo.Branch(branch);
            var files = repo.Files(repo.Commit(head)?.Tree);
            if (content == null) files.Remove(path);
            else files[path] = repo.PutBlob(content);
            var sha = NewCommit(repo, repo.BuildTree(files), head == null ? new List<string>() : new List<string> { head }, message, login);
            repo.Refs["heads/" + branch] = sha;
            return sha;
        }

        Reply Git(string m, Repo repo, List<string> p, Dictionary<string, object> a, string me)
        {
            var kind = p[1];
            if (kind == "blobs" && m == "POST" && p.Count == 2)
            {
                var content = Str(a, "content") ?? "";
                var sha = repo.PutBlob(Str(a, "encoding") == "base64" ? Convert.FromBase64String(content) : Encoding.UTF8.GetBytes(content));
                return Ok(D("sha", sha, "url", ApiUrl(repo, "git/blobs/" + sha)), 201);
            }
            if (kind == "trees" && m == "POST" && p.Count == 2)
            {
                var baseTree = Str(a, "base_tree");
                var baseSha = baseTree == null ? null : repo.ResolveTree(baseTree);
                if (baseTree != null && baseSha == null) return Err(422, "base_tree " + baseTree + " is not a valid tree");
                var files = repo.Files(baseSha);
                // In GitHub's tree API an item may give content instead of sha to make a new blob,
                // and may be of type tree or commit with its own mode. Here mode, type and content
                // are ignored, so an item with content and no sha removes its path just as a null
                // sha does.
                foreach (var item in List(a, "tree").OfType<Dictionary<string, object>>())
                {
                    string path = Str(item, "path"), sha = Str(item, "sha");
                    foreach (var k in files.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList()) files.Remove(k);
                    if (sha == null) continue; // a null sha removes the path
                    if (repo.Blob(sha) == null) return Err(422, "tree.sha " + sha + " is not a valid blob");
                    files[path] = sha;
                }
                return Ok(TreeJson(repo, repo.BuildTree(files)), 201);
            }
            if (kind == "commits" && m == "POST" && p.Count == 2)
            {
                var tree = Str(a, "tree");
                var parents = List(a, "parents").Select(x => x.ToString()).ToList();
                if (repo.Tree(tree) == null || parents.Any(x => repo.Commit(x) == null)) return Err(422, "Tree SHA or parent SHA does not exist");
                return Ok(CommitJson(repo, NewCommit(repo, tree, parents, Str(a, "message"), me)), 201);
            }
            if (kind != "refs") return Err(404, "Not Found");
            if (m == "POST" && p.Count == 2)
            {
                string full = Str(a, "ref") ?? "", sha = Str(a, "sha");
                if (!full.StartsWith("refs/") || full.Count(ch => ch == '/') < 2) return Err(422, "Reference name must start with 'refs/' and have at least two slashes.");
                if (repo.Refs.ContainsKey(full.Substring(5))) return Err(422, "Reference already exists");
                if (repo.Commit(sha) == null) return Err(422, "Object does not exist");
                repo.Refs[full.Substring(5)] = sha;
                return Ok(RefJson(repo, full.Substring(5)), 201);
            }
            var name = string.Join("/", p.Skip(2));
            if (name.StartsWith("refs/")) name = name.Substring(5);
            if (!repo.Refs.ContainsKey(name)) return Err(422, "Reference does not exist");
            if (m == "PATCH")
            {
                var sha = Str(a, "sha");
                if (repo.Commit(sha) == null) return Err(422, "Object does not exist");
                if (Str(a, "force") != "True" && !repo.Ancestors(sha).Contains(repo.Refs[name])) return Err(422, "Update is not a fast forward");
                if (name.StartsWith("heads/") && !MayPush(repo, name.Substring(6), me)) return Err(422, "Protected branch update failed for refs/" + name + ".");
                repo.Refs[name] = sha;
                return Ok(RefJson(repo, name));
            }
            if (m == "DELETE")
            {
                repo.Refs.Remove(name);
                if (name.StartsWith("heads/")) repo.Protection.Remove(name.Substring(6));
                return NoContent();
            }
            return Err(404, "Not Found");
        }

        Reply Pulls(string m, Repo repo, List<string> p, Dictionary<string, object> a, string me)
        {
            if (p.Count == 1 && m == "POST")
            {
                // GitHub lets head name a branch of another fork as "owner:branch". Here the part
                // before the colon is dropped, and head is always looked up as a branch of this
                // repository.
                string head = Str(a, "head") ?? "", bas = Str(a, "base") ?? "";
                head = head.Substring(head.IndexOf(':') + 1);
                string headSha = repo.Branch(head), baseSha = repo.Branch(bas);
                if (headSha == null || baseSha == null) return Err(422, "Validation Failed: head or base is not a branch");
                if (repo.Ancestors(baseSha).Contains(headSha)) return Err(422, $"Validation Failed: No commits between {bas} and {head}");
                if (repo.Pulls.Any(x => x.State == "open" && x.Head == head && x.Base == bas))
                    return Err(422, $"Validation Failed: A pull request already exists for {repo.Owner}:{head}.");
                // GitHub numbers pull requests in one sequence shared with issues, and gives each
                // one a separate global id. Here the number counts only this repository's pulls,
                // and PullJson reuses it as the id.
                var created = new Pull { Number = repo.Pulls.Count + 1, Title = Str(a, "title"), Body = Str(a, "body"), Head = head, Base = bas, HeadSha = headSha, Author = me, Created = Now() };
                repo.Pulls.Add(created);
                return Ok(PullJson(repo, created), 201);
            }
            var pr = p.Count >= 2 && int.TryParse(p[1], out var number) ? repo.Pulls.FirstOrDefault(x => x.Number == number) : null;
            if (pr == null) return Err(404, "Not Found");
            if (p.Count == 2 && m == "PATCH")
            {
                pr.Title = Str(a, "title") ?? pr.Title;
                pr.Body = Str(a, "body") ?? pr.Body;
                var state = Str(a, "state");
                if (state == "closed" && pr.State == "open") { pr.State = "closed"; pr.ClosedAt = Now(); }
                if (state == "open" && pr.State == "closed" && pr.MergedAt == null) { pr.State = "open"; pr.ClosedAt = null; }
                return Ok(PullJson(repo, pr));
            }
            if (p.Count == 3 && p[2] == "merge" && m == "PUT")
            {
                string headSha = repo.Branch(pr.Head), baseSha = repo.Branch(pr.Base);
                if (pr.State != "open" || headSha == null || baseSha == null) return Err(405, "Pull Request is not mergeable");
                if (Str(a, "sha") != null && Str(a, "sha") != headSha) return Err(409, "Head branch was modified. Review and try the merge again.");
                // GitHub also accepts "squash" and "rebase" here.
                if ((Str(a, "merge_method") ?? "merge") != "merge") return Err(422, "Only merge_method \"merge\" is served here.");
                var files = repo.Merge(repo.MergeBase(baseSha, headSha), baseSha, headSha);
                // GitHub merges file contents line by line, so edits to different lines of one
                // file on both sides still merge there. This stub answers 405 for them.
                if (files == null) return Err(405, "Pull Request is not mergeable"); // both sides changed a file
                if (!MayPush(repo, pr.Base, me)) return Err(405, "Protected branch update failed for refs/heads/" + pr.Base + ".");
                var message = (Str(a, "commit_title") ?? $"Merge pull request #{pr.Number} from {repo.Owner}/{pr.Head}") + "\n\n" + (Str(a, "commit_message") ?? pr.Title);
                var sha = NewCommit(repo, repo.BuildTree(files), new List<string> { baseSha, headSha }, message, me);
                repo.Refs["heads/" + pr.Base] = sha;
                pr.HeadSha = headSha;
                pr.MergeSha = sha;
                pr.MergedAt = pr.ClosedAt = repo.Commit(sha).Date;
                pr.State = "closed";
                return Ok(D("sha", sha, "merged", true, "message", "Pull Request successfully merged"));
            }
            return Err(404, "Not Found");
        }

        string NewCommit(Repo repo, string tree, List<string> parents, string message, string login)
        {
            var who = login != null && Accounts.TryGetValue(login, out var acc) ? acc : null;
            return repo.PutCommit(new Commit
            {
                Tree = tree, Parents = parents, Message = message ?? "", Date = Now(),
                AuthorLogin = who?.Login, AuthorName = who?.Name ?? who?.Login ?? "unknown", AuthorEmail = (who?.Login ?? "unknown") + "@users.noreply.github.com"
            });
        }

        // UTC now, strictly later than any time handed out before, so that histories order well.
        DateTime Now()
        {
            var now = DateTime.UtcNow;
            lastTime = now > lastTime ? now : lastTime.AddMilliseconds(1);
            return lastTime;
        }

        internal string Permission(Repo r, string login) =>
            login == null ? null
            : r.Owner.Equals(login, StringComparison.OrdinalIgnoreCase) && !Accounts[r.Owner].IsOrganization ? "admin"
            : r.Collaborators.TryGetValue(login, out var p) ? p : null;

        static int Rank(string permission) => Array.IndexOf(new[] { "pull", "triage", "push", "maintain", "admin" }, permission);
        internal bool CanRead(Repo r, string me) => !r.Private || Permission(r, me) != null;

        static bool MayPush(Repo r, string branch, string me) =>
            !r.Protection.TryGetValue(branch, out var users) || users == null || users.Contains(me, StringComparer.OrdinalIgnoreCase);

        // ---- JSON (GitHub's snake_case shapes, only the fields callers read plus identity) ----

        internal static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (var i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        internal static string Str(Dictionary<string, object> d, string key) =>
            d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        static IEnumerable<object> List(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is System.Collections.IEnumerable e && !(v is string) ? e.Cast<object>() : Enumerable.Empty<object>();

        internal static string Date(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        string ApiUrl(Repo r, string rest) => BaseUrl + "/api/v3/repos/" + r.FullName + (rest.Length > 0 ? "/" + rest : "");
        string Html(Repo r, string rest) => HtmlBaseUrl + "/" + r.FullName + rest;

        internal Dictionary<string, object> UserJson(string login)
        {
            var u = Accounts[login];
            return D("login", u.Login, "id", u.Id, "node_id", "U_" + u.Id, "name", u.Name, "email", null, "type", u.IsOrganization ? "Organization" : "User",
                "site_admin", false, "url", BaseUrl + "/api/v3/users/" + u.Login, "html_url", HtmlBaseUrl + "/" + u.Login);
        }

        Dictionary<string, object> RepoJson(Repo r, string me)
        {
            var rank = Rank(Permission(r, me));
            return D("id", r.Id, "node_id", "R_" + r.Id, "name", r.Name, "full_name", r.FullName, "owner", UserJson(r.Owner),
                "private", r.Private, "visibility", r.Private ? "private" : "public", "html_url", Html(r, ""), "url", ApiUrl(r, ""),
                "default_branch", r.DefaultBranch, "permissions", D("admin", rank >= 4, "maintain", rank >= 3, "push", rank >= 2, "triage", rank >= 1, "pull", rank >= 0));
        }

        Dictionary<string, object> BranchJson(Repo r, string branch)
        {
            var sha = r.Branch(branch);
            return D("name", branch, "commit", D("sha", sha, "url", ApiUrl(r, "commits/" + sha)), "protected", r.Protection.ContainsKey(branch));
        }

        Dictionary<string, object> RefJson(Repo r, string name) =>
            D("ref", "refs/" + name, "url", ApiUrl(r, "git/refs/" + name), "object", D("type", "commit", "sha", r.Refs[name], "url", ApiUrl(r, "git/commits/" + r.Refs[name])));

        Dictionary<string, object> CommitJson(Repo r, string sha)
        {
            var c = r.Commit(sha);
            var who = D("name", c.AuthorName, "email", c.AuthorEmail, "date", Date(c.Date));
            return D("sha", sha, "node_id", "C_" + sha, "url", ApiUrl(r, "git/commits/" + sha), "html_url", Html(r, "/commit/" + sha), "message", c.Message,
                "author", who, "committer", who, "tree", D("sha", c.Tree, "url", ApiUrl(r, "git/trees/" + c.Tree)),
                "parents", c.Parents.Select(x => D("sha", x, "url", ApiUrl(r, "git/commits/" + x))).ToList());
        }

        Dictionary<string, object> TreeJson(Repo r, string sha) =>
            D("sha", sha, "url", ApiUrl(r, "git/trees/" + sha), "truncated", false, "tree", r.Tree(sha).OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => D("path", e.Key, "mode", e.Value.Type == "tree" ? "040000" : "100644", "type", e.Value.Type, "sha", e.Value.Sha,
                    "size", r.Blob(e.Value.Sha)?.Length ?? 0, "url", ApiUrl(r, "git/" + e.Value.Type + "s/" + e.Value.Sha))).ToList());

        Dictionary<string, object> ContentJson(Repo r, string path, Entry e, string refName, bool withContent)
        {
            var blob = e.Type == "blob";
            var d = D("name", path.Split('/').Last(), "path", path, "sha", e.Sha, "size", r.Blob(e.Sha)?.Length ?? 0, "type", blob ? "file" : "dir",
                "url", ApiUrl(r, "contents/" + path + "?ref=" + refName), "html_url", Html(r, (blob ? "/blob/" : "/tree/") + refName + "/" + path),
                "git_url", ApiUrl(r, "git/" + e.Type + "s/" + e.Sha), "download_url", blob ? BaseUrl + "/raw/" + r.FullName + "/" + refName + "/" + path : null);
            if (withContent) { d["encoding"] = "base64"; d["content"] = Convert.ToBase64String(r.Blob(e.Sha)); }
            return d;
        }

        /// <summary>
        /// On GitHub, updated_at moves on every edit. Here it is the close time, or the creation
        /// time while open, so a title or body change through PATCH leaves it unchanged.
        /// </summary>
        Dictionary<string, object> PullJson(Repo r, Pull pr) =>
            D("id", pr.Number, "number", pr.Number, "state", pr.State, "title", pr.Title, "body", pr.Body, "user", UserJson(pr.Author),
                "head", D("ref", pr.Head, "sha", r.Branch(pr.Head) ?? pr.HeadSha, "label", r.Owner + ":" + pr.Head),
                "base", D("ref", pr.Base, "sha", r.Branch(pr.Base), "label", r.Owner + ":" + pr.Base),
                "merged", pr.MergedAt != null, "merge_commit_sha", pr.MergeSha, "created_at", Date(pr.Created), "updated_at", Date(pr.ClosedAt ?? pr.Created),
                "closed_at", pr.ClosedAt == null ? null : Date(pr.ClosedAt.Value), "merged_at", pr.MergedAt == null ? null : Date(pr.MergedAt.Value),
                "url", ApiUrl(r, "pulls/" + pr.Number), "html_url", Html(r, "/pull/" + pr.Number));
    }
}
