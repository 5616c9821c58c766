using DefinitionLibrary.Document;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Tracking;
using DefinitionLibrary.UI;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Extensions.DependencyInjection;
using Octokit;
using Octokit.GraphQL;
using Rhino;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Action = System.Action;
using MessageBox = System.Windows.Forms.MessageBox;
namespace DefinitionLibrary
{
  public partial class Loader : GH_AssemblyPriority
  {
    private Tuple<bool, List<ClusterContainerNode>> AllSelectedNodesHaveSavedUpToDateFileClusters(params IContainerNode[] containerNodes)
    {
      List<ClusterContainerNode> stale = new List<ClusterContainerNode>();

      try
      {
        if (containerNodes is null || containerNodes.Length == 0)
        {
          return new Tuple<bool, List<ClusterContainerNode>>(true, null);
        }

        bool allFine = false;
        foreach (IContainerNode containerNode in containerNodes)
        {
          IEnumerable<ClusterContainerNode> ancestorExternalised = containerNode.ParentDocumentNode.AncestorContainerNodes?.Where(an => an != null && an is ClusterContainerNode && an.IsExternalised).Cast<ClusterContainerNode>();
          if (ancestorExternalised is not null && ancestorExternalised.Any())
          {
            IEnumerable<ClusterContainerNode> ancestorStale = ancestorExternalised.Where(cn => !cn.IsUpToDate);
            stale.AddRange(ancestorStale);
            allFine = allFine || ancestorStale?.Any() == true;
          }

          IEnumerable<IContainerNode> descendantExternalised = containerNode.GetHostDocumentNode().DescendantContainerNodes?.Where(an => an != null && an is ClusterContainerNode && an.IsExternalised);
          if (descendantExternalised is not null && descendantExternalised.Any())
          {
            IEnumerable<ClusterContainerNode> descendantStale = descendantExternalised.Cast<ClusterContainerNode>().Where(cn => !cn.IsUpToDate);
            stale.AddRange(descendantStale);


            allFine = allFine || descendantStale?.Any() == true;
          }
        }
        return allFine ? new Tuple<bool, List<ClusterContainerNode>>(false, stale) : new Tuple<bool, List<ClusterContainerNode>>(true, null);
      }
      catch (Exception e)
      {
        logger?.Log($"AllSelectedNodesHaveSavedUpToDateFileClusters error", e);
        return new Tuple<bool, List<ClusterContainerNode>>(false, stale);
      }
    }
#if false // an empty older copy: the built OnPublishClick is in Loader.Publish.cs (see the README)
    private async void OnPublishClick(object sender, EventArgs e)
    {
    }
#endif
    private async void OnUpdateClick(object sender, EventArgs e)
    {
      try
      {
        GH_Document doc = Instances.ActiveCanvas?.Document;
        if (doc is null)
        {
          return;
        }

        bool functioning = validPlugIn && doc != null;
        List<IGH_DocumentObject> selectedObjects = GetSelected();
        bool singleRelevantSelected = selectedObjects is not null && selectedObjects.Any() && selectedObjects.Count == 1 && IsPublishable(selectedObjects[0]);

        CurrentCanvasAuthSelectionInfo(doc, selectedObjects, functioning, out bool addSelectedToDownloadButtonEnabled, out bool addAllFromHostToDownloadButtonEnabled, out bool updateButtonEnabled, out Revision topRevision);

        await UpdateTopDocVars();
        AuthenticateAllContextsInHierarchy();
        EnsureForwardersHaveUserLogin();


        IContainerNode node = singleRelevantSelected ? this.hostDh.RootDocumentNode?.DescendantContainerNodes?.FirstOrDefault(cn => cn.InstanceId == ((IGH_InstanceDescription)selectedObjects[0]).InstanceGuid) : null;
        List<IDocumentNode> nodesToExpand = null;
        List<IContainerNode> downloadOverrides = null;
        if (singleRelevantSelected && node is not null && this.hostDh is not null)
        {
          bool foundEntangledSet = this.hostDh.GetEntangledSet(node, out nodesToExpand, out downloadOverrides);
          if (!foundEntangledSet)
          {
            singleRelevantSelected = false;
            node = null;
          }
        }
        CanvasContext context = new CanvasContext(hostDh, rsm, Settings.DefaultDownloadDirectory, logger, null, downloadOverrides);
        CanvasPositioner positioner = new CanvasPositioner();

        Change changeWindow = new Change(rsm, context, positioner);
        changeWindow.ViewModel.Changed_WindowToLoader += async (_, changedEventArgs) =>
        {
          if (!(changedEventArgs is UpdateRemoveEventArgs))
          {
            return;
          }

          UpdateRemoveEventArgs args = (UpdateRemoveEventArgs)changedEventArgs;

          foreach (Tuple<Guid, SlugNameVersion, int, string> updateInfo in args.UpdateInfo)
          {
            ObjectDecorator?.SaveSnv(updateInfo.Item2, updateInfo.Item1);
            ObjectDecorator?.SaveVersionDiff(updateInfo.Item3, updateInfo.Item1);
            ObjectDecorator?.SaveChangedFlag(false, updateInfo.Item1);
          }

          Instances.ActiveCanvas.Refresh();

          await UpdateTopDocVars();
          AuthenticateAllContextsInHierarchy();
          CompareTopDocAndClusters();

          try
          {
            if (Forwarders != null && Forwarders.Any() && args.UpdateInfo is not null && args.UpdateInfo.Any())
            {
              LogDataBasic hostLogDataBasic = null;
              if (topRevision is not null)
              {
                hostLogDataBasic = new LogDataBasic(topRevision.Url, topRevision.Slug, topRevision.Version, false);
              }
              foreach (Tuple<Guid, SlugNameVersion, int, string> updateInfo in args.UpdateInfo)
              {
                SlugNameVersion snv = updateInfo.Item2;
                string url = updateInfo.Item4;
                Task.Run(() => { Forwarders?.ForEach(f => f.TrackUpdateObject(new LogDataBasic(url, snv.Slug, snv.Version, false), hostLogDataBasic)); });
              }
            }
          }
          #pragma warning disable CA1031 
          catch { }
          #pragma warning restore CA1031
        };
        UIHelper.Position(changeWindow);
        changeWindow.ShowDialog();

        rsm.SaveChangedCachesToFile();

      }
      catch (Exception exc)
      {
        logger?.Log($"OnUpdateClick error", exc);
      }
    }
    private async Task CompareTopDocAndClusters(GH_Document docOverride = null)
    {
      Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>> docInfo = null;
      try
      {
        await CompareTopDoc(docOverride ?? Instances.ActiveCanvas.Document);
        docInfo = GetChildContentCopies();
      }
      catch (Exception exc)
      {
        logger?.Log($"CompareTopDocAndClusters error", exc);
      }
      if (docInfo is not null && docInfo.Any())
      {
        UIHelper.isComparingForCanvasPaint = true;
        try
        {
          await CompareContentWithRemote(docInfo);
        }
        finally
        {
          UIHelper.isComparingForCanvasPaint = false;
        }
        
        Instances.ActiveCanvas.Refresh();
      }
    }
#if false // an older copy: the built OnDisconnectSelectedClick is in Loader.Disconnect.cs (see the README)
    private async void OnDisconnectSelectedClick(object sender, EventArgs e)
    {
      try
      {
        if (Instances.ActiveCanvas?.Document is null)
        {
          return;
        }
        GH_Document doc = Instances.ActiveCanvas?.Document;
        List<IGH_DocumentObject> selectedObjects = GetSelected();

        if (selectedObjects is not null)
        {
          foreach (IGH_DocumentObject selectedObject in selectedObjects)
          {
            if (selectedObject is IContainerNode)
            {
              IContainerNode containerNode = (IContainerNode)selectedObject;
              if (!(containerNode is ClusterContainerNode))
              {
                continue;
              }

              ClusterContainerNode clusterContainerNode = (ClusterContainerNode)containerNode;
              ObjectDecorator?.SaveExternalised(false, new Guid[] { clusterContainerNode.InstanceId });
              ObjectDecorator?.SaveSnv(null, new Guid[] { clusterContainerNode.InstanceId });
              ObjectDecorator?.SaveChangedFlag(null, new Guid[] { clusterContainerNode.InstanceId });
              ObjectDecorator?.SaveVersionDiff(null, new Guid[] { clusterContainerNode.InstanceId });
            }
          }
        }

        Instances.ActiveCanvas.Refresh();
        await UpdateTopDocVars();
        AuthenticateAllContextsInHierarchy();
        CompareTopDocAndClusters();
      }
      catch (Exception exc)
      {
        logger?.Log($"DisconnectSelectedClick error", exc);
      }
    }
#endif
    private void OnSaveClusterGhxClick(object sender, EventArgs e)
    {
      try
      {
        GH_Document doc = Instances.ActiveCanvas?.Document;
        if (doc is null || !Directory.Exists("C:\\Temp"))
        {
          return;
        }
        DateTime dt = DateTime.Now;



        GH_Cluster cluster = (GH_Cluster)GetSelected()?.FirstOrDefault(o => o is GH_Cluster);
        if (cluster is null)
        {
          return;
        }
        GH_Document clusterDoc = cluster.Document(null);

        string filename = $"{dt.ToString("yyMMddHHmmss")}_cluster.ghx";

        GH_DocumentIO clusterDocIO = new GH_DocumentIO(clusterDoc);
        if (clusterDocIO.SaveQuiet(Path.Combine("C:\\Temp", filename)))
        {
          _ = MessageBox.Show(filename, "File saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      catch (Exception exc)
      {
        logger?.Log($"OnSaveClusterGhxClick error", exc);
      }
    }
#if false // a developer tool of another version (IGitHubContext, cached parts): nothing wires it (see the README)
    private async void OnSaveLocalRemoteContentClick(object sender, EventArgs e)
    {
      try
      {
        GH_Document doc = Instances.ActiveCanvas?.Document;
        if (doc is null || !Directory.Exists("C:\\Temp"))
        {
          return;
        }
        DateTime dtNow = DateTime.Now;
        bool topDocHasRevision = validPlugIn && doc != null && doc.ExtractRevision() is not null;


        bool onlyClustersSelected = ObjectsToDefinitionNodes(GetSelected(), out List<IContainerNode> nodesToPublish) && nodesToPublish is not null && nodesToPublish.Any();
        List<string> savedFilePaths = new List<string>();
        bool success = true;

        async Task<Tuple<bool, List<string>>> FetchRemoteContentAndSaveItToDisk(IDocumentNode dn, IRemoteStorageLocation location)
        {
          IGitHubContext context = rsm.GetContextByUrl(dn.Revision.Url);
          string hash = dn.Part?.Hash is null ? dn.Revision?.Hash : dn.Part?.Hash;
          if (context is null)
          {
            return null;
          }
          List<ContentFormat> saveFormat = dn.CachedContent
            .Where(cs => cs.Content is not null && cs.Content.Length > 0)
            .Select(cs => cs.Format)
            .Distinct()
            .ToList();
          if (saveFormat.Count is 0) { return null; }
          List<string> savedPaths = new List<string>();
          try
          {
            Dictionary<ContentFormat, byte[]> bytes = await context.DownloadAndReturnClusterFileAsync(hash, dn.Revision.RepoOwner, dn.Revision.RepoName, saveFormat.ToArray(), dn.Nickname);

            string name = !doc.FilePath.IsNullOrEmptyOrWhiteSpace() ? Path.GetFileNameWithoutExtension(doc.FilePath) : doc.DisplayName.RemoveInvalidPathChars();
            string time = dtNow.ToString("yyMMddmmss");
            string folderPath = Path.Combine($"C:\\Temp");
            if (!Directory.Exists(folderPath))
            {
              Directory.CreateDirectory(folderPath);
            }

            if (bytes is null || bytes.Keys is null || !bytes.Keys.Any()) { return null; }
            foreach (KeyValuePair<ContentFormat, byte[]> item in bytes.Where(i => i.Key is not null && i.Value is not null && i.Value.Length > 0))
            {
              try
              {
                string extension = item.Key.AsSaveFormat().GetFileExtension();
                string path = Path.Combine(folderPath, $"[RemoteCache]{name}-[{time}] - " + (onlyClustersSelected ? dn.Revision.Slug : "top") + extension);

                File.WriteAllBytes(path, item.Value);
                if (File.Exists(path))
                {
                  savedPaths.Add(path);
                  savedFilePaths.Add(path);
                }
              }
              #pragma warning disable CA1031
              catch { success = false; }
              #pragma warning restore CA1031
            }
          }
          catch
          {
            return new Tuple<bool, List<string>>(false, savedPaths);
          }

          return new Tuple<bool, List<string>>(success, savedPaths);
        }

        if (onlyClustersSelected)
        {
          foreach (IContainerNode nodeToPublish in nodesToPublish)
          {
            try
            {
              IRemoteStorageLocation location = rsm.GetLocationByUrl(nodeToPublish.DocumentNode.Revision.Url);
              Tuple<bool, List<string>> publishingRes = await FetchRemoteContentAndSaveItToDisk(nodeToPublish.DocumentNode, location);
              if (publishingRes?.Item1 is false)
              {
                success = false;
              }
            }
            #pragma warning disable CA1031
            catch { success = false; }
            #pragma warning restore CA1031
          }
        }
        else
        {
          if (topDocHasRevision && hostDh is not null && hostDh.RootDocumentNode is not null)
          {
            try
            {
              IRemoteStorageLocation location = rsm.GetLocationByUrl(hostDh.RootDocumentNode.Revision?.Url);

              Tuple<bool, List<string>> testRes = await FetchRemoteContentAndSaveItToDisk(hostDh.RootDocumentNode, location);
              success = testRes?.Item1 ?? success;
            }
            #pragma warning disable CA1031
            catch { success = false; }
            #pragma warning restore CA1031
          }
          else
          {
            return;
          }
        }
        if (success)
        {
          _ = MessageBox.Show(string.Join("\n", savedFilePaths), "Files saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      catch (Exception exc)
      {
        logger?.Log($"OnSaveLocalRemoteContentClick error", exc);
      }
    }
#endif
    private async Task OnSettingsClick(object sender, EventArgs e)
    {
      try
      {

        GH_Document doc = Instances.ActiveCanvas?.Document;
        AuthenticateAllContexts();

        SettingsWindow sw = new SettingsWindow(rsm, Settings, links, logger);
        UIHelper.Position(sw);
        sw.ShowDialog();

        if (doc != null)
        {
          Dictionary<Guid, Tuple<Revision, byte[], ContentFormat>> childContentCopies = GetChildContentCopies();
          if (childContentCopies is not null && childContentCopies.Any())
          {
            UIHelper.isComparingForCanvasPaint = true;
            try
            {
              await CompareContentWithRemote(childContentCopies);
            }
            finally
            {
              UIHelper.isComparingForCanvasPaint = false;
            }
            
            Instances.ActiveCanvas.Refresh();
          }
        }

        rsm.SaveChangedCachesToFile();
        Helper.SaveSettings(Settings);
        LoadTelemetryForwarders();
      }
      catch (Exception exc)
      {
        logger?.Log($"OnSettingsClick error", exc);
      }
    }
    private void OnAboutClick(object sender, EventArgs e)
    {
      try
      {
        DefinitionLibrary.UI.About a = new DefinitionLibrary.UI.About();
        DefinitionLibrary.UI.UIHelper.Position((Window)a);
        ((Window)a).ShowDialog();
      }
      catch (Exception exc)
      {
        logger?.Log($"OnAboutClick error", exc);
      }
    }
    private void OnDocumentationClick(object sender, EventArgs e)
    {
      try
      {
        if (links.TryGetValue("documentation_start", out string docUrl))
        {
          docUrl.OpenInBrowser();
        }
      }
      catch (Exception exc)
      {
        MessageBox.Show("An error occurred when trying to launch documentation: " + exc.Message);
      }
    }

    private bool IsAuthDataPresent()
    {
      if (Settings?.ConnectionGroups is not null && Settings.ConnectionGroups.Any())
      {
        return Settings.ConnectionGroups.Any(g => !string.IsNullOrEmpty(g.Login) && g.Urls?.Count > 0);
      }
      else
      {
        return false;
      }
    }
    private bool HasAtLeastOnePublishedCluster()
    {
      return hostDh?.RootDocumentNode?.DescendantDocumentNodes?.Any(n => n.Revision is not null) == true;
    }

    private static DialogResult ShowLoadErrorMessageBox(string errMessage = null)
    {
      string infoMessage = "There was a problem with loading the DefinitionLibrary plug-in\n";
      if (!string.IsNullOrEmpty(errMessage))
      {
        infoMessage += errMessage + "\n";
      }
      infoMessage += "Try reinstalling the plug-in.\n\nIf the problem persists, please reach out to our Community Forum (" + DefinitionLibraryInfo.ReleasesRepoUrl + ")";

      return MessageBox.Show(infoMessage, "DefinitionLibrary Error", MessageBoxButtons.OK);
    }
    private void LoadTelemetryForwarders()
    {
      try
      {
        Forwarders?.Clear();
        Forwarders = new List<ITracker>();

        if (Settings?.TrackingConsent ?? true)
        {
          UnlicensedBasicTracker internalBasicLogger = new UnlicensedBasicTracker();
          internalBasicLogger.SetFieldValue("ConnectionString", DefinitionLibraryInfo.UnlicensedBasicAppInsightsConnStr);
          Forwarders.Add(internalBasicLogger);
        }

        if (!string.IsNullOrEmpty(Settings?.TrackingId))
        {
          ITracker tracker = InterfaceLoader.LoadImplementations<ITracker>("..\\Forwarders", logger).ToList().FirstOrDefault(f => f.GetType().FullName.ToLower().Contains("azure"));
          if (tracker is not null)
          {
            tracker.SetFieldValue("ConnectionString", Settings.TrackingId);
            Forwarders.Add(tracker);
          }
        }

        foreach (ITracker forwarder in Forwarders)
        {
          forwarder.SaveUserLogin(Environment.UserName);
          forwarder.SavePluginVersion(DefinitionLibraryInfo.PluginVersion);
        }
      }
      #pragma warning disable CA1031
      catch { }
      #pragma warning restore CA1031
    }


    private List<IGH_DocumentObject> GetSelected()
    {
      if (Instances.ActiveCanvas is not null && Instances.ActiveCanvas.Document is not null && Instances.ActiveCanvas.Document.SelectedObjects() is not null)
      {
        return Instances.ActiveCanvas.Document.SelectedObjects();
      }
      else
      {
        return null;
      }
    }

    private List<IAuthenticationContext> GetNotAuthenticatedContextsInHierarchy()
    {
      List<IAuthenticationContext> acs = new List<IAuthenticationContext>();
      try
      {
        if (hostDh is null || hostDh.RootDocumentNode is null) { return acs; }
        if (hostDh?.RootDocumentNode is not null && HasCloudUrl(hostDh.RootDocumentNode))
        {
          IAuthenticationContext ac0 = rsm.GetAuthenticationContextByUrl(hostDh.RootDocumentNode.Revision.Url);
          if (NeedsAuth(ac0))
          {
            acs.Add(ac0);
          }
        }
        List<string> uniqueNodeUrls = hostDh?.RootDocumentNode?.DescendantDocumentNodes?.Select(n => n.Revision?.Url).Where(u => !string.IsNullOrEmpty(u)).Distinct()?.ToList();
        if (uniqueNodeUrls is null || uniqueNodeUrls.Count == 0) { return acs; }
        List<IAuthenticationContext> notAuthenticatedContexts = uniqueNodeUrls
          .Select(u => rsm?.GetAuthenticationContextByUrl(u))
          .Where(ac => ac is not null && NeedsAuth(ac))
          .Distinct()?
          .ToList();

        if (notAuthenticatedContexts is null || notAuthenticatedContexts.Count == 0) { return acs; }
        acs.AddRange(notAuthenticatedContexts);
      }
      catch (Exception exc)
      {
        logger?.Log($"GetNotAuthenticatedContextsInHierarchy error", exc);
      }
      return acs;

    }

    private List<bool?> AuthenticateAllContexts()
    {
      List<IAuthenticationContext> allContexts = rsm.AuthenticationContexts;
      return AuthenticateContexts(allContexts.ToArray());
    }

    private List<bool?> AuthenticateAllContextsInHierarchy()
    {
      List<IAuthenticationContext> acs = GetNotAuthenticatedContextsInHierarchy();
      return AuthenticateContexts(acs.ToArray());
    }


  }
}
