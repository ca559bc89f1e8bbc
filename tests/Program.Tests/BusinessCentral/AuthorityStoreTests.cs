/*
 * Exercises the account, login, permission, client KPI, run log, feedback, settings and world
 * settings stores against a BusinessCentralService that each test seeds with rows. Every store is
 * built from the shared Options and that service. Most checks read results back through the store
 * or through a freshly built one, so they see what was persisted rather than cached state.
 * Repeating a write with the same identity is expected to succeed without a second row. A
 * conflicting repeat throws InvalidDataException, and a write under an outdated ETag or generation
 * throws BusinessCentralApiException with 412 or 409. Options, None and WaitFor are imported by
 * InventoryStoreTests through a static using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BusinessCentral;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BusinessCentral
{
    public class AuthorityStoreTests
    {
        /// <summary>The shipped connection settings, copied next to the program with the stand-in.</summary>
        internal static readonly BusinessCentralOptions Options = BusinessCentralOptions.Load(Path.Combine(AppContext.BaseDirectory, "businesscentral.json"));
        /// <summary>
        /// Short name for CancellationToken.None, passed to every async store call here and in
        /// InventoryStoreTests.
        /// </summary>
        internal static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// A fixed 32-byte device key (bytes 1 to 32). Key is its Base64 form and KeyId is derived
        /// from it by IdentityKey.KeyIdOf, so all three always describe the same device.
        /// </summary>
        static readonly byte[] KeyBytes = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly string Key = Convert.ToBase64String(KeyBytes), KeyId = IdentityKey.KeyIdOf(KeyBytes);
        /// <summary>
        /// A second 32-byte key that differs from Key, used where a device key must not match.
        /// </summary>
        static readonly string OtherKey = Convert.ToBase64String(new byte[32]);
        /// <summary>
        /// xUnit builds a new test class instance for every test, so each test starts from its own
        /// service holding only the rows it seeds.
        /// </summary>
        readonly BusinessCentralService bc = new BusinessCentralService();
        /// <summary>
        /// Fixed UTC instant so stored timestamps and their ordering are the same on every run.
        /// </summary>
        readonly DateTime now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Polls up to 500 times with 10 ms pauses, about five seconds, for work the authorities
        /// finish in the background. It then asserts once more, so a condition still false fails
        /// the test instead of hanging.
        /// </summary>
        internal static async Task WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++) await Task.Delay(10);
            Assert.True(done());
        }

        /// <summary>
        /// Every attempt carries the same device key and key id. A login that passes only a name
        /// therefore relies on that device being remembered or bound to a bot.
        /// </summary>
        static AccountLoginAttempt Attempt(string name, string password = "", string action = "", string token = "")
            => new AccountLoginAttempt { Name = name, Password = password, DevicePublicKey = Key, DeviceKeyId = KeyId, CharacterAction = action, SelectionToken = token };

        /// <summary>
        /// Hashing prefixes "h:" to the password, and verification recomputes that prefix and
        /// compares. So "secret1" is stored as "h:secret1". The last delegate always returns null.
        /// </summary>
        static AccountLoginService Logins(BusinessCentralAccountStore store) => new AccountLoginService(store, p => "h:" + p, (p, h) => h == "h:" + p, p => null);

        [Fact]
        public async Task AccountsAndCharactersAreCreatedFoundAndSelected()
        {
            using var store = new BusinessCentralAccountStore(Options, bc);
            var logins = Logins(store);
            // A first login under an unknown name registers the account with the hashed password.
            var registered = await logins.LoginAsync(Attempt("alice", "secret1"), None);
            Assert.True(registered.Ok && registered.Registered);
            Assert.Equal("h:secret1", (await store.FindAsync("alice", None)).PasswordHash);
            // The key compares without case, so "Alice" is taken.
            Assert.False(await store.CreateAsync("Alice", "h:other", None));

            // Listing needs the password and answers with a selection token and the per-account
            // character limit. The create and select attempts below pass only that token.
            var list = await logins.LoginAsync(Attempt("alice", "secret1", "list"), None);
            Assert.Equal(5, list.CharacterLimit);
            var create = Attempt("alice", "", "create", list.SelectionToken); create.DisplayName = "Erika";
            var erika = (await logins.LoginAsync(create, None)).Characters.Single(c => c.DisplayName == "Erika");
            var select = Attempt("alice", "", "select", list.SelectionToken); select.CharacterId = erika.Id;
            var chosen = await logins.LoginAsync(select, None);
            Assert.Equal((true, erika.Id), (chosen.Ok, chosen.CharacterId));
            // Two characters means one already existed besides the newly created Erika.
            Assert.Equal(2, (await store.ListCharactersAsync("alice", None)).Characters.Length);
        }

        [Fact]
        public async Task ABotLogsInAsItsBoundCharacter()
        {
            var character = Guid.NewGuid();
            string look = JObject.FromObject(new CharacterAppearance()).ToString(Formatting.None);
            // The bot account, its bound character and its bot identity all point at the same
            // character id, and the identity holds Key as its device.
            bc.Seed("playerAccounts", new { playerName = "botty", passwordHash = "!forever-bot-v1!", isBot = true, botCharacterId = character });
            bc.Seed("playerCharacters", new { id = character, accountName = "botty", displayName = "Robo", appearanceJson = look, appearanceVersion = 1, legacyDefault = false, createdAt = now });
            bc.Seed("botIdentities", new { botName = "botty", devicePublicKey = Key, characterId = character, displayName = "Robo", appearanceJson = look, appearanceVersion = 1, legacyDefault = false });
            using var store = new BusinessCentralAccountStore(Options, bc);
            var logins = Logins(store);
            // The bot's device is authorised for five minutes before it logs in by name alone.
            Assert.True(logins.PreauthoriseBotDevice("botty", KeyId, KeyBytes, TimeSpan.FromMinutes(5)));

            var bot = await logins.LoginAsync(Attempt("botty"), None);
            Assert.Equal((true, true, character.ToString(), "Robo"), (bot.Ok, bot.IsBot, bot.CharacterId, bot.DisplayName));
            // With a device key that differs from the one on the bot identity, no bound character
            // is found, even though the callback allows it.
            Assert.Null(await store.FindBoundCharacterAsync("botty", character, OtherKey, () => true, None));
        }

        [Fact]
        public async Task ARememberedDeviceLogsInUntilItsKeyChanges()
        {
            using var store = new BusinessCentralAccountStore(Options, bc);
            var logins = Logins(store);
            var remember = Attempt("alice", "secret1"); remember.Remember = true;
            // Remember stores this attempt's device key on the account.
            Assert.True((await logins.LoginAsync(remember, None)).Remembered);
            // The name alone now succeeds because the device key matches the remembered row.
            Assert.True((await logins.LoginAsync(Attempt("alice"), None)).Ok);

            // The device row exists, so the POST is refused and the row is patched.
            await store.RememberDeviceAsync("alice", KeyId, OtherKey, None);
            Assert.Equal(OtherKey, (await store.FindAsync("alice", None)).Devices.Single().PublicKey);
            // After the stored key is replaced with OtherKey, the same device key no longer
            // matches and the login fails.
            Assert.False((await logins.LoginAsync(Attempt("alice"), None)).Ok);
        }

        [Fact]
        public async Task PermissionGroupsLoadAndChange()
        {
            bc.Seed("permissionGroups", new { code = "PLAYER", isDefault = true }, new { code = "ADMIN", isDefault = false });
            bc.Seed("groupPermissions", new { groupCode = "PLAYER", permissionCode = "cmd.fly" }, new { groupCode = "ADMIN", permissionCode = "admin.groups" }, new { groupCode = "ADMIN", permissionCode = "cmd.tp" });
            bc.Seed("playerPermissionGroups", new { playerName = "root", groupCode = "ADMIN" });
            // The authority loads groups in the background, hence the WaitFor on its Loads counter
            // before any Has check.
            using var permissions = PermissionAuthority.BusinessCentral(new BusinessCentralPermissionStore(Options, bc), Array.Empty<string>(), _ => { }, _ => { });
            await WaitFor(() => permissions.Loads > 0);
            // bob has no group row, so he gets the default group PLAYER: cmd.fly is allowed but
            // cmd.tp is not. root gets ADMIN's permissions through its assignment.
            Assert.True(permissions.Has("root", "cmd.tp") && permissions.Has("bob", "cmd.fly") && !permissions.Has("bob", "cmd.tp"));

            // The group is asked for in lower case, yet the fresh store reads it back as "ADMIN",
            // so the code is matched to the existing group code.
            Assert.Equal("group_assigned", await permissions.ChangeGroupAsync("root", "bob", "admin", None));
            Assert.Equal("ADMIN", (await new BusinessCentralPermissionStore(Options, bc).LoadAsync(None)).GroupOf("bob"));
            Assert.Equal("group_assigned", await permissions.ChangeGroupAsync("root", "bob", "PLAYER", None));
            // Passing null removes the assignment. Removing again reports group_assignment_absent
            // instead of failing.
            Assert.Equal("group_removed", await permissions.ChangeGroupAsync("root", "bob", null, None));
            Assert.Equal("group_assignment_absent", await permissions.ChangeGroupAsync("root", "bob", null, None));
            // bob has fallen back to the default group, which lacks cmd.tp.
            Assert.False((await new BusinessCentralPermissionStore(Options, bc).LoadAsync(None)).Has("bob", "cmd.tp"));
        }

        [Fact]
        public async Task ClientKpisAreStoredOnceAndListedPerPlayer()
        {
            using var kpis = new BusinessCentralClientKpiStore(Options, bc);
            // The KPI body is decoded from UTF-8 key=value lines and parsed into a report for
            // alice at the fixed time.
            var report = ClientKpiReport.Parse("alice", ClientKpiReport.Decode(Encoding.UTF8.GetBytes("fps=59.5\ngpu=Tab")), now);
            await kpis.CreateAsync(report, None);
            // The identical report is created twice, and Single below proves only one row was
            // stored. Its fps of 59.5 comes back as fpsAvg.
            await kpis.CreateAsync(report, None);
            Assert.Equal(59.5, (await kpis.ListAsync("alice", None)).Single().Value<double>("fpsAvg"));
            Assert.Empty(await kpis.ListAsync("bob", None));
        }

        [Fact]
        public async Task ARunLogIsCreatedOnceAndReplayedByItsRunId()
        {
            using var logs = new BusinessCentralRunLogStore(Options, bc);
            var snapshot = new AuthorityRunLogSnapshot
            {
                RunId = Guid.NewGuid(), StartedAtUtc = now.AddTicks(1234567), WorldSeed = -5, WipeGeneration = 2,
                WorldSchemaId = "world", WorldSchemaVersion = "1", WorldConfigurationJson = "{\"radius\":5000.5}",
                GenerationSchemaId = "gen", GenerationSchemaVersion = "1", GenerationConfigurationJson = "{}",
                SimulationSchemaId = "sim", SimulationSchemaVersion = "1", SimulationConfigurationJson = "{}", WorldClockCheckpoint = "AQID"
            };
            var first = await logs.CreateAsync(snapshot, None);
            // Creating the same snapshot again returns the existing log with the same
            // SettingsVersion.
            Assert.Equal(first.SettingsVersion, (await logs.CreateAsync(snapshot, None)).SettingsVersion);
            snapshot.WorldConfigurationJson = "{\"radius\":2}";
            // The same RunId with a different world configuration is refused rather than
            // overwriting the log.
            await Assert.ThrowsAsync<InvalidDataException>(() => logs.CreateAsync(snapshot, None));
        }

        [Fact]
        public async Task FeedbackIsSubmittedListedAndTriagedUnderItsETag()
        {
            using var feedback = new BusinessCentralFeedbackStore(Options, bc);
            var submission = new FeedbackSubmission { Id = Guid.NewGuid(), Category = "Bug", Subject = "Brücke", SubmittedClientVersion = "0.9", Description = "Die Brücke fehlt." };
            Guid run = Guid.NewGuid();
            string version = new string('a', 64);
            await feedback.CreateAsync("alice", submission, now, run, version, None);
            // Submitting the same feedback id again for the same account is accepted. The same id
            // from another account throws.
            await feedback.CreateAsync("alice", submission, now, run, version, None);
            await Assert.ThrowsAsync<InvalidDataException>(() => feedback.CreateAsync("mallory", submission, now, run, version, None));
            var later = new FeedbackSubmission { Id = Guid.NewGuid(), Category = "Idee", Subject = "Boote", SubmittedClientVersion = "0.9", Description = "Mehr Boote." };
            await feedback.CreateAsync("alice", later, now.AddHours(1), run, version, None);

            var history = await feedback.ListOwnAsync("alice", new FeedbackHistoryRequest(), None);
            // History lists the newest first, so the later "Boote" precedes "Brücke", and both are
            // still New.
            Assert.Equal(new[] { ("Boote", "New"), ("Brücke", "New") }, history.Items.Select(i => (i.Subject, i.Status)));
            Assert.Empty((await feedback.ListOwnAsync("bob", new FeedbackHistoryRequest(), None)).Items);

            // The work row and the implementation row each carry their own ETag, and triage needs
            // both.
            string workEtag = (await feedback.ListAsync("New", None)).First(i => i.Value<string>("id") == submission.Id.ToString()).Value<string>("@odata.etag");
            string implementationEtag = (await feedback.GetImplementationAsync(submission.Id, None)).Value<string>("@odata.etag");
            await feedback.MarkReviewedReadyForTestAsync(submission.Id, implementationEtag, workEtag, "1.0", null, None);
            var implementation = await feedback.GetImplementationAsync(submission.Id, None);
            Assert.Equal(("ReadyForTest", "1.0"), (implementation.Value<string>("implementationStatus"), implementation.Value<string>("plannedVersion")));
            // The implementation ETag was read before triage changed that row, so reusing it gets
            // 412 Precondition Failed.
            var stale = await Assert.ThrowsAsync<BusinessCentralApiException>(() => feedback.MarkReadyForTestAsync(submission.Id, implementationEtag, "1.1", None));
            Assert.Equal(HttpStatusCode.PreconditionFailed, stale.Status);
        }

        /// <summary>
        /// Settings peer that always counts as authenticated alice with session 1. It records every
        /// document sent back to it.
        /// </summary>
        sealed class Peer : ISettingsPeer
        {
            public string Account { get; set; } = "alice";
            public bool Authenticated => true;
            public int SessionId => 1;
            public readonly List<SettingsDocumentData> Replies = new List<SettingsDocumentData>();
            /// <summary>
            /// The reply kind is ignored. The payload is decoded and appended under a lock because
            /// replies arrive from background tasks.
            /// </summary>
            public void Send(SettingsReply kind, byte[] payload) { lock (Replies) Replies.AddRange(SettingsSync.Decode(payload)); }
            /// <summary>
            /// Matches a reply by document name and, when status is given, by that text appearing
            /// anywhere in its content.
            /// </summary>
            public bool Has(string name, string status = null)
            {
                lock (Replies) return Replies.Any(r => r.Name == name && (status == null || r.Content?.Contains(status) == true));
            }
        }

        [Fact]
        public async Task SettingsDocumentsTakeTheUserDefaultsAndLimitUploads()
        {
            using var documents = new BusinessCentralSettingsStore(Options, bc);
            string bundle = SettingsSync.Canonicalize("{\"graphics\":{\"objectDistance\":600},\"ui\":{\"scale\":1}}");
            // Stores a GAME-scoped user_defaults document holding the canonical bundle and its
            // hash. The returned record is kept for the stale replace below.
            var defaults = await documents.SaveExactAsync(null, "GAME", "", "user_defaults", bundle, SettingsSync.Hash(bundle), "ops", None);
            using var settings = new SettingsAuthority(new BusinessCentralSettingsStore(Options, bc), (_, _) => false, Array.Empty<GameDocumentPolicy>(), _ => { }, _ => { });
            var peer = new Peer();

            // A new account takes the defaults through applyUserDefaults before its manifest is sent.
            settings.SendManifest(peer);
            await WaitFor(() => peer.Has("defaults_offer"));
            Assert.Equal(new[] { "defaults_ack", "graphics", "ui" }, (await documents.ListAsync("USER", "alice", None)).Select(d => d.Name).OrderBy(n => n));
            // The object distance of 600 comes from the graphics part of the defaults bundle.
            Assert.Equal(600f, settings.ObjectDistance("alice"));

            var upload = SettingsSync.Encode(new[] { new SettingsDocumentData { Name = "graphics", Content = "{\"objectDistance\":900}" } });
            settings.HandleUpload(peer, upload);
            await WaitFor(() => peer.Has("graphics") && settings.ObjectDistance("alice") == 900f);
            var graphics = (await documents.ListAsync("USER", "alice", None)).Single(d => d.Name == "graphics");
            // Revision 2, because copying the defaults wrote revision 1 and the upload replaced
            // it.
            Assert.Equal((2, "{\"objectDistance\":900}"), (graphics.Revision, graphics.Content));
            // One upload was already sent, so this loop brings the total to exactly
            // MaxUploadsPerMinute, and none of them is refused yet.
            for (int i = 1; i < SettingsAuthority.MaxUploadsPerMinute; i++) settings.HandleUpload(peer, upload);
            Assert.False(peer.Has("defaults_result", "settings_rate_limited_retry"));
            // One upload past the limit gets a defaults_result reply carrying
            // settings_rate_limited_retry.
            settings.HandleUpload(peer, upload);
            Assert.True(peer.Has("defaults_result", "settings_rate_limited_retry"));

            // The defaults document changed since it was read, so its ETag no longer matches.
            await documents.ReplaceAsync(defaults, bundle, SettingsSync.Hash(bundle), "ops", None);
            var stale = await Assert.ThrowsAsync<BusinessCentralApiException>(() => documents.ApplyUserDefaultsAsync(defaults, "bob", new JObject(), None));
            Assert.Equal(HttpStatusCode.PreconditionFailed, stale.Status);
        }

        [Fact]
        public async Task WorldSettingsAreWipedAndTheirClockCheckpointed()
        {
            using var world = new BusinessCentralWorldSettingsStore(Options, bc);
            // The first call stores the record and reports Created. The second returns the stored
            // settings and ignores its empty record.
            Assert.True((await world.LoadOrCreateAsync(new WorldSettingsRecord { WorldSeed = 7, Radius = 5000 }, None)).Created);
            Assert.False((await world.LoadOrCreateAsync(new WorldSettingsRecord(), None)).Created);
            // Seeds legacy clock rows for two seeds. Only seed 7's row should be affected by the
            // wipe.
            bc.Seed("agentWorldStates", new { worldSeed = 7, savedHours = 12.5m }, new { worldSeed = 8, savedHours = 1m });
            Assert.Equal(12.5, await world.ReadLegacyClockHoursAsync(7, None));

            await world.CheckpointClockAsync("AQID", 12.5, 0, None);
            Assert.Equal("AQID", (await world.ReadAsync(None)).ClockState);
            var wiped = await world.WipeAsync(None);
            // The wipe raises the generation to 1, counts the one removed legacy row, keeps the
            // old radius of 5000 and clears the clock state.
            Assert.Equal((1, 1, 5000.0, ""), (wiped.WipeGeneration, wiped.LastWipeRecords, wiped.PreviousRadius, wiped.ClockState));
            Assert.Null(await world.ReadLegacyClockHoursAsync(7, None));
            Assert.Equal(1.0, await world.ReadLegacyClockHoursAsync(8, None));
            // After the wipe, the same checkpoint call that succeeded before it is refused with
            // 409 Conflict.
            var stale = await Assert.ThrowsAsync<BusinessCentralApiException>(() => world.CheckpointClockAsync("AQID", 13, 0, None));
            Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        }
    }
}
