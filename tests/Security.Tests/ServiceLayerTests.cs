/*
 * Tests the service-layer managers and repositories against a SQLite database in a temporary
 * workspace. It also covers the settings file, migration from a LiteDB file and one concurrency
 * case of the account synchronizer. xUnit creates a new instance for each test, so the constructor
 * makes a fresh workspace directory named from a GUID, with a connection factory for a database
 * file inside it; Dispose removes both. Paging passes the page number and page size to the list
 * methods, and pages count from 1. The repositories in each test share the one connection factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.Organizations;
using GalbeRia.ServiceInterface.Settings;
using GalbeRia.ServiceInterface.Transactions;
using GalbeRia.ServiceInterface.Workspace;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using ServiceStack.OrmLite;
using Solterix.Data.Pagination;
using Solterix.Pgp;
using Xunit;
using Legacy = GalbeRia.ServiceInterface.LiteDB;

namespace Security.Tests;

public class ServiceLayerTests : IDisposable
{
    /// <summary>
    /// Minimal IListRequestContext: Page is 1-based and RowsPerPage is the page size. For example,
    /// Paging(2, 2) over a, b, c returns only c.
    /// </summary>
    private record Paging(int Page, int RowsPerPage) : IListRequestContext;

    /// <summary>
    /// A new GUID per test instance keeps tests from sharing a workspace or database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
    private readonly WorkspaceManager _workspace;
    private readonly OrmLiteConnectionFactory _db;

    public ServiceLayerTests()
    {
        // The workspace root comes from configuration, and the manager derives its database and
        // mail folders from it.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["App:WorkspacePath"] = _dir }).Build();
        _workspace = new WorkspaceManager(config);
        _db = new OrmLiteConnectionFactory(Path.Combine(_workspace.DatabasePath, "GalbeRia.sqlite"), SqliteDialect.Provider);
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open. Clearing the pools first lets the
        // recursive delete of the directory succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Organizations_AddGetPageUpdateDelete()
    {
        var manager = new OrganizationManager(new OrganizationRepository(_db));
        var names = new[] { "a", "b", "c" };
        foreach (var name in names) manager.AddOrganization(new Organization { Name = name, RefId = "ref-" + name });

        var b = manager.GetOrganizationByRefId("ref-b");
        Assert.Equal("b", b.Name);
        Assert.Equal("b", manager.GetOrganization(b.Id).Name);
        // An unknown RefId yields null, not an exception.
        Assert.Null(manager.GetOrganizationByRefId("ref-x"));
        Assert.Equal(3, manager.GetOrganizations().Count);
        // Three rows with a page size of 2: page 2 holds only c, and page 1 holds a and b, in
        // insertion order.
        Assert.Equal(new[] { "c" }, manager.GetOrganizations(new Paging(2, 2)).Select(x => x.Name));
        Assert.Equal(new[] { "a", "b" }, manager.GetOrganizations(new Paging(1, 2)).Select(x => x.Name));

        // A value containing a quote and SQL text must be stored and read back unchanged.
        manager.SetApiKey(b.Id, "key'; DROP TABLE Organization;--", "api@b.test");
        manager.SetMasterKey(b.Id, "FP", "MASTER");
        // SetApiKey and SetMasterKey change only their own fields: the name stays, and
        // organization a keeps a null ApiKey.
        var stored = manager.GetOrganization(b.Id);
        Assert.Equal(("key'; DROP TABLE Organization;--", "api@b.test", "FP", "MASTER", "b"),
            (stored.ApiKey, stored.ApiKeyUsername, stored.MasterKeyFingerprint, stored.MasterKey, stored.Name));
        Assert.Null(manager.GetOrganization(manager.GetOrganizationByRefId("ref-a").Id).ApiKey);
        // Setting a key on a missing id returns null.
        Assert.Null(manager.SetApiKey(999, "k", "u"));

        manager.DeleteOrganization(b.Id);
        Assert.Null(manager.GetOrganization(b.Id));
        Assert.Equal(2, manager.GetOrganizations().Count);
    }

    [Fact]
    public void Accounts_AddGetPageUpdateKeyByKeyIdDelete()
    {
        var manager = new AccountManager(new AccountRepository(_db));
        for (var i = 0; i < 3; i++) manager.AddAccount(new Account { OrganizationId = 1, Username = $"u{i}@a.test" });
        manager.AddAccount(new Account { OrganizationId = 2, Username = "u@b.test" });

        var u1 = manager.GetAccountByUsername("u1@a.test");
        // A new account starts with status Unknown and keeps the organization id it was given.
        Assert.Equal((1L, AccountStatus.Unknown), (u1.OrganizationId, u1.Status));
        Assert.Equal("u1@a.test", manager.GetAccount(u1.Id).Username);
        Assert.Equal(4, manager.GetAccounts().Count);
        // Organization 1 has u0, u1 and u2, so page 2 with one row per page gives u1.
        Assert.Equal(new[] { "u1@a.test" }, manager.GetAccountsByOrganizationId(1, new Paging(2, 1)).Select(x => x.Username));
        Assert.Single(manager.GetAccountsByOrganizationId(2));

        var generator = new PgpKeyGenerator();
        generator.GenerateKeyRingWithEccKeys("u1@a.test", "secret");
        var pem = PgpUtils.SaveSecretKeyToString(generator.SecretKeyRing);
        var keyIds = generator.SecretKeyRing.GetSecretKeys().Cast<Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey>()
            .Select(x => PgpUtils.KeyIdToString(x.KeyId)).ToList();

        // UpdateKey stores the status, armored key and error message. KeyIds are filled from the
        // ring's secret keys in order, so the account can be found by any of them, here the last.
        manager.UpdateKey(u1.Id, AccountStatus.OK, pem, null);
        var stored = manager.GetAccount(u1.Id);
        Assert.Equal((AccountStatus.OK, pem, null), (stored.Status, stored.UserKey, stored.ErrorMessage));
        Assert.Equal(keyIds, stored.KeyIds);
        Assert.Equal(u1.Id, manager.GetAccountByKeyId(keyIds.Last()).Id);
        Assert.Null(manager.GetAccountByKeyId("0000000000000000"));

        // Clearing the key empties KeyIds, so lookups by the old ids stop finding the account. A
        // missing account id returns null.
        manager.UpdateKey(u1.Id, AccountStatus.Deleted, null, "Account was removed");
        stored = manager.GetAccount(u1.Id);
        Assert.Equal((AccountStatus.Deleted, null, "Account was removed"), (stored.Status, stored.UserKey, stored.ErrorMessage));
        Assert.Empty(stored.KeyIds);
        Assert.Null(manager.GetAccountByKeyId(keyIds[0]));
        Assert.Null(manager.UpdateKey(999, AccountStatus.OK, null, null));

        manager.DeleteAccount(u1.Id);
        Assert.Null(manager.GetAccount(u1.Id));
        // Deleting organization 1's accounts leaves only the account of organization 2.
        manager.DeleteByOrganizationId(1);
        Assert.Equal(new[] { "u@b.test" }, manager.GetAccounts().Select(x => x.Username));
    }

    [Fact]
    public void Domains_AddGetPageUpdateDelete()
    {
        var manager = new DomainManager(new DomainRepository(_db));
        foreach (var name in new[] { "a.test", "b.test", "c.test" }) manager.AddDomain(new Domain { OrganizationId = 1, DomainName = name });
        manager.AddDomain(new Domain { OrganizationId = 2, DomainName = "z.test" });

        var b = manager.GetDomainByDomainName("b.test");
        Assert.Equal("b.test", manager.GetDomain(b.Id).DomainName);
        Assert.Equal(4, manager.GetDomains().Count);
        // Four domains across both organizations; page 2 of size 2 holds c.test and z.test.
        Assert.Equal(new[] { "c.test", "z.test" }, manager.GetDomains(new Paging(2, 2)).Select(x => x.DomainName));
        Assert.Equal(new[] { "b.test" }, manager.GetDomainsByOrganizationId(1, new Paging(2, 1)).Select(x => x.DomainName));

        // Renaming through UpdateDomain keeps the id and drops the old name from lookups.
        b.DomainName = "bb.test";
        manager.UpdateDomain(b);
        Assert.Null(manager.GetDomainByDomainName("b.test"));
        Assert.Equal(b.Id, manager.GetDomainByDomainName("bb.test").Id);

        manager.DeleteDomain(b.Id);
        Assert.Null(manager.GetDomain(b.Id));
        manager.DeleteByOrganizationId(1);
        Assert.Equal(new[] { "z.test" }, manager.GetDomains().Select(x => x.DomainName));
    }

    [Fact]
    public void Transactions_FolderFilesAndCleanup()
    {
        var manager = new TransactionManager(new TransactionRepository(_db), _workspace);
        // Creating a transaction also creates its folder, under the encryption or decryption path
        // depending on the type.
        var enc = manager.CreateTransaction(TransactionType.MailEncryption);
        var dec = manager.CreateTransaction(TransactionType.MailDecryption);
        var encPath = Path.Combine(_workspace.MailEncryptionPath, enc.TransactionId);
        var decPath = Path.Combine(_workspace.MailDecryptionPath, dec.TransactionId);
        Assert.True(Directory.Exists(encPath));
        Assert.True(Directory.Exists(decPath));
        Assert.NotEqual(enc.TransactionId, dec.TransactionId);
        Assert.Equal(TransactionType.MailDecryption, manager.GetTransactionByTransactionId(dec.TransactionId).Type);
        Assert.Equal(dec.TransactionId, manager.GetTransaction(dec.Id).TransactionId);
        Assert.Equal(new[] { dec.TransactionId }, manager.GetTransactions(new Paging(2, 1)).Select(x => x.TransactionId));

        // A file path is returned only once the file exists in that transaction's folder. Asking
        // for the decrypted name in an encryption folder, or using an unknown id, gives null.
        Assert.Null(manager.GetEncryptedMailFile(enc.TransactionId));
        File.WriteAllText(Path.Combine(encPath, TransactionManager.EncryptedMailFileName), "x");
        File.WriteAllText(Path.Combine(decPath, TransactionManager.DecryptedMailFileName), "y");
        Assert.Equal(Path.Combine(encPath, TransactionManager.EncryptedMailFileName), manager.GetEncryptedMailFile(enc.TransactionId));
        Assert.Equal(Path.Combine(decPath, TransactionManager.DecryptedMailFileName), manager.GetDecryptedMailFile(dec.TransactionId));
        Assert.Null(manager.GetDecryptedMailFile(enc.TransactionId));
        Assert.Null(manager.GetEncryptedMailFile("unknown"));

        // Without cleanup the record is removed but the folder stays. With cleanup the folder goes
        // too, and a second delete of the same id returns false.
        Assert.True(manager.DeleteTransaction(enc.TransactionId));
        Assert.True(Directory.Exists(encPath));
        Assert.Null(manager.GetTransactionByTransactionId(enc.TransactionId));
        Assert.True(manager.DeleteTransaction(dec.TransactionId, cleanup: true));
        Assert.False(Directory.Exists(decPath));
        Assert.False(manager.DeleteTransaction(dec.TransactionId, cleanup: true));
    }

    [Fact]
    public void Settings_SavedAndReadBack_EncryptedWithKey_PlainWithout()
    {
        // Runs once with a key and once with null. With null, the interpolated name becomes
        // settings-.json.
        foreach (var key in new[] { "local-secret", null })
        {
            var filename = Path.Combine(_workspace.WorkspacePath, $"settings-{key}.json");
            var settings = new SettingsFile(filename, key);
            // A new file starts with the system default proxy.
            Assert.Equal(HttpProxySettingsType.SystemDefault, settings.Settings.ProxySettings.Type);
            settings.Settings.ProxySettings = new HttpProxySettings { Type = HttpProxySettingsType.CustomProxy, Address = "http://127.0.0.1:3128", Username = "proxy-user" };
            settings.Save();

            // With a key, the saved text does not contain the username in plain form; without one,
            // it does.
            Assert.Equal(key == null, File.ReadAllText(filename).Contains("proxy-user"));
            var proxy = new SettingsFile(filename, key).Settings.ProxySettings;
            Assert.Equal((HttpProxySettingsType.CustomProxy, "http://127.0.0.1:3128", "proxy-user"), (proxy.Type, proxy.Address, proxy.Username));
            // The same key is needed to read the file back; a different one throws.
            if (key != null) Assert.ThrowsAny<Exception>(() => new SettingsFile(filename, "wrong"));
        }
    }

    [Fact]
    public void LiteDbMigrator_MovesLegacyRecordsWithNewOrganizationIds()
    {
        var organizations = new OrganizationRepository(_db);
        var accounts = new AccountRepository(_db);
        var domains = new DomainRepository(_db);
        organizations.AddOrganization(new Organization { Name = "existing" });

        var liteFile = Path.Combine(_workspace.DatabasePath, "GalbeRia.db");
        // The legacy file sits beside the SQLite database. The using block disposes the LiteDB
        // database after the migration and before the checks.
        using (var lite = new LiteDB.LiteDatabase(liteFile))
        {
            lite.GetCollection<Legacy.Organization>().Insert(new Legacy.Organization { Id = 7, RefId = "org-7", Name = "Seven", ApiKey = "k7", ApiKeyUsername = "api@seven.test", MasterKey = "M", MasterKeyFingerprint = "F" });
            // The account carries a non-default status, an error message and a key id, so the
            // transfer of each field is checked.
            lite.GetCollection<Legacy.Account>().Insert(new Legacy.Account { OrganizationId = 7, Username = "u@seven.test", Status = Legacy.AccountStatus.KeyFailure, ErrorMessage = "bad", KeyIds = new() { "AB" } });
            lite.GetCollection<Legacy.Domain>().Insert(new Legacy.Domain { OrganizationId = 7, DomainName = "seven.test" });

            new Legacy.LiteDbMigrator(lite, organizations, accounts, domains).MigrateToSqlite();
        }

        // The migrated organization must get a new id, not the legacy 7. Its account and domain
        // are found under that new id, so their OrganizationId was remapped.
        var org = organizations.GetOrganizationByRefId("org-7");
        Assert.NotEqual(7, org.Id);
        Assert.Equal(("Seven", "k7", "api@seven.test", "M", "F"), (org.Name, org.ApiKey, org.ApiKeyUsername, org.MasterKey, org.MasterKeyFingerprint));
        var account = Assert.Single(accounts.GetAccountsByOrganizationId(org.Id));
        Assert.Equal(("u@seven.test", AccountStatus.KeyFailure, "bad", "AB"), (account.Username, account.Status, account.ErrorMessage, account.KeyIds.Single()));
        Assert.Equal("seven.test", Assert.Single(domains.GetDomainsByOrganizationId(org.Id)).DomainName);
    }

    // Slows the dictionary calls of one thread, as if that caller were preempted there.
    private class SlowOnThread(int threadId) : IEqualityComparer<string>
    {
        /// <summary>
        /// Plain string equality; only hashing is slowed.
        /// </summary>
        public bool Equals(string x, string y) => x == y;
        /// <summary>
        /// Sleeps 100 ms only on the thread given at construction and returns the normal string
        /// hash. Keys still land in the right buckets, and other threads run at full speed.
        /// </summary>
        public int GetHashCode(string s)
        {
            if (Environment.CurrentManagedThreadId == threadId) Thread.Sleep(100);
            return s.GetHashCode();
        }
    }

    [Fact]
    public void AccountSynchronizer_OrganizationWithoutMasterKey_CanSyncAgain()
    {
        // Reflection swaps the private dictionary for one built with SlowOnThread keyed to the
        // test thread, so only the calling side of each dictionary operation is delayed.
        var synchronizer = new AccountSynchronizer(null, null, null);
        // The caller registers the running sync slowly: a sync that ends before that must still
        // clear its entry, so the next sync of the organization is not refused.
        typeof(AccountSynchronizer).GetField("_activeTasks", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(synchronizer, new ConcurrentDictionary<string, Task>(new SlowOnThread(Environment.CurrentManagedThreadId)));
        var organization = new Organization { Id = 1, Name = "no master key" };
        // Three rounds in a row: each Wait blocks until that sync ends and rethrows any failure
        // inside an AggregateException, so a failing later round fails the test.
        for (var i = 0; i < 3; i++)
        {
            synchronizer.SynchronizeAccounts(organization).Wait();
        }
    }
}
