/*
 * Places a snippet document's objects into a host document near the middle of the visible canvas
 * and wraps them in a new group. It also provides standalone helpers: URL classifiers for
 * SharePoint, OneDrive and GitHub; order-insensitive comparisons of dictionaries and lists; a race
 * that returns the first non-null task result; loading a plugin assembly from Grasshopper's
 * Components folder; inserting a Script chunk into Grasshopper XML; and small string utilities.
 * AddSnippet uses ComputeBoundingBox and ComputeNewPositions to move every object by the same
 * offset, so their layout relative to each other is kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;


namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        public static bool AddSnippet(this GH_Document hostDoc, GH_Document newDoc, string snippetNickName, string snippetDescription, out Guid? instanceId, out string error, IFileLogger logger)
        {
            // On every return instanceId is null; error is non-null exactly when false is
            // returned.
            instanceId = default;
            error = default;
            const float gap = 10; // Default gap size for spacing between objects

            try
            {
                // Get the current viewport info from the active canvas
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas == null)
                {
                    error = "Canvas is not available.";
                    return false;
                }

                // Visible region in canvas coordinates
                var visibleRegion = canvas.Viewport.VisibleRegion;

                // The snippet is anchored at the centre of the visible region, in canvas
                // coordinates.
                float centerX = visibleRegion.Left + visibleRegion.Width / 2;
                float centerY = visibleRegion.Top + visibleRegion.Height / 2;

                // Get objects in the new document
                var objects = newDoc.Objects.OfType<IGH_DocumentObject>().ToList();
                if (objects == null || !objects.Any())
                {
                    error = "No objects found in the snippet document.";
                    return false;
                }

                // Groups are kept apart so they can be added after the other objects and then
                // nested in the new outer group. As a result, the outer group's ObjectIDs lists
                // the non-group objects first and the sub-groups last.
                var instances = objects.Where(o => o is not GH_Group).ToList();
                var groups = objects.OfType<GH_Group>().ToList();


                // Compute its bounding rectangle
                RectangleF objectBRect = ComputeBoundingBox(objects);
                // Inflate grows each side by gap, so a 200 by 100 box at (50, 40) becomes 220 by
                // 120 at (40, 30), and pivots are offset from this enlarged origin.
                // FindNonOverlappingPosition returns only an X, so the enlarged box's top-left
                // lands at (newX, centerY): the snippet moves sideways but not up or down.
                objectBRect.Inflate(gap, gap);

                // Find a non-overlapping pivot position
                float newX = Helper.FindNonOverlappingPosition(centerX, centerY, objectBRect, hostDoc.Objects, gap);

                // Compute displacement
                var newPositions = ComputeNewPositions(objectBRect, objects, newX, centerY);

                //add components
                foreach (var obj in instances)
                {
                    if (newPositions.TryGetValue(obj.InstanceGuid, out PointF newPos))
                    {
                        // Update the object's pivot point
                        obj.Attributes.Pivot = newPos;
                    }
                    // Add the object to the host document
                    hostDoc.AddObject(obj, false, int.MaxValue);
                }

                // Create the new group
                var group = new GH_Group() { NickName = snippetNickName, Description = snippetDescription };
                group.CreateAttributes();
                // A group whose colour is Color.Empty gets a semi-transparent default with alpha
                // 150.
                if (group.Colour == Color.Empty) group.Colour = Color.FromArgb(150, 170, 135, 255); // Default group color

                foreach (var obj in instances)
                {
                    group.ObjectIDs.Add(obj.InstanceGuid);
                }
                // The outer group is added after all non-group objects; the sub-groups are added
                // after it and only then appended to its ObjectIDs.
                hostDoc.AddObject(group, false, int.MaxValue);

                // Now add the sub-Groups again to the GH Editor, so they are displayed     
                // With all attributes
                foreach (var grp in groups)
                {
                    if (newPositions.TryGetValue(grp.InstanceGuid, out PointF newPos))
                    {
                        // Update the group position
                        grp.Attributes.Pivot = newPos;
                    }
                    hostDoc.AddObject(grp, false, int.MaxValue);
                }

                foreach (var grp in groups)
                {
                    // Add the group to the main group
                    group.ObjectIDs.Add(grp.InstanceGuid);
                }

                //mark layout dirty
                foreach (var obj in objects)
                {
                    // Each object's layout is expired and rebuilt at its new pivot. The outer
                    // group's caches and layout are then expired so its outline is recomputed
                    // around the moved members before the redraw.
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                }
                group.ExpireCaches();
                group.Attributes.ExpireLayout();

                // Redraw the canvas to update the display
                Grasshopper.Instances.RedrawCanvas();

                return true;
            }
            catch (Exception ex)
            {
                // Objects already added to hostDoc before an exception stay there; only the
                // message is reported.
                error = $"Failed to add snippet: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Unions the Bounds of every object that has attributes, starting from the first such box.
        /// Objects with null attributes are skipped, and an empty list gives RectangleF.Empty.
        /// </summary>
        public static RectangleF ComputeBoundingBox(this List<IGH_DocumentObject> objects)
        {
            RectangleF bounds = RectangleF.Empty;
            foreach (var o in objects)
            {
                if (o.Attributes != null)
                    bounds = bounds.IsEmpty ? o.Attributes.Bounds : RectangleF.Union(bounds, o.Attributes.Bounds);
            }
            return bounds;
        }

        // Compute the new pivot position for each object
        // We assume newX, newY define where the top-left of oldBounds should be placed
        // 'oldBounds' is the original bounding box of all objects.
        // For each object, find offset from oldBounds origin and add new origin offset.
        private static Dictionary<Guid, PointF> ComputeNewPositions(RectangleF oldBounds, List<IGH_DocumentObject> objects, float newX, float newY)
        {
            var newPositions = new Dictionary<Guid, PointF>();

            foreach (var obj in objects)
            {
                // Unlike ComputeBoundingBox, a null Attributes throws here. Example: oldBounds.X
                // 40 and pivot X 150 give relX 110, so with newX 500 the pivot lands at 610.
                PointF oldPivot = obj.Attributes.Pivot;
                float relX = oldPivot.X - oldBounds.X;
                float relY = oldPivot.Y - oldBounds.Y;

                float finalX = newX + relX;
                float finalY = newY + relY;

                newPositions[obj.InstanceGuid] = new PointF(finalX, finalY);
            }

            return newPositions;
        }

        public static List<IContainerNode> RemoveMultipleInstancesInSameDocuments(this IEnumerable<IContainerNode> containerNodes)
        {
            // Null input gives null. Nodes are grouped by their parent document's GroupId and
            // their own InstanceId, and the first node of each group is kept in input order. Two
            // nodes with the same InstanceId under the same GroupId collapse to one, and null
            // nodes all share a key of two nulls.
            if (containerNodes == null) return null;

            // Group by the parent document's GroupId and InstanceId, then select the first from each group
            var filteredComponents = containerNodes
                .GroupBy(cn => new
                {
                    BaseUrl = cn?.ParentDocumentNode?.GroupId, // Null-safe navigation
                    InstanceId = cn?.InstanceId
                })
                .Select(group => group?.First()) // Null-safe selection of the first item in the group
                .ToList();

            return filteredComponents;

        }

        /// <summary>
        /// Lists are grouped with ListEqualityComparer and the first of each group is kept. The
        /// result is lazy, so the grouping runs again every time it is enumerated.
        /// </summary>
        public static IEnumerable<List<U>> GetDistinct<U>(this IEnumerable<List<U>> listOfLists)
        {
            // Group by value
            var groupedTraversals = listOfLists.GroupBy(
                traversal => (traversal),
                new ListEqualityComparer<U>());

            // Select only distinct traversals
            var distinctTraversals = groupedTraversals.Select(
                group => group.First());

            return distinctTraversals;
        }

        public static bool IsEqualTo_Simple(this Dictionary<string, double> dict1, Dictionary<string, double> dict2)
        {
            // Two nulls are equal and one null is not; otherwise counts must match and each key of
            // dict1 must map to an equal value in dict2. double.Equals is exact and treats NaN as
            // equal to NaN, so 0.1 + 0.2 and 0.3 differ.
            if (dict1 == null && dict2 == null)
            {
                return true; // Both are null
            }

            if (dict1 == null || dict2 == null)
            {
                return false; // One is null, the other isn't
            }

            if (dict1.Count != dict2.Count)
            {
                return false; // Different sizes
            }

            foreach (var kvp in dict1)
            {
                if (!dict2.ContainsKey(kvp.Key))
                {
                    return false; // Key not found in dict2
                }

                if (!dict2[kvp.Key].Equals(kvp.Value))
                {
                    return false; // Values differ
                }
            }

            foreach (var kvp in dict2)
            {
                if (!dict1.ContainsKey(kvp.Key))
                {
                    return false; // Key not found in dict1
                }
            }

            return true; // Passed all checks
        }

        public static bool IsEqualTo_Simple(this List<string> list1, List<string> list2)
        {
            // Unlike the dictionary overload, two null lists are not equal. Both lists are sorted,
            // so order is ignored but duplicates count: ["b","a","a"] equals ["a","a","b"] but not
            // ["a","b","b"].
            if (list1 == null || list2 == null)
                return false;

            if (list1.Count != list2.Count)
                return false;


            // Order both lists
            var orderedList1 = list1.OrderBy(x => x).ToList();
            var orderedList2 = list2.OrderBy(x => x).ToList();

            // Compare each element
            return orderedList1.SequenceEqual(orderedList2);
        }

        /// <summary>
        /// The host must end in .sharepoint.com, which -my.sharepoint.com hosts also do, and the
        /// first segment must be sites or teams. segments.Length counts that first segment, so at
        /// least requiredSegmentsAfterSite segments must follow it. With the default 2,
        /// /sites/team/docs (3 segments) passes and /sites/team fails.
        /// </summary>
        public static bool IsSharePointUrl(this string url, int requiredSegmentsAfterSite = 2)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            if (!uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
                return false;

            string[] segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length > 1 &&
                (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase) ||
                 segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
            {
                // Must have enough segments after "sites" or "teams"
                return segments.Length > requiredSegmentsAfterSite;
            }

            return false;
        }

        /// <summary>
        /// Both out flags are set from the host alone, so they can be true even when false is
        /// returned. Hosts other than *-my.sharepoint.com, 1drv.ms and onedrive.live.com return
        /// false at once. The numbered checks then run in order, and the first that applies
        /// decides.
        /// </summary>
        public static bool IsOneDriveUrl(this string url,out bool isOneDrivePersonal, out bool isShortenedOneDrive)
        {
            isOneDrivePersonal = false;
            isShortenedOneDrive = false;

            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            bool isEnterprise = uri.Host.EndsWith("-my.sharepoint.com", StringComparison.OrdinalIgnoreCase);
            isShortenedOneDrive = uri.Host.Equals("1drv.ms", StringComparison.OrdinalIgnoreCase);
            isOneDrivePersonal = isShortenedOneDrive || uri.Host.Equals("onedrive.live.com", StringComparison.OrdinalIgnoreCase);

            if (!isEnterprise && !isOneDrivePersonal && !isShortenedOneDrive)
                return false;

            // 1. Check shortened OneDrive links (1drv.ms)
            if (isShortenedOneDrive)
            {
                string[] shortPathSegments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // A 1drv.ms link needs two or more segments starting with f or u, so /f/abc passes
                // and /x/abc fails.
                return shortPathSegments.Length >= 2 &&
                      (shortPathSegments[0].Equals("f", StringComparison.OrdinalIgnoreCase) ||
                       shortPathSegments[0].Equals("u", StringComparison.OrdinalIgnoreCase));
            }

            // 2. Check onedrive.live.com with cid and id
            if (isOneDrivePersonal)
            {
                // Only onedrive.live.com reaches here, since 1drv.ms returned above. Both cid and
                // id must be present, with keys matched ignoring case.
                var queryParams = ParseQueryString(uri.Query);
                return queryParams.ContainsKey("cid") && queryParams.ContainsKey("id");
            }

            // 3. Check id query parameter for /personal or /Documents
            if (ParseQueryString(uri.Query).TryGetValue("id", out string idValue))
            {
                // Only *-my.sharepoint.com hosts remain. For example, id=%2Fpersonal%2Fuser
                // decodes to /personal/user and passes.
                string decodedId = Uri.UnescapeDataString(idValue);
                if (decodedId.StartsWith("/personal/", StringComparison.OrdinalIgnoreCase) ||
                    decodedId.StartsWith("/Documents", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // 4. Check account root redirect URL
            if (isEnterprise && uri.AbsolutePath.StartsWith("/:"))
            {
                // A sharing path such as /:f:/g/x/y splits into ":f:", "g", "x", "y". It passes
                // with four or more segments, :f: or :u: first, and g, p or r second.
                string[] accountSegments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (accountSegments.Length >= 4 &&
                    (accountSegments[0].Equals(":f:", StringComparison.OrdinalIgnoreCase) ||
                     accountSegments[0].Equals(":u:", StringComparison.OrdinalIgnoreCase)))
                {
                    if (new[] { "g", "p", "r" }.Contains(accountSegments[1], StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // 5. Check direct root paths
            if (isEnterprise)
            {
                string[] rootSegments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Otherwise the path must start with my or personal and have another segment, so
                // /personal/user passes and /personal alone fails.
                return rootSegments.Length > 1 &&
                      (rootSegments[0].Equals("my", StringComparison.OrdinalIgnoreCase) ||
                       rootSegments[0].Equals("personal", StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }

        /// <summary>
        /// Keys match ignoring case, and a later duplicate overwrites an earlier one. Pairs without
        /// exactly one '=' are dropped, so "flag" and "a=b=c" are ignored, and a query not starting
        /// with '?' gives an empty result. Uri.UnescapeDataString decodes percent escapes but
        /// leaves '+' as is.
        /// </summary>
        private static Dictionary<string, string> ParseQueryString(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query) || query[0] != '?') return result;

            var pairs = query.Substring(1).Split('&');
            foreach (var pair in pairs)
            {
                var keyValue = pair.Split('=');
                if (keyValue.Length == 2)
                {
                    string key = Uri.UnescapeDataString(keyValue[0]);
                    string value = Uri.UnescapeDataString(keyValue[1]);
                    result[key] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// UseShellExecute hands the string to the operating system shell, which opens it with the
        /// default handler for its scheme.
        /// </summary>
        public static void OpenInBrowser(this string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

        public static bool IsGitHubRepoUrl(this string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            if (!uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
                return false;

            string[] segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Should be exactly two segments: user and repo
            if (segments.Length != 2)
                return false;

            return true;
        }

        /// <summary>
        /// Tasks are checked in completion order, and the returned index is the position in the
        /// caller's list. A faulted or cancelled task makes the await rethrow, ending the search.
        /// Tasks not yet checked keep running, and an empty list or all-null results give null.
        /// </summary>
        public static async Task<Tuple<T,int>> FindFirstNonNullResult<T>(this List<Task<T>> tasks) where T : class
        {
            // Work on a copy of the task list
            var remainingTasks = new List<Task<T>>(tasks);

            while (remainingTasks.Any())
            {
                // Wait for the first task to complete
                Task<T> completedTask = await Task.WhenAny(remainingTasks);

                // Remove the completed task from the list
                remainingTasks.Remove(completedTask);

                // Get the result of the completed task
                T response = await completedTask;

                // Check responses
                if (response != null)
                {
                    int index = tasks.IndexOf(completedTask);
                    return new Tuple<T, int>(response, index);
                }
            }

            // All responses passed null
            // Return null
            return null;
        }

        public static List<IGH_DocumentObject> ValidObjects(this GH_Group g, GH_Document reference, bool topLevelOnly = true)
        {
            // A null group gives null and a group without ids gives an empty list. Ids that
            // FindObject cannot resolve or that make it throw are skipped, so a null reference
            // also ends in an empty list because each exception is caught. Results follow
            // ObjectIDs order.
            if (g == null)
                return null;

            if (g.ObjectIDs == null || g.ObjectIDs.Count == 0)
                return new List<IGH_DocumentObject>();

            List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();

            foreach (var objectId in g.ObjectIDs)
            {
                try
                {
                    IGH_DocumentObject o = reference.FindObject(objectId, topLevelOnly);
                    if (o != null)
                    {
                        objects.Add(o);
                    }
                }
                catch
                {

                }
            }

            return objects;
        }

        /// <summary>
        /// Returns the assembly with a null message on success, or null with an error message. An
        /// already loaded assembly whose simple name matches through Eq is returned without
        /// touching disk. Any exception, including a failed LoadFrom, is logged with the plugin
        /// name and reported with one generic message.
        /// </summary>
        public static Tuple<System.Reflection.Assembly, string> EnsureGrasshopperPluginLoaded(this string pluginName, IFileLogger logger)
        {
            try
            {
                // 1) Already loaded by exact simple name?
                System.Reflection.Assembly pluginAssembly = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name.Eq(pluginName));

                if (pluginAssembly != null)
                {
                    return new Tuple<System.Reflection.Assembly, string>(pluginAssembly, null);
                }

                // 2) Locate Grasshopper and Components folder relative to it
                var ghAssembly = typeof(Grasshopper.GUI.Canvas.GH_Canvas).Assembly;
                if (ghAssembly == null)
                {
                    return new Tuple<System.Reflection.Assembly, string>(null, "Could not locate Grasshopper assembly");
                }

                string ghFolder = System.IO.Path.GetDirectoryName(ghAssembly.Location);
                if (string.IsNullOrEmpty(ghFolder))
                {
                    return new Tuple<System.Reflection.Assembly, string>(null, "Could not determine the folder containing Grasshopper.dll");
                }

                // Only the Components folder beside Grasshopper's assembly is searched, and the
                // .gha file is preferred over the .dll.
                string ghComponentsFolder = System.IO.Path.Combine(ghFolder, "Components");
                string ladybugGhaPath = System.IO.Path.Combine(ghComponentsFolder, $"{pluginName}.gha");
                string ladybugDllPath = System.IO.Path.Combine(ghComponentsFolder, $"{pluginName}.dll");

                // 3) Prefer .gha, then .dll
                string candidatePath = null;
                if (System.IO.File.Exists(ladybugGhaPath))
                {
                    candidatePath = ladybugGhaPath;
                }
                else if (System.IO.File.Exists(ladybugDllPath))
                {
                    candidatePath = ladybugDllPath;
                }
                else
                {
                    string err = $"Can't find {pluginName} after checking {ladybugGhaPath ?? "null"} and {ladybugDllPath ?? "null"}";
                    return new Tuple<System.Reflection.Assembly, string>(null, err);
                }

                // 4) Load from the explicit path so we don't depend on resolvers
                var loaded = System.Reflection.Assembly.LoadFrom(candidatePath);
                return new Tuple<System.Reflection.Assembly, string>(loaded, loaded == null ? $"Assembly is null after loading from {candidatePath}" : null);
            }
            catch (Exception ex)
            {
                string err = "EnsureGrasshopperPluginLoaded unexpected error";
                logger?.Log(err, ex, "pluginName", pluginName);
                return new Tuple<System.Reflection.Assembly, string>(null, err);
            }
        }

        /// <summary>
        /// Characters other than ASCII letters, digits, hyphen, period and whitespace are deleted
        /// without splitting, so "foo_bar" becomes "Foobar". Each word keeps its first character
        /// upper-cased and the rest lower-cased, so "my-cool.file name" gives "MyCoolFileName" and
        /// "XML parser" gives "XmlParser". Null input throws from Regex.Replace.
        /// </summary>
        public static string ToPascalCase(this string input)
        {
            // Remove characters other than alphanumeric, hyphen, period or whitespace (used for splitting)
            string cleanedInput = Regex.Replace(input, @"[^a-zA-Z0-9\-\.\s]", "");

            // Split by hyphens, periods, or spaces; ensuring no empty entries
            var words = Regex.Split(cleanedInput, @"[\-\.\s]+");

            // Capitalize each word and join for PascalCase
            return string.Join("", words.Select(s => s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1).ToLower() : ""));
        }

        /// <summary>
        /// Returns (true, null) when the Script chunk was added or already existed, and (false,
        /// message) for null arguments or a missing container. The container is the first chunk
        /// anywhere in the document whose name matches containerName ignoring case. An existing
        /// Script chunk directly under its chunks leaves the document untouched.
        /// </summary>
        public static Tuple<bool, string> AddScriptChunkIfMissing(this XDocument doc, string base64Code, bool isSDK, ContentFormat cf, string containerName)
        {
            if (doc == null)
                return new Tuple<bool, string>(false, "XDocument is null");

            if (base64Code == null)
                return new Tuple<bool, string>(false, "sourceCode is null");

            string tagLanguageTitle = cf == ContentFormat.Python3 ? "Py3": cf == ContentFormat.IronPython? "IPy2": cf == ContentFormat.CSharp ? "C#" : "";

            // Find the Container chunk
            var containerChunk = doc.Descendants("chunk")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("name"), containerName, StringComparison.OrdinalIgnoreCase));

            if (containerChunk == null)
                return new Tuple<bool, string>(false, "No 'Container' chunk found in the document.");

            // Find or create <chunks> inside Container
            var chunksElement = containerChunk.Element("chunks");
            if (chunksElement == null)
            {
                chunksElement = new XElement("chunks", new XAttribute("count", "0"));
                containerChunk.Add(chunksElement);
            }

            // Check if a Script chunk already exists
            bool scriptExists = chunksElement.Elements("chunk")
                .Any(e => string.Equals((string)e.Attribute("name"), "Script", StringComparison.OrdinalIgnoreCase));
            if (scriptExists)
                return new Tuple<bool, string>(true, null);

            string taxon;
            string version;
            // C# gets taxon *.*.csharp with version *.*. IronPython and Python3 share *.*.python
            // and differ only in version, 2.* or 3.*. Other formats get *.* and an empty version.
            // In the chunk built below, MarshInputs is the inverse of isSDK in lowercase, and
            // base64Code goes into Text as given.
            switch (cf)
            {
                case ContentFormat.CSharp: 
                    taxon = "*.*.csharp";
                    version = "*.*";
                    break;
                case ContentFormat.IronPython:
                    taxon = "*.*.python";
                    version = "2.*";
                    break;
                case ContentFormat.Python3:
                    taxon = "*.*.python";
                    version = "3.*";
                    break;
                default:
                    taxon = "*.*";
                    version = "";
                    break;
            }
            // Create the recipient script chunk
            var scriptChunk = new XElement("chunk",
                new XAttribute("name", "Script"),
                    new XElement("items",
                        new XAttribute("count", "5"),
                        new XElement("item",
                            new XAttribute("name", "MarshGuids"),
                            new XAttribute("type_name", "gh_bool"),
                            new XAttribute("type_code", "1"),
                            "false"
                        ),
                        new XElement("item",
                            new XAttribute("name", "MarshInputs"),
                            new XAttribute("type_name", "gh_bool"),
                            new XAttribute("type_code", "1"),
                             (!isSDK).ToString().ToLower()
                        ),
                        new XElement("item",
                            new XAttribute("name", "MarshOutputs"),
                            new XAttribute("type_name", "gh_bool"),
                            new XAttribute("type_code", "1"),
                            "false"
                        ),
                        new XElement("item",
                            new XAttribute("name", "Text"),
                            new XAttribute("type_name", "gh_string"),
                            new XAttribute("type_code", "10"),
                            base64Code
                        ),
                        new XElement("item",
                            new XAttribute("name", "Title"),
                            new XAttribute("type_name", "gh_string"),
                            new XAttribute("type_code", "10"),
                            tagLanguageTitle
                        )
                    ),
                new XElement("chunks",
                    new XAttribute("count", "1"),
                    new XElement("chunk",
                        new XAttribute("name", "LanguageSpec"),
                        new XElement("items",
                            new XAttribute("count", "2"),
                            new XElement("item",
                                new XAttribute("name", "Taxon"),
                                new XAttribute("type_name", "gh_string"),
                                new XAttribute("type_code", "10"),
                                taxon
                            ),
                            new XElement("item",
                                new XAttribute("name", "Version"),
                                new XAttribute("type_name", "gh_string"),
                                new XAttribute("type_code", "10"),
                                version
                            )
                        )
                    )
                )
            );

            // Add the script chunk to the <chunks> element
            chunksElement.Add(scriptChunk);

            // Increment the count attribute correctly
            int currentCount = 0;
            // A missing or non-numeric count leaves currentCount at 0 and writes "1". A newly
            // created chunks element goes from "0" to "1", and an existing "3" becomes "4".
            int.TryParse(chunksElement.Attribute("count")?.Value, out currentCount);
            chunksElement.SetAttributeValue("count", (currentCount + 1).ToString());

            return new Tuple<bool, string>(true, null);
        }

        // for v8 and v7, jointly
        public static string ScriptStorageString(this GH_Component Component)
        {
            // Outside Rhino 8, IronPython yields an empty string, C# yields the Description, and
            // any other known format yields null. In Rhino 8 the Tooltip member is read through
            // dynamic binding for every known format.
            var cf = Component.GetContentFormat();

            if (cf == ContentFormat.Unknown)
                return null;

            bool isRhino8 = Component.IsRhino8();

            if (!isRhino8)
            {
                if (cf == ContentFormat.IronPython)
                    return "";
                else if (cf == ContentFormat.CSharp)
                    return Component?.Description;
            }
            else if (isRhino8)
            {
                return ((dynamic)Component)?.Tooltip;
            }

            return null;
        }

        /// <summary>
        /// Removes only spaces, carriage returns and line feeds, so tabs stay: "a b\r\nc\t" becomes
        /// "abc\t". Null and empty input are returned unchanged.
        /// </summary>
        public static string RemoveSpacesAndNewlines(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Use StringBuilder to build the filtered string efficiently
            StringBuilder sb = new StringBuilder(input.Length);

            foreach (char c in input)
            {
                if (c != ' ' && c != '\r' && c != '\n')
                    sb.Append(c);
            }

            return sb.ToString();
        }



    }
}
