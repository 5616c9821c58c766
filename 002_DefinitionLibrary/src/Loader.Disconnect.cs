/*
 * Handles a request to disconnect canvas objects from the library. After the top-document state is
 * refreshed, a document that carries a library revision is disconnected as a whole once the user
 * confirms, and the handler stops there. Otherwise the selection is mapped to container nodes and
 * split into clusters, snippets, script components and internalised Hops, and the user confirms a
 * message naming those kinds. Each group is disconnected and its decoration removed. In a second
 * pass, each disconnected node informs its ancestor containers through three hash sets shared by
 * all groups, and then the canvas is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Parameters;
using Rhino.Render;
using Action = System.Action;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using System.Xml.Linq;
using Clipboard = System.Windows.Clipboard;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;


namespace DefinitionLibrary
{
    public partial class Loader : GH_AssemblyPriority
    {
        #region ON DISCONNECT SELECTED CLICK
        /// <summary>
        /// As an async void handler, its exceptions cannot reach the caller, so the whole body sits
        /// inside a try block that logs them.
        /// </summary>
        private async void OnDisconnectSelectedClick(object sender, EventArgs e)
        {
            try
            {
                if (Instances.ActiveCanvas?.Document == null)
                    return;

                // first confirm all remote revision are still current
                await UpdateTopDocVars();
                // Computed after the await, so it reflects the document that is active once the
                // refresh finishes. When validPlugIn is false, the handler falls through to
                // disconnecting the selection.
                var isConnected = validPlugIn && Instances.ActiveCanvas?.Document != null && Instances.ActiveCanvas.Document.ExtractRevision() != null;
                var caption = "Confirm disconnection from the library";
                var button = MessageBoxButtons.YesNo;
                var icon = MessageBoxIcon.Question;
                if (isConnected)
                {
                    if (MessageBox.Show(
                            "This will disconnect the current file from the library.\n\n" +
                            "Any nested published clusters and Hops will remain connected to the library.\n\n" +
                            "Are you happy to proceed?",
                            caption, button, icon) != DialogResult.Yes)
                        return;
                    // Only the root document node is disconnected on this path, whatever is
                    // selected.
                    hostDh?.RootDocumentNode?.Disconnect();
                    UpdateLibraryMenuDisplay();
                    return;
                }

                // flag requires the mapping to succeed and to yield at least one node, but it is
                // tested only after the message has been built.
                var flag =
                    ObjectsToDefinitionNodes(GetSelected(), out var selectedContainerNodes) &&
                    selectedContainerNodes != null &&
                    selectedContainerNodes.Any();
                var selectedClusters = selectedContainerNodes?.Where(sn => sn is ClusterContainerNode)
                    .Cast<ClusterContainerNode>().ToList();
                var selectedSnippets = selectedContainerNodes?.Where(sn => sn is SnippetContainerNode)
                    .Cast<SnippetContainerNode>().ToList();
                var selectedScriptComponents = selectedContainerNodes?.Where(sn => sn is ScriptComponentContainerNode)
                    .Cast<ScriptComponentContainerNode>().ToList();
                // Externalised Hops are filtered out here, so they are neither counted nor
                // disconnected.
                var selectedInternalisedHops = selectedContainerNodes?.Where(sn => sn is HopsContainerNode)
                    .Cast<HopsContainerNode>().Where(hcn => !hcn.IsExternalised).ToList();

                var lc = selectedClusters?.Count ?? 0;
                var ls = selectedSnippets?.Count ?? 0;
                var lsc = selectedScriptComponents?.Count ?? 0;
                var lh = selectedInternalisedHops?.Count ?? 0;
                if (lc + lh + ls + lsc == 0)
                    return;

                // The message joins the selected kinds with slashes in a fixed order. For example,
                // two clusters, one Hops and one snippet give "clusters/Hops
                // (internalised)/snippet", while Hops alone is named just "Hops".
                string msg = lc == 0 ? null : $"cluster{(lc == 1 ? "" : "s")}";
                if (lh > 0)
                    msg = string.IsNullOrEmpty(msg)
                        ? "Hops"
                        : string.Join("/", msg, "Hops (internalised)");
                if (ls > 0)
                    msg = string.IsNullOrEmpty(msg)
                        ? "snippet"
                        : string.Join("/", msg, "snippet");
                if (lsc > 0)
                    msg = string.IsNullOrEmpty(msg)
                        ? "script component"
                        : string.Join("/", msg, "script component");
                if (!flag) return;
                if (MessageBox.Show(
                        $"This will only disconnect the selected {msg} from the library.\n\n" +
                        "These will be disentangled from any other instances \n\n" +
                        "Any nested published clusters and Hops will remain connected to the library.\n\n" +
                        "Are you happy to proceed?",
                        caption, button, icon) != DialogResult.Yes) return;

                // if this is a remote file pick the correct ancestor
                var parentDn = ((DocumentNodeBase)hostDh?.RootDocumentNode)?.Document != Instances.ActiveCanvas?.Document
                    ? hostDh?.RootDocumentNode.DescendantDocumentNodes?.FirstOrDefault(
                        dn => ((DocumentNodeBase)dn).Document == Instances.ActiveCanvas?.Document)
                    : hostDh?.RootDocumentNode;
                // parentDn is the root node, or, when the active canvas shows another document,
                // the first descendant node whose document it is; with no match, nothing is
                // disconnected.
                if (parentDn == null) return;


                // The group id of each selected cluster is collected, and every child container of
                // parentDn that is a cluster with one of those ids is upserted under its group id.
                var ccCgs = selectedClusters?.Select(ccn => ccn.DocumentNode.GroupId).ToList();
                var ccNonTargetCgDict = new Dictionary<string, List<IContainerNode>>();
                foreach (var cn in parentDn.ChildContainers)
                    if (cn is ClusterContainerNode && (ccCgs?.Any(dcg => dcg.Eq(cn.DocumentNode.GroupId)) ?? false))
                        ccNonTargetCgDict.Upsert(cn.DocumentNode.GroupId, cn);
                // The three sets are created once and passed to every InformAncestorContainers
                // call below, so whatever they collect builds up across clusters, snippets, script
                // components and Hops.
                var hourSet = new HashSet<IDocumentNode>();
                var hourSet2 = new HashSet<string>();
                var hourSet3 = new HashSet<string>();

                if (selectedClusters != null && selectedClusters.Any())
                {
                    foreach (var cc in selectedClusters)
                    {
                        // The flag passed to Disconnect is true only when more than one container
                        // of parentDn is held under this cluster's group id.
                        var involvesTargetCg = ccNonTargetCgDict.ContainsKey(cc.DocumentNode.GroupId) &&
                                               ccNonTargetCgDict[cc.DocumentNode.GroupId].Count > 1;
                        cc.Disconnect(involvesTargetCg);
                        ObjectDecorator?.Remove(cc.InstanceId);
                    }

                    // Ancestors are informed only after every selected cluster has been
                    // disconnected, not inside the disconnect loop.
                    foreach (var cc in selectedClusters)
                        cc.DocumentNode.InformAncestorContainers(hourSet, hourSet2, hourSet3);
                }

                if (selectedSnippets != null && selectedSnippets.Any())
                {
                    foreach (var sn in selectedSnippets)
                    {
                        sn.Disconnect(false);
                        ObjectDecorator?.Remove(sn.InstanceId);
                    }

                    foreach (var sn in selectedSnippets)
                        sn.DocumentNode.InformAncestorContainers(hourSet, hourSet2, hourSet3);
                }

                if (selectedScriptComponents != null && selectedScriptComponents.Any())
                {
                    foreach (var sc in selectedScriptComponents)
                    {
                        sc.Disconnect(false);
                        ObjectDecorator?.Remove(sc.InstanceId);
                    }

                    foreach (var sc in selectedScriptComponents)
                        sc.DocumentNode.InformAncestorContainers(hourSet, hourSet2, hourSet3);
                }

                if (selectedInternalisedHops != null && selectedInternalisedHops.Any())
                {
                    foreach (var hcn in selectedInternalisedHops)
                    {
                        // Internalised Hops are always disconnected with true, while snippets and
                        // script components always pass false.
                        hcn.Disconnect(true);
                        ObjectDecorator?.Remove(hcn.InstanceId);
                    }

                    foreach (var hcn in selectedInternalisedHops)
                        hcn.DocumentNode.InformAncestorContainers(hourSet, hourSet2, hourSet3);
                }

                // A single redraw follows once all four groups have been processed.
                Instances.ActiveCanvas.Refresh();
            }
            catch (Exception exception)
            {
                logger?.Log("OnDisconnectSelectedClick error", exception);
            }
        }
        #endregion
    }
}
