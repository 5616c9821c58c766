/*
 * Hooks the plug-in into Grasshopper's loading, builds a shared dependency-injection provider with
 * a named HttpClient, and puts off the rest of start-up until a canvas exists. Once the canvas is
 * created, it validates the plug-in on a background task, reads settings, builds the remote
 * storage manager and telemetry forwarders, then subscribes to document, object and canvas events.
 * Those events lead to UpdateTopDocVars, which rebuilds the hierarchy for the active document, and
 * then to comparisons against remote storage whose results go into ObjectDecorator for drawing.
 * The fields hostDh, rsm and ObjectDecorator carry this state between handlers and are filled in
 * by OnCanvasCreated.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Plugin;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using Eto.Forms;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;


namespace DefinitionLibrary
{
    public partial class Loader : GH_AssemblyPriority
    {
        public bool MenuHasBeenAdded;
        private ToolStripMenuItem clMenu;

        /// <summary>
        /// Resolves authentication contexts and storage locations from a revision URL. It is
        /// created in OnCanvasCreated only when validation succeeds, and the batch
        /// CompareContentWithRemote returns at once while it is null.
        /// </summary>
        private IRemoteStorageManager rsm;
        private Settings Settings;
        private IFileLogger logger;
        private List<ITracker> Forwarders;
        private ObjectDecorator ObjectDecorator;

        private bool isAdding;
        private bool validPlugIn = false;

        /// <summary>
        /// Hierarchy for the active top-level document, rebuilt on each UpdateTopDocVars call.
        /// OnDocumentChanged compares its root document with the new one, and GetChildContentCopies
        /// reads its local containers.
        /// </summary>
        private Hierarchy.Hierarchy hostDh;
        /// <summary>
        /// Holds changedOverride from the last UpdateTopDocVars call that found a root node, so it
        /// is null whenever that call had no override.
        /// </summary>
        private bool? topChanged;
        private bool atLeastOnePublishedCluster = false;


        private readonly Dictionary<MenuActions, int> actionIndices = new Dictionary<MenuActions, int>();
        private readonly string PublishMenuStr = "Publish ...";
        private readonly string PublishMenuSelectedStr = "Publish selected";
        private readonly string UpdateMenuStr = "Update ...";
        private readonly string UpdateMenuSelectedStr = "Update selected";

        private readonly object lockObject = new object();

        /// <summary>
        /// Each UpdateTopDocVars call cancels the source left by the previous call before storing a
        /// new one.
        /// </summary>
        private CancellationTokenSource topDocCompareCancellationSource = null;

        /// <summary>
        /// Documentation topics keyed by name; every key currently maps to the same page.
        /// </summary>
        readonly Dictionary<string, string> links = new Dictionary<string, string>
        {
            {"documentation_start", "https://github.com/renveren/definition-library-releases/wiki" },
            {"documentation_tracking_basic", "https://github.com/renveren/definition-library-releases/wiki" },
            {"documentation_tracking_custom", "https://github.com/renveren/definition-library-releases/wiki" },
            {"documentation_authentication", "https://github.com/renveren/definition-library-releases/wiki" },
            {"documentation_repositories", "https://github.com/renveren/definition-library-releases/wiki" },
        };


        private readonly HashSet<Guid> InvalidForSolve = new HashSet<Guid>();
        private readonly Dictionary<Guid, DateTime> StartTimes = new Dictionary<Guid, DateTime>();
        private readonly Dictionary<Guid, TimeSpan> ProcessorTimes = new Dictionary<Guid, TimeSpan>();
        private readonly HashSet<Guid> AsyncInProgress = new HashSet<Guid>();
        Guid? SolveDocumentId = null;
        DateTime? DocumentStartTime = null;



        /// <summary>
        /// Empty; set-up happens in PriorityLoad and, later, in OnCanvasCreated.
        /// </summary>
        public Loader()
        {
        }

        /// <summary>
        /// Runs before ordinary components load. It returns Abort if the UI context fails, if
        /// Grasshopper runs headless, or if the container cannot be built, and in each of those
        /// cases no canvas hook is attached.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // WinForms is required for Eto. This must be performed before Eto attempts to use it
            try
            {
                // The logger is created first so the catch below can write to it; if its
                // constructor throws, logger stays null and the null-conditional call skips
                // logging.
                logger = new FileLogger("C:\\Temp");
                Helper.InitialiseUiContext();
            }
            catch (Exception e)
            {
                logger?.Log($"InitialiseUiContext error", e);
                return GH_LoadingInstruction.Abort;
            }

            // Headless sessions abort after UI initialisation, so none of the canvas or document
            // handlers are ever attached there.
            if (Instances.RunningHeadless)
                return GH_LoadingInstruction.Abort;

            try
            {
                // Set up DI container
                var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();

#pragma warning disable CA1416 // Validate platform compatibility
                // Named client with a 10-second timeout, a Connection: close header on each
                // request, and no proxy on the primary handler; it can be resolved through
                // IHttpClientFactory from the provider built below.
                services.AddHttpClient("DefinitionLibraryHttpClient", client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.ConnectionClose = true;
                }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { UseProxy = false });
#pragma warning restore CA1416 // Validate platform compatibility

                // The static provider is assigned before the CanvasCreated subscription, so
                // everything that runs after canvas creation can already resolve services.
                Shared.Helper.ServiceProvider = services.BuildServiceProvider();

                // Everything that needs a canvas, settings or the network is deferred to this
                // handler.
                Instances.CanvasCreated += OnCanvasCreated;
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception e)
            {
                logger?.Log($"Loading error", e);
                return GH_LoadingInstruction.Abort;
            }
        }

        /// <summary>
        /// An async void event handler, so every failure has to be caught here. Validation runs on
        /// the thread pool under a 20-second token; a timeout or an exception leaves validPlugIn
        /// false, and then only settings, the log folder and the DocumentEditor Load hook are set
        /// up.
        /// </summary>
        private async void OnCanvasCreated(GH_Canvas canvas)
        {
            if (canvas == null)
                return;

            bool temp = false;

            using (var cts = new CancellationTokenSource(20000)) // 20 seconds
            {
                try
                {
                    temp = await Task.Run(() => ValidatePlugIn(), cts.Token)
                                     .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    logger?.Log("ValidatePlugIn timed out");
                    temp = false;
                }
                catch (Exception ex)
                {
                    logger?.Log("ValidatePlugIn error", ex);
                    temp = false;
                }
            }

            validPlugIn = temp;

            try
            {
                // ??= keeps settings that were already loaded and reads them only on the first
                // call.
                Settings ??= Shared.Helper.DeserialiseSettings();
                ((FileLogger)logger).LogFolder = Settings?.LogDirectory ?? Settings.AppDataLogsFolder;
                Instances.DocumentEditor.Load += OnDocumentEditorLoad;

                if (validPlugIn)
                {
                    // Raises the per-host connection limit used by ServicePointManager-based
                    // connections, so many comparison requests can be open at once.
                    System.Net.ServicePointManager.DefaultConnectionLimit = 100;

                    // Because of ConfigureAwait(false), the rest of this method, including the
                    // event subscriptions below, continues on a thread-pool thread.
                    await Task.Run(() =>
                    {
                        rsm = new RemoteStorageManager(logger, DefinitionLibraryInfo.PluginVersion);
                        rsm.ReadSettings(Settings);
                    }).ConfigureAwait(false);

                    if (ObjectDecorator == null)
                        ObjectDecorator = new ObjectDecorator();

                    await Task.Run(() => LoadTelemetryForwarders()).ConfigureAwait(false);

                    // The ActiveCanvas events are attached to the canvas that exists at this
                    // point.
                    Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
                    Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;
                    Instances.ActiveCanvas.DocumentChanged += OnDocumentChanged;
                    Instances.ActiveCanvas.Document_ObjectsAdded += OnObjectsAdded;
                    Instances.ActiveCanvas.Document_ObjectsDeleted += OnObjectsDeleted;
                    Instances.ActiveCanvas.CanvasPostPaintObjects += OnCanvasPaintEnd;

                    // Initial pass for any document that is already open when the canvas appears.
                    await UpdateTopDocVars();
                }
            }
            catch (Exception e)
            {
                logger?.Log("OnCanvasCreated error", e);
            }
        }

        /// <summary>
        /// async void wrapper; the try/catch stops exceptions from escaping into Grasshopper's
        /// event dispatch.
        /// </summary>
        async void OnDocumentAdded(GH_DocumentServer sender, GH_Document doc)
        {
            try
                                    {
                await OnDocumentAddedOrChanged(doc);
            }
            catch (Exception e)
            {
                logger?.Log("OnDocumentAdded error", e);
            }
        }
        
        async void OnDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            try
            {
                // GH bug - will fire repeatedly if opening the settings dialog after selecting a script component
                if (e.NewDocument == null || e.OldDocument == null || ((hostDh?.RootDocumentNode as DocumentNodeBase)?.Document != null && (hostDh?.RootDocumentNode as DocumentNodeBase)?.Document == e.NewDocument))
                    return;

                await OnDocumentAddedOrChanged(e.NewDocument);
            }
            catch (Exception ex)
            {
                logger?.Log("OnDocumentChanged error", ex);
            }
        }

        /// <summary>
        /// Shared path for added and switched documents; it forwards to LDocumentModifiedEvent and
        /// logs any failure.
        /// </summary>
        async Task OnDocumentAddedOrChanged(GH_Document doc)
        {
            try
            {
                await LDocumentModifiedEvent(doc);
            }
            catch (Exception e)
            {
                logger?.Log("OnDocumentAddedOrChanged error", e);
            }
        }

        /// <summary>
        /// Collects the instance GUIDs of pasted or added objects that carry a revision, then
        /// rebuilds the hierarchy and triggers a comparison for only those objects.
        /// </summary>
        async void OnObjectsAdded(GH_Document sender, GH_DocObjectEventArgs e)
        {
            try
            {
                // Objects that the plug-in itself inserts while updating scripts or snippets are
                // ignored, so its own replacements start no comparison.
                if (e == null || ScriptComponentUtilities.UpdatingScriptComponents || SnippetUtilities.UpdatingSnippet)
                    return;
                
                // Skip if it's a newly-added group (these get the event triggered too)
                if (e.Objects.Count == 1 && e.Objects.First() is GH_Group)
                    return;

                // Each kind of object below is taken from this filtered subset, not from the raw
                // event list.
                var visibleObjects = GetApproximatePublishableSubset(e.Objects);

                var clusters = visibleObjects?.OfType<GH_Cluster>()?.ToList();
                var hops = visibleObjects?.Where(o => o.IsHops()).Cast<GH_Component>().ToList();
                var scriptComponents = visibleObjects?.Where(o => o.IsScriptingComponent()).Cast<GH_Component>().ToList();
                var groups = visibleObjects?.OfType<GH_Group>().ToList();

                if (!visibleObjects.Any())
                    return;



                // Track changes to instance GUIDs
                foreach (var hop in hops)
                    hop.AttributesChanged += OnHopsAttributeChanged;


                List<Guid> instanceIdsToCompare = new List<Guid>();


                // Clusters
                if (clusters != null && clusters.Any())
                {
                    foreach (var cluster in clusters)
                    {
                        var doc = cluster.GetDocument(null, null);
                        if (doc != null)
                        {
                            // If there is parent data, it's probably a download -> if not, probably created on canvas
                            var parentRemoved = doc.RemoveParentData(sender.Properties.Revisions, sender.Properties.Description);
                            // A positive count means parent data was stripped, so the cluster is
                            // compared; zero clears any decoration already stored for that GUID.
                            if (parentRemoved > 0)
                                instanceIdsToCompare.Add(cluster.InstanceGuid);
                            else
                                ObjectDecorator.Remove(cluster.InstanceGuid);
                        }
                    }
                }


                // Hops Components
                // ---> Pasting hops comps and adjusting settings will trigger changes in .*DocumentObject as GUIDs are changed
                if (hops != null && hops.Any())
                {
                    foreach (var hop in hops)
                    {
                        var innerDoc = hop.GetDocument(logger, Instances.DocumentServer);

                        // A missing inner document counts as having no revision, so that component
                        // is not compared.
                        var revision = (innerDoc == null) ? null : 
                            innerDoc.ExtractRevision();
                        
                        if (revision != null)
                            instanceIdsToCompare.Add(hop.InstanceGuid);
                    }
                }


                // Grasshopper clusters
                if (clusters != null && clusters.Any())
                {
                    // Second pass over the clusters, this time with the logger and document
                    // server; a cluster whose inner document holds a revision is queued for
                    // comparison.
                    foreach (var cluster in clusters)
                    {
                        var innerDoc = cluster.GetDocument(logger, Instances.DocumentServer);

                        if (innerDoc == null)
                            continue;

                        var revision = innerDoc.ExtractRevision();
                        
                        if (revision != null)
                            instanceIdsToCompare.Add(cluster.InstanceGuid);
                    }
                }


                // Grasshopper Groups
                if (groups != null && groups.Any())
                {
                    foreach (var group in groups)
                    {
                        // Groups and scripting components carry their revision on the object
                        // itself, with no inner document to open.
                        var revision = group.ExtractRevision();
                        
                        if (revision != null)
                            instanceIdsToCompare.Add(group.InstanceGuid);
                    }
                }

                
                // Grasshopper scripting components
                if (scriptComponents != null && scriptComponents.Any())
                {
                    foreach (var script in scriptComponents)
                    {
                        var revision = script.ExtractRevision();
                        
                        if (revision != null)
                            instanceIdsToCompare.Add(script.InstanceGuid);
                    }
                }


                // No comparison runs while isAdding is set. Otherwise UpdateTopDocVars rebuilds
                // hostDh before the comparison for the collected GUIDs is triggered.
                if (isAdding == false &&
                    instanceIdsToCompare != null && instanceIdsToCompare.Any())
                {
                    await UpdateTopDocVars();
                    TriggerCompareForInstanceGuids(instanceIdsToCompare);
                }
            }
            catch (Exception ex)
            {
                logger?.Log("OnObjectsAdded error", ex);
            }
        }

        /// <summary>
        /// Drops the stored decoration for each deleted object so it no longer draws a stale
        /// marker.
        /// </summary>
        private void OnObjectsDeleted(GH_Document sender, GH_DocObjectEventArgs e)
        {
            try
            {
                foreach (var obj in e.Objects)
                    ObjectDecorator?.Remove(obj.InstanceGuid);
            }
            catch (Exception ex)
            {
                logger?.Log("OnObjectsDeleted error", ex);
            }
        }

        private async void OnHopsAttributeChanged(IGH_DocumentObject sender, GH_AttributesChangedEventArgs e)
        {
            await CheckForScriptModification(sender.InstanceGuid);
        }

        /// <summary>
        /// Returns a task that has already finished with ValidConnection false when the revision is
        /// null, when no authentication context matches its URL, or when that context is not
        /// Authenticated. Otherwise the shallow compare runs on the thread pool. Exceptions thrown
        /// inside that task surface when it is awaited, not in this catch.
        /// </summary>
        internal Task<DefinitionCompareResult> CompareContentWithRemote(
            Revision r, byte[] content, ContentFormat cf)
        {
            try
            {
                if (r == null)
                    return Task.FromResult(new DefinitionCompareResult { ValidConnection = false });

                var auth = rsm.GetAuthenticationContextByUrl(r.Url);
                if (auth == null)
                    return Task.FromResult(new DefinitionCompareResult { ValidConnection = false });

                if (auth.State != AuthState.Authenticated)
                    return Task.FromResult(new DefinitionCompareResult { ValidConnection = false });

                // The location is looked up now, but the null check runs inside the task, so a
                // missing location also gives ValidConnection false.
                var location = rsm.GetLocationByUrl(r.Url);

                var task = Task.Run(async () =>
                {
                    if (location == null)
                        return new DefinitionCompareResult { ValidConnection = false };

                    var result = await location.ShallowCompareWithRemote(
                        content, r.Slug, r.Version, cf);

                    return result;
                });

                return task;
            }
            catch (Exception ex)
            {
                // Slug and version are logged, with "null" and 0 in their place when the revision
                // is missing.
                logger?.Log("CompareWithRemote error", ex,
                    new object[] { "Slug", r?.Slug ?? "null", "Version", r?.Version ?? 0 });
                return Task.FromResult(new DefinitionCompareResult { ValidConnection = false });
            }
        }

        /// <summary>
        /// Starts one comparison per entry, waits for all of them, and only then writes the results
        /// into ObjectDecorator. IsTryingRightNowToConnect stays true for the whole wait.
        /// </summary>
        public async Task CompareContentWithRemote(
            Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>> docInfo)
        {
            if (Instances.ActiveCanvas == null || rsm == null)
                return;

            Dictionary<Guid, Task<DefinitionCompareResult>> compareTasks = new Dictionary<Guid, Task<DefinitionCompareResult>>();
            try
            {
                ObjectDecorator.IsTryingRightNowToConnect = true;


                foreach (Guid g in docInfo.Keys)
                {
                    Revision r = docInfo[g].Item1;
                    byte[] contentBytes = docInfo[g].Item2;
                    ContentFormat cf = docInfo[g].Item3;

                    Task<DefinitionCompareResult> compareTask = CompareContentWithRemote(
                        r, contentBytes, cf);
                    if (compareTask != null)
                        compareTasks.Add(g, compareTask);
                }

                await Task.WhenAll(compareTasks.Values);


                ObjectDecorator.IsTryingRightNowToConnect = false;


                foreach (Guid g in compareTasks.Keys)
                {
                    // A reachable remote stores its version difference and changed flag; an
                    // unreachable one makes the decorator forget earlier values for that GUID.
                    if (compareTasks[g].Result.ValidConnection)
                    {
                        ObjectDecorator?.SaveVersionDiff(compareTasks[g].Result.VersionDiff, g);
                        ObjectDecorator?.SaveChangedFlag(compareTasks[g].Result.Changed, g);
                    }
                    else
                    {
                        ObjectDecorator?.ForgetChangedVersionDiff(g);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // no-op
            }
            catch (Exception ex)
            {
                logger?.Log("Unexpected error in CompareContentWithRemote", ex);
            }
        }

        /// <summary>
        /// Builds the input for the batch comparison: instance id mapped to revision, content copy
        /// and content format for each local container of hostDh's root. A null subset keeps every
        /// container. Containers with no document node or no revision are skipped. Add throws if
        /// two containers share an InstanceId.
        /// </summary>
        private Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>> GetChildContentCopies(
            IEnumerable<Guid> subset = null)
        {
            var pubsToCompare = new Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>>();

            // If the root is not a DocumentNode, the cast gives null and the result is an empty
            // dictionary.
            var containersToCompare = (this.hostDh?.RootDocumentNode as DocumentNode)?.GetLocalContainers();
            containersToCompare = subset == null ? containersToCompare :
                containersToCompare?.Where(c => subset.Contains(c.InstanceId));

            if (containersToCompare != null && containersToCompare.Any())
            {
                foreach (var container in containersToCompare
                    .Where(c => c.DocumentNode != null))
                {
                    var r = container.DocumentNode.Revision;
                    if (r == null)
                        continue;

                    var contentCopy = container.DocumentNode.DocContentCopyForSha1;
                    pubsToCompare.Add(container.InstanceId, 
                        new Tuple<Revision, byte[], ContentFormat>(
                            r, contentCopy, container.DocumentNode.ContentFormat));
                }
            }

            return pubsToCompare;
        }

        /// <summary>
        /// Cancels the previous source, picks the document, rebuilds the hierarchy, copies the root
        /// revision and the changed override into the fields and the decorator, clears the remote
        /// caches and redraws the canvas. It returns early when there is no document or no
        /// decorator.
        /// </summary>
        private async Task UpdateTopDocVars(GH_Document docOverride = null,
            Revision revisionOverride = null, bool? changedOverride = null)
        {
            topDocCompareCancellationSource?.Cancel();

            topDocCompareCancellationSource = new CancellationTokenSource();

            var cancellationToken = topDocCompareCancellationSource.Token;

            // An explicit document wins; otherwise the canvas's current document is used.
            var doc = docOverride ?? Instances.ActiveCanvas?.Document;
            if (doc == null)
                return;

            // ObjectDecorator is only created after successful validation, so before that this
            // method does nothing after cancelling.
            if (this.ObjectDecorator == null)
                return;



            // Builds hostDh, labels the published objects, watches the script components and sets atLeastOnePublishedCluster.
            await LPlaceTopDocNodeInHierarchy(doc, changedOverride);


            if (this.hostDh?.RootDocumentNode != null)
            {
                var revision = this.hostDh.RootDocumentNode.Revision;
                this.ObjectDecorator.RevisionForHostDocument = revision;

                // Only updated when a root node exists, so a document with no root keeps the
                // previous value.
                this.topChanged = changedOverride;
            }


            // Cleared on every call so that remote versions and upstream diffs come from the next
            // comparison rather than from a document shown earlier.
            ObjectDecorator.VersionsFromRemotes.Clear();
            ObjectDecorator.DiffForContainersWithChangedUpstream.Clear();
            ObjectDecorator.RefreshCanvas();
        }



        /// <summary>
        /// SolutionExpired, DisplayExpired and ObjectChanged on scripting components all lead to
        /// CheckForScriptModification. Each skips the plug-in's own script updates.
        /// </summary>
        private async void GhComp_SolutionExpired(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e)
        {
            if (ScriptComponentUtilities.UpdatingScriptComponents)
                return;

            var guid = sender.InstanceGuid;

            await CheckForScriptModification(guid);
        }

        private async void GhComp_DisplayExpired(IGH_DocumentObject sender, GH_DisplayExpiredEventArgs e)
        {
            if (ScriptComponentUtilities.UpdatingScriptComponents)
                return;

            var guid = sender.InstanceGuid;

            await CheckForScriptModification(guid);
        }

        private async void ScriptChangedHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            if (ScriptComponentUtilities.UpdatingScriptComponents)
                return;

            var guid = sender.InstanceGuid;

            await CheckForScriptModification(guid);
        }

        /// <summary>
        /// Each call rebuilds the whole hierarchy but compares only this one object. When events
        /// arrive quickly, each call cancels the previous call's source.
        /// </summary>
        private async Task CheckForScriptModification(Guid guid)
        {
            List<Guid> guidToCompare = new List<Guid> { guid };

            await UpdateTopDocVars();
            TriggerCompareForInstanceGuids(guidToCompare);
        }


    }
}
