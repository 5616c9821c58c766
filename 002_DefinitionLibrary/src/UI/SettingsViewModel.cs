/*
 * Backs a settings window with bindable properties and commands for telemetry consent, a tracking
 * ID, download and log folders, connection groups and a shareable settings code. The view model
 * holds one Settings object and one IRemoteStorageManager. Edits change Settings in memory, and
 * connection groups are rebuilt from the manager's authentication contexts. A shareable code is
 * built from Settings plus Grasshopper values, serialised to JSON, gzipped and base64-encoded;
 * decoding a pasted code merges it into Settings before the manager rereads it. Disk writes all go
 * through SaveSettingsToFile, which writes only once the altered flag is set, and closing via the
 * button also reports that flag through OnConfirm.
 */
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Grasshopper.GUI;

namespace DefinitionLibrary.UI
{
    // Be careful to Unsubscribe (-=) all event handlers once they're no longer needed to avoid memory leaks and weird ghost-like behaviour.
    // To do that: In the view, track when the close button is pressed or window is closed using the X and unsubscribe at those points.
    public class SettingsViewModel : BaseViewModelCloseWindows
    {
        /// <summary>
        /// Raised by AddNewConnectionGroup, carrying the ClientId and Login pairs of the groups
        /// already listed.
        /// </summary>
        internal event EventHandler<AddNewConnectionGroupWindowArgs> OnNewConnectionGroup;
        /// <summary>
        /// Raised only from CloseWindow, after the save attempt, with true when something was
        /// altered; closing through CloseWindowUsingX saves but does not raise it.
        /// </summary>
        internal event Action<bool> OnConfirm;

        /// <summary>
        /// Only used in SettingsWindow constructor
        /// </summary>
        /// <param name="rsm"></param>
        /// <param name="settings"></param>
        public SettingsViewModel(IRemoteStorageManager rsm, DefinitionLibrary.Shared.Settings settings, Dictionary<string, string> links, IFileLogger logger)
        {
            // Each command wraps one of the private parameterless methods below.
            CopyCodeToClipboardCommand = new Eto.Forms.RelayCommand(CopyCodeToClipboard);
            SetDownloadDirectoryCommand = new Eto.Forms.RelayCommand(SetDownloadDirectory);
            SetLogsDirectoryCommand = new Eto.Forms.RelayCommand(SetLogsDirectory);
            GoToDownloadDirectoryCommand = new Eto.Forms.RelayCommand(GoToDownloadDirectory);
            GoToLogsDirectoryCommand = new Eto.Forms.RelayCommand(GoToLogsDirectory);
            IncorporateShareableCodeCommand = new Eto.Forms.RelayCommand(IncorporateShareableCode);
            AddNewConnectionGroupCommand = new Eto.Forms.RelayCommand(AddNewConnectionGroup);
            this.settings = settings;
            this.rsm = rsm;
            this.logger = logger;
            this.links = links;
            // Must run after rsm is assigned, since it reads rsm.AuthenticationContexts to fill
            // ConnGroups.
            UpdateConnGroups();
        }

        public ICommand CopyCodeToClipboardCommand { get; }
        public ICommand SetDownloadDirectoryCommand { get; }
        public ICommand SetLogsDirectoryCommand { get; }
        public ICommand GoToDownloadDirectoryCommand { get; }
        public ICommand GoToLogsDirectoryCommand { get; }
        public ICommand IncorporateShareableCodeCommand { get; }
        public ICommand AddNewConnectionGroupCommand { get; }


        /// <summary>
        /// Tooltip getters look their text up in toolTips by a fixed key and return null when the
        /// key is absent, so each key must match the dictionary entry exactly.
        /// </summary>
        public string AllowBasicTelemetryToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("AllowBasicTelemetry", out string tt))
                    return null;
                return tt;
            }
        }
        public string CustomTelemetryIdStringToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("CustomTelemetryIdString", out string tt))
                    return null;
                return tt;
            }
        }
        public string DefaultDirectoryForDownloadsToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("DefaultDirectoryForDownloads", out string tt))
                    return null;
                return tt;
            }
        }
        public string LogsDirectoryToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("LogsDirectory", out string tt))
                    return null;
                return tt;
            }
        }
        public string NewShareableSettingsCodeToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("NewShareableSettingsCode", out string tt))
                    return null;
                return tt;
            }
        }
        /// <summary>
        /// The key here ends in "Codel", matching the dictionary entry spelled the same way;
        /// changing one without the other makes this tooltip null.
        /// </summary>
        public string CurrentShareableSettingsCodelToolTip
        {
            get
            {
                if (!toolTips.TryGetValue("CurrentShareableSettingsCodel", out string tt))
                    return null;
                return tt;
            }
        }
        /// <summary>
        /// The setter replaces the whole collection and notifies; UpdateConnGroups and AddNewGroup
        /// instead change the existing instance and rely on its own collection-change
        /// notifications.
        /// </summary>
        public ObservableCollection<ConnectionGroupViewModel> ConnGroups
        {
            get => connGroups;
            set
            {
                connGroups = value;
                OnPropertyChanged(nameof(ConnGroups));
            }
        }

        private bool isClipboardButtonVisible;

        public bool IsClipboardButtonVisible
        {
            get => isClipboardButtonVisible;
            // Notifies only on an actual change, so setting the same value raises no event.
            set { if (isClipboardButtonVisible != value) { isClipboardButtonVisible = value; OnPropertyChanged(nameof(IsClipboardButtonVisible)); } }
        }

        private bool isClipboardLabelVisible;

        public bool IsClipboardLabelVisible
        {
            get => isClipboardLabelVisible;
            set { if (isClipboardLabelVisible != value) { isClipboardLabelVisible = value; OnPropertyChanged(nameof(IsClipboardLabelVisible)); } }
        }

        /// <summary>
        /// Backing field for TrackingId; IncorporateShareableCode writes it directly, skipping the
        /// setter's validation and save.
        /// </summary>
        public string trackingId;

        /// <summary>
        /// The getter never returns null: null and empty both read as "".
        /// </summary>
        public string TrackingId
        {
            get
            {
                if (!string.IsNullOrEmpty(trackingId))
                    return trackingId;
                return "";
            }
            // Every assignment is stored and shown, valid or not; only values that pass the checks
            // below are copied into settings and passed to SaveSettingsToFile, which writes only
            // when altered is already set.
            set
            {
                trackingId = value;
                OnPropertyChanged(nameof(TrackingId));
                var isvalid = false;
                // Null, empty or whitespace counts as valid and clears the explanation, so
                // clearing the box also clears settings.TrackingId.
                if (string.IsNullOrEmpty(trackingId?.Trim()))
                {
                    TrackingIdExplanation = "";
                    isvalid = true;
                }
                else
                {
                    // Formats from https://learn.microsoft.com/en-us/azure/azure-monitor/app/create-new-resource#copy-the-connection-string
                    //  Connection string = InstrumentationKey={GUID};IngestionEndpoint=https://{Location-name}.in.applicationinsights.azure.com/;LiveEndpoint=https://{Location-name}.livediagnostics.monitor.azure.com/
                    //  eg. InstrumentationKey=03225678-90ab-cdef-1234-567890fa0bc1;IngestionEndpoint=https://uksouth-1.in.applicationinsights.azure.com/;LiveEndpoint=https://uksouth.livediagnostics.monitor.azure.com/
                    //  Applications that were using a now deprecated Instrumentation Key should keep working: https://learn.microsoft.com/en-gb/azure/azure-monitor/app/sdk-connection-string#sdk-versions-that-do-not-support-connection-string  reads:
                    //   "The Connection string is supported in all the latest .NET, JavaScript, Node, Java, and Python Application Insights SDKs. ** SDK versions that don't support the connection string continue to work as they did before, but new features are only available by upgrading.** "
                    // Formats from https://support.google.com/analytics/answer/1008080
                    //  UA prefix (for Universal Analytics)
                    //  Google Analytics code starts with UA- followed by an eight-digit account number
                    var trimmed = trackingId.Trim().ToLower();
                    // Keeps letters and digits only, prefix letters included, so hyphens and other
                    // separators do not count toward the length checks below.
                    var idCharsOnly = new string(trimmed.Where(char.IsLetterOrDigit).ToArray());
                    // The comparison runs on the lowercased text, so any casing of the key name is
                    // accepted.
                    if (trimmed.StartsWith("instrumentationkey"))
                    {
                        // Only the first ';'-separated element is checked: for
                        // "instrumentationkey=<guid>;ingestionendpoint=..." the text after its
                        // first '=' must parse as a GUID, and the endpoints are not examined.
                        var elements = trimmed.Split(';');
                        if (elements != null && elements.Length >= 1)
                        {
                            var equalsIdx = elements[0].IndexOf('=');
                            // If the GUID does not parse, isvalid stays false and no branch sets
                            // TrackingIdExplanation, so the previous explanation stays on screen
                            // and nothing is saved.
                            if (equalsIdx > 0)
                            {
                                if (Guid.TryParse(elements[0].Substring(equalsIdx + 1), out _))
                                {
                                    TrackingIdExplanation = "Valid ID";
                                    isvalid = true;
                                }
                            }
                        }
                    }
                    else if (trimmed.StartsWith("ua-") && idCharsOnly.Length == 2 + 10)
                    {
                        // Counted as valid, so the ID is still stored in settings even though this
                        // format is reported as unsupported.
                        TrackingIdExplanation = "UA is not supported yet";
                        isvalid = true;
                    }
                    else if (trimmed.StartsWith("g-") && idCharsOnly.Length == 2 + 9)
                    {
                        TrackingIdExplanation = "GA4 is not supported yet";
                        isvalid = true;
                    }
                    else
                    {
                        TrackingIdExplanation = "Invalid ID";
                        // Returns before the save, so an invalid ID stays in trackingId and on
                        // screen while settings keeps its old value.
                        return;
                    }
                }
                if (isvalid)
                {
                    settings.TrackingId = trackingId;
                    SaveSettingsToFile();
                }
            }
        }

        public string trackingIdExplanation;

        public string TrackingIdExplanation
        {
            get
            {
                if (!string.IsNullOrEmpty(trackingIdExplanation))
                    return trackingIdExplanation;
                return "";
            }
            set
            {
                trackingIdExplanation = value;
                OnPropertyChanged(nameof(TrackingIdExplanation));
            }
        }

        /// <summary>
        /// Reads false when settings is null; the setter writes straight to settings and neither
        /// sets altered nor saves.
        /// </summary>
        public bool AllowBasicTelemetry
        {
            get
            {
                return settings?.TrackingConsent ?? false;
            }
            set
            {
                settings.TrackingConsent = value;
                OnPropertyChanged(nameof(AllowBasicTelemetry));
            }
        }

        public string AllowBasicTelemetryLink
        {
            get
            {
                // Each link getter returns null when links is null or lacks the key, so the view
                // gets null rather than an exception.
                return links?.TryGetValue("documentation_tracking_basic", out var link) ?? false ? link : null;
            }
        }
        public string ClientIdLink
        {
            get
            {
                return links?.TryGetValue("documentation_authentication", out var link) ?? false ? link : null;
            }
        }
        public string SavedConnectionsLink
        {
            get
            {
                return links?.TryGetValue("documentation_repositories", out var link) ?? false ? link : null;
            }
        }
        public string PastedShareableCode
        {
            get => pastedShareableCode;
            set
            {
                pastedShareableCode = value;
                OnPropertyChanged(nameof(PastedShareableCode));
                // EnableIncorporateShareableCode is computed from this value rather than stored,
                // so it is notified here to keep the enable state in step.
                OnPropertyChanged(nameof(EnableIncorporateShareableCode));
            }
        }
        public bool EnableIncorporateShareableCode { get { return !string.IsNullOrEmpty(PastedShareableCode); } }
        public string CopyToClipboardExplanation
        {
            get => copyToClipboardExplanation;
            set
            {
                copyToClipboardExplanation = value;
                OnPropertyChanged(nameof(CopyToClipboardExplanation));
            }
        }

        /// <summary>
        /// Each read creates a delegate bound to the current rsm, so callers can create locations
        /// and authentication contexts without holding the manager itself.
        /// </summary>
        internal Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> LocationFactoryFn => rsm.CreateLocation;
        internal Func<string /*name*/, string /*connection type*/, string /*clientId*/, string /*base path*/, IAuthenticationContext> AuthContextFactoryFn => rsm.CreateAuthenticationContext;

        private Dictionary<string, string> toolTips = new Dictionary<string, string>
        {
            { "AllowBasicTelemetry", "Allow basic data such as GitHub user and organisation names, but no content nor any identifiable definition names, to be sent to the maintainer of this plug-in" },
            { "CustomTelemetryIdString", "If you or or team has their own tracking set up using technologies supported by this plug-in (Azure), enter it here" },
            { "DefaultDirectoryForDownloads", "The directory that any full definitions and any updates to already-exported-and-referenced clusters are saved to" },
            { "LogsDirectory", "Directory the plug-in will use to store any debug and error logs" },
            { "NewShareableSettingsCode", "If a colleague has given you a shareable settings code, enter it in here and press Incorporate to apply the enclosed values to your own settings" },
            { "CurrentShareableSettingsCodel", "Shareable settings code which encloses connection and tracking values into one code to share with colleages" },
        };

        /// <summary>
        /// Initialised here and not reassigned anywhere in this class, so UpdateConnGroups clears
        /// and refills this same instance.
        /// </summary>
        private ObservableCollection<ConnectionGroupViewModel> connGroups = new ObservableCollection<ConnectionGroupViewModel>();

        private IRemoteStorageManager rsm;

        private string copyToClipboardExplanation = "";

        /// <summary>
        /// The single Settings instance that setters, folder dialogs and imports change and that
        /// SaveSettingsToFile writes out.
        /// </summary>
        private DefinitionLibrary.Shared.Settings settings;
        private readonly IFileLogger logger;
        private Dictionary<string, string> links;

        public string DownloadDirectory { get { return settings?.DefaultDownloadDirectory; } }

        public string LogsDirectory { get { return settings?.LogDirectory; } }

        /// <summary>
        /// The button text changes only where CloseButtonText is notified, which SetAsAltered,
        /// AddNewGroup and RemoveGroup do.
        /// </summary>
        public string CloseButtonText { get { return altered ? "Save and Close" : "Close"; } }

        /// <summary>
        /// You need to call this before adding the window else you'll get a DataBinding error about it being null
        /// </summary>
        public void Load()
        {

        }

        private void UpdateConnGroups()
        {
            // Rebuilds from scratch: groups are ordered by authentication context type, then
            // ClientId, and each is given RemoveGroup so it can delete itself.
            connGroups.Clear();
            foreach (var authContext in rsm.AuthenticationContexts.OrderBy(c => c.AuthenticationContextType).ThenBy(c => c.ClientId))
            {
                var groupLabel = rsm.GetLabel(authContext);
                var ge = new ConnectionGroupViewModel(rsm, authContext, RemoveGroup, groupLabel);
                connGroups.Add(ge);
            }
        }
        private void SetDownloadDirectory()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            using (dialog)
            {
                // The dialog opens at the app data folder, not at the currently saved directory.
                dialog.SelectedPath = Shared.Settings.AppDataFolder;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Cancelling or an empty selection leaves settings untouched; otherwise the
                    // binding is notified before the save attempt.
                    if (!string.IsNullOrEmpty(dialog.SelectedPath))
                    {
                        settings.DefaultDownloadDirectory = dialog.SelectedPath;
                        OnPropertyChanged(nameof(DownloadDirectory));
                        SaveSettingsToFile();
                    }
                }
            }
        }
        private void SetLogsDirectory()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            using (dialog)
            {
                dialog.SelectedPath = Shared.Settings.AppDataFolder;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(dialog.SelectedPath))
                    {
                        settings.LogDirectory = dialog.SelectedPath;
                        OnPropertyChanged(nameof(LogsDirectory));
                        SaveSettingsToFile();
                    }
                }
            }
        }
        private void GoToDownloadDirectory()
        {
            // Does nothing if no directory is set; a missing directory is created first so
            // Explorer has something to open.
            if (string.IsNullOrEmpty(settings.DefaultDownloadDirectory))
                return;
            try
            {
                if (!System.IO.Directory.Exists(settings.DefaultDownloadDirectory))
                    System.IO.Directory.CreateDirectory(settings.DefaultDownloadDirectory);
                Process.Start("explorer.exe", settings.DefaultDownloadDirectory);
            }
            catch (Exception e)
            {
                // Any failure while creating or opening the folder is logged with the setting name
                // and path and is not rethrown, so the window keeps working.
                logger?.Log(e, nameof(Shared.Settings) + "." + nameof(Shared.Settings.DefaultDownloadDirectory), settings.DefaultDownloadDirectory);
            }
        }
        private void GoToLogsDirectory()
        {
            if (string.IsNullOrEmpty(settings.LogDirectory))
                return;
            try
            {
                if (!System.IO.Directory.Exists(settings.LogDirectory))
                    System.IO.Directory.CreateDirectory(settings.LogDirectory);
                Process.Start("explorer.exe", settings.LogDirectory);
            }
            catch (Exception e)
            {
                logger?.Log(e, nameof(Shared.Settings) + "." + nameof(Shared.Settings.LogDirectory), settings.LogDirectory);
            }
        }
        private void CopyCodeToClipboard()
        {
            // Starts from the current settings and copies TrackingId explicitly before adding
            // optional Grasshopper values.
            var forShareableCode = new SettingsForShareableCode(settings) { TrackingId = settings.TrackingId };
            // The RhinoCompute fields are filled only when Helper reports Hops installed;
            // otherwise they keep their defaults.
            if (Helper.IsHopsInstalled())
            {
                forShareableCode.RhinoComputeUrls = Helper.GetGrasshopperSetting(Helper.HopsServersSetting);
                // Only the first stored value of each single-valued setting is used; a null
                // setting leaves the field unset.
                forShareableCode.RhinoComputeApiKey = Helper.GetGrasshopperSetting(Helper.HopsApiKeySetting)?.First();
                // Values that do not parse as integers, null included, are skipped and the field
                // keeps its default.
                if (int.TryParse(Helper.GetGrasshopperSetting(Helper.HopsMaxConcurrentRequestsSetting)?.First(), out var maxReqs))
                    forShareableCode.RhinoComputeMaxConcurrentRequests = maxReqs;
                if (int.TryParse(Helper.GetGrasshopperSetting(Helper.HopsTimeoutSetting)?.First(), out var timeout))
                    forShareableCode.RhinoComputeTimeoutSeconds = timeout;
            }
            var code = ToCompressedBase64Json(forShareableCode);
            // An empty result is treated as a failure and nothing is copied to the clipboard.
            if (string.IsNullOrEmpty(code))
            {
                CopyToClipboardExplanation = "There was an error in generating the settings code.";
            }
            else
            {

                System.Windows.Clipboard.SetText(code);
                CopyToClipboardExplanation = "Copied to clipboard";
            }
        }
        private void IncorporateShareableCode()
        {
            // Ignored when the box is empty, the same condition that makes
            // EnableIncorporateShareableCode false.
            if (string.IsNullOrEmpty(pastedShareableCode))
                return;
            // Null here means the text was not valid base64 or gzip, or reading it failed.
            var newSettings = ShareableCodeToSettings(pastedShareableCode);
            if (newSettings is null)
            {
                MessageBox.Show("Unable to process that code.\n\nPlease check you have pasted it correctly into the box.");
                // Returns early, so the pasted text stays in the box for correction.
                return;
            }
            // The decoded values are merged into the live settings first, and only then does
            // rsm.ReadSettings rebuild connections from them; its result decides whether the
            // import counts as applied.
            newSettings.ApplyTo(settings);
            var authAndLocsSetOk = rsm.ReadSettings(settings);
            if (authAndLocsSetOk)
            {
                altered = true;
                // Writes the backing field directly, so the imported ID is shown without going
                // through the TrackingId validation.
                trackingId = ((DefinitionLibrary.Shared.Settings)newSettings).TrackingId;
                // Groups are rebuilt from rsm after ReadSettings so the list reflects the imported
                // connections.
                UpdateConnGroups();
                OnPropertyChanged(nameof(ConnGroups));
                OnPropertyChanged(nameof(TrackingId));
                var hopsInstalled = Helper.IsHopsInstalled();
                var hasHopsUrls = newSettings.RhinoComputeUrls?.Any() ?? false;
                var hasHopsAuth = !string.IsNullOrEmpty(newSettings.RhinoComputeApiKey);
                if (hopsInstalled)
                {
                    var hasHopsUrls2 = newSettings.RhinoComputeUrls?.Any() ?? false;
                    var hasHopsAuth2 = !string.IsNullOrEmpty(newSettings.RhinoComputeApiKey);
                    var maxConcurrentRequests = newSettings.RhinoComputeMaxConcurrentRequests;
                    var timeoutSeconds = newSettings.RhinoComputeTimeoutSeconds;
                    var hopsUrlSetting = Helper.GetGrasshopperSetting(Helper.HopsServersSetting);
                    var hopsApiSetting = Helper.GetGrasshopperSetting(Helper.HopsApiKeySetting)?.First();
                    // Grasshopper values are applied only when the code carries at least one
                    // server URL; an API key without URLs is not applied.
                    var shouldApply = hasHopsUrls2;
                    if (shouldApply)
                    {
                        // The user is asked only when something would be replaced: existing server
                        // URLs, or a key in the code while one is already set. Answering No skips
                        // all four values.
                        if ((hopsUrlSetting != null && hopsUrlSetting.Count() != 0) || (hasHopsAuth2 && !string.IsNullOrEmpty(hopsApiSetting)))
                        {
                            var r = MessageBox.Show("The shareable code includes Rhino Compute settings that would overwrite some existing values.\n\nDo you want to overwrite them with values present in the shareable code?", "Overwrite existing Rhino Compute-related settings?", System.Windows.MessageBoxButton.YesNo);
                            shouldApply = r == System.Windows.MessageBoxResult.Yes;
                        }
                    }
                    if (shouldApply)
                    {
                        if (hasHopsUrls2)
                            Helper.SetGrasshopperSetting(Helper.HopsServersSetting, newSettings.RhinoComputeUrls);
                        if (hasHopsAuth2)
                            Helper.SetGrasshopperSetting(Helper.HopsApiKeySetting, newSettings.RhinoComputeApiKey);
                        // Zero or negative counts and timeouts are treated as unset and leave the
                        // current Grasshopper values alone.
                        if (maxConcurrentRequests > 0)
                            Helper.SetGrasshopperSetting(Helper.HopsMaxConcurrentRequestsSetting, newSettings.RhinoComputeMaxConcurrentRequests.ToString());
                        if (timeoutSeconds > 0)
                            Helper.SetGrasshopperSetting(Helper.HopsTimeoutSetting, newSettings.RhinoComputeTimeoutSeconds.ToString());
                    }
                }
                else
                {
                    // Without Hops installed nothing is written to Grasshopper; the user is only
                    // told when the code carries URLs or a key.
                    if (hasHopsUrls || hasHopsAuth)
                    {
                        MessageBox.Show("Note: the shareable code includes settings used by Hops, but you don't have Hops installed. \n\nIt's recommended you install Hops using the PackageManager command");
                    }
                }
                altered = true; // Just in case any Grasshopper param changed above
                // Saves while altered is true, which first copies the rebuilt connections back
                // into settings.
                SaveSettingsToFile();
                MessageBox.Show("Settings have been applied successfully. Please switch to the Connections tab to authenticate.");
                // Let the connections decide how to apply the data as only they know where to place it, so they need to read from the settings when signing in.
            }
            else
            {
                // ReadSettings failed; settings already holds the merged values in memory, but
                // altered is not set on this path.
                MessageBox.Show("Unable to apply settings. Please consult the logs for more information.");
            }
            // Runs after both success and failure of ReadSettings, clearing the box after any
            // attempt that got past decoding.
            pastedShareableCode = "";
            OnPropertyChanged(PastedShareableCode);
        }
        /// <summary>
        /// Lets other code mark the window altered and refresh the close button text.
        /// </summary>
        internal void SetAsAltered()
        {
            altered = true;
            OnPropertyChanged(nameof(CloseButtonText));
        }
        /// <summary>
        /// Closing with X saves pending changes but does not raise OnConfirm.
        /// </summary>
        internal void CloseWindowUsingX()
        {
            if (altered)
                SaveSettingsToFile();
        }

        protected override void CloseWindow()
        {
            if (altered)
                SaveSettingsToFile();
            // Raised after the save attempt, with altered telling subscribers whether there was
            // anything to save.
            OnConfirm?.Invoke(altered);
        }

        /// <summary>
        /// A no-op until altered is true; the manager's current contexts and locations are copied
        /// into settings before Helper.SaveSettings writes it, so the file holds the current
        /// connections rather than the ones loaded earlier.
        /// </summary>
        private void SaveSettingsToFile()
        {
            if (altered)
            {
                rsm.ApplyAuthContextsAndLocationsToSettings(settings);
                Helper.SaveSettings(settings);
            }
        }

        private void AddNewConnectionGroup()
        {
            // Groups missing a ClientId or Login are left out of the pairs passed on.
            var list = connGroups?
                .Where(cg => !string.IsNullOrEmpty(cg.ClientId) && !string.IsNullOrEmpty(cg.Login))
                .Select(cg => new Tuple<string, string>(cg.ClientId, cg.Login)).ToList();
            OnNewConnectionGroup?.Invoke(this, new AddNewConnectionGroupWindowArgs(list));
        }
        /// <summary>
        /// A null context is ignored; otherwise the context is registered and labelled in rsm
        /// before its view model is added, and altered is set so closing will save.
        /// </summary>
        public void AddNewGroup(IAuthenticationContext newContext, string label)
        {
            if (newContext != null)
            {
                rsm.Add(newContext);
                rsm.SetLabel(newContext, label);
                var cgvm = new ConnectionGroupViewModel(rsm, newContext, RemoveGroup, label);
                ConnGroups.Add(cgvm);
                altered = true;
                OnPropertyChanged(nameof(CloseButtonText));
                OnPropertyChanged(nameof(ConnGroups));
            }
        }
        /// <summary>
        /// Handed to each ConnectionGroupViewModel as its removal callback; drops the view model
        /// from the list and the context from rsm, and marks the window altered.
        /// </summary>
        private void RemoveGroup(ConnectionGroupViewModel group, IAuthenticationContext authContext)
        {
            if (group != null)
            {
                ConnGroups.Remove(group);
                rsm.RemoveAuthenticationContext(authContext);
                altered = true;
                OnPropertyChanged(nameof(CloseButtonText));
                OnPropertyChanged(nameof(ConnGroups));
            }
        }

        private string pastedShareableCode;
        private bool altered;

        /// <summary>
        /// Builds the shareable code as JSON text, UTF-8 bytes, gzip, then base64;
        /// ShareableCodeToSettings undoes the same steps in reverse order.
        /// </summary>
        public string ToCompressedBase64Json<T>(T settings)
        {
            // Assemble data
            var json = settings.SerialiseSettingsToJson();
            var jsonBuffer = Encoding.UTF8.GetBytes(json);

            // Compress and convert to string
            using var outputMemoryStream = new MemoryStream();
            // This inner block closes the GZipStream before ToArray is read, which flushes the
            // last compressed block and the gzip footer; ToArray still works on the closed
            // MemoryStream, but reading before the close would give a truncated code.
            using (var compressingStream = new System.IO.Compression.GZipStream(outputMemoryStream, System.IO.Compression.CompressionMode.Compress))
            {
                compressingStream.Write(jsonBuffer, 0, jsonBuffer.Length);
            }
            return Convert.ToBase64String(outputMemoryStream.ToArray());
        }
        /// <summary>
        /// Returns null when the text is not base64, is not valid gzip or fails while being read;
        /// other exception types, such as any raised while deserialising the JSON, are not caught
        /// here.
        /// </summary>
        public static SettingsForShareableCode ShareableCodeToSettings(string compressedBase64Json)
        {
            try
            {
                // Decompress code string from the compressed bytes:
                using var reconstitutedMemoryStream = new MemoryStream(Convert.FromBase64String(compressedBase64Json));

                // Decompress the byte stream to get back the JSON string:
                using var decompressingStream = new System.IO.Compression.GZipStream(reconstitutedMemoryStream, System.IO.Compression.CompressionMode.Decompress);
                // StreamReader defaults to UTF-8, matching the bytes written by
                // ToCompressedBase64Json.
                using var textInput = new StreamReader(decompressingStream);
                return textInput.ReadToEnd().DeserialiseSettingsFromJson<SettingsForShareableCode>();
            }
            catch (Exception e) when (e is FormatException || e is InvalidDataException || e is IOException)
            {
                return null;
            }
        }
    }
}
