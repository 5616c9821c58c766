/*
 * Moves the Grasshopper canvas between a remembered home view and a cycling list of registered
 * component positions. SetCurrentAsHome captures the active document, pan and zoom, and
 * ReturnToHome restores them and sets IsHome. RegisterComponentNavigations fills, for each set id,
 * paired lists of nodes and pivot points plus a current index. NavigateToNext and
 * NavigateToPrevious step that index with wrap-around and hand it to NavigateTo, which opens the
 * owning document or cluster, pans to the pivot and selects the object.
 */
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino;

namespace DefinitionLibrary.Document
{
    internal class CanvasPositioner : ICanvasPositioner
    {
        /// <summary>
        /// Null until SetCurrentAsHome runs; ReturnToHome uses this to report that there is nothing
        /// to restore.
        /// </summary>
        private XY<int> Home = null;
        private float OriginalZoom;
        private Grasshopper.Kernel.GH_Document HomeDoc;

        private GH_Viewport ViewPort => Instances.ActiveCanvas?.Viewport;
        private GH_DocumentEditor GrasshopperWindow => Instances.DocumentEditor;
        /// <summary>
        /// Starts true, so the first NavigateToNext or NavigateToPrevious after construction or
        /// ReturnToHome shows the current index rather than moving it.
        /// </summary>
        public bool IsHome { get; private set; } = true;
        public CanvasPositioner()
        {
        }

        public void SetCurrentAsHome()
        {
            // Without an active canvas the home pan becomes (0, 0) and OriginalZoom keeps whatever
            // value it had before.
            if (ViewPort == null)
            {
                this.Home = new XY<int>(0, 0);
            }
            else
            {
                this.Home = new XY<int>(ViewPort.Tx,
                    ViewPort.Ty);
                this.OriginalZoom = ViewPort.Zoom;
            }

            HomeDoc = Instances.ActiveCanvas?.Document;
        }

        public bool ReturnToHome()
        {
            if (this.Home == null) return false;

            IsHome = true;
            if (HomeDoc != null)
            {
                // Switches back to the remembered document before the viewport is adjusted, so the
                // restored pan and zoom apply to that document.
                Instances.ActiveCanvas.Document = HomeDoc;
            }

            if (ViewPort != null)
            {
                this.ViewPort.Zoom = this.OriginalZoom;
                this.ViewPort.Tx = this.Home.X;
                this.ViewPort.Ty = this.Home.Y;
            }
            Instances.ActiveCanvas.Refresh();
            return true;
        }

        /// <summary>
        /// All three maps are keyed by set id; NavigateTo reads a set's node list and pivot list at
        /// the same index, so their entries must be added in step.
        /// </summary>
        private readonly Dictionary<string, List<IContainerNode>> nodesBySetId = new Dictionary<string, List<IContainerNode>>();
        private readonly Dictionary<string, int> currIndexBySetId = new Dictionary<string, int>();
        private readonly Dictionary<string, List<XY<float>>> PivotXYsBySetId = new Dictionary<string, List<XY<float>>>();
        public bool RegisterComponentNavigations(string setId, params IContainerNode[] nodes)
        {
            // An empty call returns before anything is cleared, so the set's earlier registration
            // stays in place.
            if (nodes == null || !nodes.Any()) return false;

            if (!this.PivotXYsBySetId.ContainsKey(setId))
            {
                this.PivotXYsBySetId.Add(setId, new List<XY<float>>());
            }
            // Re-registering replaces the set's lists but not its current index, which NavigateTo
            // ignores if it now falls past the end.
            this.PivotXYsBySetId[setId].Clear();
            if (this.nodesBySetId.ContainsKey(setId)) this.nodesBySetId[setId].Clear();

            var navigableNodes = nodes.Where(n => n.IsNavigable)?.ToList();
            if (navigableNodes == null || !navigableNodes.Any()) return false;
            var visitedNodes = new HashSet<IContainerNode>();
            foreach (var navigableNode in navigableNodes)
            {
                // A node passed more than once is recorded only at its first position.
                if (visitedNodes.Contains(navigableNode)) continue;
                visitedNodes.Add(navigableNode);

                this.PivotXYsBySetId[setId].Add(new XY<float>(navigableNode.ComponentPivotX, navigableNode.ComponentPivotY));
                this.nodesBySetId.Upsert(setId, navigableNode);
            }

            if (!currIndexBySetId.ContainsKey(setId)) currIndexBySetId.Add(setId, 0);
            return true;
        }

        private void NavigateTo(string setId, int index)
        {
            // Unknown sets and indexes past the end are ignored; the index is stored only after
            // this check.
            if (!PivotXYsBySetId.ContainsKey(setId) || index >= PivotXYsBySetId[setId].Count) return;
            currIndexBySetId[setId] = index;

            var nodeToNavigateTo = nodesBySetId[setId][index];
            // If the node's document sits inside a snippet container, the target becomes the
            // outermost container reached by repeatedly taking the first parent container while
            // the current one is a snippet that has parents.
            if (nodeToNavigateTo.ParentDocumentNode != null && nodeToNavigateTo.ParentDocumentNode.ParentContainers != null)
            {
                if (nodeToNavigateTo.ParentDocumentNode.ParentContainers.Any(cn => cn is SnippetContainerNode))
                {
                    nodeToNavigateTo = nodesBySetId[setId][index].ParentDocumentNode.ParentContainers.FirstOrDefault(cn => cn is SnippetContainerNode);
                    while (nodeToNavigateTo is SnippetContainerNode && 
                        nodeToNavigateTo.ParentDocumentNode != null && 
                        nodeToNavigateTo.ParentDocumentNode.ParentContainers != null && nodeToNavigateTo.ParentDocumentNode.ParentContainers.Any())
                    {
                        nodeToNavigateTo = nodeToNavigateTo.ParentDocumentNode.ParentContainers.First();
                    }
                }
            }

            // The resolved node's parent document decides how it is opened: no parent containers
            // means a top-level document, any cluster container means the cluster is opened for
            // editing, and anything else is a document added to the document server if absent.
            bool isHomeDoc = nodeToNavigateTo.ParentDocumentNode.ParentContainers == null || !nodeToNavigateTo.ParentDocumentNode.ParentContainers.Any();
            bool isCluster = !isHomeDoc && nodeToNavigateTo.ParentDocumentNode.ParentContainers.Any(pc => pc is ClusterContainerNode);
            bool isSolution = !isHomeDoc && !isCluster;

            Grasshopper.Kernel.GH_Document document = null;

            if (isHomeDoc)
            {
                // Open document
                document = ((DocumentNodeBase)nodeToNavigateTo.ParentDocumentNode).Document;
            }
            else if (isCluster)
            {
                // Open cluster
                ((Grasshopper.Kernel.Special.GH_Cluster)((ClusterContainerNode)nodeToNavigateTo.ParentDocumentNode.ParentContainers.FirstOrDefault(pc => pc is ClusterContainerNode))
                    ?.Component).EditClusterAsSeparateDocument();
            }
            else if (isSolution)
            {
                document = ((DocumentNodeBase)nodeToNavigateTo.ParentDocumentNode).Document;
                if (!Instances.DocumentServer.Contains(document))
                {
                    Instances.DocumentServer.AddDocument(document);
                }
            }

            if (document != null && Instances.ActiveCanvas.Document != document)
            {
                Instances.ActiveCanvas.Document = document;
            }

            // Zoom is reset only when it is more than 0.1 away from 1; for example 1.05 is kept
            // while 1.2 becomes 1, so the placement below is exact only at zoom 1.
            if (Math.Abs(ViewPort.Zoom - 1.0f) > 0.1)
            {
                ViewPort.Zoom = 1f;
            }
            // Places the pivot 250 pixels left of the editor window's right edge and at half its
            // height: pivot (1000, 300) in a 1200 by 800 window gives Tx = -(1000 - 1200 + 250) =
            // -50 and Ty = -(300 - 400) = 100.
            Instances.ActiveCanvas.Viewport.Tx = -((int)PivotXYsBySetId[setId][index].X - GrasshopperWindow.Width + 250);
            Instances.ActiveCanvas.Viewport.Ty = -((int)PivotXYsBySetId[setId][index].Y - GrasshopperWindow.Height / 2);


            // Highlight objects
            Grasshopper.Kernel.IGH_DocumentObject obj = Instances.ActiveCanvas.Document.FindObject(nodesBySetId[setId][index].InstanceId, true);

            // The lookup uses the registered node's InstanceId rather than the resolved
            // container's, and the selection is replaced only when that object is found in the
            // active document.
            if (obj != null)
            {
                Instances.ActiveCanvas.Document.DeselectAll();
                obj.Attributes.Selected = true;
            }	

            // Refresh canvas view
            Instances.ActiveCanvas.Refresh();
        }

        public int GetNumNavigations(string setId)
        {
            if (PivotXYsBySetId.ContainsKey(setId)) return PivotXYsBySetId[setId].Count;
            return 0;
        }
        public void NavigateToPrevious(string setId)
        {
            // The set id must already be registered, because the dictionary indexers throw for
            // unknown keys; stepping back from index 0 wraps to the last entry.
            if (IsHome) { IsHome = false; }
            else if (currIndexBySetId[setId] <= 0)
            {
                currIndexBySetId[setId] = PivotXYsBySetId[setId].Count - 1;
            }
            else
            {
                currIndexBySetId[setId]--;
            }
            NavigateTo(setId, currIndexBySetId[setId]);
        }
        public void NavigateToNext(string setId)
        {
            // Stepping past the last entry wraps to 0; with three entries, index 2 becomes 0.
            if (IsHome) { IsHome = false; }
            else if (currIndexBySetId[setId] >= PivotXYsBySetId[setId].Count - 1)
            {
                currIndexBySetId[setId] = 0;
            }
            else
            {
                currIndexBySetId[setId]++;
            }
            NavigateTo(setId, currIndexBySetId[setId]);
        }

        /// <summary>
        /// Mutable pair holding the integer home pan and the float pivot positions.
        /// </summary>
        private class XY<T>
        {
            public T X;
            public T Y;
            public XY(T x, T y)
            {
                X = x;
                Y = y;
            }
        }
    }
}
