/*
 * Drives the library menu at run time and the Import/manage dialog. When the dropdown opens,
 * OnTopMenu_DropDownOpened reads the active document and selection, uses the publishability checks
 * and GetRevisionIfPresent to find revisions and Hops, then enables and relabels items through
 * actionIndices. The import flow authenticates and shows the dialog with column settings taken
 * from Settings.UISettings. It reacts to import events with a remote comparison and usage
 * tracking, and to removal events by clearing the decoration and tracking the removal. Afterwards
 * it saves changed column settings and selects the imported objects.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary.UI;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Document;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DefinitionLibrary
{
  public partial class Loader : GH_AssemblyPriority
  {
    #region Menu
    // Helper to generically handle current canvas selection-determined properties
    private bool CurrentCanvasAuthSelectionInfo(GH_Document doc, List<IGH_DocumentObject> selectedObjects, bool validWithActiveDoc, out bool isAuthDataPresent, out bool singleRelevantSelectedIsHops, out bool atLeastOneObjectHasRevision, out Revision topRevision)
    {
      // Initialise the outputs, as this will be used by multiple callers
      isAuthDataPresent = false;
      // All outputs are reset before any check so callers get defined values even after an early
      // return or a failure. The method returns false only when an exception occurs. It returns
      // true, with atLeastOneObjectHasRevision false, when FindOnePublishable finds nothing.
      singleRelevantSelectedIsHops = false;
      atLeastOneObjectHasRevision = false;
      topRevision = null;

      try
      {
        // Get whether there is any auth data
        isAuthDataPresent = IsAuthDataPresent();

        // Get current top revision if extant
        topRevision = doc?.ExtractRevision();

        // Get whether the selection contains Hops
        if (validWithActiveDoc)
        {
          // A single selection is checked exactly through GetRevisionIfPresent; any other
          // selection uses the approximate scan below.
          if (selectedObjects != null && selectedObjects.Count == 1)
          {
            // In the odd case of a single selection, we can check that directly, including the scripting components case
            var revTupleRetrieved = GetRevisionIfPresent(selectedObjects[0]);
            if (revTupleRetrieved != null)
            {
              atLeastOneObjectHasRevision = revTupleRetrieved.Item1 != null;
              singleRelevantSelectedIsHops = revTupleRetrieved.Item2;
            }
          }
          else
          {
            // We make a guess of whether there's anything publishable
            if (!FindOnePublishable())
              return true;

            // An empty or null selection scans every object in the document; otherwise only the
            // selected objects are scanned.
            var candidates = selectedObjects != null && selectedObjects.Count > 0 ? selectedObjects as IList<IGH_DocumentObject> : doc.Objects;
            var publishableCandidates = GetApproximatePublishableSubset(candidates);
            if (publishableCandidates != null && publishableCandidates.Count > 0)
            {
              foreach (var candidate in publishableCandidates)
              {
                // Stops at the first candidate carrying a revision, since only whether one exists
                // matters.
                if (GetRevisionIfPresent(candidate).Item1 != null)
                {
                  atLeastOneObjectHasRevision = true;
                  break;
                }
              }
            }
          }
        }

        return true;
      }
      catch (Exception exc)
      {
        logger?.Log("Unexpected error inside CurrentCanvasAuthSelectionInfo", exc);
        return false;
      }
    }

    /// <summary>
    /// Recomputes every item's enablement and label each time the menu opens, so they reflect the
    /// current document, selection, authentication and plug-in validity. Each update is skipped
    /// when the action has no recorded index or its index is outside the dropdown, as with the
    /// action items missing from an invalid plug-in's menu.
    /// </summary>
    private void OnTopMenu_DropDownOpened(object sender, EventArgs e)
    {
      try
      {
        // Get current doc and whether Scripting components are supported in the current Rhino version
        var doc = Instances.ActiveCanvas?.Document;
        // Scripting components are handled as supported only on Rhino 8 or later.
        bool isScriptingSupported = RhinoApp.Version.Major >= 8;
        // True when there is no active document or when a host hierarchy root exists; this value
        // gates isAuthDataPresent below.
        bool canvasLockedToAnotherDocument = doc == null || hostDh?.RootDocumentNode != null;

        // Sort out useful state UI can latch onto:
        // - PlugIn is valid
        // - auth data is present
        // - current doc, if any
        // - current selection if any
        bool docAndValidPlugIn = validPlugIn && doc != null;
        var selectedObjects = GetSelected();
        // Import, Publish and Update depend on this value. They stay disabled without auth data,
        // and also while a document is open without a host hierarchy root.
        bool isAuthDataPresent = IsAuthDataPresent() && canvasLockedToAnotherDocument;
        Revision topRevision = doc?.ExtractRevision();
        bool singleRelevantSelectedIsPublishableIfDocActive = false;
        bool singleRelevantSelectedIsUpdatableIfDocActive = false;
        bool atLeastOneObjectHasRevision = false;
        bool singleRelevantSelectedIsHops = false;
        if (docAndValidPlugIn)
        {
          // We make a guess of whether there's anything publishable since it affects the UI
          var candidates = selectedObjects != null && selectedObjects.Count > 0 ? selectedObjects as IList<IGH_DocumentObject> : doc.Objects;
          var publishableCandidates = GetApproximatePublishableSubset(candidates);

          if (selectedObjects != null && selectedObjects.Count == 1)
          {
            // A single selection uses the exact IsPublishable test. "Updatable" starts equal to
            // "publishable" and may be narrowed below for scripting components.
            singleRelevantSelectedIsPublishableIfDocActive = IsPublishable(selectedObjects[0]);
            singleRelevantSelectedIsUpdatableIfDocActive = singleRelevantSelectedIsPublishableIfDocActive;
            if (singleRelevantSelectedIsPublishableIfDocActive && selectedObjects[0].IsScriptingComponent())
            {
              if (DefinitionLibrary.Hierarchy.ScriptComponentUtilities
                  .InfoFromScriptComponent((GH_Component)selectedObjects[0],
                                           out ContentFormat _,
                                           out bool _,
                                           out bool componentIsRhino8,
                                           out string _,
                                           out string _))
              {
                // On Rhino 8 or later, a script component whose info says it is not a Rhino 8
                // component is not offered for update. If its info cannot be read, it is not
                // updatable either.
                if (isScriptingSupported && !componentIsRhino8)
                  singleRelevantSelectedIsUpdatableIfDocActive = false;
              }
              else
              {
                singleRelevantSelectedIsUpdatableIfDocActive = false;
              }
            }

            if (singleRelevantSelectedIsPublishableIfDocActive)
            {
              // Get whether this revision components exist and, if so, whether it's Hops
              var revTupleRetrieved = GetRevisionIfPresent(selectedObjects[0]);
              if (revTupleRetrieved != null)
              {
                atLeastOneObjectHasRevision = revTupleRetrieved.Item1 != null;
                singleRelevantSelectedIsHops = revTupleRetrieved.Item2;
              }
            }
          }
          else if (publishableCandidates != null && publishableCandidates.Count > 0)
          {
            // With several objects or none selected, any publishable candidate carrying a revision
            // enables Update and Disconnect.
            foreach (var candidate in publishableCandidates)
            {
              if (GetRevisionIfPresent(candidate).Item1 != null)
              {
                atLeastOneObjectHasRevision = true;
                break;
              }
            }
          }
        }

        // Update 'Load or Import' button visibility
        if (actionIndices.ContainsKey(MenuActions.LoadImport) && clMenu.DropDownItems.Count > actionIndices[MenuActions.LoadImport] && clMenu.DropDownItems[actionIndices[MenuActions.LoadImport]] != null)
        {
          clMenu.DropDownItems[actionIndices[MenuActions.LoadImport]].Enabled = isAuthDataPresent;
        }

        // Update 'Publish' button enablement
        if (actionIndices.ContainsKey(MenuActions.Publish) && clMenu.DropDownItems.Count > actionIndices[MenuActions.Publish] && clMenu.DropDownItems[actionIndices[MenuActions.Publish]] != null)
        {
          // Publish needs auth data and at least one object in the document. Its label switches to
          // the selected-item form when a single selection is publishable.
          clMenu.DropDownItems[actionIndices[MenuActions.Publish]].Enabled = isAuthDataPresent && doc?.Objects != null && doc.Objects.Count > 0;
          clMenu.DropDownItems[actionIndices[MenuActions.Publish]].Text = singleRelevantSelectedIsPublishableIfDocActive
                                                                              ? PublishMenuSelectedStr
                                                                              : PublishMenuStr;
        }

        // Update 'Update' button enablement
        if (actionIndices.ContainsKey(MenuActions.Update) && clMenu.DropDownItems.Count > actionIndices[MenuActions.Update] && clMenu.DropDownItems[actionIndices[MenuActions.Update]] != null)
        {
          // Update is offered when either the document itself or any relevant object carries a
          // revision.
          clMenu.DropDownItems[actionIndices[MenuActions.Update]].Enabled = isAuthDataPresent && ((topRevision != null) || atLeastOneObjectHasRevision);
          clMenu.DropDownItems[actionIndices[MenuActions.Update]].Text = singleRelevantSelectedIsUpdatableIfDocActive
                                                                              ? UpdateMenuSelectedStr
                                                                              : UpdateMenuStr;
        }

        // Update 'Edit Hops Definition' button enablement
        if (actionIndices.ContainsKey(MenuActions.EditSelectedHops) && clMenu.DropDownItems.Count > actionIndices[MenuActions.EditSelectedHops] && clMenu.DropDownItems[actionIndices[MenuActions.EditSelectedHops]] != null)
        {
          // Only a single selected, non-empty Hops component that passed IsPublishable enables
          // editing.
          clMenu.DropDownItems[actionIndices[MenuActions.EditSelectedHops]].Enabled = singleRelevantSelectedIsHops;
        }

        // Update 'Disconnect' button enablement
        if (actionIndices.ContainsKey(MenuActions.DisconnectSelected) && clMenu.DropDownItems.Count > actionIndices[MenuActions.DisconnectSelected] && clMenu.DropDownItems[actionIndices[MenuActions.DisconnectSelected]] != null)
        {
          clMenu.DropDownItems[actionIndices[MenuActions.DisconnectSelected]].Enabled = atLeastOneObjectHasRevision;
          // The label names the most specific target. It reads "Disconnect selected" for a
          // publishable single selection with a revision, otherwise "Disconnect current file" when
          // the document has a revision, otherwise plain "Disconnect".
          clMenu.DropDownItems[actionIndices[MenuActions.DisconnectSelected]].Text = singleRelevantSelectedIsPublishableIfDocActive && atLeastOneObjectHasRevision
                                                                                        ? "Disconnect selected"
                                                                                        : topRevision != null
                                                                                          ? "Disconnect current file"
                                                                                          : "Disconnect";
        }
      }
      catch (Exception exc)
      {
        // Errors are only logged. Items updated before the failure keep their new state, and the
        // rest keep their previous one.
        logger?.Log("Menu dropdown error", exc);
      }
    }

    /// <summary>
    /// Returns the revision attached to a library-relevant object, together with whether that
    /// object is a Hops component. Groups count only when CouldBeSnippet holds, and empty Hops are
    /// skipped. For a Hops component the revision is read from the referenced definition document
    /// rather than from the component. Any other object gives (null, false); a tuple is returned in
    /// every case.
    /// </summary>
    private Tuple<Revision, bool> GetRevisionIfPresent(IGH_DocumentObject obj)
    {
      Revision returnVal = null;
      bool isHopsComponent = false;

      if (obj is GH_Group groupObj && Hierarchy.Extensions.CouldBeSnippet(groupObj))
      {
        returnVal = groupObj.ExtractRevision();
      }
      else if (obj is GH_Cluster clusterObj)
      {
        returnVal = clusterObj.ExtractRevision();
      }
      else if (obj is GH_Component componentObj)
      {
        if (componentObj.IsHops() && !componentObj.IsEmptyHops())
        {
          isHopsComponent = true;
          returnVal = Hierarchy.Extensions.GetDocument(obj, logger, Instances.DocumentServer)?.ExtractRevision();
        }
        else if (componentObj.IsScriptingComponent())
        {
          returnVal = componentObj.ExtractRevision();
        }
      }

      return new Tuple<Revision, bool>(returnVal, isHopsComponent);
    }
    #endregion

    #region Library UI
    /// <summary>
    /// Sets the menu title from the active document's revision. For example, name "Bracket" and
    /// version 3 with topChanged true gives "Library: Bracket (v3*)", while a null or false
    /// topChanged drops the "*". Without an active document the title is left unchanged.
    /// </summary>
    private void UpdateLibraryMenuDisplay()
    {
      var doc = Instances.ActiveCanvas?.Document;
      if (doc == null)
        return;

      Revision revExtracted = doc.ExtractRevision();
      clMenu.Text = revExtracted == null
                        ? "Library"
                        : $"Library: {revExtracted.Name} (v{revExtracted.Version}{(topChanged.HasValue && topChanged.Value == true ? "*" : "")})";
    }

    /// <summary>
    /// Uses the same title format but takes the revision from the caller; a null revision resets
    /// the title to "Library".
    /// </summary>
    private void UpdateLibraryMenuDisplay(Revision revisionOverride)
    {
      clMenu.Text = revisionOverride == null
                        ? "Library"
                        : $"Library: {revisionOverride.Name} (v{revisionOverride.Version}{(topChanged.HasValue && topChanged.Value == true ? "*" : "")})";
    }
    #endregion

    #region Hops component editing
    /// <summary>
    /// Opens the definition behind a selected Hops component on the canvas for editing. The first
    /// hierarchy node matching any selected object must be a Hops container. For a definition at a
    /// URL, or one that is internalised, the user is warned that edits will not reach the Hops
    /// instance and may cancel.
    /// </summary>
    private void OnEditHopsClick(object sender, EventArgs e)
    {
      try
      {
        // Sanity
        var rootNode = hostDh?.RootDocumentNode;
        // There is nothing to edit without a host hierarchy that has child containers.
        if (rootNode?.ChildContainers == null || rootNode.ChildContainers.Count == 0)
          return;

        // Get selection and retrieve hops definition if one is selected
        var selectedComs = GetSelected();
        var hops = rootNode.DescendantContainerNodes.FirstOrDefault(n => selectedComs.Any(so => so.InstanceGuid.Equals(n.InstanceId)));
        if (!(hops is HopsContainerNode))
          return;

        // Check with user for Hops of either type
        if (hops.IsExternalised && hops.FilePath.IsUrl())
        {
          var result = System.Windows.MessageBox.Show("This Hops definition is located at a URL so any changes you make to the definition won't be reflected in the Hops instance unless you save the file locally and assign its location as the Hops path.\n\nDo you want to proceed?",
                                                      "Internalised Hops definition",
                                                      System.Windows.MessageBoxButton.YesNo);
          if (result == System.Windows.MessageBoxResult.No)
            return;
        }
        else if (!hops.IsExternalised)
        {
          var result = System.Windows.MessageBox.Show("This Hops definition is internalised so any changes you make to the definition won't be reflected in the Hops instance unless you save the file and assign its location as the Hops path.\n\nDo you want to proceed?",
                                                      "Internalised Hops definition",
                                                      System.Windows.MessageBoxButton.YesNo);
          if (result == System.Windows.MessageBoxResult.No)
            return;
        }

        // Swap to the chosen document and refresh the canvas
        var doc = ((DocumentNodeBase)hops.DocumentNode).Document;
        // The definition document is registered with the document server before being shown. The
        // canvas is switched only if it is not already showing that document.
        Instances.DocumentServer.AddDocument(doc);
        if (Instances.ActiveCanvas.Document != doc)
        {
          Instances.ActiveCanvas.Document = doc;
        }
        Instances.ActiveCanvas.Refresh();
      }
      catch (Exception exc)
      {
        logger?.Log("OnEditHopsClick error", exc);
      }
    }

    #endregion

    #region Import
    /// <summary>
    /// Gives each forwarder that lacks a login the current OS user name; forwarders that already
    /// have one are left alone.
    /// </summary>
    private void EnsureForwardersHaveUserLogin()
    {
      if (Forwarders != null && Forwarders.Any())
      {
        var forwardersWithoutLogin = Forwarders.Where(f => !f.HasUserLogin);
        if (forwardersWithoutLogin != null && forwardersWithoutLogin.Any())
        {
          foreach (var forwarder in forwardersWithoutLogin)
          {
            forwarder.SaveUserLogin(Environment.UserName);
          }
        }
      }
    }

    /// <summary>
    /// Runs the Import/manage dialog. Before showing it, the method authenticates all contexts and
    /// loads saved column widths and visibility for the "Manage" window. After the dialog returns,
    /// changed column settings are saved and any imported objects are selected.
    /// </summary>
    private void OnImportClick(object sender, EventArgs e)
    {
      try
      {
        AuthenticateAllContexts();

        // Check that Forwarders have a user login, patch up if not
        EnsureForwardersHaveUserLogin();

        // Prepare and show the dialog.
        var dir = Settings?.DefaultDownloadDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        // Downloads go to the configured default directory, or to the user's Personal folder when
        // no directory is set.
        var cc = new CanvasContext(rsm,
                                   dir,
                                   logger);
        var columnWidthOverrides = GetColumnWidthOverrides<double>("Manage", "ColumnWidth");
        var columnVisibilityOverrides = GetColumnWidthOverrides<bool>("Manage", "ColumnVisible");
        // Only columns stored with the value false become the hidden list passed to the dialog.
        var invisibleColumns = columnVisibilityOverrides?.Keys.Where(k => !columnVisibilityOverrides[k]).ToList();
        var importWindow = new UI.Import(rsm, cc, logger, columnWidthOverrides, invisibleColumns);
        // Shared by the cluster, Hops, snippet and script import events. Exceptions are caught
        // inside the handler because an async event handler's errors would otherwise escape this
        // method's try block.
        EventHandler importHandler = async (importHandlerSender, importEventArgs) =>
        {
          if (importEventArgs is ImportEventArgs eArgs)
          {
            try
            {
              // The new top-level document might actually not have changed, but we don't care
              await UpdateTopDocVars(null, null);

              // Trigger Forwarders comparison of downloaded files
              await TriggerCompareForInstanceGuids(eArgs.InstanceIds);

              // Track usage
              string filterType = null;
              // The container type maps to the ObjectType value sent with AddObject; a type not
              // listed here sends null.
              if (eArgs.ContainerNodeType == typeof(ClusterContainerNode))
                filterType = "Cluster";
              else if (eArgs.ContainerNodeType == typeof(HopsContainerNode))
                filterType = "Hops";
              else if (eArgs.ContainerNodeType == typeof(SnippetContainerNode))
                filterType = "Snippet";
              else if (eArgs.ContainerNodeType == typeof(ScriptComponentContainerNode))
                filterType = "Script";
              TrackOnSeparateThread(eArgs.Revision, eArgs.NestedRevisions, TrackingEvent.AddObject, "ObjectType", filterType);
              Instances.ActiveCanvas.Refresh();
            }
            catch (Exception exc)
            {
              logger?.Log("importHandler error", exc, "InstanceIds", eArgs?.InstanceIds == null ? "null" : string.Join(",", eArgs.InstanceIds));
            }
          }
        };

        EventHandler removeHandler = (importHandlerSender, importEventArgs) =>
        {
          if (importEventArgs is UpdateRemoveEventArgs eArgs)
          {
            if (eArgs.UpdateInfo != null && eArgs.UpdateInfo.Any())
            {
              // Only the first UpdateInfo entry is acted on: its second item supplies the slug and
              // its fourth the URL for the removal tracking.
              var firstUpdateInfo = eArgs.UpdateInfo.First();
              ObjectDecorator?.Remove(firstUpdateInfo.Item2.Slug);
              Instances.ActiveCanvas.Refresh();

              TrackRemoveFromLibraryOnSeparateThread(firstUpdateInfo.Item2, firstUpdateInfo.Item4);
            }
          }
        };

        importWindow.ViewModel.ClusterImported += importHandler;
        importWindow.ViewModel.HopsImported += importHandler;
        importWindow.ViewModel.DefinitionRemoved += removeHandler;
        importWindow.ViewModel.SnippetImported += importHandler;
        importWindow.ViewModel.ScriptImported += importHandler;
        UI.UIHelper.Position(importWindow);
        importWindow.ShowDialog();

        SaveUpdatedColumnUISettings(columnWidthOverrides,
                                    importWindow.UpdatedColumnWidths,
                                    invisibleColumns,
                                    importWindow.UpdatedInvisibleColumns);

        // Multiselect inserted objects
        if (importWindow?.ViewModel?.ImportedGuids != null && importWindow.ViewModel.ImportedGuids.Any())
        {
          MultiSelect(importWindow.ViewModel.ImportedGuids);
        }
      }
      catch (Exception exc)
      {
        logger?.Log("OnImportClick error", exc);
      }
    }

    /// <summary>
    /// Compares the content of newly added objects with the remote library. isAdding and
    /// isComparingForCanvasPaint are set for the duration and reset in finally, so canvas
    /// decoration stays suspended only while the comparison runs, even if it throws. Nothing
    /// happens when no child content copies are found.
    /// </summary>
    private async Task TriggerCompareForInstanceGuids(IEnumerable<Guid> instanceGuids)
    {
      var docInfo = GetChildContentCopies(instanceGuids);
      if (docInfo != null && docInfo.Any())
      {
        // Authenticate against the URLs of the retrieved revisions
        AuthenticateAllContextsForUrls(docInfo.Keys.Select(iid => docInfo[iid].Item1.Url).ToArray());

        // It's possible that the auth state for a remote update has changed
        if (HostRootNodeHasAuthContext(out IAuthenticationContext resIac) && resIac.State == AuthState.Authenticated)
        {
          // The menu title is refreshed only when the host root node is now authenticated.
          UpdateLibraryMenuDisplay();
        }

        EnsureForwardersHaveUserLogin();

        isAdding = true;
        UIHelper.isComparingForCanvasPaint = true;
        try
        {
          await CompareContentWithRemote(docInfo);
        }
        finally
        {
          isAdding = false;
          UIHelper.isComparingForCanvasPaint = false;
        }

        Instances.ActiveCanvas.Refresh();
      }
    }

    /// <summary>
    /// Adds the given objects to the canvas selection without clearing the existing selection. IDs
    /// not found are skipped, and the canvas is redrawn only when at least one object changed
    /// state.
    /// </summary>
    private void MultiSelect(IEnumerable<Guid> objectGuids)
    {
      var doc = Instances.ActiveCanvas.Document;
      if (doc == null)
        return;

      try
      {
        var isUpdateRequired = false;
        foreach (var guid in objectGuids)
        {
          var obj = doc.FindObject(guid, true);
          var att = obj?.Attributes;
          if (att != null && !att.Selected)
          {
            att.Selected = true;
            isUpdateRequired = true;
          }
        }

        if (isUpdateRequired)
        {
          Instances.ActiveCanvas.Refresh();
        }
      }
      catch (Exception exc)
      {
        logger?.Log("MultiSelect error", exc);
      }
    }

    /// <summary>
    /// Reads per-column values from Settings.UISettings keys with at least minNumParts
    /// dot-separated parts. A key matches when one part equals windowName, another equals
    /// columnProperty, and the setting's value parses as T; the first remaining part is taken as
    /// the column name. For example, "Manage.Name.ColumnWidth" = "120" yields Name → 120 for T as
    /// double. Returns null when nothing matches or on error.
    /// </summary>
    private Dictionary<string, T> GetColumnWidthOverrides<T>(string windowName, string columnProperty, int minNumParts = 3)
    {
      Dictionary<string, T> returnVal = null;

      try
      {
        if (Settings.UISettings != null && Settings.UISettings.Any())
        {
          foreach (var key in Settings.UISettings.Keys)
          {
            var setting = Settings.UISettings[key];
            if (setting != null)
            {
              var keyParts = key.Split('.');
              if (keyParts.Length >= minNumParts)
              {
                // Do nothing if this doesn't not JSON-parse to a double, i.e. it's the only field in the key we don't know
                var containsWindowName = false;
                var containsColumnProperty = false;
                string matchedColumnName = null;
                string value = null;
                foreach (var keyPart in keyParts)
                {
                  if (keyPart.Eq(windowName))
                  {
                    containsWindowName = true;
                  }
                  else if (keyPart.Eq(columnProperty))
                  {
                    containsColumnProperty = true;
                  }
                  else if (matchedColumnName == null)
                  {
                    // Only the first unrecognised part becomes the column name; any later extra
                    // parts are ignored.
                    matchedColumnName = keyPart;
                    value = Settings.UISettings[key];
                  }
                }

                if (containsWindowName && containsColumnProperty && !string.IsNullOrEmpty(matchedColumnName) && value.ParseValue(out T columnWidth))
                {
                  // We have a match
                  if (returnVal == null)
                  {
                    returnVal = new Dictionary<string, T>();
                  }
                  // A later key that names the same column replaces the earlier value.
                  if (!returnVal.ContainsKey(matchedColumnName))
                  {
                    returnVal.Add(matchedColumnName, columnWidth);
                  }
                  else
                  {
                    returnVal[matchedColumnName] = columnWidth;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception exc)
      {
        logger?.Log("Unable to arrange column width overrides", exc);
      }

      return returnVal;
    }

    /// <summary>
    /// Writes the dialog's final column widths and hidden columns back to Settings.UISettings, then
    /// saves the settings. Widths are stored as Manage.&lt;column&gt;.ColumnWidth, and hidden
    /// columns as Manage.&lt;column&gt;.ColumnVisible with the value "false". Entries loaded before
    /// the dialog but absent from its final state are removed.
    /// </summary>
    private void SaveUpdatedColumnUISettings(Dictionary<string, double> columnWidthOverrides,
                                             Dictionary<string, double> updatedColumnWidthOverrides,
                                             List<string> invisibleColumns,
                                             List<string> updatedInvisibleColumns)
    {
      try
      {
        var anyColumnWidthOverrides = columnWidthOverrides != null ? columnWidthOverrides.Any() : false;
        var anyUpdatedColumnWidthOverrides = updatedColumnWidthOverrides != null ? updatedColumnWidthOverrides.Any() : false;
        var anyInvisibleColumns = invisibleColumns != null ? invisibleColumns.Any() : false;
        var anyUpdatedInvisibleColumns = updatedInvisibleColumns != null ? updatedInvisibleColumns.Any() : false;

        if (Settings.UISettings == null && (anyUpdatedColumnWidthOverrides || anyUpdatedInvisibleColumns))
        {
          Settings.UISettings = new Dictionary<string, string>();
        }

        if (anyUpdatedColumnWidthOverrides)
        {
          // Writing is skipped when the updated widths equal the loaded ones.
          if (!anyColumnWidthOverrides || !updatedColumnWidthOverrides.IsEqualTo_Simple(columnWidthOverrides))
          {
            foreach (var key in updatedColumnWidthOverrides.Keys)
            {
              Settings.UISettings[$"Manage.{key}.ColumnWidth"] = $"{updatedColumnWidthOverrides[key]}";
            }
          }
        }

        if (anyColumnWidthOverrides)
        {
          foreach (var key in columnWidthOverrides.Keys)
          {
            if (!updatedColumnWidthOverrides.ContainsKey(key))
            {
              Settings.UISettings.Remove($"Manage.{key}.ColumnWidth");
            }
          }
        }

        if (anyUpdatedInvisibleColumns)
        {
          if (!anyInvisibleColumns || !updatedInvisibleColumns.IsEqualTo_Simple(invisibleColumns))
          {
            foreach (var name in updatedInvisibleColumns)
            {
              Settings.UISettings[$"Manage.{name}.ColumnVisible"] = $"false";
            }
          }
        }

        if (anyInvisibleColumns)
        {
          foreach (var name in invisibleColumns)
          {
            if (!updatedInvisibleColumns.Contains(name))
            {
              Settings.UISettings.Remove($"Manage.{name}.ColumnVisible");
            }
          }
        }

        // An empty dictionary is set to null only when nothing new was written.
        if (Settings.UISettings == null || !Settings.UISettings.Any())
        {
          if (!anyUpdatedColumnWidthOverrides && !anyUpdatedInvisibleColumns)
            Settings.UISettings = null;
        }

        // The settings are saved on every call, even when nothing changed.
        Helper.SaveSettings(Settings);
      }
      catch (Exception exc)
      {
        logger?.Log("Unable to save column UI settings", exc);
      }
    }
    #endregion
  }
}
