/*
 * Collects static helpers for a Grasshopper plugin: running work on the Rhino UI thread, fetching
 * JSON dictionaries and file bytes over HTTP, reading and writing Grasshopper settings, recovering
 * the document behind a Hops component, and placing inserted objects on free canvas space. The
 * shared state is the UiContext field, which is captured at type initialisation or by
 * InitialiseUiContext, and every RunOnUiThread call requires it. The delegate fields near the end
 * insert clusters, Hops components, snippets and scripts into the active canvas. Each one first
 * creates and registers an empty document when the canvas has none, then refreshes the canvas. The
 * snippet path hands ApplyFreeSpotRepositioning to the snippet code as its placement step, and
 * that method relies on FindNonOverlappingPosition.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.Display;
using static DefinitionLibrary.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using Mutex = System.Threading.Mutex;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Settings = DefinitionLibrary.Shared.Settings;
using DefinitionLibrary.FileSystem;
using System.Windows.Media.TextFormatting;
using Grasshopper.GUI.Gradient;

namespace DefinitionLibrary
{
    public static class Helper
    {
        #region Thread Context

        /// <summary>
        /// Temporary mechanism to initialise the _uiContext if theres no GH component driving this (ie: testing sandbox) 
        /// </summary>
        public static void InitialiseUiContext()
        {
            // Overwrites whatever the field initialiser captured. It throws when the calling
            // thread has no SynchronizationContext, so a later RunOnUiThread never targets a null
            // context.
            UiContext = SynchronizationContext.Current ?? throw new InvalidOperationException(
                "InitializeUiContext must be called on the UI thread.");
        }

        /// <summary>
        /// Runs the specified action on the UI thread captured during class lifetime construction.
        /// Depending on argument, either (a) uses SynchronizationContext.Send() which will Block the
        /// calling thread until the action is run. (c) uses SynchronizationContext.Post() which will not block the caller.
        /// </summary>
        /// <remarks>
        /// Use this for operations that require UI thread affinity or need to modify shared state
        /// that is accessed from the UI thread.
        /// </remarks>
        public static void RunOnUiThread(Action action, bool waitForCompletion = true, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        {
            // Read once into a local so that the comparison and the Send or Post below all use the
            // same context, even if the static field is reassigned in the meantime.
            var ctx = UiContext ?? throw new InvalidOperationException("UiContext is not initialized.");
            // If already on UI thread, execute directly
            if (SynchronizationContext.Current == ctx)
            {
                // Already on the UI thread, so the action runs inline instead of going through
                // Send on its own context. Any exception here propagates unwrapped, unlike on the
                // Send path below.
                action();
                return;
            }

            // Synchronously run on UI thread
            if (waitForCompletion)
            {
                // The delegate runs on the UI thread, so its exception is captured here and
                // rethrown on the calling thread after Send returns, instead of escaping inside
                // the UI message loop.
                Exception exception = null;

                ctx.Send(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }, null);

                if (exception != null)
                {
                    // The original exception becomes the InnerException. The message names the
                    // caller's member, file name and line, all taken from the Caller* attributes,
                    // e.g. "invoked by Save at Panel.cs:42".
                    throw new AggregateException(
                        $"Exception in UI thread invoked by {caller} at {Path.GetFileName(file)}:{line}",
                        exception);
                }
            }
            // Fire-and-forget
            else
            {
                // Post returns at once, so the caller sees neither completion nor exceptions.
                // Failures are reported only through Trace.TraceError.
                ctx.Post(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Exception in UI thread invoked by {caller} at {Path.GetFileName(file)}:{line}: {ex}");
                    }
                }, null);
            }
        }

        /// <summary>
        /// Runs the specified function on the captured UI thread with optional synchronous execution.
        /// Depending on argument, either (a) uses SynchronizationContext.Send() which will Block the
        /// calling thread until the action is run to get the function result. (c) uses SynchronizationContext.Post()
        /// which will not block the caller (and instead relying on upstream side-effects from original thread call
        /// to handle any UI updates).
        /// </summary>
        public static T RunOnUiThread<T>(Func<T> func, bool waitForCompletion = true, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        {
            var ctx = UiContext ?? throw new InvalidOperationException("UiContext is not initialized.");

            // If already on UI thread, execute directly
            if (SynchronizationContext.Current == ctx)
            {
                // As in the void overload, a call made on the UI thread runs inline and returns
                // the real result even when waitForCompletion is false.
                return func();
            }

            // Synchronously run on UI thread
            if (waitForCompletion)
            {
                // result and exception are written by the delegate on the UI thread and read here
                // only after Send has returned.
                T result = default;
                Exception exception = null;

                ctx.Send(_ =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }, null);

                if (exception != null)
                {
                    throw new AggregateException(
                        $"Exception in UI thread invoked by {caller} at {Path.GetFileName(file)}:{line}",
                        exception);
                }

                return result;
            }

            // Fire-and-forget
            ctx.Post(_ =>
            {
                try
                {
                    // The value is discarded. With waitForCompletion false the caller always
                    // receives default(T), e.g. null for a reference type or 0 for int, never the
                    // function's result.
                    _ = func();
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Exception in UI thread invoked by {caller} at {Path.GetFileName(file)}:{line}: {ex}");
                }
            }, null);

            // Fire and forget - returns default immediately
            return default;
        }

        #endregion


        public static string CurrFnName()
        {
            // Frame 0 is this method itself, so frame 1 is its direct caller. A missing frame
            // yields null instead of throwing.
            var st = new StackTrace();
            var method = st.GetFrame(1)?.GetMethod();
            return method?.Name;
        }

        /// <summary>
        /// Tries each URL in order and returns the first 200 response parsed as a flat
        /// string-to-string JSON object. Every failure is logged and the next URL is tried, and
        /// null is returned when all fail or urls is empty. timeoutMs applies to both the request
        /// and the stream read.
        /// </summary>
        public static Dictionary<string,string> GetSimpleDictionaryFromEndpoint(string[] urls, IFileLogger logger, string actionDescription, int timeoutMs = 100000 /* HttpWebRequest's own default */)
        {
            foreach (var url in urls)
            {

                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = timeoutMs;
                    request.ReadWriteTimeout = timeoutMs;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // A success code other than 200, such as 204, is logged as a failure and
                        // falls through to the next URL. Error statuses arrive instead as a
                        // WebException with ProtocolError, handled below.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                var responseString = reader.ReadToEnd();

                                // UseSimpleDictionaryFormat maps a JSON object like
                                // {"a":"1","b":"2"} straight to keys a and b, instead of the
                                // serializer's default array of Key/Value pairs. JSON of another
                                // shape throws; the general catch logs it and the loop moves on.
                                var ser = new DataContractJsonSerializer(
                                    typeof(Dictionary<string, string>),
                                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }
                                );

                                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseString)))
                                {
                                    return (Dictionary<string, string>)ser.ReadObject(ms);
                                }
                            }
                        }
                        else
                        {
                            logger?.Log($"Failed to {actionDescription}", "StatusCode", response.StatusCode.ToString(), "url", url);
                        }
                    }
                }

                catch (WebException webEx)
                {
                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            // Response may be null or not HTTP, in which case the logged status
                            // code is null.
                            var httpResponse = webEx.Response as HttpWebResponse;
                            logger?.Log($"ProtocolError",
                                "StatusCode", httpResponse?.StatusCode.ToString(), "url", url);
                            break;
                        case WebExceptionStatus.Timeout:
                            logger?.Log($"The request timed out.",webEx,"url",url);
                            break;
                        case WebExceptionStatus.ConnectFailure:
                            logger?.Log($"Failed to connect to the server.",webEx,"url",url);
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            logger?.Log($"Failed to resolve server name (DNS issue).",webEx,"url",url);
                            break;
                        case WebExceptionStatus.SecureChannelFailure:
                            logger?.Log($"SSL/TLS handshake failed. Check certs.",webEx,"url",url);
                            break;
                        default:
                            logger?.Log($"Unhandled WebException",webEx,"Status", webEx.Status,"url",url);
                            break;
                    }
                }

                catch (Exception ex)
                {
                    logger?.Log($"Error when trying to {actionDescription}",ex,"url",url);
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves IHttpClientFactory from the shared service provider. Returns the body bytes
        /// only for a success status, and null for any other status or any exception.
        /// </summary>
        public static async Task<byte[]> DownloadFileBytes(string url)
        {
            var factory = ServiceProviderServiceExtensions.GetService<IHttpClientFactory>(DefinitionLibrary.Shared.Helper.ServiceProvider);
            using (var client = factory.CreateClient())
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this assignment affects
                // every later request in the process, not only this client.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls13;

                try
                {
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (Exception ex)
                {
                    // pass
                }

                return null;
            }
        }

        /// <summary>
        /// Returns null both for a name that is not already an entry and for an empty value.
        /// Otherwise it removes carriage returns and splits on newlines, e.g. "a\r\nb" gives
        /// ["a","b"].
        /// </summary>
        public static List<string> GetGrasshopperSetting(string settingName)
        {
            if (Instances.Settings.EntryNames().Contains(settingName))
            {
                var valueStr = Instances.Settings.GetValue(settingName, null);
                if (!string.IsNullOrEmpty(valueStr))
                    return valueStr.Replace("\r","").Split("\n").ToList();
                return null;
            }
            return null;
        }

        /// <summary>
        /// Writes only to an existing entry; an unknown name returns false without writing. Values
        /// are joined with "\n" so that GetGrasshopperSetting can split them back.
        /// </summary>
        public static bool SetGrasshopperSetting(string settingName, List<string> values)
        {
            if (Instances.Settings.EntryNames().Contains(settingName))
            {
                var serialisedValues = string.Join("\n", values);
                Instances.Settings.SetValue(settingName, serialisedValues);
                // Verifies by reading back and checking that every read-back line appears in the
                // input, e.g. ["x","y"] is stored as "x\ny", read back as ["x","y"], and gives
                // true. A null read-back becomes an empty list, for which All returns true.
                return (GetGrasshopperSetting(settingName) ?? new List<string>()).All(v => values.Contains(v));
            }
            return false;
        }

        public static bool SetGrasshopperSetting(string settingName, string value)
        {
            // Requires both an existing entry and a non-empty value. Success means the first
            // read-back line equals value under Eq.
            if (Instances.Settings.EntryNames().Contains(settingName) && !string.IsNullOrEmpty(value))
            {
                Instances.Settings.SetValue(settingName, value);
                var v = GetGrasshopperSetting(settingName).First();
                return !string.IsNullOrEmpty(v) && v.Eq(value);
            }
            return false;
        }

        #region Hops

        /// <summary>
        /// Resolves a Hops component's referenced definition into a GH_Document, trying sources in
        /// priority order. The order is: an open document with the same local path, then the local
        /// file, then the schema embedded in the component, then the local file or a download when
        /// the path is a URL. Returns true only when a document was obtained; exceptions are
        /// swallowed and the result reflects whatever was found before them.
        /// </summary>
        public static bool ExtractUnderlyingDocumentFromHops(IGH_DocumentObject hopsComponent, out GH_Document hopsDoc, IFileLogger logger,
            bool loadExternal = true, IEnumerable<GH_Document> otherExternalOpenDocs = null)
        {
            hopsDoc = null;
            if (hopsComponent == null)
                return false;

            string path = null;
            string schemaBase64 = null;
            string localPath = null;

            try
            {
                // Without a path from the component there is nothing to resolve, so it returns
                // false with hopsDoc still null.
                if (!hopsComponent.GetHopsPath(out path))
                    return false;

                // localPath is set only for an existing file on a local or network path. URLs and
                // missing files leave it null, which skips steps 1 and 2.
                localPath = !string.IsNullOrEmpty(path) &&
                            path.IsLocalOrNetworkPath() &&
                            File.Exists(path)
                    ? path
                    : null;

                // 1. Prefer open (in this session) instance between any other currently open docs and the frame window itself
                if (!string.IsNullOrEmpty(localPath) && (otherExternalOpenDocs != null) &&
                    otherExternalOpenDocs.Any())
                {
                    // Reusing an open document gives the caller the same instance the user is
                    // editing, instead of a separately deserialised copy.
                    var matchingOpenDoc = otherExternalOpenDocs.FirstOrDefault(d =>
                        !string.IsNullOrEmpty(d.FilePath) &&
                        d.FilePath.Eq(localPath));
                    if (matchingOpenDoc != null)
                        hopsDoc = matchingOpenDoc;
                }

                // 2. Next resource is local Ghx file path
                if (hopsDoc == null && loadExternal && !string.IsNullOrEmpty(localPath))
                {
                    // .ghx files are XML text and are deserialised from a string; any other
                    // extension is read and deserialised as raw bytes.
                    if (path.EndsWith(".ghx"))
                    {
                        var content = File.ReadAllText(path);
                        if (!string.IsNullOrEmpty(content))
                        {
                            hopsDoc = content.DeserialiseToGhDocument(Extensions.DocumentIdsAction.Unchanged,
                                Extensions.HopsParamsGuidsAction.Unchanged, logger, out _, out _);
                        }
                    }
                    else
                    {
                        var fileBytes = File.ReadAllBytes(path);
                        if (fileBytes != null)
                        {
                            hopsDoc = fileBytes.DeserialiseToGhDocument(Extensions.DocumentIdsAction.Unchanged,
                                Extensions.HopsParamsGuidsAction.Unchanged, logger, out _, out _);
                        }
                    }
                }

                // 3. 1.build in path schema - most safe short circuit
                if (hopsDoc == null)
                {
                    // Reached when no open document matched and either loadExternal is false,
                    // there is no local file, or deserialising it produced nothing.
                    if (hopsComponent.ExtractHopsSchemaAlgoBase64(out schemaBase64))
                    {
                        Extensions.DecodeAlgoBase64ToGHDocument(schemaBase64, out _, out hopsDoc,
                            logger);
                    }
                    else
                    {
                        // With a local file this rereads it. Otherwise a URL path is downloaded by
                        // blocking on DownloadFileBytes, and any other path yields null.
                        byte[] lbfb = !string.IsNullOrEmpty(localPath)
                            ? File.ReadAllBytes(path) //0. Explicit local file path read, preference over the hops component schema
                            : path.IsUrl()
                                ? Task.Run(async () => await Helper.DownloadFileBytes(path)).Result //take last (possibly expired link) option to extract the underlying schema
                                : null;
                        if (lbfb != null)
                        {
                            hopsDoc = lbfb.DeserialiseToGhDocument(Extensions.DocumentIdsAction.Unchanged,
                                Extensions.HopsParamsGuidsAction.Unchanged, logger, out _, out _);
                        }
                    }
                }

                if (hopsDoc != null)
                {
                    // Stamps the resolved local path onto the document so that later path
                    // comparisons, such as the one in step 1, can match it.
                    if (!string.IsNullOrEmpty(localPath) && !hopsDoc.FilePath.Eq(localPath))
                        hopsDoc.FilePath = localPath;

                    // Clear modified flag so Grasshopper doesn't treat this as an unsaved user change.
                    if (hopsDoc.IsModified) hopsDoc.IsModified = false;
                }
            }
            catch (Exception ex)
            {
                // ignored
            }

            return hopsDoc != null;
        }

        #endregion

        #region Grasshopper placement utilities - using for neatly inserting other GH documents

        /// <summary>
        /// Moves one object so its centre lands on the first free horizontal slot at the vertical
        /// middle of the visible canvas, starting 20 units in from the left edge. A widthOverride
        /// of 0 means the object's current bounds width is used.
        /// </summary>
        public static void ApplyFreeSpotRepositioning(GH_Document targetDoc, IGH_DocumentObject clonedObj, float widthOverride, float margin)
        {
            if (clonedObj == null)
                return;

            // Precompute where we're going to invoke
            var cloneBounds = clonedObj.Attributes.Bounds;
            if (widthOverride == 0f) //if not explicitly reset, read from attributes
                widthOverride = cloneBounds.Width;

            // Grasshopper's canvas
            GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas == null)
                return;

            var visibleRegion = canvas.Viewport.VisibleRegion;

            // Target center
            float targetX = visibleRegion.Left + 20f + (cloneBounds.Width / 2);
            // Only X is searched for a free slot; targetY is used as-is, so the object always ends
            // up vertically centred in the view.
            float targetY = (visibleRegion.Top + visibleRegion.Height / 2f);

            float position = FindNonOverlappingPosition(targetX, targetY, cloneBounds, targetDoc.Objects, margin, widthOverride);
            float currX = cloneBounds.X + cloneBounds.Width / 2f;
            float currY = cloneBounds.Y + cloneBounds.Height / 2f;
            float dx = position - currX;
            float dy = targetY - currY;

            // Move clone both visually and logically
            PointF pivot = clonedObj.Attributes.Pivot;
            var b = clonedObj.Attributes.Bounds;
            clonedObj.Attributes.Bounds = new RectangleF(b.X + dx, b.Y + dy, b.Width, b.Height);
            // The pivot also gets the width difference. For example, bounds width 100 with
            // widthOverride 140 moves the pivot 40 units further right than the bounds, which move
            // only by dx.
            clonedObj.Attributes.Pivot = new PointF(pivot.X + dx + (widthOverride - cloneBounds.Width), pivot.Y + dy);
            // ExpireLayout makes Grasshopper recompute the attribute layout from the new pivot on
            // the next redraw.
            clonedObj.Attributes?.ExpireLayout();
        }

        /// <summary>
        /// Moves a set of objects by one shared offset, so their positions relative to each other
        /// are kept. The set's bounding box, grown by expandMargin, is placed the same way as in
        /// the single-object overload, with a fixed 10-unit margin.
        /// </summary>
        public static void ApplyFreeSpotRepositioning(GH_Document targetDoc, IEnumerable<IGH_DocumentObject> clonedObjsArg, float expandMargin = 0f)
        {
            if (clonedObjsArg == null || !clonedObjsArg.Any())
                return;

            // Materialised once so the incoming sequence is not enumerated again for each use
            // below.
            var clonedObjs = clonedObjsArg.ToArray();

            // 1. Compute bounding box of the clone
            RectangleF clonedBounds = (clonedObjs.Length == 1) ? clonedObjs.First().Attributes.Bounds : ComputeBoundingBox(clonedObjs, expandMargin);

            // 2. Grasshopper's canvas
            GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas == null)
                return;

            var visibleRegion = canvas.Viewport.VisibleRegion;

            // 3. Target center
            float targetX = visibleRegion.Left + 20f + clonedBounds.Width / 2;
            float targetY = visibleRegion.Top + visibleRegion.Height / 2;

            float position = FindNonOverlappingPosition(targetX, targetY, clonedBounds, targetDoc.Objects, margin: 10f);

            // 4. Compute offset
            float currX = clonedBounds.X + clonedBounds.Width / 2f;
            float currY = clonedBounds.Y + clonedBounds.Height / 2f;
            // The same dx and dy apply to every object. For example, a box centred at (50,50) with
            // a target at (300,200) moves each member by (250,150).
            float dx = position - currX;
            float dy = targetY - currY;

            // 5. Move clone both visually and logically
            foreach (var obj in clonedObjs)
            {
                PointF pivot = obj.Attributes.Pivot;
                var b = obj.Attributes.Bounds;
                obj.Attributes.Bounds = new RectangleF(b.X + dx, b.Y + dy, b.Width, b.Height);
                obj.Attributes.Pivot = new PointF(pivot.X + dx, pivot.Y + dy);
                obj.Attributes?.ExpireLayout();
            }
        }

        /// <summary>
        /// Unions the bounds of every object that has attributes, starting from the first one
        /// rather than from the empty rectangle, so the origin is not pulled into the union.
        /// expandMargin grows each side: 10 turns a 100x50 box at (0,0) into 120x70 at (-10,-10).
        /// Returns Empty when no object has attributes.
        /// </summary>
        private static RectangleF ComputeBoundingBox(IEnumerable<IGH_DocumentObject> objects, float expandMargin = 0f)
        {
            RectangleF bounds = RectangleF.Empty;
            foreach (var obj in objects)
            {
                if (obj.Attributes != null)
                    bounds = bounds.IsEmpty ? obj.Attributes.Bounds : RectangleF.Union(bounds, obj.Attributes.Bounds);
            }

            if (bounds != RectangleF.Empty && expandMargin > 0)
                bounds = new RectangleF(bounds.X - expandMargin, bounds.Y - expandMargin, bounds.Width + 2 * expandMargin, bounds.Height + 2 * expandMargin);
            return bounds;
        }

        //widthOverride added since once DoStep2 fires to remap Ids, the clonedObj & cachedRectangleF bounds revert to stale dims
        public static float FindNonOverlappingPosition(float x, float y, RectangleF bounds, IEnumerable<IGH_DocumentObject> existingObjects, float margin, float widthOverride = 0)
        {
            // Returns the centre X of the first candidate that intersects nothing. The search only
            // ever moves right and never changes y. A widthOverride of 0 means bounds.Width is
            // used.
            var width = widthOverride == 0 ? bounds.Width : widthOverride;
            RectangleF candidateBounds = new RectangleF(x - width / 2, y - bounds.Height / 2, width, bounds.Height);

            bool overlap;
            do
            {
                overlap = false;
                // Starting maxRight at x means an overlap can never move the candidate left, so
                // each pass advances.
                float maxRight = x;

                foreach (var obj in existingObjects)
                {
                    if (obj.Attributes != null)
                    {
                        RectangleF objBounds = obj.Attributes.Bounds;
                        
                        if (candidateBounds.IntersectsWith(objBounds))
                        {
                            overlap = true;
                            maxRight = Math.Max(maxRight, objBounds.Right);
                        }
                    }
                }

                if (overlap)
                {
                    // Shift candidate right past the overlap
                    x = maxRight + margin;
                    candidateBounds.X = x - width / 2;
                }
            }
            while (overlap);

            return x;
        }

        #endregion

        //Check required for using new RhinoCode plugin
        public static bool NewRhinoCodePluginFunctionality => RhinoApp.Version.Major == 8 && RhinoApp.Version.Minor >= 18;

        public static readonly object archiveLock = new object();

        #region Thread Context
        /// The Rhino UI thread's synchronization context.
        public static System.Threading.SynchronizationContext UiContext =
            System.Threading.SynchronizationContext.Current;
        #endregion

        /// <summary>
        /// Creates the app-data folder on first use, then overwrites the settings file with the
        /// JSON form of the given Settings. Being a public static delegate, its behaviour can be
        /// reassigned by callers.
        /// </summary>
        public static Action<Settings> SaveSettings = s =>
        {
            if (!System.IO.Directory.Exists(Settings.AppDataFolder))
                System.IO.Directory.CreateDirectory(Settings.AppDataFolder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Settings.AppDataFolder, Settings.SettingsFileName), s.SerialiseSettingsToJson());
        };

        /// <summary>
        /// True when any registered Grasshopper object proxy was loaded from a location containing
        /// "Hops.gha". A null component server or proxy list yields false.
        /// </summary>
        public static Func<bool> IsHopsInstalled = () => Instances.ComponentServer?.ObjectProxies?.Where(op => op.Location.Contains("Hops.gha")).Any() ?? false;

        /// <summary>
        /// Makes the document at filePath the active canvas document, reusing an open one or else
        /// opening it and registering it with the DocumentServer. If opening fails, the canvas is
        /// left unchanged.
        /// </summary>
        public static Action<string> OpenIfNeededAndSwitchTo = (filePath) =>
        {
            var existingActiveDoc =
                Instances.DocumentServer.FirstOrDefault(d => d.FilePath.Eq(filePath));
            if (existingActiveDoc == null)
            {
                var gh_DocIo = new GH_DocumentIO();
                if (gh_DocIo.Open(filePath))
                {
                    existingActiveDoc = gh_DocIo.Document;
                    Instances.DocumentServer.AddDocument(gh_DocIo.Document);
                }
            }
            if (existingActiveDoc != null)
            {
                Instances.ActiveCanvas.Document = existingActiveDoc;
                Instances.ActiveCanvas.Refresh();
            }
        };


        #region Graph Injection

        /// <summary>
        /// Adds the document held by the given node as a cluster in the active canvas document and
        /// returns the cluster id. Other exceptions are logged with the cluster names, and the
        /// clusterId held at that point is returned.
        /// </summary>
        public static Func<IDocumentNode, string, string, string, IFileLogger, Guid?>
            AddClusterToActiveCanvas = (rootSubtreeDocumentNode, clusterName, clusterNickName, clusterDescription, logger) =>
        {
            Guid? clusterId = default;
            try
            {
                GH_Document srcDoc = null;
                try
                {
                    // A node that is not a DocumentNode fails the cast and returns null at once,
                    // without logging.
                    srcDoc = ((DocumentNode)rootSubtreeDocumentNode).Document;
                }
                catch
                {
                    return clusterId;
                }

                // ACTIVE CANVAS FAILOVER
                if (Grasshopper.Instances.ActiveCanvas.Document == null)
                {
                    // Creates and registers an empty document so there is always a target. The
                    // other Add...ToActiveCanvas delegates repeat this failover.
                    var newActiveDoc = new GH_Document();
                    Grasshopper.Instances.DocumentServer.AddDocument(newActiveDoc);
                    Grasshopper.Instances.ActiveCanvas.Document = newActiveDoc;
                }

                // Only clusterId from this call is used; the returned id list is not used further
                // here.
                var sortedIdStrList = Extensions.AddCluster(Grasshopper.Instances.ActiveCanvas.Document, srcDoc, clusterName, clusterNickName, clusterDescription, out clusterId, out _, logger);

                Grasshopper.Instances.ActiveCanvas.Refresh();
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Log($"AddClusterToActiveCanvas error",ex,"clusterName",clusterName??"null","clusterNickName",clusterNickName??"null","clusterDescription",clusterDescription??"null");
            }
            return clusterId;
        };


        /// <summary>
        /// Adds a Hops component for path with the given nickname to the active canvas document and
        /// returns the instance id reported by AddHops. Exceptions are logged with path and
        /// nickname, and the id held at that point is returned.
        /// </summary>
        public static Func<string, string, IFileLogger, Guid?> AddHopsToActiveCanvas = (path, nickName, logger) =>
        {
            Guid? hopsInstanceId = default;
            try
            {
                // ACTIVE CANVAS FAILOVER
                if (Grasshopper.Instances.ActiveCanvas.Document == null)
                {
                    var newActiveDoc = new GH_Document();
                    Grasshopper.Instances.DocumentServer.AddDocument(newActiveDoc);
                    Grasshopper.Instances.ActiveCanvas.Document = newActiveDoc;
                }

                _= Extensions.AddHops(Grasshopper.Instances.ActiveCanvas.Document, path, nickName, out hopsInstanceId, out _);
               
                Grasshopper.Instances.ActiveCanvas.Refresh();
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Log($"AddHopsToActiveCanvas error",ex,"path",path??"null","nickName",nickName??"null");
            }
            return hopsInstanceId;
        };


        /// <summary>
        /// Inserts a duplicate of the hierarchy's root document as a snippet inside a new group on
        /// the active canvas. Returns null if an exception occurs before the group id is recorded.
        /// </summary>
        public static Func<Hierarchy.Hierarchy, string, string, string, IFileLogger, List<Guid>> AddSnippetToActiveCanvas = (originalHierarchy,
            snippetNickName, snippetDescription, connStr, logger) =>
        {
            List<Guid> ids = null;
            try
            {
                // ACTIVE CANVAS FAILOVER
                if (Grasshopper.Instances.ActiveCanvas.Document == null)
                {
                    var newActiveDoc = new GH_Document();
                    Grasshopper.Instances.DocumentServer.AddDocument(newActiveDoc);
                    Grasshopper.Instances.ActiveCanvas.Document = newActiveDoc;
                }

                // Working on the duplicate leaves originalHierarchy untouched. The ids inserted by
                // the duplication feed the container storage string below.
                var hierarchyClone = originalHierarchy.DuplicateHierarchyWithCloning(logger, out var cloneDocNodeId, out var insertedIdsFromClone);

                var snippetDoc = ((DocumentNode)hierarchyClone.RootDocumentNode).Document;

                var incomingObjs = snippetDoc.Objects.ToList();
                var targetDoc = Grasshopper.Instances.ActiveCanvas.Document;

                //option to pass in containment group to neatly insert the snippets (open pxl frame etc) in subsequent user actions will need to modify the target container instead
                var containerStr = Hierarchy.SnippetUtilities.CreateOverarchingGroupStorageStr(insertedIdsFromClone, null, connStr);

                // placement for needing expanding of snippet target space and write back to attributes pp
                Action<GH_Document,List<IGH_DocumentObject>, float, float > placementAdjust = (document, objs,x,y) =>
                {
                    // Uses only its document argument and repositions the captured incomingObjs,
                    // excluding groups, with three group edge margins around their combined box.
                    Helper.ApplyFreeSpotRepositioning(document, incomingObjs.Where(o=> !(o is GH_Group)),  CanvasContext.GroupEdgeMargin * 3);
                };

                // The group is added to the target document before ApplySnippet runs and is passed
                // to it. Alpha 120 of 255 gives the group fill partial transparency.
                var grp = new GH_Group();
                grp.NickName = snippetNickName;
                grp.Colour = Color.FromArgb(120, 129, 108, 226);
                grp.CreateAttributes();
                targetDoc.AddObject(grp, false);

                Hierarchy.SnippetUtilities.ApplySnippet(targetDoc, null,snippetDoc, containerStr, placementAdjust, grp, out _);

                // The group id comes first, followed by the ids of the duplicate's descendant
                // canvas containers.
                ids = new List<Guid>(){grp.InstanceGuid};
                ids.AddRange(hierarchyClone.RootDocumentNode.DescendantCanvasContainers?.Select(c => c.InstanceId));
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Log("AddSnippetToActiveCanvas error",ex,"snippetNickName",snippetNickName??"null","snippetDescription",snippetDescription??"null","connStr",connStr??"null");
            }

            return ids;
        };


        /// <summary>
        /// Creates a script component from sourceCode in the active canvas document and returns its
        /// instance id. Exceptions are logged with the script names and connection string.
        /// </summary>
        public static Func<ContentFormat, string, string, string,string, IFileLogger, Guid?> AddScriptToActiveCanvas = (cf, 
            sourceCode, scriptNickName, scriptDescription, scriptConnectionString, logger) =>
        {
            Guid? scriptInstanceId = default;

            try
            {
                // ACTIVE CANVAS FAILOVER
                if (Grasshopper.Instances.ActiveCanvas.Document == null)
                {
                    var newActiveDoc = new GH_Document();
                    Grasshopper.Instances.DocumentServer.AddDocument(newActiveDoc);
                    Grasshopper.Instances.ActiveCanvas.Document = newActiveDoc;
                }

                var gh = Grasshopper.Instances.ActiveCanvas.Document;
                // Rhino 8.18 or later, within major version 8, uses the updated creation routine.
                // Every other version uses the original one, which is also told whether the major
                // version is 8.
                if (NewRhinoCodePluginFunctionality)
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated(gh, sourceCode, scriptDescription, scriptConnectionString, logger, out scriptInstanceId, null,  cf, null, scriptNickName, 0f, 0f);
                else
                    ScriptComponentUtilities.CreateOrUpdateScriptComponent(gh, sourceCode, scriptDescription, scriptConnectionString, logger, out scriptInstanceId, null,  null, RhinoApp.Version.Major == 8, cf, null, scriptNickName, 0f, 0f);
              
                Grasshopper.Instances.ActiveCanvas.Refresh();
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Log("AddScriptToActiveCanvas error",ex,"scriptNickName",scriptNickName??"null","scriptDescription",scriptDescription??"null","scriptConnectionString",scriptConnectionString??"null");
            }
            return scriptInstanceId;
        };

       
        /// <summary>
        /// Names of Hops entries in Grasshopper's settings, usable as settingName for
        /// GetGrasshopperSetting and SetGrasshopperSetting.
        /// </summary>
        public static string HopsServersSetting = "Hops:Servers";
        public static string HopsApiKeySetting = "Hops:ApiKey";
        public static string HopsMaxConcurrentRequestsSetting = "Hops:MaxConcurrentRequests";
        public static string HopsTimeoutSetting = "Hops:HttpTimeout";

        
        #endregion

    }
}
