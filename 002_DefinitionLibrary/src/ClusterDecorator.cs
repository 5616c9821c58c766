/*
 * Draws a label above every cluster on a Grasshopper canvas with its revision name and version, a
 * star when it differs from the remote, a "(no connection)" note, and a yellow badge holding the
 * version difference. The label data lives in concurrent caches keyed by cluster InstanceGuid.
 * Publish events, change or import events and CompareAndUpsertCache fill those caches, and
 * CompareAndUpsertCache compares every document against its remote concurrently. OnPaintEnd reads
 * the caches on each repaint and draws nothing while a compare runs. OnMouseMove and OnMouseClick
 * hit-test the cursor against button rectangles recorded when the buttons were drawn.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary.Shared;
using Rhino.UI.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.UI;

namespace DefinitionLibrary
{
    /// <summary>
    /// Owns the two fonts it creates and releases them in Dispose; the static brushes are shared by
    /// every instance.
    /// </summary>
    internal class ClusterDecorator : IDisposable
    {
        IRemoteContext ghc;
        /// <summary>
        /// Instance id of the cluster whose Publish button is under the cursor, or Guid.Empty when
        /// there is none.
        /// </summary>
        Guid hoverPublish;
        /// <summary>
        /// Instance id of the cluster whose Switch Version button is under the cursor, or
        /// Guid.Empty when there is none.
        /// </summary>
        Guid hoverChange;
        /// <summary>
        /// True while CompareAndUpsertCache runs; OnPaintEnd draws nothing during that time, so
        /// labels are not drawn from caches that are being updated.
        /// </summary>
        bool comparing;

        static string publishText = "Publish";
        static string changeText = "Switch Version";

        static string fontFamily = "Segoe UI";
        /// <summary>
        /// Padding in canvas units around every text box and between boxes.
        /// </summary>
        static float margin = 3;
        static float fontSizeSmaller = 8;
        static float fontSizeMain = 9;
        /// <summary>
        /// Subtracted from the badge's Y position; at 0 the badge top lines up with the label top.
        /// </summary>
        static float versionDiffYOffset = 0;

        /// <summary>
        /// An alpha of 128 makes the label background half transparent over the canvas.
        /// </summary>
        static Brush rectangleBackground = new SolidBrush(Color.FromArgb(128, Color.LightGray));

        static Brush buttonsDefault = new SolidBrush(Color.FromArgb(128, Color.LightGray));
        static Brush buttonsHover = new SolidBrush(Color.FromArgb(128, Color.LightBlue));

        static Brush buttonsBorderDefault = Brushes.SlateGray;
        static Brush buttonsBorderHover = Brushes.DarkBlue;

        /// <summary>
        /// Version difference per cluster instance. An id found in either this cache or
        /// ChangedByInstanceId counts as having a valid connection when the label is drawn.
        /// </summary>
        readonly ConcurrentDictionary<Guid, int> VersionDiffByInstanceId = new ConcurrentDictionary<Guid, int>();
        readonly ConcurrentDictionary<Guid, bool> ChangedByInstanceId = new ConcurrentDictionary<Guid, bool>();
        /// <summary>
        /// Button rectangles in canvas coordinates from the last draw, used for hit testing. They
        /// are removed when the cluster is not selected.
        /// </summary>
        readonly ConcurrentDictionary<Guid, RectangleF> PublishBoundsByInstanceId = new ConcurrentDictionary<Guid, RectangleF>();
        readonly ConcurrentDictionary<Guid, System.Drawing.RectangleF> ChangeBoundsByInstanceId = new ConcurrentDictionary<Guid, RectangleF>();
        /// <summary>
        /// Measured once in the constructor with the smaller font and reused for every button
        /// layout.
        /// </summary>
        readonly SizeF publishTextSize;
        readonly SizeF changeTextSize;

        readonly Brush textDefault = Brushes.DarkSlateGray;

        readonly Font fontMain;
        readonly Font fontSmaller;

        Guid lastSelectedId;
        int postHoverClicks;

        public ClusterDecorator(IRemoteContext ghc)
        {
            this.ghc = ghc;
            // Point sizes are divided by the screen scale factor. For example, a factor of 1.5
            // turns the 9 pt main font into 6 pt.
            var scaleFactor = UIHelper.ScreenScaleFactor();
            fontMain = new Font(fontFamily, fontSizeMain / scaleFactor);
            fontSmaller = new Font(fontFamily, fontSizeSmaller / scaleFactor);
            // A 1x1 bitmap supplies a Graphics to measure with, because no canvas is available
            // here; both are disposed right after measuring.
            using (Bitmap b = new Bitmap(1, 1))
            {
                using (var g = Graphics.FromImage(b))
                {
                    publishTextSize = g.MeasureString(publishText, fontSmaller);
                    changeTextSize = g.MeasureString(changeText, fontSmaller);
                }
            }
        }

        public void OnPublishCluster(PublishSetEventArgs publishEventArgs)
        {
            // A cluster that was just published matches its remote, so its difference becomes 0
            // and it is no longer flagged as changed.
            VersionDiffByInstanceId.Upsert(publishEventArgs.InstanceIds, 0);
            ChangedByInstanceId.Upsert(publishEventArgs.InstanceIds, false);
        }

        public void OnChangeOrImportCluster(ImportChangeEventArgs changeOrImportEventArgs)
        {
            // After a switch or an import, the event supplies the difference and the local content
            // is taken as unchanged.
            VersionDiffByInstanceId.Upsert(changeOrImportEventArgs.InstanceIds, changeOrImportEventArgs.VersionDiff);
            ChangedByInstanceId.Upsert(changeOrImportEventArgs.InstanceIds, false);
        }

        public async Task CompareAndUpsertCache(Dictionary<Guid, Tuple<Revision, byte[]>> docInfo)
        {
            // Without authentication no compare is attempted and the caches keep their current
            // entries.
            if (ghc.State != AuthState.Authenticated)
            {
                return;
            }
            comparing = true;
            try
            {
                Dictionary<Guid, Task<GitHubCompareResult>> compareTasks = new Dictionary<Guid, Task<GitHubCompareResult>>();
                foreach (Guid id in docInfo.Keys)
                {
                    // Each document is compared on the thread pool. Task.Run unwraps the async
                    // lambda, so every entry in compareTasks yields the compare result directly.
                    var task = Task.Run(async () =>
                    {
                        var docRev = docInfo[id].Item1;
                        var docBytes = docInfo[id].Item2;

                        // A negative index means the revision URL matches no known connection. The
                        // id's cache entries are removed, so its label shows "(no connection)".
                        int connInd = ghc.GetConnectionIndex(docRev.Url);
                        if (connInd < 0)
                        {
                            VersionDiffByInstanceId.TryRemove(id, out _);
                            ChangedByInstanceId.TryRemove(id, out _);
                            return new GitHubCompareResult { ValidConnection = false };
                        }
                        else
                        {
                            return await ghc.ShallowCompareWithRemote(docBytes, connInd, docRev.Slug, docRev.Version);
                        }
                    });
                    compareTasks.Add(id, task);
                }
                // Results are applied only after every task has finished. If any task throws,
                // WhenAll rethrows, the catch blocks below skip these updates, and removals
                // already done inside tasks stay in place.
                await Task.WhenAll(compareTasks.Values);
                foreach (Guid id in compareTasks.Keys)
                {
                    // Results without a valid connection were handled by removal inside their task
                    // and are skipped here.
                    if (compareTasks[id].Result.ValidConnection)
                    {
                        VersionDiffByInstanceId.Upsert(id, compareTasks[id].Result.VersionDiff);
                        ChangedByInstanceId.Upsert(id, compareTasks[id].Result.Changed);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                //the user has moved to a different canvas or closed the window. Do not update anything.
            }
            catch
            {
                // undefined who resolves the compare tasks and when so we need to be lenient
                // docs may have been deleted in the meantime.
                // we prevent crashing here and allow for re-trying to "get" documents in the next iteration of the loop.
            }
            finally
            {
                // Reset in finally so painting resumes even when the compare fails or is
                // cancelled.
                comparing = false;
            }
        }

        public void OnPaintEnd(GH_Canvas canvas)
        {
            if(comparing || canvas == null || canvas.Document == null)
            {
                return;
            }
            try
            {
                // Clusters are copied into a list before any drawing starts.
                var clusters = canvas.Document.Objects.Where(o => o is GH_Cluster).Cast<GH_Cluster>().ToList();
                foreach (var cluster in clusters)
                {
                    RenderClusterInfo(cluster, canvas);
                }
            }
            catch (OperationCanceledException) 
            {
                //user closed window or the available cluster info got updated during the loop. Abort.
            }
        }

        //keep this clean, it is run quite often...
        void RenderClusterInfo(GH_Cluster cl, GH_Canvas canvas)
        {
            var doc = canvas.Document;
            // The revision is read from the cluster's own inner document; a cluster without one
            // gets no label.
            var rev = cl.Document(null).ExtractRevision();
            //for now require there to be just one cluster selected,
            //because we cannot set more than 1 button at the same time!
            var selected = doc.SelectedObjects();
            // True only when this cluster is the single selected object.
            var singleSelected = selected != null && selected.Any() && selected.Count == 1 && selected.Contains(cl);

            var bounds = cl.Attributes.Bounds;
            if (rev == null || rev == null)
            {
                return;
            }
            // A cluster never compared, or whose connection was removed, is in neither cache and
            // is labelled "(no connection)". Missing values default to unchanged and a difference
            // of 0.
            bool validConnection = ChangedByInstanceId.ContainsKey(cl.InstanceGuid) || VersionDiffByInstanceId.ContainsKey(cl.InstanceGuid);
            bool changed = ChangedByInstanceId.GetOrDefault(cl.InstanceGuid, false);
            int versionDiff = VersionDiffByInstanceId.GetOrDefault(cl.InstanceGuid, 0);

            // No button row is reserved, so the label sits directly above the cluster.
            RenderTopLineClusterInfo(canvas, singleSelected, bounds, rev, versionDiff, changed, validConnection, false);
        }

        void RenderTopLineClusterInfo(GH_Canvas canvas, bool selected, RectangleF bounds, Revision r, int versionDiff, bool changed, bool validConnection, bool showBottomLine)
        {
            // For example, a revision named Wall at version 3 with local changes gives "Wall v3*".
            var clusterInfo = $"{r.Name} v{r.Version}{(changed? "*" : "" )}";
            if(!validConnection)
            {
                clusterInfo += " (no connection)";
            }
            var clusterInfoSize = canvas.Graphics.MeasureString(clusterInfo, fontMain);

            // A difference of 2 gives "-2"; a difference of 0 gives an empty string and no badge
            // space.
            var diffText = versionDiff == 0? "" : $"-{versionDiff}";
            var diffTextSize = canvas.Graphics.MeasureString(diffText, fontSmaller);

            float bottomLine = 0;
            // Label height is the main text height plus one margin above and one below.
            float topLine = margin + clusterInfoSize.Height + margin;
            if (showBottomLine)
            {
                // Adds the button row height plus a 1 unit gap, which pushes the label above the
                // buttons.
                bottomLine += margin + Math.Max(publishTextSize.Height, changeTextSize.Height) + margin + 1;
            }

            // Example: text 80 wide and badge text 10 wide give 3+80+3 + (3+10+3) = 102.
            float width = margin + clusterInfoSize.Width + margin + ( versionDiff == 0 ? 0 : margin + diffTextSize.Width + margin);

            // Example: bounds.Top 50 and label height 21 give Y = 50-21-0-1 = 28, one unit above
            // the cluster. With Left 100 and Width 200 the label is centred at 200, so X = 200-51
            // = 149.
            float totalYOffset = bounds.Top - topLine - bottomLine - 1;
            float totalXOffset = bounds.Left + (bounds.Width / 2) - (width / 2);
            canvas.Graphics.FillRectangle(rectangleBackground, totalXOffset, totalYOffset, width, topLine);
            PointF clusterInfoPosition = new PointF(totalXOffset + margin, totalYOffset + margin);
            canvas.Graphics.DrawString(clusterInfo, fontMain, textDefault, clusterInfoPosition);
            // The badge is drawn only for clusters that have a connection.
            if (versionDiff != 0 && validConnection)
            {
                // The ellipse sits just right of the name text, 2 units below the label top, and
                // is 2 units smaller than the padded badge text in each direction.
                RectangleF diffBox = new RectangleF(totalXOffset + margin + clusterInfoSize.Width + margin, totalYOffset - versionDiffYOffset + 2, margin + diffTextSize.Width + margin - 2, margin + diffTextSize.Height + margin - 2);
                canvas.Graphics.FillEllipse(System.Drawing.Brushes.Yellow, diffBox);
                // The badge text is inset by two margins horizontally and shifted down by the font
                // size difference, 9-8 = 1 unit.
                PointF diffTextPosition = new PointF(totalXOffset + margin + clusterInfoSize.Width + margin + margin, totalYOffset + margin - versionDiffYOffset + fontSizeMain - fontSizeSmaller);
                canvas.Graphics.DrawString(diffText, fontSmaller, textDefault, diffTextPosition);
            }
        }

        /// <summary>
        /// Draws Publish and Switch Version buttons above a selected cluster and records their
        /// rectangles for hit testing. For an unselected cluster it drops the recorded rectangles,
        /// so clicks there match nothing.
        /// </summary>
        void RenderBottomLineClusterInfo(GH_Canvas canvas, Guid instanceId, bool selected, bool hoverPublish, bool hoverChange, RectangleF bounds, bool showPublishButton, bool showChangeButton)
        {
            if (selected)
            {
                var publishFillBrush = hoverPublish ? buttonsHover : buttonsDefault;
                var publishBorderBrush = hoverPublish ? buttonsBorderHover : buttonsBorderDefault;
                var changeFillBrush = hoverChange? buttonsHover : buttonsDefault;
                var changeBorderBrush =  hoverChange? buttonsBorderHover : buttonsBorderDefault;
                // Example: Publish text 40 wide and Switch Version text 70 wide give
                // 3+40+3+1+3+70+3 = 123 for both buttons.
                float width = (showPublishButton & showChangeButton) ? 
                                                            margin + publishTextSize.Width + margin + 1 + (margin + changeTextSize.Width + margin) :
                                                            (!showPublishButton)? margin + changeTextSize.Width + margin :
                                                            (!showChangeButton)? margin + publishTextSize.Width + margin :
                                                            0;
                float height = Math.Max(publishTextSize.Height, changeTextSize.Height);

                var boxHeight = margin + height + margin;
                // xOffset is measured from bounds.Left and centres the button row over the
                // cluster.
                float xOffset = (bounds.Width - width)/2;
                var boxHeightOffset = bounds.Top - boxHeight - 1;

                if (showPublishButton & showChangeButton)
                {
                    RectangleF publishBox = new RectangleF(bounds.Left + xOffset, boxHeightOffset, margin + publishTextSize.Width + margin, boxHeight);

                    // The change box starts 1 unit to the right of the publish box, which matches
                    // the 1 unit in the width above.
                    RectangleF changeBox = new RectangleF(publishBox.Left + publishBox.Width + 1, boxHeightOffset, margin + changeTextSize.Width + margin, boxHeight);

                    canvas.Graphics.FillRectangle(publishFillBrush, publishBox);
                    canvas.Graphics.DrawRectangle(new Pen(publishBorderBrush, 1), publishBox.X, publishBox.Y, publishBox.Width, publishBox.Height);

                    canvas.Graphics.FillRectangle(changeFillBrush, changeBox);
                    canvas.Graphics.DrawRectangle(new Pen(changeBorderBrush, 1), changeBox.X, changeBox.Y, changeBox.Width, changeBox.Height);

                    canvas.Graphics.DrawString(publishText, fontSmaller, textDefault, ToTextLocation(publishBox));
                    canvas.Graphics.DrawString(changeText, fontSmaller, textDefault, ToTextLocation(changeBox));

                    PublishBoundsByInstanceId.Upsert(instanceId, publishBox);
                    ChangeBoundsByInstanceId.Upsert(instanceId, changeBox);
                }
                else if (!showPublishButton)
                {
                    RectangleF changeBox = new RectangleF(bounds.Left + xOffset, boxHeightOffset, margin + changeTextSize.Width + margin, boxHeight);
                    canvas.Graphics.FillRectangle(changeFillBrush, changeBox);
                    canvas.Graphics.DrawRectangle(new Pen(changeBorderBrush, 1), changeBox.X, changeBox.Y, changeBox.Width, changeBox.Height);
                    canvas.Graphics.DrawString(changeText, fontSmaller, textDefault, ToTextLocation(changeBox));
                    ChangeBoundsByInstanceId.Upsert(instanceId, changeBox);
                }
                else if (!showChangeButton)
                {
                    RectangleF publishBox = new RectangleF(bounds.Left + xOffset, boxHeightOffset, margin + publishTextSize.Width + margin, boxHeight);
                    canvas.Graphics.FillRectangle(publishFillBrush, publishBox);
                    canvas.Graphics.DrawRectangle(new Pen(publishBorderBrush, 1), publishBox.X, publishBox.Y, publishBox.Width, publishBox.Height);
                    canvas.Graphics.DrawString(publishText, fontSmaller, textDefault, ToTextLocation(publishBox));
                    PublishBoundsByInstanceId.Upsert(instanceId, publishBox);
                }
            } else
            {
                PublishBoundsByInstanceId.TryRemove(instanceId, out _);
                ChangeBoundsByInstanceId.TryRemove(instanceId, out _);
            }
        }

        /// <summary>
        /// Returns true when the caller should repaint the canvas to show a changed hover state.
        /// </summary>
        public bool OnMouseMove(GH_Canvas canvas)
        {
            float x = canvas.CursorCanvasPosition.X;
            float y = canvas.CursorCanvasPosition.Y;
            bool refresh = false;
            if (PublishBoundsByInstanceId != null && PublishBoundsByInstanceId.Any())
            {
                // The first recorded rectangle that contains the cursor wins; Guid.Empty when none
                // does.
                Guid publishId = PublishBoundsByInstanceId.Keys.FirstOrDefault(id => PublishBoundsByInstanceId[id].Contains(x, y));
                if (publishId != default)
                {
                    // A repaint is requested only when the cursor enters a button while none was
                    // hovered, or leaves all buttons.
                    if(hoverPublish == default)
                    {
                        refresh = true;
                    }
                    hoverPublish = publishId;
                }
                else
                {
                    if(hoverPublish != default)
                    {
                        refresh = true;
                    }
                    hoverPublish = default;
                }
            }
            if (ChangeBoundsByInstanceId != null && ChangeBoundsByInstanceId.Any())
            {
                Guid changeId = ChangeBoundsByInstanceId.Keys.FirstOrDefault(id => ChangeBoundsByInstanceId[id].Contains(x, y));
                if (changeId != default)
                {
                    if(hoverChange == default)
                    {
                        refresh = true;
                    }
                    hoverChange = changeId;
                }
                else
                {
                    if(hoverChange != default)
                    {
                        refresh = true;
                    }
                    hoverChange = default;
                }
            }
            return refresh;
        }

        /// <summary>
        /// Hit-tests the click against the recorded button rectangles and invokes the matching
        /// action.
        /// </summary>
        public void OnMouseClick(GH_Canvas canvas, Action publishAction, Action changeAction)
        {
            float x = canvas.CursorCanvasPosition.X;
            float y = canvas.CursorCanvasPosition.Y;
            if (PublishBoundsByInstanceId != null && PublishBoundsByInstanceId.Any())
            {
                Guid publishId = PublishBoundsByInstanceId.Keys.FirstOrDefault(id => PublishBoundsByInstanceId[id].Contains(x, y));
                if (publishId != default)
                {
                    // all future states of the cluster (after publishing) emmiting eventargs will be unhovered
                    // use these clicks to restore selection.
                    if (lastSelectedId != default)
                    {
                        // The previously selected object is reselected on its own and the canvas
                        // repainted before publishAction runs.
                        var obj = canvas.Document.FindObject(lastSelectedId, true);
                        canvas.Document.DeselectAll();
                        obj.Attributes.Selected = true;
                        canvas.Refresh();
                    }
                    publishAction();
                    postHoverClicks = 0;

                }
                else
                {
                    postHoverClicks = 0;
                }
            }
            // Checked independently of the publish hit test above.
            if (ChangeBoundsByInstanceId != null && ChangeBoundsByInstanceId.Any())
            {
                Guid changeId = ChangeBoundsByInstanceId.Keys.FirstOrDefault(id => ChangeBoundsByInstanceId[id].Contains(x, y));
                if (changeId != default)
                {
                    changeAction();
                }
            }
        }

        /// <summary>
        /// Text origin inset by one margin from the box's top-left corner.
        /// </summary>
        PointF ToTextLocation(RectangleF rect)
        {
            return new PointF(rect.Left + margin, rect.Top + margin);
        }

        /// <summary>
        /// Releases only the fonts created in the constructor; the static brushes remain.
        /// </summary>
        public void Dispose()
        {
            fontMain.Dispose();
            fontSmaller.Dispose();
        }
    }
}
