// Stand-in of the Fennedor encryption service: its state, in memory. Organizations come from the
// seed file (id, name, API key and its user, master key password, trusted domains); each gets a
// master key pair generated at start. Accounts, registrations and mailboxes start empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennedor.Client;
using Fennedor.Common;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Text;
using Solterix.Pgp;
using PgpPublicKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey;

namespace FennedorServer;

public class FennedorStore
{
    public class Seed
    {
        public List<OrganizationSeed> Organizations { get; set; } = new();
    }

    public class OrganizationSeed
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ApiKey { get; set; }
        public string ApiKeyUser { get; set; }
        public string MasterKeyPassword { get; set; }
        public List<string> TrustedDomains { get; set; } = new();
    }

    public class Org
    {
        public OrganizationSeed Seed { get; set; }
        /// <summary>The master key pair, its secret key under the seed's master key password.</summary>
        public Keys MasterKeys { get; set; }
        public List<TrustedDomain> Domains { get; set; } = new();
    }

    public class Account
    {
        public int MemberId { get; set; }
        public string Address { get; set; }
        public string OrgId { get; set; }
        /// <summary>The organization's API key user: may read its master keys and user keys and add members.</summary>
        public bool IsOrgAdmin { get; set; }
        public Keys Keys { get; set; }
    }

    public class Mail
    {
        public MailboxItem Item { get; set; }
        public bool InInbox { get; set; }
        public byte[] Data { get; set; }
    }

    private int _lastMemberId;

    /// <summary>Guards every list and dictionary here.</summary>
    public object Sync { get; } = new();
    public List<Org> Organizations { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Registration verifier → address.</summary>
    public Dictionary<string, string> Registrations { get; } = new();
    public List<Mail> Mails { get; } = new();
    public Seed SeedData { get; private set; }

    public static FennedorStore Load(string seedFile) =>
        new() { SeedData = File.ReadAllText(seedFile).FromJson<Seed>() };

    public void CreateOrganizations(IAuthRepository authRepository)
    {
        foreach (var seed in SeedData.Organizations)
        {
            var keyPair = FennedorKeyManagement.GenerateKeyPair($"{seed.Name} <master@{seed.Id}>", seed.MasterKeyPassword);
            var org = new Org
            {
                Seed = seed,
                // The fingerprint of the encryption key: the one that password keys name.
                MasterKeys = new Keys
                {
                    OrgId = seed.Id,
                    UserId = $"master@{seed.Id}",
                    Fingerprint = PgpUtils.FingerprintToString(PgpUtils.GetEncryptionKey(keyPair.PublicKey).GetFingerprint()),
                    PgpSecretKey = PgpUtils.SaveSecretKeyToString(keyPair.SecretKey),
                    PgpPublicKey = PgpUtils.SavePublicKeyToString(keyPair.PublicKey),
                    KeyIds = keyPair.PublicKey.GetPublicKeys().Cast<PgpPublicKey>()
                        .Select(k => PgpUtils.KeyIdToString(k.KeyId)).ToList(),
                    Version = 1,
                },
                Domains = seed.TrustedDomains.Select(d => new TrustedDomain { Id = Guid.NewGuid().ToString("N"), Domain = d, CreatedAt = DateTime.UtcNow }).ToList(),
            };
            lock (Sync) Organizations.Add(org);

            var user = AddAccount(authRepository, seed.ApiKeyUser, Guid.NewGuid().ToString("N"), null, seed.Id);
            user.IsOrgAdmin = true;
            var userAuth = authRepository.GetUserAuthByUserName(seed.ApiKeyUser);
            ((IManageApiKeys)authRepository).StoreAll(new[]
            {
                new ServiceStack.Auth.ApiKey { Id = seed.ApiKey, UserAuthId = userAuth.Id.ToString(), KeyType = "secret", Environment = "live", CreatedDate = DateTime.UtcNow },
            });
        }
    }

    /// <summary>A user that signs in with the password given (the client's password hash) and the account beside it.</summary>
    public Account AddAccount(IAuthRepository authRepository, string address, string password, Keys keys, string orgId)
    {
        address = address.ToLowerInvariant();
        lock (Sync)
        {
            if (Accounts.ContainsKey(address))
                throw new HttpError(409, "AccountExists", $"An account for {address} exists already");
            authRepository.CreateUserAuth(new UserAuth { UserName = address, Email = address }, password);
            if (keys != null)
            {
                keys.UserId = address;
                keys.OrgId = orgId;
            }
            var account = new Account { MemberId = ++_lastMemberId, Address = address, OrgId = orgId, Keys = keys };
            Accounts[address] = account;
            return account;
        }
    }

    public Account GetAccount(string address)
    {
        lock (Sync) return address != null && Accounts.TryGetValue(address, out var account) ? account : null;
    }

    public Org GetOrganization(string orgId)
    {
        lock (Sync) return Organizations.FirstOrDefault(o => o.Seed.Id == orgId);
    }

    public Org GetOrganizationOfDomain(string address)
    {
        var domain = address.Substring(address.IndexOf('@') + 1);
        lock (Sync) return Organizations.FirstOrDefault(o => o.Domains.Any(d => string.Equals(d.Domain, domain, StringComparison.OrdinalIgnoreCase)));
    }
}
