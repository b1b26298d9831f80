// Stand-in of the Fennedor encryption service: the services behind the routes FennedorClient
// calls, with their checks (registration verifier, sign-in, organization membership, mailbox owner).
// There is no mail here: RegisterAddress hands the registration verifier back as RegistrationToken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Fennedor.Client;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Text;

namespace FennedorServer;

public abstract class FennedorServiceBase : Service
{
    protected FennedorServiceBase(FennedorStore store, IAuthRepository authRepository)
    {
        Store = store;
        AuthRepository = authRepository;
    }

    protected FennedorStore Store { get; }
    protected IAuthRepository AuthRepository { get; }

    protected FennedorStore.Account Me => Store.GetAccount(GetSession().UserName) ?? throw HttpError.Unauthorized("No account");

    protected FennedorStore.Org RequireMember(string orgId)
    {
        var org = Store.GetOrganization(orgId) ?? throw HttpError.NotFound($"Organization {orgId} not found");
        if (Me.OrgId != orgId) throw HttpError.Forbidden("Not a member of this organization");
        return org;
    }

    protected FennedorStore.Org RequireOrgAdmin(string orgId)
    {
        var org = RequireMember(orgId);
        if (!Me.IsOrgAdmin) throw HttpError.Forbidden("Not an administrator of this organization");
        return org;
    }

    protected List<FennedorStore.Account> Members(string orgId)
    {
        lock (Store.Sync) return Store.Accounts.Values.Where(a => a.OrgId == orgId).OrderBy(a => a.MemberId).ToList();
    }

    protected static PagingResponse<T> Page<T>(PagingRequest request, List<T> rows)
    {
        var size = request.RowsPerPage is > 0 ? request.RowsPerPage.Value : Math.Max(rows.Count, 1);
        return new PagingResponse<T> { TotalRows = rows.Count, Rows = rows.Skip((request.Page ?? 0) * size).Take(size).ToList() };
    }
}

public class AccountServices : FennedorServiceBase
{
    public AccountServices(FennedorStore store, IAuthRepository authRepository) : base(store, authRepository) { }

    public RegisterAddressResult Post(RegisterAddress request)
    {
        if (string.IsNullOrEmpty(request.Address) || !request.Address.Contains('@')) throw new ArgumentException("A valid address is required");
        if (Store.GetAccount(request.Address) != null) throw HttpError.Conflict($"An account for {request.Address} exists already");
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (Store.Sync) Store.Registrations[verifier] = request.Address.ToLowerInvariant();
        return new RegisterAddressResult { RegistrationToken = verifier };
    }

    public ValidateRegistrationVerifierResult Post(ValidateRegistrationVerifier request)
    {
        var address = AddressOf(request.RegistrationVerifier);
        return new ValidateRegistrationVerifierResult { Address = address, OrgPublicMasterKey = Store.GetOrganizationOfDomain(address)?.MasterKeys.PgpPublicKey };
    }

    /// <summary>An address in an organization's trusted domain becomes its member.</summary>
    public void Post(CreateAccount request)
    {
        if (!string.Equals(AddressOf(request.RegistrationVerifier), request.Address, StringComparison.OrdinalIgnoreCase))
            throw new HttpError(400, "InvalidRegistrationVerifier", "The registration verifier belongs to another address");
        if (string.IsNullOrEmpty(request.PasswordHash) || request.Keys?.PgpSecretKey == null) throw new ArgumentException("Password hash and keys are required");
        Store.AddAccount(AuthRepository, request.Address, request.PasswordHash, request.Keys, Store.GetOrganizationOfDomain(request.Address)?.Seed.Id);
        lock (Store.Sync) Store.Registrations.Remove(request.RegistrationVerifier);
    }

    private string AddressOf(string verifier)
    {
        lock (Store.Sync)
            return verifier != null && Store.Registrations.TryGetValue(verifier, out var address)
                ? address
                : throw new HttpError(400, "InvalidRegistrationVerifier", "Unknown registration verifier");
    }

    public GetSessionStatusResult Get(GetSessionStatus request)
    {
        var session = GetSession();
        if (!session.IsAuthenticated) return new GetSessionStatusResult();
        var account = Me;
        return new GetSessionStatusResult
        {
            Authenticated = true,
            Address = account.Address,
            OrganizationId = account.OrgId,
            Roles = account.IsOrgAdmin ? new List<string> { nameof(OrganizationRole.OrgAdmin) } : new List<string>(),
        };
    }

    [Authenticate]
    public GetKeysResult Get(GetKeys request) =>
        new() { Keys = Me.Keys ?? throw HttpError.NotFound("The account has no keys") };

    [Authenticate]
    public void Put(UpdateUserKeys request)
    {
        var keys = Me.Keys ?? throw HttpError.NotFound("The account has no keys");
        if (request.PgpSecretKey == null) throw new ArgumentException("The secret key is required");
        lock (Store.Sync)
        {
            keys.PgpSecretKey = request.PgpSecretKey;
            keys.PgpPublicKey = request.PgpPublicKey ?? keys.PgpPublicKey;
            keys.PasswordKey = request.PasswordKey;
            keys.Version = request.Version;
        }
    }

    public GetPublicKeyResult Get(GetPublicKeyById request)
    {
        lock (Store.Sync)
            return new GetPublicKeyResult
            {
                Key = Store.Accounts.Values.FirstOrDefault(a => a.Keys?.KeyIds.Contains(request.KeyId, StringComparer.OrdinalIgnoreCase) == true)?.Keys.PgpPublicKey,
            };
    }

    public GetPublicKeyResult Get(GetPublicKeyByAddress request) =>
        new() { Key = Store.GetAccount(request.Address)?.Keys?.PgpPublicKey };
}

[Authenticate]
public class OrganizationServices : FennedorServiceBase
{
    public OrganizationServices(FennedorStore store, IAuthRepository authRepository) : base(store, authRepository) { }

    public GetOrganizationResult Get(GetOrganization request) =>
        new() { Name = RequireMember(request.Id).Seed.Name, Roles = Me.IsOrgAdmin ? new List<string> { nameof(OrganizationRole.OrgAdmin) } : new List<string>() };

    public PagingResponse<OrganizationMember> Get(GetOrganizationMembers request)
    {
        RequireMember(request.Id);
        return Page(request, Members(request.Id).Select(a => new OrganizationMember
        {
            Id = a.MemberId,
            Name = a.Address,
            Roles = a.IsOrgAdmin ? new List<string> { nameof(OrganizationRole.OrgAdmin) } : new List<string>(),
        }).ToList());
    }

    public GetCurrentMasterPublicKeyResult Get(GetCurrentMasterPublicKey request)
    {
        var master = RequireMember(request.OrgId).MasterKeys;
        return new GetCurrentMasterPublicKeyResult { Fingerprint = master.Fingerprint, Key = master.PgpPublicKey };
    }

    public Keys Get(GetCurrentMasterKeys request) => RequireOrgAdmin(request.OrgId).MasterKeys;

    public List<Keys> Get(GetOrganizationUserKeys request)
    {
        RequireOrgAdmin(request.OrgId);
        return Members(request.OrgId).Where(a => a.Keys != null).Select(a => a.Keys).ToList();
    }

    public void Post(CreateOrganizationAccount request)
    {
        RequireOrgAdmin(request.OrganizationId);
        if (string.IsNullOrEmpty(request.Address) || string.IsNullOrEmpty(request.PasswordHash) || request.Keys?.PgpSecretKey == null)
            throw new ArgumentException("Address, password hash and keys are required");
        Store.AddAccount(AuthRepository, request.Address, request.PasswordHash, request.Keys, request.OrganizationId);
    }

    public List<TrustedDomain> Get(GetTrustedDomainsOfOrganization request)
    {
        var org = RequireMember(request.OrgId);
        lock (Store.Sync) return org.Domains.ToList();
    }
}

[Authenticate]
public class MailboxServices : FennedorServiceBase
{
    public MailboxServices(FennedorStore store, IAuthRepository authRepository) : base(store, authRepository) { }

    private class MetaData
    {
        public List<string> Recipients { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>Delivered to the inbox of each recipient with an account and to the sender's outbox.</summary>
    public void Post(SendSecureMail request)
    {
        var metaData = request.MetaData?.FromJson<MetaData>();
        if (metaData?.Recipients == null || metaData.Recipients.Count == 0) throw new ArgumentException("Recipients are required");
        var file = Request.Files.FirstOrDefault() ?? throw new ArgumentException("The mail file is missing");
        var data = new MemoryStream();
        file.InputStream.CopyTo(data);

        var sender = Me.Address;
        var recipients = metaData.Recipients.Select(r => r.ToLowerInvariant()).Distinct().ToList();
        var now = DateTime.UtcNow;
        FennedorStore.Mail NewMail(string owner, bool inbox) => new()
        {
            InInbox = inbox,
            Data = data.ToArray(),
            Item = new MailboxItem { Id = Guid.NewGuid().ToString("N"), Owner = owner, Sender = sender, Recipients = recipients, Subject = metaData.Subject, CreatedAt = now, LastTimeProcessed = now, Size = data.Length },
        };
        lock (Store.Sync)
        {
            Store.Mails.AddRange(recipients.Where(r => Store.Accounts.ContainsKey(r)).Select(r => NewMail(r, true)));
            Store.Mails.Add(NewMail(sender, false));
        }
    }

    public PagingResponse<MailboxItem> Get(GetInbox request) => Mailbox(request, true);

    public PagingResponse<MailboxItem> Get(GetOutbox request) => Mailbox(request, false);

    private PagingResponse<MailboxItem> Mailbox(PagingRequest request, bool inbox)
    {
        var owner = Me.Address;
        lock (Store.Sync)
            return Page(request, Store.Mails
                .Where(m => m.InInbox == inbox && m.Item.Owner == owner)
                .Where(m => string.IsNullOrEmpty(request.Filter)
                            || m.Item.Subject?.Contains(request.Filter, StringComparison.OrdinalIgnoreCase) == true
                            || m.Item.Sender.Contains(request.Filter, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Item.CreatedAt).Select(m => m.Item).ToList());
    }

    public byte[] Get(GetMail request) => Find(request.Id).Data;

    public void Delete(DeleteMail request)
    {
        var mail = Find(request.Id);
        lock (Store.Sync) Store.Mails.Remove(mail);
    }

    private FennedorStore.Mail Find(string id)
    {
        var owner = Me.Address;
        lock (Store.Sync)
            return Store.Mails.FirstOrDefault(m => m.Item.Id == id && m.Item.Owner == owner) ?? throw HttpError.NotFound($"Mail {id} not found");
    }
}
