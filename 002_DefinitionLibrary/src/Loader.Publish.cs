using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DefinitionLibrary
{
    public partial class Loader : GH_AssemblyPriority
    {
        private enum MenuActions
        {
            LoadImport = 0,
            Publish = 1,
            Update = 2,
            LaunchDocumentation = 3,
            DisconnectSelected = 4,
            EditSelectedHops = 5,
            ConvertSelectedBetweenClusterHops = 6,
            SaveLocalRemote = 7,
            SaveClusterGhx = 8,
        }

        private enum TrackingEvent
        {
            OpenDocument = 0,
            SolveDocument = 1,
            AddObject = 2,
            SolveObject = 3,
            CloseDocument = 4,
            RemoveFromLibrary = 5,
            Publish = 6,
        }

        private async Task LDocumentModifiedEvent(GH_Document doc)
        {
            doc.ModifiedChanged += OnDocumentModified; // req per doc

            ObjectDecorator.IsTryingRightNowToConnect = true;

            try
            {
                var revision = doc.ExtractRevision();
                UpdateLibraryMenuDisplay(revision);

                if (IsAuthDataPresent())
                {
                    await UpdateTopDocVars(doc);
                    AuthenticateAllContextsInHierarchy();
                    await CompareTopDocAndClusters(doc);

                    ObjectDecorator.IsTryingRightNowToConnect = false;
                    EnsureForwardersHaveUserLogin();

                    var r = revision == null ? null : new Revision(revision);
                    var nodes = hostDh?.RootDocumentNode?.DescendantDocumentNodes?.Select(n => n.Revision)?.Where(rev => rev != null);
                    TrackOnSeparateThread(r, nodes, TrackingEvent.OpenDocument);
                }
            }
            finally
            {
                ObjectDecorator.IsTryingRightNowToConnect = false;
            }
        }

        private async void OnHopsAttributeChanged(IGH_DocumentObject sender)
        {
            try
            {
                if (sender is GH_Component component && component.IsHops() &&
                    component.ExtractHopsSchemaAlgoBase64(out string algoProp) &&
                    !string.IsNullOrEmpty(algoProp) &&
                    algoProp.DecodeAlgoBase64ToGHDocument(out var algoBytes, out var algoGhDoc, logger: logger) &&
                    algoGhDoc?.ExtractRevision() != null &&
                    component.GetHopsPath(out string hopsPath))
                {
                    await UpdateTopDocVars();

                    if (hostDh == null) return;

                    var hcn = hostDh?.RootDocumentNode?.ChildContainers?.FirstOrDefault(n => n.InstanceId.Eq(sender.InstanceGuid));
                    if ((hcn == null && component.IsEmptyHops()) ||
                        (hcn != null && (((DocumentNode)hcn.DocumentNode).FilePath.Eq(hopsPath) || string.IsNullOrEmpty(hopsPath))))
                        return;

                    hcn = hostDh?.RootDocumentNode?.ChildContainers?.FirstOrDefault(n => n.InstanceId.Eq(sender.InstanceGuid));

                    var r = algoGhDoc.ExtractRevision();

                    if (r != null && rsm != null)
                    {
                        AuthenticateAllContextsInHierarchy();
                        if (HostRootNodeHasAuthContext(out var _ac))
                        {
                            UpdateLibraryMenuDisplay();
                        }
                        EnsureForwardersHaveUserLogin();

                        _ = Task.Run(async () =>
                        {
                        }).ContinueWith(_ =>
                        {
                            Instances.ActiveCanvas.Refresh();
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Log("OnHopsAttributeChanged error", e);
            }
        }

        private async void OnPublishClick(object sender, EventArgs e)
        {
            try
            {
                var canvasDoc = Instances.ActiveCanvas?.Document;
                if (canvasDoc == null) return;

                var finalCondition = validPlugIn && canvasDoc != null;
                var selectedObjects = GetSelected();
                var validComponent = selectedObjects != null && selectedObjects.Any() && selectedObjects.Count == 1 && IsPublishable(selectedObjects[0]);

                CurrentCanvasAuthSelectionInfo(canvasDoc, selectedObjects, finalCondition, out var activeCanvasIsVswitchDoc, out var connections, out var onlyNickName, out var topRevision);

                AuthenticateAllContexts();
                EnsureForwardersHaveUserLogin();

                await UpdateTopDocVars();

                // If a graph cluster is selected, get its node. 
                IContainerNode containerNode = validComponent ? hostDh?.RootDocumentNode?.DescendantContainerNodes?.FirstOrDefault(cn => cn.InstanceId.Eq(selectedObjects[0].InstanceGuid)) : null;

                // Get relations of node if existant before we pass the node into the UI so we don't have to regenerate relations again.
                // This might be the first time it's generating relations to the exported clusters
                List<IContainerNode> collectiveRelations = null;
                List<IDocumentNode> relativeFileClusters = null;
                if (validComponent && containerNode != null)
                {
                    if (hostDh != null && !hostDh.GetEntangledSet(containerNode, out relativeFileClusters, out collectiveRelations))
                    {
                        validComponent = false;
                        containerNode = null;
                    }
                }

                var cctx = new CanvasContext(
                    definitionHierachy: hostDh,
                    rsm: this.rsm,
                    defaultSaveDirectory: Settings.DefaultDownloadDirectory,
                    logger: logger,
                    entangledDocumentNodeSetOverride: relativeFileClusters,
                    containerNodesOverride: null
                );

                // If a graph cluster is selected and relations are detected, refuse to publish and tell them they need to update their clusters.
                if (validComponent && containerNode != null && collectiveRelations != null && collectiveRelations.Any(cn => cn is ClusterContainerNode))
                {
                    var (status, clusterDepedentNodes) = AllSelectedNodesHaveSavedUpToDateFileClusters(collectiveRelations.OfType<ClusterContainerNode>().ToArray());
                    if (!status)
                    {
                        MessageBox.Show($"Unable to begin publishing to the library because at least one exported (file) cluster is not up-to-date.\n\nPlease update all exported clusters throughout your document, including nested exported clusters, before trying to load the publish window.", "Information about publishing to the library");
                        return;
                    }
                }

                var positioner = new CanvasPositioner();
                var window = new Publish(rsm: this.rsm, dc: cctx, cp: positioner, logger: logger);
                window.ViewModel.Published += OnPublished;
#if false // a hook into another program's scene (orgSceneVer, DefinitionLibraryPlugInAccess): none of it exists here (see the README)
                window.ViewModel.Published += (s, args) =>
                {
                    if (topRevision != null && topRevision.IsOrContainsRevisionSet(orgSceneVer, out _))
                    {
                        DefinitionLibraryPlugInAccess.GetDefinitionLibraryPlugIn()?.ResetEconomyScene();
                    }
                };
#endif

                UIHelper.Position(window);
                window.ShowDialog();

                rsm.SaveChangedCachesToFile();

                UpdateLibraryMenuDisplay();
            }
            catch (Exception ee)
            {
                logger?.Log("OnPublishClick error", ee);
            }
        }

        // Tracks a published row: the revision its objects on the canvas now carry, the top document's as host, and its nested ones.
        private void OnPublished(object sender, EventArgs e)
        {
            var published = hostDh?.RootDocumentNode?.DescendantContainerNodes?.FirstOrDefault(cn => ((PublishSetEventArgs)e).InstanceIds.Contains(cn.InstanceId))?.DocumentNode;
            var nestedRevisions = published?.DescendantDocumentNodes?.Select(n => n.Revision)?.Where(rev => rev != null).ToList();
            TrackPublishOnSeparateThread(published?.Revision, hostDh?.RootDocumentNode?.Revision, nestedRevisions);
        }

        private async Task LPlaceTopDocNodeInHierarchy(GH_Document docOverride = null, bool? changedOverride = null)
        {
            var doc = docOverride ?? Instances.ActiveCanvas.Document;
            topChanged = changedOverride ?? false;
            atLeastOnePublishedCluster = false;

            if (doc == null)
            {
                hostDh = null;
                return;
            }

            Hierarchy.Hierarchy newHierachy = null;
            await Task.Run(() => newHierachy = new Hierarchy.Hierarchy(doc, logger));

            if (newHierachy != null)
            {
                hostDh = newHierachy;

                var ghComp = hostDh?.RootDocumentNode?.DescendantContainerNodes;
                if (ghComp != null && ghComp.Any())
                {
                    foreach (var cn in ghComp.Where(n => n.DocumentNode != null))
                    {
                        var r = cn.DocumentNode.Revision;
                        if (r != null)
                        {
                            ObjectDecorator?.SaveSnv(r, cn.InstanceId);
                        }
                    }
                }

                atLeastOnePublishedCluster = HasAtLeastOnePublishedCluster();

                // associate events with all script components.
                var scriptComponents = hostDh?.RootDocumentNode?.DescendantContainerNodes?.Where(cn => cn is ScriptComponentContainerNode)?.Cast<ScriptComponentContainerNode>().ToList();
                if (scriptComponents != null && scriptComponents.Any())
                {
                    var ghCompScriptComponents = scriptComponents?.Select(cn => cn.Component)?.Where(c => c != null && c is GH_Component)?.Cast<GH_Component>()?.ToList();
                    foreach (var c in ghCompScriptComponents)
                    {
                        c.ObjectChanged -= ScriptChangedHandler;
                        c.ObjectChanged += ScriptChangedHandler;

                        if (!c.IsRhino8())
                        {
                            c.DisplayExpired -= GhComp_DisplayExpired;
                            c.DisplayExpired += GhComp_DisplayExpired;

                            c.SolutionExpired -= GhComp_SolutionExpired;
                            c.SolutionExpired += GhComp_SolutionExpired;
                        }
                    }
                }
            }
        }
    }
}
