/*
 * Handles Grasshopper document and canvas events for the library plug-in. It keeps the top-level
 * menu in step with the active document and sends usage-tracking calls to the registered
 * forwarders on background tasks. CompareTopDoc and OnDocumentModified share topChanged and the
 * comparison cancellation source under lockObject, so a local edit cancels a pending remote
 * comparison and that comparison's late result is dropped. AddDefinitionLibraryMenu builds the
 * menu once, guarded by MenuHasBeenAdded, and gives a reduced item set when validPlugIn is false.
 * The publishability helpers classify Hops, clusters, scripting components and snippet-capable
 * groups, and the menu code uses them to decide which items to enable.
 */
using DefinitionLibrary.Shared;
using System;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper;
using Grasshopper.Documentation;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Utility;
using Rhino;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using MessageBox = System.Windows.Forms.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Grasshopper.GUI.HTML;
using System.Threading;
using System.Threading.Tasks;
using Label = Eto.Forms.Label;
using Panel = Eto.Forms.Panel;
using Button = Eto.Forms.Button;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.UI;
using static DefinitionLibrary.Hierarchy.NewGroupsForSnippetsHierarchyBuilder;

namespace DefinitionLibrary
{
    public partial class Loader : GH_AssemblyPriority
    {
        /// <summary>
        /// Starts an asynchronous check of whether the active document differs from its published
        /// revision, and records the outcome in topChanged. Each call replaces the shared
        /// cancellation source and cancels the previous one, so only the most recent comparison can
        /// write its result. The returned task is already complete when the host hierarchy,
        /// authentication or a matching remote location is missing. Otherwise it finishes after the
        /// menu text has been refreshed.
        /// </summary>
        private Task CompareTopDoc(GH_Document doc)
        {

            // cancel any already running comparison
            CancellationTokenSource cts;
            CancellationToken token;

            // The swap happens under lockObject so that the completion code below and
            // OnDocumentModified see a consistent source and topChanged.
            lock (lockObject)
            {
                cts = topDocCompareCancellationSource;
                topDocCompareCancellationSource = new System.Threading.CancellationTokenSource();
                token = topDocCompareCancellationSource.Token;
            }

            // The previous run is cancelled outside the lock; if its remote call has already
            // returned, its result is still discarded by the token check below.
            cts?.Cancel();

            // Comparison requires a loaded host hierarchy and an authenticated context on its root
            // node. Without them the method falls through and returns a completed task without
            // touching topChanged.
            if (hostDh != null && hostDh.RootDocumentNode != null && HostRootNodeHasAuthContext(out IAuthenticationContext authContext) && authContext.State == AuthState.Authenticated)
            {
                Revision topRevision = doc.ExtractRevision();
                // A document without an embedded revision is not in the library, so the menu title
                // reverts to plain "Library".
                if (topRevision == null)
                {
                    UpdateLibraryMenuDisplay(topRevision);
                    return Task.CompletedTask;
                }

                if (rsm?.GetLocationByUrl(topRevision.Url) is IRemoteStorageLocation location)
                {
                    // The bytes are built on the calling thread before the background task starts,
                    // so the remote comparison works on this byte array rather than reading the
                    // document itself.
                    byte[] content = Extensions.ContentCopyForSha1(doc, topRevision.OriginalDocumentId, logger);

                    return Task.Run(async () =>
                    {
                        var result = await location.ShallowCompareWithRemote(content, topRevision.Slug, topRevision.Version, hostDh.RootDocumentNode.ContentFormat);
                        // A null result leaves topChanged as it was, but the continuation still
                        // refreshes the menu.
                        if (result != null)
                        {
                            lock (lockObject)
                            {
                                // This is checked under the same lock that a newer comparison or
                                // an edit uses to cancel the source, so a stale result cannot
                                // overwrite a newer state.
                                if (!token.IsCancellationRequested)
                                {
                                    topChanged = result.Changed;
                                }
                            }
                        }
                    }, token).ContinueWith((t) => UpdateLibraryMenuDisplay());
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Marks the active library document as changed on real edits. Notifications with Modified
        /// false, and those raised while script components are being updated programmatically, are
        /// ignored so they do not produce a false change marker.
        /// </summary>
        private void OnDocumentModified(object sender, GH_DocModifiedEventArgs e)
        {
            try
            {
                if (e.Modified == false || ScriptComponentUtilities.UpdatingScriptComponents)
                {
                    return;
                }

                // mark as changed if not changed yet, and
                // top doc hasn't been removed from library
                if (topChanged.HasValue)
                {
                    // topChanged is null when no comparison baseline exists, for instance after
                    // the last document closes, and then edits are not flagged. The pending
                    // comparison is cancelled first so its result cannot reset the flag to false
                    // after this edit.
                    lock (lockObject)
                    {
                        topDocCompareCancellationSource?.Cancel();
                        topChanged = true;
                    }
                    // Called outside the lock; this adds the "*" change marker to the version
                    // shown in the menu title.
                    UpdateLibraryMenuDisplay();
                }
            }
            catch (Exception ex)
            {
                logger?.Log("OnDocumentModified error", ex);
            }
        }

        /// <summary>
        /// Forwards end-of-paint to the object decorator. It skips paints with no document or
        /// graphics, paints made while no documents are open, and paints made while
        /// TriggerCompareForInstanceGuids has isComparingForCanvasPaint set during a remote
        /// comparison.
        /// </summary>
        private void OnCanvasPaintEnd(GH_Canvas canvas)
        {
            if (canvas.Document == null || canvas.Graphics == null || (Instances.DocumentServer?.DocumentCount ?? 0) == 0 || UIHelper.isComparingForCanvasPaint)
            {
                return;
            }

            ObjectDecorator?.OnPaintEnd(canvas);
        }

        /// <summary>
        /// When a document closes, sends a CloseDocument tracking event for the document still
        /// shown on the canvas, provided it has a revision or atLeastOnePublishedCluster is set.
        /// Once no documents remain, it resets the per-session library state.
        /// </summary>
        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            try
            {
                // With no documents left, the menu title drops any revision name and change
                // marker.
                if (Instances.DocumentServer.DocumentCount == 0)
                {
                    clMenu.Text = "Library";
                }

                if (Instances.ActiveCanvas?.Document is GH_Document gh)
                {
                    Revision topRevision = gh.ExtractRevision();
                    if (topRevision != null || atLeastOnePublishedCluster == true)
                    {
                        if (IsAuthDataPresent())
                        {
                            Revision topRevisionToSend = topRevision == null ? null : new Revision(topRevision);
                            // Nested revisions leave out nodes whose GroupId matches the removed
                            // document's ID and nodes without a revision. The query is deferred
                            // and is materialised by TrackOnSeparateThread.
                            var neightbourRevisions = hostDh?.RootDocumentNode?.DescendantDocumentNodes?.Where(n => !n.GroupId.Equals(doc.DocumentID) && n.Revision != null).Select(n => n.Revision);
                            TrackOnSeparateThread(topRevisionToSend, neightbourRevisions, TrackingEvent.CloseDocument);
                        }
                    }
                }

                // This check comes after tracking because the tracking step reads hostDh; clearing
                // hostDh first would make the nested revisions null.
                if (Instances.DocumentServer.DocumentCount == 0)
                {
                    // Resetting topChanged to null also stops OnDocumentModified from flagging
                    // edits until a new comparison sets the value again.
                    hostDh = null;
                    topChanged = null;
                    atLeastOnePublishedCluster = false;
                }
            }
            catch (Exception ex)
            {
                logger?.Log("OnDocumentRemoved error", ex);
            }
        }

        /// <summary>
        /// Menu creation runs when the document editor loads. A failure here is shown to the user
        /// in a message box rather than only logged.
        /// </summary>
        private void OnDocumentEditorLoad(object sender, EventArgs e)
        {
            try
            {
                AddDefinitionLibraryMenu();
                return;
            }
            catch (Exception ex)
            {
                ShowLoadErrorMessageBox(ex.Message);
            }
        }

        /// <summary>
        /// Reports the removal of a definition from the library to every forwarder on a background
        /// task. It returns immediately when there are no forwarders. If building the log record
        /// throws, hostData stays null and no forwarder is called.
        /// </summary>
        private void TrackRemoveFromLibraryOnSeparateThread(SlugNameVersion snv, string url)
        {
            if (Forwarders == null || !Forwarders.Any())
            {
                return;
            }

            LogDataBasic hostData = null;
            List<LogDataBasic> nestedRevisionsData = null;

            try
            {
                hostData = new LogDataBasic(url, snv.Slug, snv.Version);
            }
            catch
            {
                // do nothing; will get caught below
            }

            // spawn thread to do tracking because network operations subject to undetermined delays
            var task = Task.Run(() =>
            {
                // Each forwarder's call is wrapped in its own try block, so one failing forwarder
                // does not stop the others.
                foreach (var forwarder in Forwarders)
                {
                    if (hostData != null || nestedRevisionsData != null)
                    {
                        try
                        {
                            forwarder.TrackRemoveFromLibrary(hostData);
                        }
                        catch
                        {
                            // do nothing
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Converts the document revision and the nested revisions into log records, then makes one
        /// tracking call per forwarder, chosen by trackingEvent, off the UI thread.
        /// supplementaryKeyValues are passed through only for the solve and add events. For
        /// example, OnImportClick passes "ObjectType" followed by a type name such as "Cluster".
        /// </summary>
        private void TrackOnSeparateThread(Revision docRevision, IEnumerable<Revision> nestedRevisions, TrackingEvent trackingEvent, params string[] supplementaryKeyValues)
        {
            if (Forwarders == null || !Forwarders.Any())
            {
                return;
            }

            LogDataBasic hostData = null;
            List<LogDataBasic> nestedRevisionsData = null;

            try
            {
                // A null document revision leaves hostData null; tracking still goes ahead if
                // nested revisions exist.
                if (docRevision is Revision dr)
                {
                    hostData = new LogDataBasic(dr.Url, dr.Slug, dr.Version);
                }

                if (nestedRevisions != null && nestedRevisions.Any())
                {
                    // The input is materialised once, so a deferred query such as the one from
                    // OnDocumentRemoved is not re-evaluated on each index.
                    var asArr = nestedRevisions.ToList();
                    for (int i = 0; i < asArr.Count; i++)
                    {
                        var nrd = new LogDataBasic(asArr[i].Url, asArr[i].Slug, asArr[i].Version);
                        // The list is created lazily, so nestedRevisionsData stays null unless at
                        // least one record is built.
                        if (nestedRevisionsData == null)
                            nestedRevisionsData = new List<LogDataBasic>();
                        nestedRevisionsData.Add(nrd);
                    }
                }
            }
            catch
            {
                // do nothing; will get caught below
            }

            // spawn thread to do tracking because network operations subject to undetermined delays
            var task = Task.Run(() =>
            {
                foreach (var forwarder in Forwarders)
                {
                    // A call is made only when there is host or nested data. If the conversion
                    // above threw before either was built, nothing is sent.
                    if (hostData != null || nestedRevisionsData != null)
                    {
                        try
                        {
                            switch (trackingEvent)
                            {
                                case TrackingEvent.OpenDocument:
                                    forwarder?.TrackOpenDocument(hostData, nestedRevisionsData);
                                    break;
                                case TrackingEvent.CloseDocument:
                                    forwarder?.TrackCloseDocument(hostData, nestedRevisionsData);
                                    break;
                                case TrackingEvent.SolveDocument:
                                    forwarder?.TrackSolveDocument(hostData, nestedRevisionsData, supplementaryKeyValues);
                                    break;
                                case TrackingEvent.SolveObject:
                                    forwarder?.TrackSolveObject(hostData, nestedRevisionsData, supplementaryKeyValues);
                                    break;
                                case TrackingEvent.AddObject:
                                    forwarder?.TrackAddObject(hostData, nestedRevisionsData, supplementaryKeyValues);
                                    break;
                                // For removal, only the host record is forwarded and any nested
                                // data is ignored.
                                case TrackingEvent.RemoveFromLibrary:
                                    forwarder?.TrackRemoveFromLibrary(hostData);
                                    break;
                                // Any other event value is skipped silently.
                                default:
                                    // do nothing
                                    break;
                            }
                        }
                        catch
                        {
                            // do nothing
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reports a publish to each forwarder, passing the published revision, the host document's
        /// revision and the nested revisions. A call is made only when the published record exists;
        /// a missing host record or nested list is passed on as null.
        /// </summary>
        private void TrackPublishOnSeparateThread(Revision publishedRevision, Revision hostRevision, List<Revision> nestedRevisions, params string[] supplementaryKeyValues)
        {
            if (Forwarders == null || !Forwarders.Any())
            {
                return;
            }

            LogDataBasic hostData = null;
            LogDataBasic pubilshedData = null;
            List<LogDataBasic> nestedRevisionsData = null;

            try
            {
                if (publishedRevision is Revision pr)
                {
                    pubilshedData = new LogDataBasic(pr.Url, pr.Slug, pr.Version);
                }
                if (hostRevision is Revision dr)
                {
                    hostData = new LogDataBasic(dr.Url, dr.Slug, dr.Version);
                }

                // A null nested list stays null, while an empty list becomes an empty list of
                // records.
                if (nestedRevisions != null)
                {
                    nestedRevisionsData = nestedRevisions != null ? nestedRevisions.Select(nr => new LogDataBasic(nr.Url, nr.Slug, nr.Version)).ToList() : null;
                }
            }
            catch
            {
                // do nothing; will get caught below
            }

            // spawn thread to do tracking because network operations subject to undetermined delays
            var task = Task.Run(() =>
            {
                foreach (var forwarder in Forwarders)
                {
                    if (pubilshedData != null)
                    {
                        try
                        {
                            forwarder?.TrackPublish(pubilshedData, hostData, nestedRevisionsData, supplementaryKeyValues);
                        }
                        catch
                        {
                            // do nothing
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds the top-level menu in the editor's main menu strip once per session, guarded by
        /// MenuHasBeenAdded. With a valid plug-in it adds the action items and records each one's
        /// dropdown index in actionIndices, which OnTopMenu_DropDownOpened uses to enable and
        /// relabel them. An invalid plug-in gets only Settings, Documentation and About, under the
        /// "Library (expired)" title.
        /// </summary>
        private void AddDefinitionLibraryMenu()
        {
            try
            {
                if (MenuHasBeenAdded)
                    return;

                ToolStrip mainMenuStrip = Instances.DocumentEditor.MainMenuStrip;

                if (validPlugIn)
                {
                    // redundant menu strip adding does not allow dropdown to close when clicking on different menu item as it should
                    // the invisibility of the outside extra items via empty click event handler is also problematic

                    // only add once
                    const string resourcesString = "Library";
                    // Any item already registered under this key is removed first, so the strip
                    // holds a single library menu.
                    if (mainMenuStrip.Items.ContainsKey(resourcesString))
                    {
                        mainMenuStrip.Items.RemoveByKey(resourcesString);
                    }

                    clMenu = new ToolStripMenuItem(resourcesString)
                    {
                        ToolTipText = "GitHub Connector for Grasshopper",
                    };
                    // Enablement is worked out each time the dropdown opens. That is why every
                    // item below except import starts disabled.
                    clMenu.DropDownOpening += OnTopMenu_DropDownOpened;

                    ToolStripMenuItem loadImportMenu = new ToolStripMenuItem("Import/manage ...");
                    loadImportMenu.Click += new EventHandler(OnImportClick);
                    // Items.Add returns the new item's index, so the order of these additions
                    // fixes the positions stored in actionIndices. Dictionary.Add throws on a
                    // repeated action; the MenuHasBeenAdded check above keeps a second call from
                    // reaching it.
                    actionIndices.Add(MenuActions.LoadImport, clMenu.DropDown.Items.Add(loadImportMenu));

                    ToolStripMenuItem publishMenu = new ToolStripMenuItem(PublishMenuStr) { Enabled = false };
                    publishMenu.Click += new EventHandler(OnPublishClick);
                    actionIndices.Add(MenuActions.Publish, clMenu.DropDown.Items.Add(publishMenu));

                    ToolStripMenuItem updateMenu = new ToolStripMenuItem(UpdateMenuStr) { Enabled = false };
                    updateMenu.Click += new EventHandler(OnUpdateClick);
                    actionIndices.Add(MenuActions.Update, clMenu.DropDown.Items.Add(updateMenu));

                    ToolStripMenuItem editHopsMenu = new ToolStripMenuItem("Edit definition of selected Hops") { Enabled = false };
                    editHopsMenu.Click += new EventHandler(OnEditHopsClick);
                    actionIndices.Add(MenuActions.EditSelectedHops, clMenu.DropDown.Items.Add(editHopsMenu));

                    ToolStripMenuItem disconnectMenu = new ToolStripMenuItem("Disconnect") { Enabled = false };
                    disconnectMenu.Click += new EventHandler(OnDisconnectSelectedClick);
                    actionIndices.Add(MenuActions.DisconnectSelected, clMenu.DropDown.Items.Add(disconnectMenu));

                    clMenu.DropDown.Items.Add(new ToolStripSeparator());
                }
                else
                {
                    // redundant menu strip adding does not allow dropdown to close when clicking on different menu item as it should
                    // the invisibility of the outside extra items via empty click event handler is also problematic.  Removing different titled items on refresh

                    string[] libraryNames = new string[]
                    {
                        "Library",
                        "Library (expired)"
                    };

                    // Both possible titles are cleared so that an earlier menu of either kind is
                    // not left beside the new one.
                    for (int i = 0; i < libraryNames.Length; i++)
                    {
                        var libraryName = libraryNames[i];
                        if (mainMenuStrip.Items.ContainsKey(libraryName))
                        {
                            mainMenuStrip.Items.RemoveByKey(libraryName);
                        }
                    }

                    clMenu = new ToolStripMenuItem(libraryNames.Last())
                    {
                        ToolTipText = "This plug-in version has expired.  Please install a newer version using PackageManager or by downloading from " + DefinitionLibraryInfo.ReleasesRepoUrl,
                    };
                    clMenu.DropDownOpening += OnTopMenu_DropDownOpened;
                }

                ToolStripMenuItem settingsMenu = new ToolStripMenuItem("Settings");
                // The settings handler is awaited inside an async lambda because EventHandler
                // cannot return a task. Its exceptions therefore surface outside this method's try
                // block.
                settingsMenu.Click += new EventHandler(async (object sender, EventArgs e) =>
                {
                    await OnSettingsClick(sender, e);
                });
                clMenu.DropDown.Items.Add(settingsMenu);

                ToolStripMenuItem documenationMenu = new ToolStripMenuItem("Documentation");
                documenationMenu.Click += new EventHandler(OnDocumentationClick);
                actionIndices.Add(MenuActions.LaunchDocumentation, clMenu.DropDown.Items.Add(documenationMenu));

                ToolStripMenuItem aboutMenu = new ToolStripMenuItem("About");
                aboutMenu.Click += new EventHandler(OnAboutClick);
                clMenu.DropDown.Items.Add(aboutMenu);

                if (!MenuHasBeenAdded)
                {
                    mainMenuStrip.Items.Add(clMenu);
                }

                // This is set only after the menu is attached, so an exception earlier in the
                // method leaves it false and a later call tries again.
                MenuHasBeenAdded = true;
            }
            catch (Exception ex)
            {
                logger?.Log("AddDefinitionLibraryMenu error", ex);
            }
        }

        /// <summary>
        /// Decides whether this build may be used. Before a fixed UTC cutoff it returns true
        /// without any network access. After the cutoff, the plug-in version is classed as alpha,
        /// beta or production and looked up in a remote supported-versions dictionary, while a
        /// remote links dictionary is fetched at the same time and merged into this.links. It
        /// returns true only when the entry for the version class parses as boolean true; a missing
        /// entry, a failed request or an unparsable value gives false.
        /// </summary>
        private bool ValidatePlugIn()
        {
#pragma warning disable CS0162 // Unreachable code detected
            var endDate = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            if (DateTime.UtcNow < endDate)
            {
                return true;
            }

            // version type match in supported announcement file
            var version = DefinitionLibraryInfo.PluginVersion;
            string versionStr;
            // For example, "1.2.0-beta" ends with "beta" and maps to "beta", and "0.0.0" also maps
            // to "beta". A version with neither suffix maps to "production".
            if (version == "0.0.0")
            {
                versionStr = "beta";
            }
            else if (version.EndsWith("alpha"))
            {
                versionStr = "alpha";
            }
            else if (version.EndsWith("beta"))
            {
                versionStr = "beta";
            }
            else
            {
                versionStr = "production";
            }

            // Both endpoints are fetched concurrently. Each task catches its own error and yields
            // null, so WaitAll does not throw for a failed request.
            var dlLinksTask = Task.Run(() =>
            {
                try
                {
                    return Helper.GetSimpleDictionaryFromEndpoint(DefinitionLibraryInfo.DefinitionLibraryLinksUrls, logger, "retrieve links");
                }
                catch (Exception ex)
                {
                    logger?.Log("Error retrieving DefinitionLibrary links", ex);
                    return null;
                }
            });
            var versionTask = Task.Run(() =>
            {
                try
                {
                    return Helper.GetSimpleDictionaryFromEndpoint(DefinitionLibraryInfo.DefinitionLibraryVersionSupportedUrls, logger, "determine if " + versionStr + " is supported");
                }
                catch (Exception ex)
                {
                    logger?.Log("Error retrieving plugin-version support info", ex);
                    return null;
                }
            });

            // This blocks the calling thread until both requests finish.
            Task.WaitAll(dlLinksTask, versionTask);

            var links = dlLinksTask.Result;
            var versionsSupported = versionTask.Result;

            // store off link string for future use
            if (links != null)
            {
                foreach (var link in links)
                {
                    this.links.Upsert(link.Key, link.Value);
                }
            }

            if (versionsSupported != null && versionsSupported.TryGetValue(versionStr, out var versionValStr))
            {
                // bool.TryParse ignores case, so "True" or "false" parses; any other value counts
                // as unsupported.
                bool parsed = bool.TryParse(versionValStr, out var isSupported);

                if (parsed && isSupported)
                {
                    return true;
                }
            }

            return false;
#pragma warning restore CS0162 // Unreachable code detected
        }

        /// <summary>
        /// Maps selected canvas objects to the host hierarchy's container nodes by matching
        /// InstanceId against InstanceGuid. A null or empty selection gives false and a null list.
        /// Otherwise it returns true even when no node matches, leaving the list empty, or when
        /// hostDh is unset, leaving it null.
        /// </summary>
        private bool ObjectsToDefinitionNodes(IEnumerable<IGH_DocumentObject> selected, out List<IContainerNode> selectedNodes)
        {
            if (selected == null || !selected.Any())
            {
                selectedNodes = null;
                return false;
            }

            // get hostDh containers for selected objects
            selectedNodes = hostDh?.RootDocumentNode?.DescendantContainerNodes?.Where(n => selected.Any(so => n.InstanceId == so.InstanceGuid)).ToList();

            // return true, but the list might be empty
            return selected != null && selected.Any();
        }

        /// <summary>
        /// True when every node shares the first node's DocumentNode.GroupId; for example, GroupIds
        /// A, A, B give false. A single node gives true, and a null or empty list gives false.
        /// </summary>
        private bool HaveSameGroupId(List<IContainerNode> selectedNodes)
        {
            if (selectedNodes == null || !selectedNodes.Any())
            {
                return false;
            }
            else if (selectedNodes.Count == 1)
            {
                return true;
            }
            else
            {
                return selectedNodes.Skip(1).All(sn => sn.DocumentNode.GroupId == selectedNodes[0].DocumentNode.GroupId);
            }
        }

        /// <summary>
        /// Filters objects down to the kinds that can be published: Hops components, clusters,
        /// scripting components and groups for which CouldBeSnippet holds. Groups are not run
        /// through the umbrella-node check that IsPublishable applies, so the result can include
        /// groups that check would reject.
        /// </summary>
        private List<IGH_DocumentObject> GetApproximatePublishableSubset(IEnumerable<IGH_DocumentObject> objects)
        {
            var publishable = new List<IGH_DocumentObject>();

            var groups = Instances.ActiveCanvas?.Document.Objects.OfType<GH_Group>().ToList();

            foreach (var o in objects)
            {
                if (o is IGH_DocumentObject dObj)
                {
                    if (dObj.IsHops() || dObj is GH_Cluster || (dObj is GH_Group g && g.CouldBeSnippet()) || dObj.IsScriptingComponent())
                    {
                        publishable.Add(o);
                    }
                }
            }

            return publishable;
        }

        /// <summary>
        /// Checks whether the active document contains anything publishable, returning at the first
        /// match. Hops, clusters and scripting components qualify directly. Failing those, a
        /// snippet-capable group qualifies if it already carries a revision, or if it is among the
        /// ungrouped objects and building the group tree from it yields exactly one umbrella node.
        /// </summary>
        private bool FindOnePublishable()
        {
            var publishable = new List<IGH_DocumentObject>();

            var doc = Instances.ActiveCanvas?.Document;

            if (doc is null)
            {
                return false;
            }

            var allGroups = doc.Objects.OfType<GH_Group>().ToList();

            foreach (var o in doc.Objects)
            {
                if (o is IGH_DocumentObject dObj)
                {
                    if (dObj.IsHops() || dObj is GH_Cluster || dObj.IsScriptingComponent())
                    {
                        return true;
                    }
                }
            }

            if (allGroups == null || !allGroups.Any())
            {
                return false;
            }

            var ungroupedObjects = GetUngroupedObjects(allGroups, allGroups.Cast<IGH_DocumentObject>());

            foreach (var g in allGroups)
            {
                if (g.CouldBeSnippet())
                {
                    var gg = g;

                    if (gg.ExtractRevision() != null)
                    {
                        return true;
                    }

                    if (ungroupedObjects.Contains(gg))
                    {
                        var umbrellaNodes = new List<UmbrellaNode>();
                        var hostingObjects = new List<IGH_DocumentObject>();
                        var intersectedGroupSequences = new List<List<GH_Group>>();
                        var uniqueGroups = new List<GH_Group>();
                        var remainingDocObjects = new List<IGH_DocumentObject>();


                        // Only umbrellaNodes is read afterwards; the other outputs are needed only
                        // to satisfy the call's signature.
                        BuildGroupTreeFromDocument(doc.Objects, out umbrellaNodes, out hostingObjects, out intersectedGroupSequences, out uniqueGroups, out remainingDocObjects, gg);

                        // Exactly one umbrella node is required; zero or several leave this group
                        // unqualified and the loop moves on.
                        if (umbrellaNodes.Count == 1) // some precautionary number
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same test as FindOnePublishable to a single object and is used for single
        /// selections. The direct kinds qualify, and a snippet-capable group qualifies by carrying
        /// a revision or by yielding exactly one umbrella node. A null object returns false.
        /// </summary>
        private bool IsPublishable(IGH_DocumentObject o)
        {
            var doc = Instances.ActiveCanvas?.Document;

            if (doc is null)
            {
                return false;
            }

            var allGroups = doc.Objects.OfType<GH_Group>().ToList();

            if (o != null)
            {
                if (o.IsHops() || o is GH_Cluster || o.IsScriptingComponent())
                {
                    return true;
                }
            }

            if (o is GH_Group go && go.CouldBeSnippet())
            {
                var gg = go;

                if (gg.ExtractRevision() != null)
                {
                    return true;
                }

                var ungroupedObjects = GetUngroupedObjects(allGroups, allGroups.Cast<IGH_DocumentObject>());

                if (ungroupedObjects.Contains(gg))
                {
                    var umbrellaNodes = new List<UmbrellaNode>();
                    var hostingObjects = new List<IGH_DocumentObject>();
                    var intersectedGroupSequences = new List<List<GH_Group>>();
                    var uniqueGroups = new List<GH_Group>();
                    var remainingDocObjects = new List<IGH_DocumentObject>();


                    BuildGroupTreeFromDocument(doc.Objects, out umbrellaNodes, out hostingObjects, out intersectedGroupSequences, out uniqueGroups, out remainingDocObjects, gg);

                    if (umbrellaNodes.Count == 1) // some precautionary number
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
