/*
 * Integration tests that drive FennedorClient and FennedorSessionManager over HTTP against a
 * FennedorServer started once for the whole test class. Every test makes random addresses with
 * NewAddress, so tests can share the one server and its seeded organization without colliding.
 * NewUser runs the same register, create and sign-in steps that F5 checks one by one. Failures are
 * checked through the HTTP status code carried by the thrown WebServiceException. Some tests reach
 * into the server's own services, such as the store and the cache, to check or change what the
 * client cannot see.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fennedor.Client;
using Fennedor.Common;
using FennedorServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Bcpg;
using ServiceStack;
using ServiceStack.Caching;
using Solterix.Client.Base;
using Solterix.Pgp;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The stand-in Fennedor server (stubs/FennedorServer) started from its seed.json on a free
    /// loopback port; Url is its address, Org the seeded organization (API key, its user, master
    /// key password, trusted domain example.org).
    /// </summary>
    public sealed class FennedorServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server bind any free loopback port, so Url is read from App.Urls only
        /// after start-up, when it carries the real port.
        /// </summary>
        public FennedorServerFixture()
        {
            // The start is awaited by blocking because a constructor cannot be async, and every
            // test needs a running server.
            App = FennedorServer.Program.StartAsync(new[] { "--urls", "http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json") })
                .GetAwaiter().GetResult();
            Url = App.Urls.First();
            // The store is resolved from the running app's services, so tests can read server-side
            // organization state directly.
            Store = App.Services.GetRequiredService<FennedorStore>();
        }

        public WebApplication App { get; }
        public string Url { get; }
        public FennedorStore Store { get; }
        /// <summary>
        /// Org is the first organization from the seed file, while OrgState looks up that
        /// organization's live state by Id on each access.
        /// </summary>
        public FennedorStore.OrganizationSeed Org => Store.SeedData.Organizations[0];
        public FennedorStore.Org OrgState => Store.GetOrganization(Org.Id);

        /// <summary>
        /// xunit calls this once after all tests of the class have run; it waits for the host to
        /// stop and then disposes it.
        /// </summary>
        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same server instance, so the data each test
    /// creates stays on the server for later tests.
    /// </summary>
    public class FennedorClientTests : IClassFixture<FennedorServerFixture>
    {
        private readonly FennedorServerFixture _server;

        public FennedorClientTests(FennedorServerFixture server) { _server = server; }

        private static string NewAddress(string domain) => $"u{Guid.NewGuid():N}".Substring(0, 12) + "@" + domain;

        /// <summary>Registers the address with the verifier the server issues and signs in.</summary>
        private FennedorClient NewUser(string address, string password)
        {
            // The registering client never signs in: it only takes the verifier the server issues
            // and uses it to create the account.
            var registration = new FennedorClient(_server.Url);
            var verifier = registration.RegisterAccount(address).RegistrationToken;
            registration.CreateAccount(address, password, verifier);
            // Sign-in happens on a fresh client, so the returned client holds only the session
            // from Authenticate.
            var client = new FennedorClient(_server.Url);
            client.Authenticate(address, password);
            return client;
        }

        /// <summary>
        /// A new client on each call, signed in as the seeded organization's API-key user with its
        /// API key instead of a password.
        /// </summary>
        private FennedorClient ApiKeyClient() => new(_server.Org.ApiKeyUser, _server.Org.ApiKey, AuthSecretType.ApiKey, _server.Url);

        /// <summary>
        /// Assert.Throws fails unless the action throws exactly WebServiceException, not a
        /// subclass, and returns its HTTP status (for example 404).
        /// </summary>
        private static int Status(Action action) => Assert.Throws<WebServiceException>(action).StatusCode;

        [Fact]
        public void F5_RegisterValidateCreateSignInStatusReAuthLogout()
        {
            // other.test is not a trusted domain, so the account gets no organization; the null
            // master key and null OrganizationId below confirm this.
            var address = NewAddress("other.test");
            var client = new FennedorClient(_server.Url);
            var verifier = client.RegisterAccount(address).RegistrationToken;
            var validated = client.ValidateRegistrationVerifier(verifier);
            Assert.Equal(address, validated.Address);
            Assert.Null(validated.OrgPublicMasterKey);
            Assert.Equal(400, Status(() => client.ValidateRegistrationVerifier("not-issued")));
            // A verifier only works for the address it was issued to, so using it with another
            // address gives 400.
            Assert.Equal(400, Status(() => client.CreateAccount(NewAddress("other.test"), "pw", verifier)));
            // The keys returned here are kept to compare their fingerprint after the server
            // forgets the session.
            var keys = client.CreateAccount(address, "pw-5", verifier);
            // Registering the same address again in upper case gives 409, so addresses are
            // compared without regard to case.
            Assert.Equal(409, Status(() => client.RegisterAccount(address.ToUpperInvariant())));

            var wrong = new FennedorClient(_server.Url);
            // A failed sign-in leaves the client unauthenticated rather than half signed in.
            Assert.Equal(401, Status(() => wrong.Authenticate(address, "wrong")));
            Assert.False(wrong.IsAuthenticated);

            var user = new FennedorClient(_server.Url);
            // Sign-in with the upper-case address works, and the status reports the address in the
            // lower case it was registered with.
            user.Authenticate(address.ToUpperInvariant(), "pw-5");
            var status = user.GetSessionStatus();
            Assert.True(status.Authenticated);
            Assert.Equal(address, status.Address);
            Assert.Null(status.OrganizationId);

            // The server forgets every session: the next call gets 401 and the client signs in again.
            _server.App.Services.GetRequiredService<ICacheClient>().FlushAll();
            // This call succeeds and returns the same fingerprint, so the client signed in again
            // on its own with its saved credentials.
            Assert.Equal(keys.Fingerprint, user.GetKeysRaw().Fingerprint);
            Assert.True(user.IsAuthenticated);

            user.Logout();
            Assert.False(user.IsAuthenticated);
            // After logout, GetSessionStatus still answers and reports false instead of throwing.
            Assert.False(user.GetSessionStatus().Authenticated);
        }

        [Fact]
        public void F6_KeysUnderMasterKeyAndBack_KeyProvider_PublicKeys_Recipients()
        {
            // A member (trusted domain): GetKeys moves its key under the master key and saves it.
            var bobAddress = NewAddress("example.org");
            // Validating a verifier for an address in the trusted domain returns the
            // organization's public master key, unlike the other.test case in F5.
            var registration = new FennedorClient(_server.Url);
            var verifier = registration.RegisterAccount(bobAddress).RegistrationToken;
            Assert.NotNull(registration.ValidateRegistrationVerifier(verifier).OrgPublicMasterKey);
            registration.CreateAccount(bobAddress, "pw-bob", verifier);
            var bob = new FennedorClient(_server.Url);
            bob.Authenticate(bobAddress, "pw-bob");
            Assert.Equal(_server.Org.Id, bob.GetSessionStatus().OrganizationId);
            bob.GetKeys();

            // GetKeysRaw reads back the keys as the server stored them after GetKeys.
            var saved = bob.GetKeysRaw();
            var master = _server.OrgState.MasterKeys;
            Assert.Equal(master.Fingerprint, saved.PasswordKey.MasterKeyFingerprint);
            var passwordKey = FennedorKeyManagement.GetPasswordKey(bobAddress, "pw-bob");
            // The stored password key decrypts with the master secret key and master key password
            // to the value derived from Bob's address and password.
            Assert.Equal(passwordKey, FennedorEncryptionHelper.DecryptString(saved.PasswordKey.EncryptedPasswordKey,
                PgpUtils.LoadSecretKeyFromString(master.PgpSecretKey), _server.Org.MasterKeyPassword));
            // The secret key is now locked with the password key instead of Bob's account
            // password.
            Assert.True(Opens(saved, passwordKey));

            // A non-member whose key is under a password key: GetKeys moves it back and saves it.
            var carolAddress = NewAddress("other.test");
            var carol = NewUser(carolAddress, "pw-carol");
            var carolKeys = carol.GetKeysRaw();
            var carolPasswordKey = FennedorKeyManagement.GetPasswordKey(carolAddress, "pw-carol");
            // Carol's keys are rebuilt to look like a member's: the secret key is re-locked under
            // her password key, and a PasswordKey record names the master key.
            carolKeys.PgpSecretKey = PgpUtils.SaveSecretKeyToString(PgpKeyUtils.CopySecretKeyRingWithNewPassword(
                PgpUtils.LoadSecretKeyFromString(carolKeys.PgpSecretKey), "pw-carol", carolPasswordKey, SymmetricKeyAlgorithmTag.Aes256));
            carolKeys.PasswordKey = new PasswordKey { EncryptedPasswordKey = "x", MasterKeyFingerprint = master.Fingerprint };
            carol.UpdateUserKey(carolKeys);
            // Carol is not a member, so GetKeys undoes this: the record is dropped and the key
            // opens with her account password again.
            carol.GetKeys();
            var restored = carol.GetKeysRaw();
            Assert.Null(restored.PasswordKey);
            Assert.True(Opens(restored, "pw-carol"));

            // The client as key provider: a mail from Carol to Bob decrypts with Bob's client, signature valid.
            var recipient = carol.GetFennedorRecipient(bobAddress);
            Assert.NotNull(recipient.PublicKey);
            var secureMail = new MemoryStream();
            FennedorEncoder.EncryptStream(new MemoryStream(Encoding.UTF8.GetBytes("Subject: hi\r\n\r\nhello\r\n")), secureMail,
                carol.GetFennedorAccount(), new IFennedorRecipient[] { recipient });
            var plain = new MemoryStream();
            // Bob's client is passed as the key provider, so the decoder gets Bob's private key
            // and the key to check Carol's signature through it.
            Assert.True(FennedorDecoder.DecryptStream(new MemoryStream(secureMail.ToArray()), plain, bob).SignatureValid);
            Assert.Contains("hello", Encoding.UTF8.GetString(plain.ToArray()));

            Assert.Equal(saved.PgpPublicKey, carol.GetPublicKeyByAddress(bobAddress));
            // KeyIds.Last() is the subkey id, so a lookup by subkey id returns the whole public
            // key, the same as a lookup by address.
            Assert.Equal(saved.PgpPublicKey, carol.GetPublicKeyById(saved.KeyIds.Last()));
            Assert.NotNull(bob.GetPublicKey(saved.KeyIds[0]).Result);
            // An unknown key id or address gives null rather than an error.
            Assert.Null(bob.GetPublicKey("0123456789ABCDEF").Result);
            Assert.Null(bob.GetFennedorRecipient("nobody@nowhere.test").PublicKey);
        }

        /// <summary>
        /// The signing key is unlocked with the password. A wrong password makes BouncyCastle throw
        /// PgpException (see F1), so a failure shows up as a test error, not as false.
        /// </summary>
        private static bool Opens(Keys keys, string password) =>
            PgpUtils.GetSigningKey(PgpUtils.LoadSecretKeyFromString(keys.PgpSecretKey)).ExtractPrivateKeyUtf8(password.ToCharArray()) != null;

        [Fact]
        public void F7_SendMail_InboxOutbox_GetAndDelete()
        {
            var aliceAddress = NewAddress("other.test");
            var daveAddress = NewAddress("other.test");
            var alice = NewUser(aliceAddress, "pw-alice");
            var dave = NewUser(daveAddress, "pw-dave");
            var data = Encoding.UTF8.GetBytes("secure mail bytes");
            // The upper-case recipient still reaches Dave, and the unknown address does not make
            // the send fail.
            alice.SendMail(new[] { daveAddress.ToUpperInvariant(), "nobody@nowhere.test" }, "Greetings", new MemoryStream(data));

            var inbox = dave.GetInbox();
            var item = Assert.Single(inbox.Rows);
            Assert.Equal(("Greetings", aliceAddress, daveAddress), (item.Subject, item.Sender, item.Recipients[0]));
            // A filter that matches nothing returns no rows.
            Assert.Empty(dave.GetInbox(filter: "other subject").Rows);
            Assert.Equal("Greetings", Assert.Single(alice.GetOutbox().Rows).Subject);
            Assert.Empty(alice.GetInbox().Rows);
            // GetMail returns exactly the bytes that were sent.
            Assert.Equal(data, dave.GetMail(item.Id));
            // The sender cannot fetch the mail by its inbox id; the server answers 404.
            Assert.Equal(404, Status(() => alice.GetMail(item.Id)));

            // Deleting removes the mail only from Dave's side; Alice's outbox still holds it.
            dave.DeleteMail(item.Id);
            Assert.Empty(dave.GetInbox().Rows);
            Assert.Equal(404, Status(() => dave.GetMail(item.Id)));
            Assert.Single(alice.GetOutbox().Rows);
        }

        [Fact]
        public void F8_OrganizationWithApiKey()
        {
            var org = _server.Org;
            // Every call in this test until the member signs in goes through the organization's
            // API key.
            var admin = ApiKeyClient();
            Assert.Equal(org.Name, admin.GetOrganization(org.Id).Name);
            var masterKeys = admin.GetCurrentMasterKey(org.Id);
            // The master secret key opens with the seeded master key password.
            Assert.True(Opens(masterKeys, org.MasterKeyPassword));
            var masterPublic = admin.GetCurrentMasterPublicKey(org.Id);
            Assert.Equal(masterKeys.Fingerprint, masterPublic.Fingerprint);

            var memberAddress = NewAddress("example.org");
            // The account is created by the admin, with the password key encrypted to the master
            // public encryption key; the checks below confirm the link through the master
            // fingerprint.
            var created = admin.CreateOrganizationAccount(memberAddress, "pw-member", org.Id,
                PgpUtils.GetEncryptionKey(PgpUtils.LoadPublicKeyFromString(masterPublic.Key)));
            Assert.Contains(admin.GetOrganizationMembers(org.Id).Rows, m => m.Name == memberAddress);
            var userKeys = admin.GetOrganizationUserKeys(org.Id).Single(k => k.UserId == memberAddress);
            Assert.Equal((created.Fingerprint, masterPublic.Fingerprint), (userKeys.Fingerprint, userKeys.PasswordKey.MasterKeyFingerprint));
            // The seed has exactly one trusted domain.
            Assert.Equal("example.org", Assert.Single(admin.GetTrustedDomainsOfOrganization(org.Id)).Domain);

            // The new member signs in; it may read the organization but not its master keys.
            var member = new FennedorClient(_server.Url);
            member.Authenticate(memberAddress, "pw-member");
            Assert.Equal(created.Fingerprint, member.GetKeys().Fingerprint);
            Assert.Equal(org.Name, member.GetOrganization(org.Id).Name);
            // Members may read the organization but get 403 for the master key; non-members get
            // 403 for the organization, and a wrong API key gives 401.
            Assert.Equal(403, Status(() => member.GetCurrentMasterKey(org.Id)));
            Assert.Equal(403, Status(() => NewUser(NewAddress("other.test"), "pw").GetOrganization(org.Id)));
            Assert.Equal(401, Status(() => new FennedorClient(org.ApiKeyUser, "wrong-key", AuthSecretType.ApiKey, _server.Url).GetOrganization(org.Id)));
        }

        [Fact]
        public async Task F9_SessionManager()
        {
            var manager = new FennedorSessionManager { ApiUrl = _server.Url };
            var address = NewAddress("other.test");
            // The account is created here; the client NewUser returns is not used, because the
            // manager makes its own session.
            NewUser(address, "pw-9");
            var session = manager.CreateSession(address.ToUpperInvariant());
            // A session created with the upper-case address is found with the lower-case one, so
            // session lookup ignores case.
            Assert.Same(session, manager.GetSession(address));
            Assert.True(manager.HasSession(address));
            // A second session for the same address throws exactly Exception.
            Assert.Throws<Exception>(() => manager.CreateSession(address));

            // The API-key session has no keys; the search goes on to the user's session.
            manager.CreateSession(_server.Org.ApiKeyUser, _server.Org.ApiKey, AuthSecretType.ApiKey);
            // The user's session is signed in before the manager is asked for keys.
            session.Authenticate(address.ToUpperInvariant(), "pw-9");
            var keyId = session.GetKeysRaw().KeyIds.Last();
            Assert.NotNull(await manager.GetPrivateKey(keyId));
            Assert.NotNull(await manager.GetPublicKey(keyId));
            // An id that no session knows gives null.
            Assert.Null(await manager.GetPrivateKey("0123456789ABCDEF"));

            // RemoveSession reports true for an existing session, which can then no longer be
            // found.
            Assert.True(manager.RemoveSession(address));
            Assert.Null(manager.GetSession(address));
        }
    }
}
