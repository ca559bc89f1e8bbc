/*
 * Tests the server-side authorities for permissions, settings, globe snapshots, feedback and
 * client KPI reports. Each one is driven through a fake peer that records every reply it is sent.
 * Throttling authorities read time through a delegate over the mutable now field, so a test moves
 * time forward by reassigning that field instead of sleeping. Feedback and history calls return
 * either a task or null, and their reply reaches the peer only on Pump. That is why every call is
 * followed by Pump before the last reply is inspected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Goap.Authority
{
    public class ServiceAuthorityTests
    {
        /// <summary>
        /// Fake connection that serves both peer interfaces. It is authenticated by default and
        /// keeps a fixed session id. Each Send overload appends to its own list, so service replies
        /// and settings replies can be counted and ordered separately.
        /// </summary>
        sealed class Peer : IServicePeer, ISettingsPeer
        {
            public bool Authenticated { get; set; } = true;
            public string Account { get; set; } = "alice";
            public int SessionId => 1;
            public readonly List<(ServiceReply Kind, byte[] Payload)> Sent = new List<(ServiceReply, byte[])>();
            public readonly List<(SettingsReply Kind, byte[] Payload)> Settings = new List<(SettingsReply, byte[])>();
            public void Send(ServiceReply kind, byte[] payload) => Sent.Add((kind, payload));
            public void Send(SettingsReply kind, byte[] payload) => Settings.Add((kind, payload));
            /// <summary>
            /// Decodes only the newest service reply as UTF-8 JSON. Last throws if nothing has been
            /// sent, so a missing reply fails the test at this point.
            /// </summary>
            public T Last<T>() => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Sent.Last().Payload));
        }

        /// <summary>
        /// CreateAsync records each stored submission as account, colon, subject in a static list.
        /// That list is shared by every instance and every test and is guarded by a lock on the
        /// list itself. ListOwnAsync echoes the request id and offset beside one fixed item, which
        /// lets a test confirm that the request fields made the round trip.
        /// </summary>
        sealed class Storage : IFeedbackStorage
        {
            public static readonly List<string> Stored = new List<string>();
            public Task CreateAsync(string account, FeedbackSubmission submission, DateTime receivedAt, Guid serverRunId, string settingsVersion, CancellationToken ct)
            { lock (Stored) Stored.Add(account + ":" + submission.Subject); return Task.CompletedTask; }
            public Task<FeedbackHistoryResponse> ListOwnAsync(string account, FeedbackHistoryRequest request, CancellationToken ct)
                => Task.FromResult(new FeedbackHistoryResponse { RequestId = request.RequestId, Offset = request.Offset,
                    Items = { new FeedbackHistoryItem { Id = Guid.NewGuid(), Subject = "Brücke fehlt", Status = "New" } } });
            public void Dispose() { }
        }

        /// <summary>
        /// The lambdas () =&gt; now read this field on every call, so advancing it moves the clock
        /// for every authority created in the same test.
        /// </summary>
        DateTime now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task PermissionsComeFromTheAdminListOrASnapshot()
        {
            // The local authority grants permissions only to accounts on the admin list. It also
            // exposes group text in which the admin sees an admin.groups line.
            var local = PermissionAuthority.Local(new[] { "admin" }, _ => { }, _ => { });
            Assert.True(local.Has("admin", ForeverPermissions.Teleport));
            Assert.False(local.Has("bob", ForeverPermissions.Teleport));
            Assert.Contains("admin.groups", local.Text("admin").Split('\n'));
            // An admin asking for a named group gets group_bc_required. A non-admin caller with a
            // null group gets command_unknown, and the group is checked no further.
            Assert.Equal("group_bc_required", await local.ChangeGroupAsync("admin", "bob", "ADMIN", CancellationToken.None));
            Assert.Equal("command_unknown", await local.ChangeGroupAsync("bob", "admin", null, CancellationToken.None));

            // The snapshot holds group permissions, explicit assignments and a default group. An
            // account with no assignment falls back to PLAYER, so an unknown account still has
            // cmd.fly.
            var snapshot = new PermissionSnapshot(new[] { ("PLAYER", "cmd.fly"), ("MOD", "cmd.tp") }, new[] { ("mia", "MOD") }, "PLAYER");
            var fixedTable = PermissionAuthority.Fixed(snapshot.WithAssignment("bob", "mod"), _ => { }, _ => { });
            Assert.True(fixedTable.Has("anyone", "cmd.fly"));
            // The assignment keeps the group text as given ("mod"), yet permissions still resolve
            // against "MOD". The assigned account therefore gains cmd.tp.
            Assert.Equal(("MOD", "mod"), (fixedTable.GroupOf("mia"), fixedTable.GroupOf("bob")));
            Assert.True(fixedTable.Has("bob", "cmd.tp"));
        }

        [Fact]
        public void SettingsWithoutTheirStoreAnswerUnavailable()
        {
            // With a null settings store, any upload draws exactly one Ack carrying a document
            // named defaults_result with status defaults_authority_unavailable. ObjectDistance
            // falls back to 380.
            var settings = new SettingsAuthority(null, (_, _) => true, new[] { GameDocumentPolicy.Designer() }, _ => { }, _ => { });
            var peer = new Peer();
            settings.HandleUpload(peer, SettingsSync.Encode(new[] { new SettingsDocumentData { Name = "ui", Content = "{}" } }));
            var reply = SettingsSync.Decode(Assert.Single(peer.Settings).Payload).Single();
            Assert.Equal((SettingsReply.Ack, "defaults_result"), (peer.Settings[0].Kind, reply.Name));
            Assert.Equal("defaults_authority_unavailable", JObject.Parse(reply.Content).Value<string>("status"));
            Assert.Equal(380f, settings.ObjectDistance("alice"));
        }

        [Fact]
        public void GlobeRequestsAreAnsweredAtMostEveryNineTenthsOfASecond()
        {
            // Trace of Receive: a first byte of 2 is refused, a false flag is refused, and flag
            // true with byte 1 is accepted. An immediate repeat is then refused by the throttle.
            // Only an accepted request is answered, and only on Pump.
            var globe = new GlobeAuthority(_ => { }, _ => { }, () => now);
            var peer = new Peer();
            Assert.False(globe.Receive(peer, true, new byte[] { 2 }));
            Assert.False(globe.Receive(peer, false, new byte[] { 1 }));
            Assert.True(globe.Receive(peer, true, new byte[] { 1 }));
            Assert.False(globe.Receive(peer, true, new byte[] { 0 }));
            // The terrain source returns null, so the snapshot carries the error
            // terrain_unavailable and empty terrain, but the markers are still sent.
            globe.Pump(_ => true, () => null, markers => markers.Add(new GlobeMarker { Name = "Dorf", X = 1, Settlement = true }));
            var snapshot = GlobeProtocol.Decode(Assert.Single(peer.Sent).Payload);
            Assert.Equal(("terrain_unavailable", "Dorf", 0), (snapshot.Error, snapshot.Markers.Single().Name, snapshot.Terrain.Length));

            // At 500 ms the request is still inside the throttle window. At a total of 900 ms it
            // is accepted again, so the window ends exactly at 900 ms.
            now = now.AddMilliseconds(500);
            Assert.False(globe.Receive(peer, true, new byte[] { 0 }));
            now = now.AddMilliseconds(400);
            Assert.True(globe.Receive(peer, true, new byte[] { 0 }));
            // A snapshot beyond the protocol limits is replaced by an error reply.
            globe.Pump(_ => true, () => null, markers => markers.Add(new GlobeMarker { Name = new string('x', 65) }));
            Assert.Equal("snapshot_limit", GlobeProtocol.Decode(peer.Sent.Last().Payload).Error);
        }

        static byte[] Submission(string subject) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new FeedbackSubmission
        { Id = Guid.NewGuid(), Category = "Bug", Subject = subject, SubmittedClientVersion = "0.9", Description = "Die Brücke fehlt." }));

        [Fact]
        public async Task FeedbackIsStoredAndListedWithinItsRateLimits()
        {
            // Before Start there is no storage, so Submit returns null with nothing to await, and
            // Pump replies with the error unavailable.
            var feedback = new FeedbackAuthority(_ => { }, _ => { }, () => now);
            var peer = new Peer { Account = "feedbacker" };
            Assert.Null(feedback.Submit(peer, Submission("x")));
            feedback.Pump();
            Assert.Equal("unavailable", peer.Last<FeedbackResult>().Error);

            // Start takes a storage factory, a server run id and a settings version string. The
            // storage records the stored subject under the peer's account.
            feedback.Start(() => new Storage(), Guid.NewGuid(), new string('a', 64));
            await feedback.Submit(peer, Submission("Brücke"));
            feedback.Pump();
            Assert.True(peer.Last<FeedbackResult>().Stored);
            Assert.Contains("feedbacker:Brücke", Storage.Stored);

            // Submissions from one account need 30 seconds between them. At 29 s the error is
            // rate_limit, and at 30 s the submission is accepted.
            now = now.AddSeconds(29);
            Assert.Null(feedback.Submit(peer, Submission("zweimal")));
            feedback.Pump();
            Assert.Equal("rate_limit", peer.Last<FeedbackResult>().Error);
            now = now.AddSeconds(1);
            await feedback.Submit(peer, Submission("später"));
            feedback.Pump();

            // This request arrives 0 s after an accepted one, yet it is reported as invalid rather
            // than rate_limit, because validation is checked before the rate limit.
            Assert.Null(feedback.Submit(peer, Encoding.UTF8.GetBytes("{\"Subject\":\"kein Id\"}")));
            feedback.Pump();
            Assert.Equal("invalid", peer.Last<FeedbackResult>().Error);

            var request = Encoding.UTF8.GetBytes("{\"RequestId\":7,\"Offset\":20}");
            // The history page echoes request id 7 and offset 20. An immediate repeat returns null
            // and draws a rate_limit reply.
            await feedback.History(peer, request);
            feedback.Pump();
            var page = peer.Last<FeedbackHistoryResponse>();
            Assert.Equal((7, 20, "Brücke fehlt"), (page.RequestId, page.Offset, page.Items.Single().Subject));
            Assert.Null(feedback.History(peer, request));
            feedback.Pump();
            Assert.Equal("rate_limit", peer.Last<FeedbackHistoryResponse>().Error);
            int sent = peer.Sent.Count;
            // A further throttled request draws no reply at all. Only the first refusal within the
            // window is answered.
            Assert.Null(feedback.History(peer, Encoding.UTF8.GetBytes("{\"RequestId\":8,\"Offset\":10}")));
            feedback.Pump();
            Assert.Equal(sent, peer.Sent.Count);
        }

        [Fact]
        public void ClientKpiReportsAreDecodedAndThrottledPerAccount()
        {
            // The payload mixes a valid fps value, a non-numeric frame time, an out-of-range core
            // count, a tab inside the device name, and 5000 trailing characters. Decode cuts the
            // trailing run, so the text ends after the device line.
            var payload = Encoding.UTF8.GetBytes("fps=59.5\nframeAvgMs=abc\ncores=1e9\ngpu=Tab\there\n" + new string('#', 5000));
            var text = ClientKpiReport.Decode(payload);
            Assert.EndsWith("here\n", text);
            var report = ClientKpiReport.Parse("alice", text, now);
            // Parse turns the bad frame time into 0.0 and clamps the core count to 100000. The tab
            // in the device name becomes a space.
            Assert.Equal((59.5, 0.0, 100000, "Tab here"), (report.FpsAvg, report.FrameAvgMs, report.ProcessorCount, report.GraphicsDevice));
            // A field absent from the report is serialized as a null JSON value.
            Assert.Null(report.ToJson()["frameP99Ms"]);

            // Throttling is per account and ignores case. The upper-case account is dropped at
            // 19.9 s, and the original account is accepted at 20 s. That gives three received and
            // one dropped.
            var kpi = new ClientKpiAuthority(_ => { }, _ => { }, () => now);
            Assert.NotNull(kpi.Receive("alice", payload));
            now = now.AddMilliseconds(19900);
            Assert.Null(kpi.Receive("ALICE", payload));
            now = now.AddMilliseconds(100);
            Assert.NotNull(kpi.Receive("alice", payload));
            Assert.Equal((3L, 1L), (kpi.Received, kpi.Dropped));
        }
    }
}
