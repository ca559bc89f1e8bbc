/*
 * Tests AccountLoginService against an in-memory account store and a clock that the tests move
 * forward. Hashing is replaced by a prefix, verification by comparing against that prefix, and the
 * password policy refuses anything shorter than six characters. Every attempt carries the same
 * device key. This lets the tests cover registration, refusal codes, remembered and preauthorised
 * devices, bot device bindings, and the character roster steps that share one selection token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Xunit;

namespace Program.Tests.Goap.Authority
{
    public class AccountLoginTests
    {
        static readonly byte[] KeyBytes = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// The key id is derived from the same 32 bytes whose Base64 text each attempt sends, so
        /// the id and the key always match.
        /// </summary>
        static readonly string Key = Convert.ToBase64String(KeyBytes), KeyId = IdentityKey.KeyIdOf(KeyBytes);
        static readonly CancellationToken None = CancellationToken.None;

        readonly InMemoryAccountStore store = new InMemoryAccountStore();
        readonly AccountLoginService service;
        /// <summary>
        /// A mutable field read through service.Clock. Tests move it forward to expire
        /// preauthorisations and selection tokens.
        /// </summary>
        DateTime now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        public AccountLoginTests()
        {
            // The stored hash is the password with an "h:" prefix, so tests can assert it
            // directly.
            service = new AccountLoginService(store, p => "h:" + p, (p, h) => h == "h:" + p, p => p.Length < 6 ? "password_too_short" : null);
            service.Clock = () => now;
        }

        /// <summary>
        /// An empty password means none was given. The character action and token are empty unless
        /// a roster step is being tested.
        /// </summary>
        static AccountLoginAttempt Attempt(string name, string password = "", string action = "", string token = "")
            => new AccountLoginAttempt { Name = name, Password = password, DevicePublicKey = Key, DeviceKeyId = KeyId, CharacterAction = action, SelectionToken = token };

        Task<AccountLoginOutcome> Login(AccountLoginAttempt attempt) => service.LoginAsync(attempt, None);

        [Fact]
        public async Task AnUnknownNameRegistersAndGetsAFirstCharacter()
        {
            var outcome = await Login(Attempt("alice", "secret1"));
            Assert.True(outcome.Ok && outcome.Registered);
            Assert.NotEqual("", outcome.CharacterId);
            // A newly registered account gets a character whose display name is not the account
            // name.
            Assert.NotEqual("alice", outcome.DisplayName);
            Assert.Equal("h:secret1", (await store.FindAsync("alice", None)).PasswordHash);
            Assert.Single((await store.ListCharactersAsync("alice", None)).Characters);
        }

        [Fact]
        public async Task RefusedLoginsCarryTheirReasonCodes()
        {
            await Login(Attempt("alice", "secret1"));
            Assert.Equal("wrong_password", (await Login(Attempt("alice", "wrong12"))).Reason);
            // The wrong password counts one failed login on the account.
            Assert.Equal(1, (await store.FindAsync("alice", None)).FailedLogins);
            Assert.Equal("password_required", (await Login(Attempt("alice"))).Reason);
            // The password policy refuses a short password for an unknown name before registration
            // happens.
            Assert.Equal("password_too_short", (await Login(Attempt("bob", "abc"))).Reason);
            store.RegistrationOpen = false;
            Assert.Equal("registration_closed", (await Login(Attempt("bob", "secret1"))).Reason);
            // Blocking comes last, so the earlier refusals are not affected by it. Once blocked,
            // even the correct password is refused.
            store.Block("alice");
            Assert.Equal("blocked", (await Login(Attempt("alice", "secret1"))).Reason);
        }

        [Fact]
        public async Task ADeviceLogsInWithoutPasswordOnlyWhileAuthorised()
        {
            var remember = Attempt("alice", "secret1"); remember.Remember = true;
            // Remember on a password login stores this device, so the next attempt without a
            // password succeeds.
            Assert.True((await Login(remember)).Remembered);
            Assert.True((await Login(Attempt("alice"))).Ok);

            // Lets an unregistered name log in without a password, and without creating an
            // account, for five minutes.
            service.Preauthorise("bob", KeyId, TimeSpan.FromMinutes(5));
            var preauthorised = await Login(Attempt("bob"));
            Assert.True(preauthorised.Ok);
            Assert.Null(await store.FindAsync("bob", None));
            // At exactly five minutes the preauthorisation no longer applies, so the end time is
            // exclusive.
            now = now.AddMinutes(5);
            Assert.Equal("password_required", (await Login(Attempt("bob"))).Reason);
        }

        [Fact]
        public async Task ABotDeviceBindingIsCappedAndBlocksPlainLogins()
        {
            // Refused for 11 minutes and for a key id that does not match the key bytes. Exactly
            // 10 minutes is accepted.
            Assert.False(service.PreauthoriseBotDevice("botty", KeyId, KeyBytes, TimeSpan.FromMinutes(11)));
            Assert.False(service.PreauthoriseBotDevice("botty", "other", KeyBytes, TimeSpan.FromMinutes(5)));
            Assert.True(service.PreauthoriseBotDevice("botty", KeyId, KeyBytes, TimeSpan.FromMinutes(10)));
            Assert.True(service.IsBotDevicePreauthorised("botty", KeyId, Key));
            // A plain preauthorisation does not replace a live bot binding.
            service.Preauthorise("botty", "plain", TimeSpan.FromMinutes(5));
            Assert.True(service.IsBotDevicePreauthorised("botty", KeyId, Key));

            var remember = Attempt("alice", "secret1"); remember.Remember = true;
            await Login(remember);
            // Once this remembered device is bound as a bot device, a plain passwordless login
            // from it returns unavailable.
            Assert.True(service.PreauthoriseBotDevice("alice", KeyId, KeyBytes, TimeSpan.FromMinutes(1)));
            Assert.Equal("unavailable", (await Login(Attempt("alice"))).Reason);
        }

        [Fact]
        public async Task TheRosterIsListedCreatedAndSelectedWithOneToken()
        {
            await store.CreateAsync("carol", "h:secret1", None);
            // With no characters yet, list requires a selection and returns the token used by the
            // later steps.
            var list = await Login(Attempt("carol", "secret1", "list"));
            Assert.True(list.SelectionRequired);
            Assert.Empty(list.Characters);

            // Create and select send no password, only the token from list.
            var create = Attempt("carol", "", "create", list.SelectionToken); create.DisplayName = "Erika";
            var created = await Login(create);
            Assert.Equal("", created.Reason);
            var id = Assert.Single(created.Characters).Id;

            var select = Attempt("carol", "", "select", list.SelectionToken); select.CharacterId = id;
            var chosen = await Login(select);
            Assert.Equal((true, false, "Erika"), (chosen.Ok, chosen.SelectionRequired, chosen.DisplayName));
            // A successful select spends the token, so repeating the same select is refused.
            Assert.Equal("selection_expired", (await Login(select)).Reason);
        }

        [Fact]
        public async Task CharacterActionsAreRefusedWithTheirReasons()
        {
            await store.CreateAsync("carol", "h:secret1", None);
            // Limits this account to one character.
            store.CharacterLimitOverrides["carol"] = 1;
            var token = (await Login(Attempt("carol", "secret1", "list"))).SelectionToken;
            async Task<string> Act(string action, Action<AccountLoginAttempt> set = null)
            {
                var attempt = Attempt("carol", "", action, token);
                set?.Invoke(attempt);
                return (await Login(attempt)).Reason;
            }
            // Each refused create leaves the roster empty, so only the third create, the
            // successful one, uses the single slot.
            Assert.Equal("invalid_character_name", await Act("create", a => a.DisplayName = "Carol"));
            Assert.Equal("invalid_appearance", await Act("create", a => { a.DisplayName = "Erika"; a.Appearance = new CharacterAppearance { Body = "nobody" }; }));
            Assert.Equal("", await Act("create", a => a.DisplayName = "Erika"));
            Assert.Equal("character_limit", await Act("create", a => a.DisplayName = "Frieda"));
            Assert.Equal("character_not_owned", await Act("select", a => a.CharacterId = Guid.NewGuid().ToString()));
            Assert.Equal("invalid_character_action", await Act("delete"));
            // Eleven minutes after the token was issued, even a list with it is refused.
            now = now.AddMinutes(11);
            Assert.Equal("selection_expired", await Act("list"));
        }
    }
}
