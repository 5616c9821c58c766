/*
 * Runs interactive and silent authentication through the remote storage manager in rsm, and checks
 * whether the host's root document has an authentication context. URLs are resolved to contexts,
 * and each context is handled by its kind. GitHub and Microsoft Graph contexts in the
 * NotAuthenticated state get a modal dialog, while file-system contexts try a saved token and
 * refresh the connection info of their locations. If any dialog reports that it needs saving, the
 * manager's contexts and locations are written into Settings and saved once, after the loop.
 * Failures are logged through logger and not thrown.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.UI;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Document;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Octokit.GraphQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Controls;
using System.Windows.Forms;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.FileSystem;
using Microsoft.ApplicationInsights;
using Rhino.Geometry;
using Microsoft.ApplicationInsights.Extensibility;
using static System.Collections.Specialized.BitVector32;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI.Script;
using Rhino.Render;

namespace DefinitionLibrary
{
    /// <summary>
    /// Will force loading the library before most other plugins.
    /// </summary>
    public partial class Loader : Grasshopper.Kernel.GH_AssemblyPriority
    {
        #region auth

        /// <summary>
        /// Does auth for all locations specified
        /// </summary>
        /// <param name="urls"></param>
        /// <returns>A list of the dialog results (i.e. null for not required, true for authenticated and false for unauthenticated).</returns>
        private List<bool?> AuthenticateAllContextsForUrls(params string[] urls)
        {
            // Returns null when there is nothing to resolve or no storage manager, so callers must
            // treat null apart from an empty result.
            if (urls == null || urls.Length == 0 || rsm == null)
            {
                return null;
            }

            // URLs with no matching context are dropped, so the result lines up with the contexts
            // found and not with the URLs. Three URLs of which one is unknown give a two-entry
            // list, and if none is known, the empty array makes AuthenticateContexts return null.
            var contexts = urls.Select(u => rsm.GetAuthenticationContextByUrl(u)).Where(ac => ac != null).ToList();
            return AuthenticateContexts(contexts.ToArray());
        }

        /// <summary>
        /// Does auth for all contexts specified
        /// </summary>
        /// <param name="authContextsToAuth"></param>
        /// <returns>A list of the dialog results (i.e. null for not required, true for authenticated and false for unauthenticated).</returns>
        private List<bool?> AuthenticateContexts(params IAuthenticationContext[] authContextsToAuth)
        {
            if (authContextsToAuth == null || !authContextsToAuth.Any())
            {
                return null;
            }
            // Each slot starts as null and keeps that value unless a dialog is shown for the
            // context at the same index, so slots for contexts that were never prompted read as
            // not required.
            List<bool?> dialogResults = Enumerable.Repeat<bool?>(null, authContextsToAuth.Length).ToList();
            try
            {
                bool needsSaving = false;

                if (authContextsToAuth != null && authContextsToAuth.Any())
                {
                    for (int i = 0; i < authContextsToAuth.Length; i++)
                    {
                        var context = authContextsToAuth[i];
                        var locations = rsm.GetRemoteStorageLocations(context);

                        // Only NotAuthenticated contexts get a dialog, and only when they are one
                        // of the two dialog kinds; every other state or kind leaves its slot null.
                        if (context.State == AuthState.NotAuthenticated)
                        {
                            if (context is IGitHubAuthenticationContext gitHubContext)
                            {
                                var dialog = new Authenticate2(gitHubContext, locations, label: null);

                                UIHelper.Position(dialog);
                                dialogResults[i] = dialog.ShowDialog();
                                if (dialog.NeedsSaving)
                                {
                                    needsSaving = true;
                                }
                            }
                            else if (context is IMicrosoftGraphAuthenticationContext graphContext)
                            {
                                var dialog = new AuthenticateMicrosoftGraph(graphContext, locations, label: null);

                                UIHelper.Position(dialog);
                                dialogResults[i] = dialog.ShowDialog();
                                if (dialog.NeedsSaving)
                                {
                                    needsSaving = true;
                                }
                            }
                        }
                        else if (context is FileSystemAuthenticationContext)
                        {
                            // The file-system branch blocks on each task with Wait, so this method
                            // does not return until the saved-token attempt and every location's
                            // connection info have finished.
                            context.GetPublicRepoInfoAndTrySavedAuthToken().Wait();

                            foreach (var path in locations)
                            {
                                path.GetConnectionInfoForCurrentUser().Wait();
                            }
                        }
                    }
                }

                // Saving happens once, after all contexts are processed. If an exception is thrown
                // partway through the loop, nothing is saved and the partly filled list is still
                // returned.
                if (needsSaving)
                {
                    if (Settings is null) Settings = new Settings();

                    rsm.ApplyAuthContextsAndLocationsToSettings(Settings);

                    Helper.SaveSettings(Settings);
                }
            }
            catch (Exception ex)
            {
                logger?.Log("AuthenticateContexts error", ex);
            }

            return dialogResults;
        }
        private bool HostRootNodeHasAuthContext(out IAuthenticationContext context)
        {
            context = null;
            try
            {
                // The root must carry a revision URL that IsUrl accepts before a context is looked
                // up, so a root without such a URL reports false and leaves context null.
                if (rsm == null || hostDh == null || hostDh.RootDocumentNode == null || !HasCloudUrl(hostDh?.RootDocumentNode))
                {
                    return false;
                }
                context = rsm?.GetAuthenticationContextByUrl(hostDh?.RootDocumentNode?.Revision?.Url);
                return context != null;
            }
            catch (Exception ex)
            {
                logger?.Log("HostRootNodeHasAuthContext error", ex);
                return false;
            }
        }

        private bool HasCloudUrl(IDocumentNode node) => node?.Revision?.Url?.IsUrl() == true;

        /// <summary>
        /// NeedsInteraction counts as needing authentication here, while AuthenticateContexts opens
        /// a dialog only for NotAuthenticated.
        /// </summary>
        private bool NeedsAuth(IAuthenticationContext context) => context != null && (
            context.State == AuthState.NotAuthenticated
            ||
            context.State == AuthState.NeedsInteraction);

        #endregion

        private static int SolveDurationThresholdMilliseconds = 100;
        /// <summary>
        /// Returns false when there is no host document handler or root node, because the
        /// null-propagated comparison then yields null rather than true.
        /// </summary>
        bool IsRootDocumentId(string iid) => hostDh?.RootDocumentNode?.DocumentId.Equals(iid) == true;
    }
}
