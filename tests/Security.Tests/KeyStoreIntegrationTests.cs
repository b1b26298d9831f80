using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Client;
using Fennedor.Common;
using FennedorServer;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.ClientFactory;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.KeyStore;
using GalbeRia.ServiceInterface.Organizations;
using GalbeRia.ServiceInterface.Scheduler;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.NetCore.Modules;
using Solterix.Pgp;
using Xunit;
using Organization = GalbeRia.ServiceInterface.Organizations.Organization;
using IKeyProvider = GalbeRia.ServiceInterface.KeyStore.IKeyProvider;

namespace Security.Tests;

/// <summary>
/// The stand-in Fennedor server started on a free loopback port with a seed of one organization,
/// and the GalbeRia service layer registered by the program's own modules, on a temporary workspace/SQLite.
/// The organization is set up with its API key and its master key (GetCurrentMasterKey, stored
/// with PrivateKeyUtility under the local secret); its trusted domains are synchronized.
/// </summary>
public class GalbeRiaFixture : IDisposable
{
    /// <summary>
    /// The local secret; the tests show that stored user and master private keys open with it.
    /// </summary>
    public const string EncryptionKey = "local-secret";
    public const string OrgRefId = "org-gr", OrgName = "GalbeRia Test", ApiKey = "ak_test_galberia", ApiKeyUser = "gateway@gr.example";
    public const string MasterKeyPassword = "master-password", Domain = "gr.example", OtherDomain = "other.gr.example";

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "gr-" + Guid.NewGuid().ToString("N"));
    public WebApplication Server { get; }
    public FennedorStore Store { get; }
    public string Endpoint { get; }
    public ServiceProvider Services { get; }
    public Organization Organization { get; }

    public GalbeRiaFixture()
    {
        Directory.CreateDirectory(Dir);
        var seed = Path.Combine(Dir, "seed.json");
        // The $$ raw string takes {{name}} as interpolation, so the single braces of the JSON stay
        // literal.
        File.WriteAllText(seed, $$"""
            { "Organizations": [ { "Id": "{{OrgRefId}}", "Name": "{{OrgName}}", "ApiKey": "{{ApiKey}}", "ApiKeyUser": "{{ApiKeyUser}}",
              "MasterKeyPassword": "{{MasterKeyPassword}}", "TrustedDomains": [ "{{Domain}}", "{{OtherDomain}}" ] } ] }
            """);
        // Port 0 lets the server choose its port; the bound address is read back from Server.Urls
        // below.
        Server = FennedorServer.Program.StartAsync(new[] { "--urls", "http://127.0.0.1:0", seed }).GetAwaiter().GetResult();
        Store = Server.Services.GetRequiredService<FennedorStore>();
        Endpoint = Server.Urls.First();

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["App:WorkspacePath"] = Path.Combine(Dir, "data"),
            ["App:EncryptionKey"] = EncryptionKey,
            ["App:FennedorApiEndpoint"] = Endpoint,
            ["App:Scheduler:Interval"] = "3600",
        }).Build();
        var context = new WebHostBuilderContext { Configuration = config };
        var services = new ServiceCollection();
        // The program's modules register the database, auth repository and app services; the
        // configuration is added as a singleton before the provider is built.
        new Database().ConfigureServices(context, services);
        new AuthRepository().Configure(services);
        new AppServices().Configure(context, services);
        services.AddSingleton<IConfiguration>(config);
        Services = services.BuildServiceProvider();

        var organizations = Get<IOrganizationManager>();
        var organization = new Organization { RefId = OrgRefId, Name = OrgName };
        organizations.AddOrganization(organization);
        organizations.SetApiKey(organization.Id, ApiKey, ApiKeyUser);
        // Obtained only after the API key is stored on the organization; it returns the
        // organization's current master key as kept on the service.
        var masterKeys = Get<IFennedorClientFactory>().GetFennedorClientForOrganization(organization.Id).GetCurrentMasterKey(OrgRefId);
        // The secret key arrives under the service's master-key password and is re-encrypted;
        // MasterKey_StoredUnderLocalSecret shows the stored copy then opens with the local secret
        // and no longer with that password.
        Organization = organizations.SetMasterKey(organization.Id, masterKeys.Fingerprint,
            Get<IPrivateKeyReEncrypt>().ReEncryptKey(masterKeys.PgpSecretKey, MasterKeyPassword));
        // Both seeded trusted domains are stored locally before any test runs; Wait blocks the
        // constructor until that is done.
        Get<IDomainSynchronizer>().SynchronizeDomains(Organization).Wait();
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// A client for the fixture's organization, built by the program's own factory.
    /// </summary>
    public FennedorClient OrganizationClient() => Get<IFennedorClientFactory>().GetFennedorClientForOrganization(Organization.Id);

    /// <summary>The encryption key of the organization's current master key on the service.</summary>
    public PgpPublicKey MasterPublicKey() =>
        PgpUtils.GetEncryptionKey(PgpUtils.LoadPublicKeyFromString(OrganizationClient().GetCurrentMasterPublicKey(OrgRefId).Key));

    /// <summary>A member created on the service only (not imported).</summary>
    public Keys CreateMember(string username, string password = "member-password") =>
        OrganizationClient().CreateOrganizationAccount(username, password, OrgRefId, MasterPublicKey());

    /// <summary>A member created on the service and imported (AccountGenerator).</summary>
    public Account CreateAccount(string username) => Get<IAccountGenerator>().CreateFennedorAccount(username);

    /// <summary>Imports every member of the organization (AccountSynchronizer) and waits.</summary>
    public void SyncAccounts() => Get<IAccountSynchronizer>().SynchronizeAccounts(Organization).Wait();

    public void Dispose()
    {
        Services.Dispose();
        Server.StopAsync().GetAwaiter().GetResult();
        // Pooled SQLite connections can keep the database file open; clearing the pools lets the
        // directory be deleted.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class KeyStoreIntegrationTests : IClassFixture<GalbeRiaFixture>
{
    private readonly GalbeRiaFixture _f;

    public KeyStoreIntegrationTests(GalbeRiaFixture fixture) => _f = fixture;

    /// <summary>
    /// Each secret key in the stored ring must open with the local secret; a wrong passphrase
    /// throws PgpException, which fails the test.
    /// </summary>
    private static PgpSecretKeyRing OpensWithLocalSecret(Account account)
    {
        var ring = PgpUtils.LoadSecretKeyFromString(account.UserKey);
        foreach (var key in ring.GetSecretKeys().Cast<PgpSecretKey>())
            Assert.NotNull(key.ExtractPrivateKeyUtf8(GalbeRiaFixture.EncryptionKey.ToCharArray()));
        return ring;
    }

    /// <summary>
    /// Sorted local domain names, so comparisons do not depend on storage order.
    /// </summary>
    private List<string> Domains() => _f.Get<IDomainManager>().GetDomainsByOrganizationId(_f.Organization.Id).Select(x => x.DomainName).OrderBy(x => x).ToList();

    [Fact]
    public void MasterKey_StoredUnderLocalSecret()
    {
        var masterKey = PgpUtils.LoadSecretKeyFromString(_f.Organization.MasterKey);
        // The stored master key opens with the local secret but throws with the service's
        // master-key password.
        Assert.NotNull(PgpUtils.GetEncryptionKey(masterKey).ExtractPrivateKeyUtf8(GalbeRiaFixture.EncryptionKey.ToCharArray()));
        Assert.Throws<PgpException>(() => PgpUtils.GetEncryptionKey(masterKey).ExtractPrivateKeyUtf8(GalbeRiaFixture.MasterKeyPassword.ToCharArray()));
        // The stored fingerprint matches the master key the service currently publishes.
        Assert.Equal(_f.Organization.MasterKeyFingerprint, PgpUtils.FingerprintToString(_f.MasterPublicKey().GetFingerprint()));
    }

    [Fact]
    public void AccountGenerator_CreatesUserOnServiceAndImportsIt()
    {
        // The mixed-case "Gen@" comes back as "gen@", so usernames are stored in lower case.
        var account = _f.CreateAccount("Gen@" + GalbeRiaFixture.Domain);

        Assert.Equal(AccountStatus.OK, account.Status);
        Assert.Equal("gen@" + GalbeRiaFixture.Domain, account.Username);
        Assert.Equal(_f.Organization.Id, account.OrganizationId);
        var ring = OpensWithLocalSecret(account);
        // The key the service publishes for the address has the same key id as the imported ring.
        var onService = PgpUtils.LoadPublicKeyFromString(_f.OrganizationClient().GetPublicKeyByAddress(account.Username));
        Assert.Equal(onService.GetPublicKey().KeyId, ring.GetPublicKey().KeyId);

        // An address outside the organization's trusted domains is refused with an exception.
        Assert.ThrowsAny<Exception>(() => _f.CreateAccount("gen@nowhere.example"));
    }

    [Fact]
    public void AccountSynchronizer_ImportsMembersAndMarksVanishedDeleted()
    {
        // Created on the service only; "gone" is the reverse, known only locally.
        var keys = _f.CreateMember("sync@" + GalbeRiaFixture.Domain);
        var accounts = _f.Get<IAccountManager>();
        var gone = new Account { OrganizationId = _f.Organization.Id, Username = "gone@" + GalbeRiaFixture.Domain, Status = AccountStatus.OK };
        accounts.AddAccount(gone);

        _f.SyncAccounts();

        var account = accounts.GetAccountByUsername(keys.UserId);
        Assert.Equal(AccountStatus.OK, account.Status);
        // Imported key ids must match the service's, regardless of order.
        Assert.Equal(keys.KeyIds.OrderBy(x => x), account.KeyIds.OrderBy(x => x));
        OpensWithLocalSecret(account);
        gone = accounts.GetAccount(gone.Id);
        // The local-only account is marked Deleted rather than removed.
        Assert.Equal(AccountStatus.Deleted, gone.Status);
    }

    [Fact]
    public void AccountImporter_KeyThatCannotBeReEncrypted_KeyFailure()
    {
        var importer = _f.Get<IAccountImporter>();
        var keys = _f.CreateMember("broken@" + GalbeRiaFixture.Domain);
        // A clean first import gives OK, so the failure below comes from the altered password key
        // alone.
        Assert.Equal(AccountStatus.OK, importer.ImportAccount(_f.Organization, keys).Status);

        // The password key, encrypted to the master key, is not the one that protects the user key.
        keys.PasswordKey.EncryptedPasswordKey = FennedorEncryptionHelper.EncryptString("not-the-password-key", _f.MasterPublicKey());
        var account = importer.ImportAccount(_f.Organization, keys);

        Assert.Equal(AccountStatus.KeyFailure, account.Status);
        Assert.False(string.IsNullOrEmpty(account.ErrorMessage));
        // The account record stays with status KeyFailure, but no user key is stored and its key
        // id finds nothing.
        Assert.Null(_f.Get<IAccountManager>().GetAccountByUsername(keys.UserId).UserKey);
        Assert.Null(_f.Get<IAccountManager>().GetAccountByKeyId(keys.KeyIds[0]));
    }

    [Fact]
    public async Task DomainSynchronizer_AddsAndRemovesDomains()
    {
        var domains = _f.Get<IDomainManager>();
        // A stale local domain that the service does not list, and a new one added on the service
        // under the store's lock.
        domains.AddDomain(new Domain { OrganizationId = _f.Organization.Id, DomainName = "stale.example" });
        var org = _f.Store.GetOrganization(GalbeRiaFixture.OrgRefId);
        lock (_f.Store.Sync) org.Domains.Add(new TrustedDomain { Id = "new", Domain = "new.gr.example", CreatedAt = DateTime.UtcNow });

        await _f.Get<IDomainSynchronizer>().SynchronizeDomains(_f.Organization);
        // After synchronizing, the local list equals the service's list: the stale entry is
        // removed and the new one added.
        Assert.Equal(new[] { GalbeRiaFixture.Domain, "new.gr.example", GalbeRiaFixture.OtherDomain }, Domains());

        // A second run for the organization is accepted once the first has ended.
        lock (_f.Store.Sync) org.Domains.RemoveAll(x => x.Domain == "new.gr.example");
        await _f.Get<IDomainSynchronizer>().SynchronizeDomains(_f.Organization);
        Assert.Equal(new[] { GalbeRiaFixture.Domain, GalbeRiaFixture.OtherDomain }, Domains());
    }

    [Fact]
    public async Task KeyProvider_PrivateKeysSenderAndRecipients()
    {
        var account = _f.CreateAccount("kp@" + GalbeRiaFixture.Domain);
        var keyProvider = _f.Get<IKeyProvider>();
        var ring = PgpUtils.LoadSecretKeyFromString(account.UserKey);
        // Lookups use the encryption subkey's id in the string form of KeyIdToString.
        var keyId = PgpUtils.KeyIdToString(PgpUtils.GetEncryptionKey(ring).KeyId);

        Assert.Equal(PgpUtils.GetEncryptionKey(ring).KeyId, (await keyProvider.GetPrivateKey(keyId)).KeyId);
        Assert.Null(await keyProvider.GetPrivateKey("0123456789ABCDEF"));
        Assert.True(keyProvider.HasPrivateKey(new List<string> { keyId }));
        // One unknown id among known ones makes the answer false.
        Assert.False(keyProvider.HasPrivateKey(new List<string> { keyId, "0123456789ABCDEF" }));

        // The sender is found with an upper-case "KP", so the address match ignores case.
        var sender = keyProvider.GetFennedorSender("KP@" + GalbeRiaFixture.Domain);
        Assert.Equal(ring.GetPublicKey().KeyId, sender.GetSecretKey().GetPublicKey().KeyId);
        Assert.Null(keyProvider.GetFennedorSender("nobody@" + GalbeRiaFixture.Domain));

        var recipient = await keyProvider.GetFennedorRecipientAsync(account.Username);
        Assert.Equal(ring.GetPublicKey().KeyId, recipient.PublicKey.GetPublicKey().KeyId);
        // An unknown recipient comes back as an object with a null PublicKey, not as null.
        Assert.Null((await keyProvider.GetFennedorRecipientAsync("nobody@" + GalbeRiaFixture.Domain)).PublicKey);

        // A mail from and to the account, decrypted and verified through the key provider.
        var mail = "Subject: hi\r\n\r\nhello"u8.ToArray();
        using var encrypted = new MemoryStream();
        // Signed by the account and encrypted to the same account, so decryption and signature
        // checking both go through the key provider.
        FennedorEncoder.EncryptStream(new MemoryStream(mail), encrypted, sender, new[] { recipient });
        using var decrypted = new MemoryStream();
        Assert.True(FennedorDecoder.DecryptStream(new MemoryStream(encrypted.ToArray()), decrypted, keyProvider).SignatureValid);
        Assert.Equal(mail, decrypted.ToArray());

        // An armored key added to the store is found by address and key id without the service.
        var master = PgpUtils.LoadPublicKeyFromString(_f.Store.GetOrganization(GalbeRiaFixture.OrgRefId).MasterKeys.PgpPublicKey);
        var store = _f.Get<IPublicKeyStore>();
        // Before the add the address has no key, so the later hit comes from the store alone.
        Assert.Null(await store.GetPublicKeyForAddress("master@" + GalbeRiaFixture.OrgRefId));
        store.AddPublicKey(PgpUtils.SavePublicKeyToString(master));
        Assert.Equal(master.GetPublicKey().KeyId, (await store.GetPublicKeyForAddress("master@" + GalbeRiaFixture.OrgRefId)).GetPublicKey().KeyId);
        Assert.NotNull(await keyProvider.GetPublicKey(PgpUtils.KeyIdToString(PgpUtils.GetEncryptionKey(master).KeyId)));
    }

    [Fact]
    public async Task Scheduler_OnePassSyncsAccountsAndDomains()
    {
        var keys = _f.CreateMember("sched@" + GalbeRiaFixture.Domain);
        _f.Get<IDomainManager>().AddDomain(new Domain { OrganizationId = _f.Organization.Id, DomainName = "sched-stale.example" });
        var accounts = _f.Get<IAccountManager>();

        // Built with its dependencies from the fixture's container rather than registered as a
        // hosted service.
        using var scheduler = ActivatorUtilities.CreateInstance<SchedulerBackgroundService>(_f.Services);
        await scheduler.StartAsync(CancellationToken.None);
        // Polls every 100 ms for up to 200 rounds (about 20 s) until the member is imported with
        // OK and the stale domain is gone.
        for (var i = 0; i < 200 && (accounts.GetAccountByUsername(keys.UserId)?.Status != AccountStatus.OK || Domains().Contains("sched-stale.example")); i++)
            await Task.Delay(100);
        await scheduler.StopAsync(CancellationToken.None);

        Assert.Equal(AccountStatus.OK, accounts.GetAccountByUsername(keys.UserId)?.Status);
        Assert.DoesNotContain("sched-stale.example", Domains());
    }
}
