// The settings window's jobs beneath its WPF: SettingsViewModel and AddLocationlViewModel load under Mono (their members used
// here touch no WPF type); where a view-model method shows a message box, the test calls what that method calls.
using System;
using System.IO;
using System.Linq;
using System.Text;
using DefinitionLibrary.FileSystem;
using DefinitionLibrary.GitHub;
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Xunit;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own config folder,
    /// Settings, manager and view model. Dispose puts back XDG_CONFIG_HOME and deletes the folder.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Order matters: Kinds[0] is the file-system kind and Kinds[1] the GitHub kind in the
        /// tests below, and the groups are expected back in this order.
        /// </summary>
        static readonly string[] Kinds = { FileSystemAuthenticationContext.ContextType, GitHubAuthenticationContext.ContextType, MicrosoftGraphAuthenticationContextMultiTenantPersonal.ContextType };
        /// <summary>
        /// Read before the constructor replaces it, so Dispose can restore it.
        /// </summary>
        readonly string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// A unique temporary folder per test, deleted with all its contents in Dispose.
        /// </summary>
        readonly string configHome = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The folder file-system locations point at. It lives inside configHome so Dispose removes
        /// it.
        /// </summary>
        readonly string folder;
        readonly Settings settings = new Settings();
        readonly RemoteStorageManager rsm = new RemoteStorageManager(null, "1.0");
        readonly SettingsViewModel vm;

        public SettingsTests()
        {
            // Settings.AppDataFolder follows XDG_CONFIG_HOME under Mono: the settings file these tests write stays in their own folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // FullName is the absolute path that the check messages and location ids are compared
            // against.
            folder = Directory.CreateDirectory(Path.Combine(configHome, "definitions")).FullName;
            vm = new SettingsViewModel(rsm, settings, null, null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfigHome);
            Directory.Delete(configHome, true);
        }

        // As AddAuthContextViewModel's Confirm (file system) or Authenticate (the others) creates it; the window hands it to AddNewGroup.
        IAuthenticationContext AddGroup(string kind, string label)
        {
            // Only the file-system context is readied here; the other kinds are added without
            // signing in.
            var context = rsm.CreateAuthenticationContext(kind, null, null, null);
            if (context is FileSystemAuthenticationContext)
                context.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            // The label may be null, as in MistakenPathsGetTheCheckMessages.
            vm.AddNewGroup(context, label);
            return context;
        }

        // The add-location window's check (a file-system check completes at once).
        AddLocationlViewModel Check(IAuthenticationContext context, string path)
        {
            // rsm.CreateLocation is handed in as the factory the check uses to build a location
            // from Url.
            var check = new AddLocationlViewModel(context, rsm.CreateLocation, "local/network path", null, null) { Url = path };
            check.CheckCommand.Execute(null);
            return check;
        }

        // Checked, confirmed, then handed to the group as ConnectionGroupViewModel.AddNewConnections does.
        IRemoteStorageLocation AddLocation(IAuthenticationContext context)
        {
            IRemoteStorageLocation confirmed = null;
            var check = Check(context, folder);
            // The handler must be attached before ConfirmCommand runs. Otherwise confirmed stays
            // null, and a null is added to the manager.
            check.OnConfirm += l => confirmed = l;
            check.ConfirmCommand.Execute(null);
            // Confirming only hands the location over; it is registered under its context here.
            rsm.Add(context, confirmed);
            return confirmed;
        }

        /// <summary>
        /// One entry per context, "; "-separated: type, client id, quoted label and comma-joined
        /// location ids. A file-system group labelled Disk, with an empty client id and no
        /// locations, gives "File System  'Disk' ", with a double space and a trailing space.
        /// </summary>
        static string Describe(RemoteStorageManager m) => string.Join("; ", m.AuthenticationContexts.Select(c =>
            $"{c.AuthenticationContextType} {c.ClientId} '{m.GetLabel(c)}' {string.Join(",", m.GetRemoteStorageLocations(c).Select(l => l.LocationId))}"));

        static RemoteStorageManager ReadBack()
        {
            var read = new RemoteStorageManager(null, "1.0");
            // A fresh manager is filled from the settings file as it was last written, so
            // Describe(ReadBack()) shows what was saved.
            Assert.True(read.ReadSettings(Shared.Helper.DeserialiseSettings()));
            return read;
        }

        [Fact]
        public void AGroupOfEachKindIsAddedWithItsLabel()
        {
            foreach (var kind in Kinds)
                AddGroup(kind, "Team " + kind);

            // Both the view model's groups and the manager's contexts keep the order in which they
            // were added.
            Assert.Equal(Kinds, vm.ConnGroups.Select(g => g.GroupType));
            Assert.Equal(Kinds.Select(k => "Team " + k), vm.ConnGroups.Select(g => g.LocationLabel));
            Assert.Equal(Kinds.Select(k => "Team " + k), rsm.AuthenticationContexts.Select(rsm.GetLabel));
            Assert.Equal("Save and Close", vm.CloseButtonText);
        }

        [Fact]
        public void ACheckedFolderIsAddedThenTheLocationAndGroupsAreRemovedAndSaved()
        {
            var disk = AddGroup(Kinds[0], "Disk");
            var gitHub = AddGroup(Kinds[1], "Hub");
            var check = Check(disk, folder);
            // The success message carries the absolute folder path that was checked.
            Assert.Equal("Successfully checked " + folder, check.CheckStatusText);
            Assert.True(check.CanConfirm);
            var location = AddLocation(disk);
            Assert.True(location.IsPublishable);
            // The manager finds the location by its URL, which for the file system is the folder
            // path itself.
            Assert.Same(location, rsm.GetLocationByUrl(folder));

            Assert.True(rsm.RemoveLocation(disk, location)); // ConnectionGroupViewModel.RemoveConnection
            Assert.True(rsm.RemoveAuthenticationContext(gitHub)); // SettingsViewModel.RemoveGroup
            vm.CloseCommand.Execute(null);
            // After the location and the GitHub group are removed, closing saves a file that holds
            // only the Disk group, with no client id and no locations.
            Assert.Equal($"File System  'Disk' ", Describe(ReadBack()));
        }

        [Fact]
        public void MistakenPathsGetTheCheckMessages()
        {
            var disk = AddGroup(Kinds[0], null);
            // A whitespace-only Url cannot be checked at all.
            Assert.False(new AddLocationlViewModel(disk, rsm.CreateLocation, "path", null, null) { Url = " " }.CanCheck);
            // A relative path fails with the generic message.
            Assert.Equal("Unable to perform check. Please consult the logs for more information", Check(disk, "definitions").CheckStatusText);
            var missing = Path.Combine(folder, "missing");
            var check = Check(disk, missing);
            // An absolute path that does not exist resolves, but it is reported inaccessible and
            // cannot be confirmed.
            Assert.Equal($"Resolved to {missing} but this was found to be inaccessible", check.CheckStatusText);
            Assert.False(check.CanConfirm);
        }

        [Fact]
        public void SavingWritesTheFileThatANewManagerReadsBack()
        {
            foreach (var kind in Kinds)
                AddGroup(kind, "Team " + kind);
            AddLocation(rsm.AuthenticationContexts[0]);

            vm.CloseCommand.Execute(null); // CloseWindow: ApplyAuthContextsAndLocationsToSettings, Helper.SaveSettings
            // Settings.AppDataFolder follows XDG_CONFIG_HOME, so the file lands inside this test's
            // configHome.
            Assert.True(File.Exists(Path.Combine(Settings.AppDataFolder, Settings.SettingsFileName)));
            // Proves the location made it into the manager, so the equality below covers it as
            // well.
            Assert.Contains(folder, Describe(rsm));
            Assert.Equal(Describe(rsm), Describe(ReadBack()));
        }

        [Fact]
        public void FoldersAndAValidTrackingIdAreKeptInTheFile()
        {
            vm.TrackingId = "not an id";
            // An invalid id is only explained; settings keeps its previous null.
            Assert.Equal("Invalid ID", vm.TrackingIdExplanation);
            Assert.Null(settings.TrackingId);
            var id = "InstrumentationKey=" + Guid.NewGuid() + ";IngestionEndpoint=http://127.0.0.1:9/";
            // A connection string with an InstrumentationKey GUID passes the check.
            vm.TrackingId = id;
            Assert.Equal("Valid ID", vm.TrackingIdExplanation);
            settings.DefaultDownloadDirectory = Path.Combine(configHome, "downloads"); // as SetDownloadDirectory does with the chosen folder
            settings.LogDirectory = Path.Combine(configHome, "logs");

            Helper.SaveSettings(settings); // as Loader.OnSettingsClick does once the window closes
            var read = Shared.Helper.DeserialiseSettings();
            // Tracking id and both folders survive a save and read.
            Assert.Equal((id, settings.DefaultDownloadDirectory, settings.LogDirectory), (read.TrackingId, read.DefaultDownloadDirectory, read.LogDirectory));
        }

        [Fact]
        public void TheShareableCodeCarriesGroupsAndTrackingIdIntoOtherSettings()
        {
            AddLocation(AddGroup(Kinds[0], "Shared disk"));
            // Setting a valid id also saves the settings, with the groups in them.
            vm.TrackingId = "InstrumentationKey=" + Guid.NewGuid(); // a valid id saves the altered settings, groups included
            var code = vm.ToCompressedBase64Json(new SettingsForShareableCode(settings) { TrackingId = settings.TrackingId }); // CopyCodeToClipboard, no Hops

            var other = new Settings { TrackingId = "theirs" };
            var otherRsm = new RemoteStorageManager(null, "1.0");
            // The other settings' "theirs" id is replaced by the one carried in the code.
            SettingsViewModel.ShareableCodeToSettings(code).ApplyTo(other); // IncorporateShareableCode
            // The groups and locations arrive in settings, and a new manager reads them from
            // there.
            Assert.True(otherRsm.ReadSettings(other));
            Assert.Equal(settings.TrackingId, other.TrackingId);
            // The same types, client ids, labels and location ids as the source manager.
            Assert.Equal(Describe(rsm), Describe(otherRsm));

            // Text that is not base64 gives null rather than an exception.
            Assert.Null(SettingsViewModel.ShareableCodeToSettings("not a code"));
            // Base64 whose bytes are not compressed data gives null as well.
            Assert.Null(SettingsViewModel.ShareableCodeToSettings(Convert.ToBase64String(Encoding.UTF8.GetBytes("not gzip"))));
        }
    }
}
