/*
 * Runs account synchronization for an organization in the background, with at most one run per
 * organization id, tracked in _activeTasks. Synchronize first requires a master key and
 * fingerprint. It then fetches the organization's user keys through its client and imports each
 * key that has a fingerprint. Last, it marks stored accounts with no matching key as Deleted.
 * Failures are only logged: a failed import skips that key, and any other error ends the run, so
 * the returned task still completes normally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalbeRia.ServiceInterface.ClientFactory;
using GalbeRia.ServiceInterface.Organizations;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.Accounts;

public class AccountSynchronizer : IAccountSynchronizer
{
    /// <summary>
    /// One shared logger for all instances, named after this class.
    /// </summary>
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IFennedorClientFactory _fennedorClientFactory;
    private readonly IAccountManager _accountManager;
    private readonly IAccountImporter _accountImporter;

    /// <summary>
    /// Keyed by organization id as a string; the value is the cleanup continuation, which removes
    /// its own entry when the run ends.
    /// </summary>
    private ConcurrentDictionary<string, Task> _activeTasks = new();

    public AccountSynchronizer(IFennedorClientFactory fennedorClientFactory, IAccountManager accountManager, IAccountImporter accountImporter)
    {
        _fennedorClientFactory = fennedorClientFactory;
        _accountManager = accountManager;
        _accountImporter = accountImporter;
    }

    /// <inheritdoc />
    public Task SynchronizeAccounts(Organization organization)
    {
        var orgId = organization.Id.ToString();

        var sync = new Task(() => Synchronize(organization));
        // ContinueWith with default options runs however the sync ends, so the entry is always
        // freed. The caller receives this continuation, so awaiting it also waits for the removal.
        var task = sync.ContinueWith(_ => { _activeTasks.TryRemove(orgId, out _); });

        // A second call for the same organization while a sync is in progress is rejected, not
        // queued. Checking and registering is one step, before the task starts, so a sync that
        // ends at once still finds its entry to remove.
        if (!_activeTasks.TryAdd(orgId, task))
        {
            // Thrown synchronously to the caller; neither task was started, so nothing runs.
            throw new Exception("Account synchronization is already running for this organization.");
        }
        sync.Start(TaskScheduler.Default);

        // Returns at once, before the sync has done any work.
        return task;
    }

    private void Synchronize(Organization organization)
    {
        try
        {
            _log.LogDebug("Synchronize accounts for {Organization} ...", organization.Name);

            // If either value is empty, the catch below logs the error and no accounts are
            // imported or marked.
            if (string.IsNullOrEmpty(organization.MasterKey) || string.IsNullOrEmpty(organization.MasterKeyFingerprint))
            {
                throw new Exception("No master key found");
            }

            var client = _fennedorClientFactory.GetFennedorClientForOrganization(organization.Id);
            var userKeys = client.GetOrganizationUserKeys(organization.RefId);

            foreach (var userKey in userKeys)
            {
                // These keys are not imported, but FindOutdatedAccounts matches on UserId alone,
                // so a matching account is not marked Deleted.
                if (userKey.Fingerprint == null)
                {
                    _log.LogWarning("Skip user key from pending user");
                    continue;
                }

                ImportAccount(organization, userKey);
            }

            // Runs after all imports. Example: stored accounts for users a and b, and fetched keys
            // for a only; b gets Deleted.
            FindOutdatedAccounts(organization, userKeys);

            _log.LogInformation("Synchronize accounts for {Organization} finished.", organization.Name);
        }
        catch (Exception e)
        {
            _log.LogError(e, "Error while synchronize accounts for {Organization}. {Message}", organization.Name, e.Message);
        }
    }

    private void ImportAccount(Organization organization, Fennedor.Client.Keys userKey)
    {
        try
        {
            // Caught per key, so one bad key does not stop the remaining imports.
            _accountImporter.ImportAccount(organization, userKey);
        }
        catch (Exception e)
        {
            _log.LogError(e, "Error while import account {UserId} for {Organization}. {Message}", userKey.UserId, organization.Name, e.Message);
        }
    }

    private void FindOutdatedAccounts(Organization organization, IEnumerable<Fennedor.Client.Keys> userKeys)
    {
        var accounts = _accountManager.GetAccountsByOrganizationId(organization.Id);
        foreach (var account in accounts)
        {
            // Linear search per account, so the cost grows with accounts times keys.
            var userKey = userKeys.FirstOrDefault(x => x.UserId == account.Username);
            // Status is not checked first, so an account already Deleted is updated again on every
            // run.
            if (userKey == null)
            {
                // User key not in list -> set status to deleted
                _accountManager.UpdateKey(account.Id, AccountStatus.Deleted, null, "Account was removed");
            }
        }
    }
}
