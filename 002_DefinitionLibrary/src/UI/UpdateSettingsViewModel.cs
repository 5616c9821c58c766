/*
 * Backs a settings window: GitHub sign-in state, the list of repository connections, a telemetry
 * ID, download and log folders, and a shareable settings code are exposed as bindable properties
 * and relay commands. Most edits write into the Settings object passed to the constructor and then
 * persist it through Helper.SaveSettings. The remote context's auth-log callback pushes refreshes
 * onto the UI thread, so the sign-in dialog and this view stay in step. Call Load after
 * construction to copy the stored client ID and tracking ID into the bound properties. The
 * shareable code is JSON, gzip-compressed and then base64-encoded; it can also carry Hops (Rhino
 * Compute) settings read from Grasshopper.
 */
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
	internal class UpdateSettingsViewModel : BaseViewModelCloseWindows
	{
		/// <summary>
		/// Remote authentication context; it may be null, and every auth-related property and
		/// command checks for that before use.
		/// </summary>
		private readonly IRemoteContext ghc;
		private Settings Settings;
		private readonly IFileLogger logger;
		private bool alteredUrl;
		/// <summary>
		/// Documentation links keyed by name, supplied by the caller and read by the *Link
		/// properties.
		/// </summary>
		private Dictionary<string, string> links;
		private bool addNewRepoUrlEnabled;
		private string? newRepositoryUrl;
		private string? selectedConnRepoUrl;
		private bool isClipboardButtonVisible;
		private bool isClipboardLabelVisible;
		/// <summary>
		/// Backing field for ClientId. It can differ from Settings.ClientId until authentication
		/// succeeds and the new value is saved.
		/// </summary>
		public string? clientId;
		public string? trackingId;
		public string? trackingIdExplanation;
		private string? pastedShareableCode;

		public ICommand AuthenticateCommand { get; }
		public ICommand AddNewRepoUrlCommand { get; }
		public ICommand CopyCodeToClipboardCommand { get; }
		public ICommand SetDownloadDirectoryCommand { get; }
		public ICommand SetLogsDirectoryCommand { get; }
		public ICommand GoToDownloadDirectoryCommand { get; }
		public ICommand GoToLogsDirectoryCommand { get; }
		public ICommand IncorporateShareableCodeCommand { get; }
		public ICommand RemoveConnectionCommand { get; }

		/// <summary>
		/// Each tooltip property looks up a fixed key in toolTips and yields null when the key is
		/// absent.
		/// </summary>
		public string? ClientIdToolTip => toolTips.TryGetValue("ClientId", out var toolTip) ? toolTip : null;
		public string? NewConnectionUrlToolTip => toolTips.TryGetValue("NewConnectionUrl", out var toolTip) ? toolTip : null;
		public string? SavedConnectionsToolTip => toolTips.TryGetValue("SavedConnections", out var toolTip) ? toolTip : null;
		public string? AllowBasicTelemetryToolTip => toolTips.TryGetValue("AllowBasicTelemetry", out var toolTip) ? toolTip : null;
		public string? CustomTelemetryIdStringToolTip => toolTips.TryGetValue("CustomTelemetryIdString", out var toolTip) ? toolTip : null;
		public string? DefaultDirectoryForDownloadsToolTip => toolTips.TryGetValue("DefaultDirectoryForDownloads", out var toolTip) ? toolTip : null;
		public string? LogsDirectoryToolTip => toolTips.TryGetValue("LogsDirectory", out var toolTip) ? toolTip : null;
		public string? NewShareableSettingsCodeToolTip => toolTips.TryGetValue("NewShareableSettingsCode", out var toolTip) ? toolTip : null;
		public string? CurrentShareableSettingsCodelToolTip => toolTips.TryGetValue("CurrentShareableSettingsCodel", out var toolTip) ? toolTip : null;

		/// <summary>
		/// Joins the context's accumulated auth log lines with CRLF; the constructor's log callback
		/// raises change notification for this property on each new line.
		/// </summary>
		public string AuthLog => ghc != null ? string.Join("\r\n", ghc.AuthLogs) : "";

		public bool EnableNewConnection => (ghc != null && ghc.State == AuthState.Authenticated);

		public bool AddNewRepoUrlEnabled { get => addNewRepoUrlEnabled; set { addNewRepoUrlEnabled = value; OnPropertyChanged("AddNewRepoUrlEnabled"); } }
		/// <summary>
		/// Any assignment enables the add button, including the null assignment AddNewRepoUrl makes
		/// after adding.
		/// </summary>
		public string? NewRepoUrl { get => newRepositoryUrl; set { newRepositoryUrl = value; AddNewRepoUrlEnabled = true; OnPropertyChanged("NewRepoUrl"); } }

		/// <summary>
		/// Builds a new list of URLs on every read; it is null when there are no settings or no
		/// connections.
		/// </summary>
		public List<string> ConnRepoUrls => Settings?.Connections?.Select(c => c.Url).ToList();
		public string? SelectedConnRepoUrl { get => selectedConnRepoUrl; set { selectedConnRepoUrl = value; OnPropertyChanged("SelectedConnRepoUrl"); OnPropertyChanged("RemoveConnectionEnabled"); } }
		public bool IsClipboardButtonVisible
		{
			get { return isClipboardButtonVisible; }
			set
			{
				if (isClipboardButtonVisible != value)
				{
					isClipboardButtonVisible = value;
					OnPropertyChanged(nameof(IsClipboardButtonVisible));
				}
			}
		}
		public bool IsClipboardLabelVisible
		{
			get { return isClipboardLabelVisible; }
			set
			{
				if (isClipboardLabelVisible != value)
				{
					isClipboardLabelVisible = value;
					OnPropertyChanged(nameof(IsClipboardLabelVisible));
				}
			}
		}
		/// <summary>
		/// True only when a context exists, a client ID has been typed, and one of these holds:
		/// there are no settings, the context is NotAuthenticated, or the typed ID differs from the
		/// saved one. For example, if the context is Authenticated and the typed ID equals
		/// Settings.ClientId, the button stays disabled.
		/// </summary>
		public bool IsAuthenticateEnabled => ghc != null &&
		                                     (ghc != null &&
		                                      !string.IsNullOrEmpty(clientId) &&
											  (Settings == null || (ghc.State == AuthState.NotAuthenticated) || !DefinitionLibrary.Shared.Extensions.Eq(clientId, Settings.ClientId)));

		/// <summary>
		/// Maps each AuthState to display text; any other state, or a missing context, reads "Not
		/// Authenticated".
		/// </summary>
		public string AuthenticationStatus => ghc != null ?
		                                      ghc.State == AuthState.Authenticated ? "Authenticated" :
		                                      ghc.State == AuthState.NeedsInteraction ? "Not authenticated yet" :
		                                      ghc.State == AuthState.Errored ? "Errored" :
		                                      ghc.State == AuthState.InProgress ? "Authentication is in progress" :
		                                      "Not Authenticated" :
		                                      "Not Authenticated";
		public string ClientId
		{
			get { return !string.IsNullOrEmpty(clientId) ? clientId : ""; }
			// Also notifies IsAuthenticateEnabled, because that property compares this value with
			// the saved client ID.
			set { clientId = value;  OnPropertyChanged("ClientId");  OnPropertyChanged("IsAuthenticateEnabled"); }
		}

		/// <summary>
		/// The instrumentation key for Azure Insights; UA and GA4 values are recognised but not supported yet
		/// </summary>
		public string TrackingId
		{
			get
			{
				if (! string.IsNullOrEmpty(trackingId))
					return trackingId;
				return "";
			}
			// Validates before saving. Empty or whitespace input is accepted and clears the
			// explanation. A value starting with "instrumentationkey" is accepted only if the text
			// after the first '=' in its first ';' section parses as a GUID. A "ua-" prefix needs
			// exactly 12 letters and digits, and a "g-" prefix needs 11; "ua-123456789-1" gives
			// "ua123456789" plus "1", which is 12. Anything else sets "Invalid ID" and returns
			// without saving.
			set
			{
				trackingId = value;
				OnPropertyChanged(nameof(TrackingId));
				bool valid = false;
				if (string.IsNullOrEmpty(trackingId?.Trim()))
				{
					TrackingIdExplanation = "";
					valid = true;
				}
				else
				{
					// Matching is done on a trimmed, lower-cased copy, but the untrimmed value in
					// trackingId is what gets saved.
					var lower = trackingId.Trim().ToLower();
					var letters = new string(lower.Where(Char.IsLetterOrDigit).ToArray());
					if (lower.StartsWith("instrumentationkey"))
					{
						var sections = lower.Split(';');
						if (sections != null && sections.Length >= 1)
						{
							var index = sections[0].IndexOf('=');
							if (index > 0)
							{
								if (Guid.TryParse(sections[0].Substring(index + 1), out _))
								{
									TrackingIdExplanation = "Valid ID";
									valid = true;
								}
							}
						}
					}
					else if (lower.StartsWith("ua-") && letters.Length == 12)
					{
						TrackingIdExplanation = "UA is not supported yet";
						valid = true;
					}
					else if (lower.StartsWith("g-") && letters.Length == 11)
					{
						TrackingIdExplanation = "GA4 is not supported yet";
						valid = true;
					}
					else
					{
						TrackingIdExplanation = "Invalid ID";
						return;
					}
				}
				// Because any accepted value is saved here, Load writes the settings file whenever
				// the stored ID is empty or accepted.
				if (valid)
				{
					Settings.TrackingId = trackingId;
					SaveSettingsToFile();
				}
			}
		}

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
		/// Reads and writes Settings.TrackingConsent directly, with no validation step.
		/// </summary>
		public bool AllowBasicTelemetry { get => Settings.TrackingConsent; set { Settings.TrackingConsent = value; OnPropertyChanged(nameof(AllowBasicTelemetry)); } }

		public string? AllowBasicTelemetryLink => links.TryGetValue("documentation_tracking_basic", out var link) ? link : null;
		public string? ClientIdLink => links.TryGetValue("documentation_authentication", out var link) ? link : null;
		public string? SavedConnectionsLink => links.TryGetValue("documentation_repositories", out var link) ? link : null;

		/// <summary>
		/// Also notifies EnableIncorporateShareableCode, so the Incorporate button tracks whether
		/// the box holds text.
		/// </summary>
		public string? PastedShareableCode { get => pastedShareableCode; set { pastedShareableCode = value; OnPropertyChanged("PastedShareableCode");  OnPropertyChanged("EnableIncorporateShareableCode"); } }

		/// <summary>
		/// The post-authentication section is shown only while the context reports Authenticated.
		/// </summary>
		public Visibility IsPostAuthVisibility => (ghc != null && ghc.State == AuthState.Authenticated) ? Visibility.Visible : Visibility.Collapsed;
		public bool EnableIncorporateShareableCode => !string.IsNullOrEmpty(PastedShareableCode);

		public string CopyToClipboardExplanation
		{
			get { return copyToClipboardExplanation; }
			set { copyToClipboardExplanation = value; OnPropertyChanged("CopyToClipboardExplanation"); }
		}

		/// <summary>
		/// The Remove button needs a selection. SelectedConnRepoUrl's setter raises this property's
		/// change notification.
		/// </summary>
		public bool RemoveConnectionEnabled => SelectedConnRepoUrl != null;

		private Dictionary<string, string> toolTips = new Dictionary<string, string>() {
			{ "ClientId", "Client ID generated when the GitHub OAuth App is created on the GitHub website" },
			{ "NewConnectionUrl", "The URL of the repository to be added as part of the library" },
			{ "SavedConnections", "The URls (with the https://github.com part removed) of all repositories added to the library" },
			{ "AllowBasicTelemetry", "Allow basic data such as GitHub user and organisation names, but no content nor any identifiable definition names, to be sent to the maintainer of this plug-in" },
			{ "CustomTelemetryIdString", "If you or or team has their own tracking set up using technologies supported by this plug-in (Azure), enter it here" },
			{ "DefaultDirectoryForDownloads", "The directory that any full definitions and any updates to already-exported-and-referenced clusters are saved to" },
			{ "LogsDirectory", "Directory the plug-in will use to store any debug and error logs" },
			{ "NewShareableSettingsCode", "If a colleague has given you a shareable settings code, enter it in here and press Incorporate to apply the enclosed values to your own settings" },
			{ "CurrentShareableSettingsCodel", "Shareable settings code which encloses connection and tracking values into one code to share with colleages" }
		};
		private string copyToClipboardExplanation = "";

		/// <summary>
		/// Wires each command to its private handler. The log callback is registered only when a
		/// context is supplied.
		/// </summary>
		public UpdateSettingsViewModel(IRemoteContext ghc, Settings settings, Dictionary<string, string> links, IFileLogger logger)
		{
			this.ghc = ghc;
			Settings = settings;
			this.logger = logger;
			this.links = links;
			AuthenticateCommand = new RelayCommand(Authenticate);
			AddNewRepoUrlCommand = new RelayCommand(AddNewRepoUrl);
			CopyCodeToClipboardCommand = new RelayCommand(CopyCodeToClipboard);
			SetDownloadDirectoryCommand = new RelayCommand(SetDownloadDirectory);
			SetLogsDirectoryCommand = new RelayCommand(SetLogsDirectory);
			GoToDownloadDirectoryCommand = new RelayCommand(GoToDownloadDirectory);
			GoToLogsDirectoryCommand = new RelayCommand(GoToLogsDirectory);
			IncorporateShareableCodeCommand = new RelayCommand(IncorporateShareableCode);
			RemoveConnectionCommand = new RelayCommand(RemoveConnection);
			// Runs for each auth log line. When a line mentions a one-time code and the context
			// holds a token, it reveals the copy-to-clipboard button, then refreshes the log text.
			void updateLogOnUi(string l)
			{
				if (l.Contains("one-time code") && !string.IsNullOrEmpty(ghc.OneTimeToken))
				{
					IsClipboardButtonVisible = true;
				}
				OnPropertyChanged(nameof(IsClipboardButtonVisible));
				OnPropertyChanged(nameof(AuthLog));
			}
			if (this.ghc != null)
				this.ghc.AuthLogCallback = (l) =>
				Helper.RunOnUiThread(() => updateLogOnUi(l));
		}

		#region properties

		public string? DownloadDirectory => Settings?.DefaultDownloadDirectory;
		public string? LogsDirectory => Settings?.LogDirectory;
		#endregion

		public void Load()
		{
			// Ensures a Settings object exists before the setters below read or write it.
			Settings ??= new Settings();
			ClientId = Settings?.ClientId;
			// Goes through the TrackingId setter, so the stored value is validated and its
			// explanation text is filled in.
			TrackingId = Settings?.TrackingId;
		}

		/// <summary>
		/// Resets the context, then blocks on the modal sign-in dialog. Afterwards it checks the
		/// context state rather than the dialog result. The client ID is persisted only on success,
		/// and only when it changed, so a failed attempt keeps the previously saved ID.
		/// </summary>
		private void Authenticate()
		{
			if (ghc == null) return;
			ghc.ResetAuth();
			ManualAuthentication();
			if (ghc.State == AuthState.Authenticated)
			{
				Settings ??= new Settings();
				if (!DefinitionLibrary.Shared.Extensions.Eq(clientId, Settings.ClientId))
				{
					Settings.ClientId = clientId;
					SaveSettingsToFile();
				}
			}
			// These four properties all derive from ghc.State, so each is re-notified after the
			// dialog closes.
			OnPropertyChanged(nameof(EnableNewConnection));
			OnPropertyChanged(nameof(AuthenticationStatus));
			OnPropertyChanged(nameof(IsAuthenticateEnabled));
			OnPropertyChanged(nameof(IsPostAuthVisibility));
		}
		/// <summary>
		/// Makes the WPF dialog owned by Rhino's main window so it stays in front of it. ShowDialog
		/// returns only when the dialog closes.
		/// </summary>
		private bool? ManualAuthentication()
		{
			var dialog = new Authenticate(ghc!, clientId!, logger);
			UIHelper.Position(dialog);
			var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
			helper.Owner = RhinoApp.MainWindowHandle();
			return dialog.ShowDialog();
		}

		/// <summary>
		/// Strips surrounding whitespace and trailing slashes before comparing, so " Org/Repo/ " is
		/// stored as "Org/Repo". Duplicate checks ignore case, so an existing "org/repo" blocks it.
		/// An empty result is ignored.
		/// </summary>
		private void AddNewRepoUrl()
		{
			var newUrl = newRepositoryUrl?.Trim()?.TrimEnd('/');
			if (string.IsNullOrEmpty(newUrl) || ConnRepoUrls != null && ConnRepoUrls.Select(r => r.ToLower()).Contains(newUrl.ToLower()))
				return;
			Settings.Connections ??= new List<ConnectionItem>();
			Settings.Connections.Add(new ConnectionItem { Url = newUrl });
			OnPropertyChanged("ConnRepoUrls");
			// Clears the input box after a successful add.
			NewRepoUrl = null;
			OnPropertyChanged("NewRepoUrl");
			SaveSettingsToFile();
		}

		/// <summary>
		/// The folder picker opens at Settings.AppDataFolder. Cancelling or an empty selection
		/// leaves the setting untouched.
		/// </summary>
		private void SetDownloadDirectory()
		{
			using (var dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = Settings.AppDataFolder;
				var result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
				{
					Settings.DefaultDownloadDirectory = dialog.SelectedPath;
					OnPropertyChanged("DownloadDirectory");
					SaveSettingsToFile();
				}
			}
		}
		/// <summary>
		/// Same flow as SetDownloadDirectory, applied to the log folder.
		/// </summary>
		private void SetLogsDirectory()
		{
			using (var dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = Settings.AppDataFolder;
				var result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
				{
					Settings.LogDirectory = dialog.SelectedPath;
					OnPropertyChanged("LogsDirectory");
					SaveSettingsToFile();
				}
			}
		}
		/// <summary>
		/// Creates the folder if it is missing so Explorer has something to open. Any failure is
		/// logged with the setting name and value, not rethrown.
		/// </summary>
		void GoToDownloadDirectory()
		{
			if (string.IsNullOrEmpty(Settings.DefaultDownloadDirectory)) return;
			try
			{
				if (!Directory.Exists(Settings.DefaultDownloadDirectory))
					Directory.CreateDirectory(Settings.DefaultDownloadDirectory);
				Process.Start("explorer.exe", Settings.DefaultDownloadDirectory);
			}

			catch (Exception ex)
			{
				logger.Log(ex, "Settings.DefaultDownloadDirectory", Settings.DefaultDownloadDirectory);
			}
		}
		/// <summary>
		/// Mirrors GoToDownloadDirectory for the log folder.
		/// </summary>
		void GoToLogsDirectory()
		{
			if (string.IsNullOrEmpty(Settings.LogDirectory)) return;
			try
			{
				if (!Directory.Exists(Settings.LogDirectory))
					Directory.CreateDirectory(Settings.LogDirectory);
				Process.Start("explorer.exe", Settings.LogDirectory);
			}
			catch (Exception ex)
			{
				logger.Log(ex, "Settings.LogDirectory", Settings.LogDirectory);
			}
		}

		/// <summary>
		/// Concatenate all the available settings and present them as a compressed code on the clipboard
		/// </summary>
		private void CopyCodeToClipboard()
		{
			// Client ID, connections and tracking ID always go into the code; Hops values are
			// added only when Hops is installed.
			var settingsForShareableCode = new SettingsForShareableCode(Settings)
			{
				ClientId = Settings.ClientId,
				Connections = Settings.Connections,
				TrackingId = Settings.TrackingId
			};
			if (Helper.IsHopsInstalled())
			{
				settingsForShareableCode.RhinoComputeUrls = Helper.GetGrasshopperSetting(Helper.HopsServersSetting);
				// Only the first stored value is used for the API key, concurrency limit and
				// timeout. A value that does not parse as an integer leaves that field at its
				// default.
				settingsForShareableCode.RhinoComputeApiKey = Helper.GetGrasshopperSetting(Helper.HopsApiKeySetting)?.First();
				var vals = Helper.GetGrasshopperSetting(Helper.HopsMaxConcurrentRequestsSetting);
				if (int.TryParse(vals != null ? vals.First() : null, out var maxConc)) settingsForShareableCode.RhinoComputeMaxConcurrentRequests = maxConc;
				var vals2 = Helper.GetGrasshopperSetting(Helper.HopsTimeoutSetting);
				if (int.TryParse(vals2 != null ? vals2.First() : null, out var timeout)) settingsForShareableCode.RhinoComputeTimeoutSeconds = timeout;
			}
			var base64String = ToCompressedBase64Json(settingsForShareableCode);
			// An empty encoding result is reported in the explanation text and nothing is copied.
			if (string.IsNullOrEmpty(base64String))
			{
				CopyToClipboardExplanation = "There was an error in generating the settings code.";
				return;
			}
			System.Windows.Clipboard.SetText(base64String);
			CopyToClipboardExplanation = "Copied to clipboard";
		}

		/// <summary>
		/// Decodes the pasted code; any decoding exception is treated as an unreadable code.
		/// Non-empty shared values replace local ones, while missing or empty ones keep the current
		/// setting. Connections are replaced as a whole list, not merged.
		/// </summary>
		private void IncorporateShareableCode()
		{
			if (string.IsNullOrEmpty(pastedShareableCode)) return;
			SettingsForShareableCode? sharedSettings;
			try
			{
				sharedSettings = ShareableCodeToSettings(pastedShareableCode);
			}
			catch (Exception)
			{
				sharedSettings = null;
			}
			if (sharedSettings == null)
			{
				System.Windows.MessageBox.Show("Unable to process that code.\n\nPlease check you have pasted it correctly into the box.");
				return;
			}
			// Kept so the end of the method can decide whether re-authentication is needed.
			var prevClientId = Settings.ClientId;
			string? newClientId = null;
			if (!string.IsNullOrEmpty(sharedSettings.ClientId))
			{
				newClientId = sharedSettings.ClientId;
				ClientId = sharedSettings.ClientId;
				OnPropertyChanged(nameof(IsAuthenticateEnabled));
			}
			if (sharedSettings.Connections != null && sharedSettings.Connections.Any())
			{
				Settings.Connections = sharedSettings.Connections;
				OnPropertyChanged(nameof(ConnRepoUrls));
			}
			if (!string.IsNullOrEmpty(sharedSettings.TrackingId))
			{
				Settings.TrackingId = sharedSettings.TrackingId;
				// Assigning the field skips the TrackingId setter's validation and its immediate
				// save; the SaveSettingsToFile call further down persists it.
				trackingId = sharedSettings.TrackingId;
				OnPropertyChanged(nameof(TrackingId));
			}
			var hopsInstalled = Helper.IsHopsInstalled();
			var sharedSettingsIncludesRhinoComputeUrl = sharedSettings.RhinoComputeUrls != null && sharedSettings.RhinoComputeUrls.Any();
			var sharedSettingsIncludesRhinoComputeApiKey = !string.IsNullOrEmpty(sharedSettings.RhinoComputeApiKey);
			if (hopsInstalled)
			{
				var incorporateSharedHopsSettings = sharedSettings.RhinoComputeUrls != null && sharedSettings.RhinoComputeUrls.Any();
				var incorporateSharedHopsApiKey = !string.IsNullOrEmpty(sharedSettings.RhinoComputeApiKey);
				var maxConcurrentRequests = sharedSettings.RhinoComputeMaxConcurrentRequests;
				var timeoutSeconds = sharedSettings.RhinoComputeTimeoutSeconds;
				var oldHopsServersSetting = Helper.GetGrasshopperSetting(Helper.HopsServersSetting);
				var oldHopsApiKeySetting = Helper.GetGrasshopperSetting(Helper.HopsApiKeySetting)?.First();
				// Asks before overwriting only when the code carries server URLs and there are
				// existing servers, or when both the code and Grasshopper hold an API key. If the
				// code has no server URLs, incorporateSharedHopsSettings is false, so its API key,
				// concurrency and timeout are not applied either.
				if (incorporateSharedHopsSettings && ((oldHopsServersSetting != null && oldHopsServersSetting.Any()) || (incorporateSharedHopsApiKey && !string.IsNullOrEmpty(oldHopsApiKeySetting))))
				{
					incorporateSharedHopsSettings = System.Windows.MessageBox.Show("The shareable code includes Rhino Compute settings that would overwrite some existing values.\n\nDo you want to overwrite them with values present in the shareable code?", "Overwrite existing Rhino Compute-related settings?", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes;
				}
				if (incorporateSharedHopsSettings)
				{
					if (sharedSettingsIncludesRhinoComputeUrl)
						Helper.SetGrasshopperSetting(Helper.HopsServersSetting, sharedSettings.RhinoComputeUrls);
					if (sharedSettingsIncludesRhinoComputeApiKey)
						Helper.SetGrasshopperSetting(Helper.HopsApiKeySetting, sharedSettings.RhinoComputeApiKey);
					// Zero or negative counts, which include the default when the code omits them,
					// leave the existing Grasshopper values in place.
					if (maxConcurrentRequests > 0)
						Helper.SetGrasshopperSetting(Helper.HopsMaxConcurrentRequestsSetting, sharedSettings.RhinoComputeMaxConcurrentRequests.ToString());
					if (timeoutSeconds > 0)
						Helper.SetGrasshopperSetting(Helper.HopsTimeoutSetting, sharedSettings.RhinoComputeTimeoutSeconds.ToString());
				}
			}
			else if (sharedSettingsIncludesRhinoComputeUrl || sharedSettingsIncludesRhinoComputeApiKey)
			{
				System.Windows.MessageBox.Show("Note: the shareable code includes settings used by Hops, but you don't have Hops installed. \n\nIt's recommended you install Hops using the PackageManager command");
			}

			SaveSettingsToFile();
			PastedShareableCode = "";
			// Re-authentication is skipped when already authenticated and the client ID is
			// unchanged. If the code had no client ID, newClientId is null, the comparison is prev
			// against prev, and the method returns.
			if (ghc?.State == AuthState.Authenticated && DefinitionLibrary.Shared.Extensions.Eq(prevClientId, newClientId ?? prevClientId))
				return;
			Authenticate();
		}

		/// <summary>
		/// Finds the connection whose URL matches the selection via Extensions.Eq and removes it.
		/// The selection is cleared first so the Remove button disables. The updated list is then
		/// saved and re-published.
		/// </summary>
		protected void RemoveConnection()
		{
			var repoUrl = Settings?.Connections?.FirstOrDefault(c => DefinitionLibrary.Shared.Extensions.Eq(c.Url, SelectedConnRepoUrl));
			if (repoUrl == null) return;
			SelectedConnRepoUrl = null;
			Settings.Connections.Remove(repoUrl);
			SaveSettingsToFile();
			OnPropertyChanged(nameof(selectedConnRepoUrl));
			OnPropertyChanged(nameof(RemoveConnectionEnabled));
			OnPropertyChanged(nameof(ConnRepoUrls));
		}

		protected override void CloseWindow()
		{
			var abort = alteredUrl;
			Close?.Invoke();
		}
		/// <summary>
		/// Every persisting path goes through this one call, which writes the whole Settings
		/// object.
		/// </summary>
		void SaveSettingsToFile()
		{
			Helper.SaveSettings(Settings);
		}

		/// <summary>
		/// Produces the shareable code read back by ShareableCodeToSettings.
		/// </summary>
		public string ToCompressedBase64Json<T>(T settings)
		{
			// Serialize the settings class to a JSON string
			string jsonString = DefinitionLibrary.Extensions.SerialiseSettingsToJson(settings);
			// Convert the JSON string to a byte array
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
			// Create a MemoryStream to hold the compressed data
			using (MemoryStream ms = new MemoryStream())
			{
				// Create a GZipStream to compress the data
				using (System.IO.Compression.GZipStream gzs = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
				{
					// Write the byte array to the GZipStream
					gzs.Write(bytes, 0, bytes.Length);
				}
				// Convert the compressed data to a base64-encoded string
				return Convert.ToBase64String(ms.ToArray());
			}
		}
		/// <summary>
		/// Reverses ToCompressedBase64Json. Malformed base64 or non-gzip data throws, and
		/// IncorporateShareableCode catches that. StreamReader's default UTF-8 decoding matches the
		/// encoding used when the code was built.
		/// </summary>
		public static SettingsForShareableCode ShareableCodeToSettings(string compressedBase64Json)
		{
			// Convert the base64-encoded string to a compressed byte array
			byte[] compressedBytes = Convert.FromBase64String(compressedBase64Json);
			// Create a MemoryStream to hold the decompressed data
			using (MemoryStream ms = new MemoryStream(compressedBytes))
			{
				// Create a GZipStream to decompress the data
				using (System.IO.Compression.GZipStream gzs = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
				{
					// Create a StreamReader to read the decompressed data as a string
					using (StreamReader sr = new StreamReader(gzs))
					{
						// Deserialize the JSON string to a Settings object
						return DefinitionLibrary.Shared.Extensions.DeserialiseSettingsFromJson<SettingsForShareableCode>(sr.ReadToEnd());
					}
				}
			}
		}
	}
}
