// Telemetry: the forwarders set up as Loader.LoadTelemetryForwarders sets them up (connection string, user login,
// plug-in version), sending to the ingestion endpoint's replacement (stubs/TelemetryServer), which the fixture starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Tracking;
using Grasshopper.Kernel.Parameters;
using TelemetryIngestion;
using Xunit;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// One TelemetryServer per test class, started on construction and disposed after the class's
    /// tests.
    /// </summary>
    public class TelemetryServerFixture : IDisposable
    {
        public TelemetryServer Server { get; } = new TelemetryServer();
        public TelemetryServerFixture() => Server.Start();
        public void Dispose() => Server.Dispose();
    }

    public class TelemetryTests : IClassFixture<TelemetryServerFixture>
    {
        readonly TelemetryServer server;
        public TelemetryTests(TelemetryServerFixture fixture) => server = fixture.Server;

        /// <summary>
        /// Every event in these tests uses the same repository URL and differs only in slug and
        /// version.
        /// </summary>
        static LogDataBasic Data(string slug, int version) => new LogDataBasic("https://github.com/alice/lib", slug, version);
        /// <summary>
        /// A single nested entry, which appears as NestedSlug1/NestedVersion1 or NestedSlug1Hash in
        /// the events.
        /// </summary>
        static readonly List<LogDataBasic> Nested = new() { Data("bolt", 1) };

        ITracker SetUp(ITracker tracker)
        {
            // The connection string is set by field name and points the tracker at the test
            // server.
            tracker.SetFieldValue("ConnectionString", server.ConnectionString);
            tracker.SaveUserLogin(Environment.UserName);
            tracker.SavePluginVersion(DefinitionLibraryInfo.PluginVersion);
            // The same tracker is returned so it can be set up inline.
            return tracker;
        }

        // The events the tracking sends, once `count` of them have arrived.
        List<TelemetryEvent> Arrived(int count, Action track)
        {
            // Events already on the server from earlier tests are counted first, so only the new
            // ones are returned.
            int before = server.Events.Count;
            track();
            // Waits up to 20 seconds until before + count events exist; extra events that arrive
            // by then are returned too.
            Assert.True(server.WaitForEvents(before + count, 20000));
            return server.Events.Skip(before).ToList();
        }

        [Fact]
        public void TheCustomForwarderFoundByInterfaceLoaderSendsAPublishEvent() => Ui.Run(async () =>
        {
            // The first forwarder whose full type name contains "azure", compared
            // case-insensitively.
            var tracker = SetUp(InterfaceLoader.LoadImplementations<ITracker>("..\\Forwarders", null).ToList().FirstOrDefault(f => f.GetType().FullName.ToLower().Contains("azure")));

            var publish = Arrived(1, () => tracker.TrackPublish(Data("beam", 3), Data("bridge", 2), Nested)).Single().Properties;

            // Expected values pair with the property keys position by position.
            Assert.Equal(new[] { "beam", "3", "bridge", "2", "bolt", "1", DefinitionLibraryInfo.PluginVersion },
                new[] { "Slug", "Version", "HostSlug", "HostVersion", "NestedSlug1", "NestedVersion1", "PluginVersion" }.Select(k => publish[k]));

            // OnPublishClick: the forwarder set up from the tracking id, a cluster published through the canvas' hierarchy,
            // and the window's Published event for its row.
            using var library = new Library();
            var loader = new Loader();
            // Tracking consent is off, and the Published event below still reaches the server
            // whose connection string is the tracking id.
            Ui.Set(loader, "Settings", new Settings { TrackingConsent = false, TrackingId = server.ConnectionString });
            Ui.Call(loader, "LoadTelemetryForwarders");
            var cluster = Ui.Cluster("Tool", new Param_ScriptVariable());
            await (Task)Ui.Call(loader, "LPlaceTopDocNodeInHierarchy", Ui.Document(cluster), null);
            var context = new CanvasContext(Ui.Get<Hierarchy.Hierarchy>(loader, "hostDh"), library.Rsm, library.Folder, null);
            Assert.True(await context.CreatePublishCandidates());
            // Publishes the candidate that belongs to this cluster.
            Assert.True(await context.Publish(context.PublishCandidates.IndexOf(Library.Of(context, cluster))));

            var published = Arrived(1, () => Ui.Call(loader, "OnPublished", null, new PublishSetEventArgs(0, new[] { cluster.InstanceGuid }, new string[0]))).Single();
            // The cluster named "Tool" is published as slug "tool" at version 1.
            Assert.Equal(("Publish", "tool", "1"), (published.Name, published.Properties["Slug"], published.Properties["Version"]));
        });

        [Fact]
        public void TheBasicTrackerDropsSolveEventsAndHashesEachSlugOnce()
        {
            // The tracker is created by reflection from its full type name in the plug-in
            // assembly.
            var basic = SetUp((ITracker)Activator.CreateInstance(typeof(Loader).Assembly.GetType("DefinitionLibrary.Tracking.UnlicensedBasicTracker")));
            // The expected hashes use string.GetHashCode in hexadecimal, computed in this same
            // process.
            static string Hash(string slug) => slug.GetHashCode().ToString("x2");

            // Three calls but only two events are awaited: the solve event is not sent.
            var events = Arrived(2, () =>
            {
                basic.TrackSolveDocument(Data("truss", 4), Nested);
                basic.TrackPublish(Data("beam", 3), Data("bridge", 2), Nested);
                basic.TrackUpdateObject(Data("beam", 3), Data("bridge", 2));
            });
            // A further second with no new event shows that nothing else was sent.
            Assert.False(server.WaitForEvents(server.Events.Count + 1, 1000));

            var publish = events.Single(e => e.Name == "Publish").Properties;
            var update = events.Single(e => e.Name == "UpdateObject").Properties;
            Assert.Equal(new[] { Hash("beam"), Hash("bridge"), Hash("bolt") }, new[] { publish["SlugHash"], publish["HostSlugHash"], publish["NestedSlug1Hash"] });
            // The update event's host key is spelled "hostSlugHash", unlike the publish event's
            // "HostSlugHash".
            Assert.Equal(new[] { Hash("beam"), Hash("bridge") }, new[] { update["SlugHash"], update["hostSlugHash"] });
            // No property value holds a plain slug, only its hash.
            Assert.DoesNotContain(events.SelectMany(e => e.Properties.Values), v => new[] { "beam", "bridge", "bolt" }.Contains(v));
        }
    }
}
