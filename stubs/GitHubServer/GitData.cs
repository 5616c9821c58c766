// Part of a small working replacement of GitHub's API for running the GitHub part here, on 127.0.0.1:
// accounts, and a repository's real git data (blobs, trees, commits addressed by git-style sha1, refs), its pull requests,
// and the work done on them (files at a commit, three-way merge, a path's history as `git log -- path` gives it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GitHubStub
{
    public class Account
    {
        public long Id;
        public string Login, Name;
        public bool IsOrganization;
    }

    public class Entry
    {
        public string Type, Sha; // Type: "blob" or "tree"
        public Entry(string type, string sha) { Type = type; Sha = sha; }
    }

    public class Commit
    {
        public string Sha, Tree, Message, AuthorLogin, AuthorName, AuthorEmail;
        public List<string> Parents = new List<string>();
        public DateTime Date; // UTC
    }

    public class Pull
    {
        public int Number;
        public string Title, Body, Head, Base, HeadSha, Author, State = "open", MergeSha;
        public DateTime Created;
        public DateTime? MergedAt, ClosedAt;
    }

    public class Repo
    {
        public long Id;
        public string Owner, Name, DefaultBranch = "main";
        public bool Private;
        public readonly Dictionary<string, string> Collaborators = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // login -> permission
        public readonly Dictionary<string, string> Refs = new Dictionary<string, string>(); // "heads/main" -> commit sha
        public readonly Dictionary<string, List<string>> Protection = new Dictionary<string, List<string>>(); // branch -> logins allowed to push (null: anyone)
        public readonly Dictionary<string, object> Objects = new Dictionary<string, object>(); // sha -> byte[] | Dictionary<string, Entry> | Commit
        public readonly List<Pull> Pulls = new List<Pull>();

        public string FullName => Owner + "/" + Name;
        public string Branch(string name) => Refs.TryGetValue("heads/" + name, out var sha) ? sha : null;
        public byte[] Blob(string sha) => sha != null && Objects.TryGetValue(sha, out var o) ? o as byte[] : null;
        public Dictionary<string, Entry> Tree(string sha) => sha != null && Objects.TryGetValue(sha, out var o) ? o as Dictionary<string, Entry> : null;
        public Commit Commit(string sha) => sha != null && Objects.TryGetValue(sha, out var o) ? o as Commit : null;

        public Commit ResolveCommit(string refOrSha)
        {
            if (refOrSha == null) return null;
            var name = refOrSha.StartsWith("refs/") ? refOrSha.Substring(5) : refOrSha;
            return Commit(Branch(name) ?? (Refs.TryGetValue(name, out var sha) ? sha : name));
        }

        // A tree sha, or the tree of a commit sha or branch.
        public string ResolveTree(string treeish) => Tree(treeish) != null ? treeish : ResolveCommit(treeish)?.Tree;

        public string PutBlob(byte[] data) => Store("blob", data, data);

        public string PutTree(Dictionary<string, Entry> entries)
        {
            var bytes = new MemoryStream();
            foreach (var e in entries.OrderBy(e => e.Value.Type == "tree" ? e.Key + "/" : e.Key, StringComparer.Ordinal))
            {
                var head = Encoding.UTF8.GetBytes((e.Value.Type == "tree" ? "40000 " : "100644 ") + e.Key + "\0");
                bytes.Write(head, 0, head.Length);
                bytes.Write(Enumerable.Range(0, 20).Select(i => Convert.ToByte(e.Value.Sha.Substring(i * 2, 2), 16)).ToArray(), 0, 20);
            }
            return Store("tree", bytes.ToArray(), entries);
        }

        public string PutCommit(Commit c)
        {
            var text = new StringBuilder("tree " + c.Tree + "\n");
            foreach (var p in c.Parents) text.Append("parent " + p + "\n");
            var who = $"{c.AuthorName} <{c.AuthorEmail}> {new DateTimeOffset(c.Date).ToUnixTimeSeconds()} +0000\n";
            text.Append("author " + who + "committer " + who + "\n" + c.Message);
            c.Sha = Store("commit", Encoding.UTF8.GetBytes(text.ToString()), c);
            return c.Sha;
        }

        string Store(string kind, byte[] data, object obj)
        {
            var head = Encoding.ASCII.GetBytes(kind + " " + data.Length + "\0");
            using (var sha1 = SHA1.Create())
            {
                var sha = BitConverter.ToString(sha1.ComputeHash(head.Concat(data).ToArray())).Replace("-", "").ToLowerInvariant();
                if (!Objects.ContainsKey(sha)) Objects[sha] = obj;
                return sha;
            }
        }

        // All files under a tree: path -> blob sha.
        public Dictionary<string, string> Files(string treeSha)
        {
            var files = new Dictionary<string, string>();
            if (treeSha != null) AddFiles(treeSha, "", files);
            return files;
        }

        void AddFiles(string treeSha, string prefix, Dictionary<string, string> files)
        {
            foreach (var e in Tree(treeSha))
                if (e.Value.Type == "tree") AddFiles(e.Value.Sha, prefix + e.Key + "/", files);
                else files[prefix + e.Key] = e.Value.Sha;
        }

        public string BuildTree(Dictionary<string, string> files)
        {
            var entries = new Dictionary<string, Entry>();
            foreach (var g in files.GroupBy(f => f.Key.Split('/')[0]))
                entries[g.Key] = files.ContainsKey(g.Key) ? new Entry("blob", files[g.Key])
                    : new Entry("tree", BuildTree(g.ToDictionary(f => f.Key.Substring(g.Key.Length + 1), f => f.Value)));
            return PutTree(entries);
        }

        // The entry at a path under a tree ("" is the tree itself), or null.
        public Entry Find(string treeSha, string path)
        {
            var e = treeSha == null ? null : new Entry("tree", treeSha);
            foreach (var part in (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (e?.Type != "tree" || !Tree(e.Sha).TryGetValue(part, out e)) return null;
            return e;
        }

        public HashSet<string> Ancestors(string sha)
        {
            var seen = new HashSet<string>();
            var todo = new Stack<string>();
            if (sha != null) todo.Push(sha);
            while (todo.Count > 0)
            {
                var s = todo.Pop();
                if (seen.Add(s)) foreach (var p in Commit(s).Parents) todo.Push(p);
            }
            return seen;
        }

        // Commit dates only grow from parent to child here, so the latest common ancestor is a best merge base.
        public string MergeBase(string a, string b) =>
            Ancestors(a).Intersect(Ancestors(b)).OrderByDescending(s => Commit(s).Date).FirstOrDefault();

        // Three-way merge of the files of two commits; null when both sides changed a file differently.
        public Dictionary<string, string> Merge(string baseSha, string ours, string theirs)
        {
            Dictionary<string, string> b = Files(Commit(baseSha)?.Tree), o = Files(Commit(ours).Tree), t = Files(Commit(theirs).Tree);
            var result = new Dictionary<string, string>();
            foreach (var path in b.Keys.Union(o.Keys).Union(t.Keys))
            {
                b.TryGetValue(path, out var bv); o.TryGetValue(path, out var ov); t.TryGetValue(path, out var tv);
                if (ov != tv && ov != bv && tv != bv) return null;
                var v = ov == tv || tv == bv ? ov : tv;
                if (v != null) result[path] = v;
            }
            return result;
        }

        // The commits that changed a path, newest first, with git's default history simplification:
        // a merge that kept one parent's version follows that parent only and is not listed.
        public List<Commit> History(string start, string path)
        {
            var shown = new List<Commit>();
            var seen = new HashSet<string>();
            var todo = new List<Commit> { Commit(start) };
            while (todo.Count > 0)
            {
                var c = todo.OrderByDescending(x => x.Date).First();
                todo.Remove(c);
                if (!seen.Add(c.Sha)) continue;
                var mine = Find(c.Tree, path)?.Sha;
                var same = c.Parents.Select(Commit).FirstOrDefault(p => Find(p.Tree, path)?.Sha == mine);
                if (same != null) { todo.Add(same); continue; }
                if (mine != null || c.Parents.Count > 0) shown.Add(c);
                todo.AddRange(c.Parents.Select(Commit));
            }
            return shown;
        }
    }
}
