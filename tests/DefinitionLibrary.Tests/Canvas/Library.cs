using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Xunit;
using static DefinitionLibrary.Extensions;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// A file-system location as RemoteStorageManager reads it from the settings, signed in as Loader.AuthenticateContexts
    /// does for it, and the settings as then saved (with the login); publishing as OnPublishClick and its window do it.
    /// </summary>
    sealed class Library : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N"));
        public readonly Settings Settings = new Settings();
        public readonly RemoteStorageManager Rsm = new RemoteStorageManager(null, DefinitionLibraryInfo.PluginVersion);

        public Library()
        {
            Directory.CreateDirectory(Folder);
            Settings.ConnectionGroups = new List<ConnectionGroup> { new ConnectionGroup { Label = "Disk", Urls = new List<string> { Folder } } };
            Rsm.ReadSettings(Settings);
            foreach (var context in Rsm.AuthenticationContexts)
            {
                context.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
                foreach (var location in Rsm.GetRemoteStorageLocations(context)) location.GetConnectionInfoForCurrentUser().Wait();
            }
            Rsm.ApplyAuthContextsAndLocationsToSettings(Settings);
        }

        public void Dispose() => Directory.Delete(Folder, true);

        public IRemoteStorageLocation Location => Rsm.GetLocationByUrl(Folder);
        public string Login => Rsm.AuthenticationContexts.Single().UserInfo.Login;

        // OnPublishClick: the canvas document's hierarchy, the selected object's entangled set, a CanvasContext; the window: its candidates.
        public async Task<CanvasContext> Candidates(GH_Document document, IGH_DocumentObject selected = null)
        {
            var hierarchy = new Hierarchy.Hierarchy(document, null);
            List<IDocumentNode> entangled = null;
            var node = hierarchy.RootDocumentNode.DescendantContainerNodes.FirstOrDefault(n => n.InstanceId == selected?.InstanceGuid);
            if (node != null) Assert.True(hierarchy.GetEntangledSet(node, out entangled, out _));
            var context = new CanvasContext(hierarchy, Rsm, Folder, null, entangled, null);
            Assert.True(await context.CreatePublishCandidates());
            return context;
        }

        public static IPublishCandidate Of(CanvasContext context, IGH_DocumentObject o) =>
            context.PublishCandidates.Single(pc => pc.Nodes.Any(n => n.ParentContainers.Any(c => c.InstanceId == o.InstanceGuid)));

        // The selected object's row in the publish window: its note, then Publish.
        public async Task<IPublishCandidate> Publish(GH_Document document, IGH_DocumentObject selected, string note = null)
        {
            var context = await Candidates(document, selected);
            var candidate = Of(context, selected);
            candidate.NewMetaData.Note = note;
            Assert.True(await context.Publish(context.PublishCandidates.IndexOf(candidate)));
            return candidate;
        }

        // The same document as saved and opened again.
        public static GH_Document Reopened(GH_Document document) => document.ToByteArray(HopsParamsGuidsAction.Unchanged, null)
            .DeserialiseToGhDocument(DocumentIdsAction.Unchanged, HopsParamsGuidsAction.Unchanged, null, out _, out _);
    }
}
