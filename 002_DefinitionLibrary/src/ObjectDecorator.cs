/*
 * Keeps per-object state keyed by instance GUID in three concurrent dictionaries: a
 * slug/name/version record, a version difference and a changed flag. After the canvas paints, it
 * draws a label above each matching object. Callers fill the maps through the Save methods and
 * clear them through Remove or ForgetChangedVersionDiff. OnPaintEnd reads the maps, keeps only
 * those document objects that have a saved record and are clusters, Hops objects, groups with a
 * non-default description or scripting components, and draws a label for each. The connecting flag
 * is static and so is shared by every decorator, while fonts belong to each instance and are
 * released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;

namespace DefinitionLibrary
{
    class ObjectDecorator : IDisposable
    {
        static readonly string fontFamily = "Segoe UI";
        static readonly float margin = 3.0f;
        static readonly float fontSizeSmaller = 8f;
        static readonly float fontSizeMain = 9f;
        static readonly float versionDiffYOffset = 0f;
        /// <summary>
        /// Alpha 128 makes the label background half transparent, and the static brush is shared by
        /// every decorator.
        /// </summary>
        static readonly Brush rectangleBackground = new SolidBrush(Color.FromArgb(128, Color.LightGray));
        /// <summary>
        /// Static, so setting IsTryingRightNowToConnect on any instance changes the label text
        /// drawn by all of them.
        /// </summary>
        static bool isTryingRightNowToConnect = false;
        readonly Font fontMain;
        readonly Font fontSmaller;
        /// <summary>
        /// An entry here decides whether an object gets a label at all, while the other two maps
        /// only shape what the label shows.
        /// </summary>
        readonly ConcurrentDictionary<Guid, SlugNameVersion> SnvByInstanceId = new ConcurrentDictionary<Guid, SlugNameVersion>();
        readonly ConcurrentDictionary<Guid, int> VersionDiffByInstanceId = new ConcurrentDictionary<Guid, int>();
        readonly ConcurrentDictionary<Guid, bool> ChangedByInstanceId = new ConcurrentDictionary<Guid, bool>();
        readonly Brush textDefault = Brushes.DarkSlateGray;

        public ObjectDecorator()
        {
            // Font sizes are divided by the screen scale, so at a scale of 1.5 the main font is 6
            // and the smaller one about 5.33.
            var screenScale = UIHelper.ScreenScaleFactor();
            fontMain = new Font(fontFamily, fontSizeMain / screenScale);
            fontSmaller = new Font(fontFamily, fontSizeSmaller / screenScale);
        }

        /// <summary>
        /// Stops at the first id whose Upsert reports false and returns false; ids before it stay
        /// written and ids after it are not touched.
        /// </summary>
        public bool SaveSnv(SlugNameVersion r, params Guid[] instanceIds)
        {
            foreach (var instanceId in instanceIds)
            {
                if (!SnvByInstanceId.Upsert(instanceId, r))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same early-stop pattern as SaveSnv, applied to the version-difference map.
        /// </summary>
        public bool SaveVersionDiff(int versionDiff, params Guid[] instanceIds)
        {
            foreach(var instanceId in instanceIds)
            {
                if (!VersionDiffByInstanceId.Upsert(instanceId, versionDiff))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same early-stop pattern as SaveSnv, applied to the changed-flag map.
        /// </summary>
        public bool SaveChangedFlag(bool flag, params Guid[] instanceIds)
        {
            foreach(var instanceId in instanceIds)
            {
                if (!ChangedByInstanceId.Upsert(instanceId, flag))
                {
                    return false;
                }
            }
            return true;
        }

        public Revision RevisionForHostDocument { get; set; }
        /// <summary>
        /// These return the live dictionaries themselves, so callers that write to them change what
        /// the next paint shows.
        /// </summary>
        public ConcurrentDictionary<Guid, int> VersionsFromRemotes => VersionDiffByInstanceId;
        public ConcurrentDictionary<Guid, bool> DiffForContainersWithChangedUpstream => ChangedByInstanceId;
        public void RefreshCanvas() => Instances.ActiveCanvas?.Refresh();

        public bool IsTryingRightNowToConnect
        {
            get { return isTryingRightNowToConnect; }
            set { isTryingRightNowToConnect = value; }
        }

        /// <summary>
        /// The array initializer runs all three removals before the check, so the id is always
        /// removed everywhere, and true means it was present in every map.
        /// </summary>
        public bool Remove(Guid instanceId)
        {
            bool[] individual = { VersionDiffByInstanceId.TryRemove(instanceId, out var _), ChangedByInstanceId.TryRemove(instanceId, out var _), SnvByInstanceId.TryRemove(instanceId, out var _) };
            return individual.All(r => r);
        }

        /// <summary>
        /// Only the version-difference map is checked, so an id that has just a record or a changed
        /// flag counts as unknown.
        /// </summary>
        public bool KnowsAbout(Guid instanceId) => VersionDiffByInstanceId.ContainsKey(instanceId);

        /// <summary>
        /// Leaves the slug/name/version record in place, so the object keeps its label but then
        /// shows as having no connection.
        /// </summary>
        public bool ForgetChangedVersionDiff(Guid instanceId)
        {
            bool[] individual = { VersionDiffByInstanceId.TryRemove(instanceId, out var _), ChangedByInstanceId.TryRemove(instanceId, out var _) };
            return individual.All(r => r);
        }

        /// <summary>
        /// Matching ids are copied into a list before any removal, and the loop keeps going after a
        /// failed removal so that every match is still cleared.
        /// </summary>
        public bool Remove(string slug)
        {
            var instanceIds = SnvByInstanceId?.Where(kvp => kvp.Value.Slug.Eq(slug)).Select(kvp => kvp.Key).ToList();
            bool failure = false;
            foreach (var instanceId in instanceIds)
            {
                if (!VersionDiffByInstanceId.TryRemove(instanceId, out int _))
                {
                    failure = true;
                }
                if (!ChangedByInstanceId.TryRemove(instanceId, out bool _))
                {
                    failure = true;
                }
                if (!SnvByInstanceId.TryRemove(instanceId, out SlugNameVersion? _))
                {
                    failure = true;
                }
            }
            return !failure;
        }

        public void OnPaintEnd(GH_Canvas canvas)
        {
            if (canvas == null || canvas.Document == null)
            {
                return;
            }
            try
            {
                var doc = canvas.Document;

                // A group counts only if its description is non-empty and differs from the canvas
                // default description.
                static bool isRelevantGroup(GH_Group g) => !string.IsNullOrEmpty(g.Description) && !g.Description.Eq(CanvasContext.DefaultGroupDescription);

                static bool isRelevant(IGH_DocumentObject o) => o is GH_Cluster || o.IsHops() || o is GH_Group && isRelevantGroup((GH_Group)o) || o.IsScriptingComponent();

                var relevantObjects = doc.Objects?.Where((o) => SnvByInstanceId.ContainsKey(o.InstanceGuid) && isRelevant(o));
                foreach (var o in relevantObjects)
                {
                    RenderHeadsUpDisplay(o, SnvByInstanceId[o.InstanceGuid], canvas);
                }
            }
            catch (OperationCanceledException) // gh canvas can play a few queued up changes after canvas.Document = null
            {
                return;
            }
        }

        /// <summary>
        /// A null record draws nothing.
        /// </summary>
        void RenderHeadsUpDisplay(IGH_DocumentObject cl, SlugNameVersion? r, GH_Canvas canvas)
        {
            var bounds = cl.Attributes.Bounds;
            if (r != null)
            {
                // The connection counts as valid if either map has an entry; missing values fall
                // back to false and 0.
                var validConnection = ChangedByInstanceId.ContainsKey(cl.InstanceGuid) || VersionDiffByInstanceId.ContainsKey(cl.InstanceGuid);
                var changed = ChangedByInstanceId.GetOrDefault(cl.InstanceGuid, false);
                var versionDiff = VersionDiffByInstanceId.GetOrDefault(cl.InstanceGuid, 0);
                var groupNickname = cl is GH_Group && !string.IsNullOrEmpty(((GH_Group)cl).NickName) ? ((GH_Group)cl).NickName : null;
                RenderHeadsUpDisplay(canvas, bounds, r, versionDiff, changed, validConnection, groupNickname);
            }
        }

        void RenderHeadsUpDisplay(GH_Canvas canvas, RectangleF bounds, SlugNameVersion r, int versionDiff, bool changed, bool validConnection, string? groupNickname)
        {
            if (canvas?.Graphics == null)
            {
                return;
            }
            // For example, name "Box", version 3 and changed give "Box v3*".
            var displayString = $@"{r.Name} v{r.Version}{(changed ? "*":"")}";
            if (!validConnection)
            {
                displayString += isTryingRightNowToConnect ? " (connecting ...)" : " (no connection)";
            }
            var displayStringSize = canvas.Graphics.MeasureString(displayString, fontMain);
            // A difference of 2 gives "-2", and a zero difference gives an empty string and no
            // badge space.
            var versionDiffDisplayString = versionDiff == 0 ? "" : $"-{versionDiff}";
            var versionDiffDisplayStringSize = canvas.Graphics.MeasureString(versionDiffDisplayString, fontSmaller);
            var groupNicknameHeight = 0f;
            if (!string.IsNullOrEmpty(groupNickname))
            {
                var nicknameSize = canvas.Graphics.MeasureString(groupNickname, GH_FontServer.Console);
                groupNicknameHeight = nicknameSize.Height + margin * 2;
            }
            // The label is centred over the object and sits above any group-nickname band with a
            // 1-unit gap. With left 100, width 200 and label width 80, x = 100 + 100 − 40 = 160.
            var height = margin + displayStringSize.Height + margin;
            // Badge space is added whenever the difference is non-zero, whatever the connection
            // state.
            var width = margin + displayStringSize.Width + margin + (versionDiff == 0 ? 0 : margin + versionDiffDisplayStringSize.Width + margin);
            var y = bounds.Top - height - groupNicknameHeight - 1;
            var x = bounds.Left + bounds.Width / 2 - width / 2;
            canvas.Graphics.FillRectangle(rectangleBackground, x, y, width, height);
            var textPt = new PointF(x + margin, y + margin);
            canvas.Graphics.DrawString(displayString, fontMain, textDefault, textPt);
            // The yellow badge is drawn only when there is a difference and the connection is
            // valid.
            if (versionDiff != 0 & validConnection)
            {
                var ellipseBounds = new RectangleF(x + margin + displayStringSize.Width + margin, y - versionDiffYOffset + 2, margin + versionDiffDisplayStringSize.Width + margin - 2, margin + versionDiffDisplayStringSize.Height + margin - 2);
                canvas.Graphics.FillEllipse(Brushes.Yellow, ellipseBounds);
                // The smaller text is shifted down by the gap between the two font sizes, 9 − 8 =
                // 1, to line it up with the main text.
                var versionDiffTextPt = new PointF(x + margin + displayStringSize.Width + margin + margin, y + margin - versionDiffYOffset + (fontSizeMain - fontSizeSmaller));
                canvas.Graphics.DrawString(versionDiffDisplayString, fontSmaller, textDefault, versionDiffTextPt);
            }
        }

        /// <summary>
        /// Only the instance fonts are released; the static brush stays in place for other
        /// decorators.
        /// </summary>
        public void Dispose()
        {
            fontMain.Dispose();
            fontSmaller.Dispose();
        }
    }
}
