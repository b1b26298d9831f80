/*
 * Mirrors an organization's trusted domains from the hosted service into local domain storage as a
 * background task, at most one per organization at a time. The registry of running tasks is shared
 * by all callers and keyed by organization id; a task is registered before it starts and removes
 * itself when done. The sync adds remote domains not held locally and deletes local ones no longer
 * trusted, comparing names without regard to case, and it logs errors instead of throwing them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalbeRia.ServiceInterface.ClientFactory;
using Microsoft.Extensions.Logging;
using Solterix.Logging;
using Organization = GalbeRia.ServiceInterface.Organizations.Organization;

namespace GalbeRia.ServiceInterface.Domains;

/// <summary>
/// Runs one domain sync per organization at a time, in the background, against the organization's
/// trusted domains on the hosted service.
/// </summary>
public class DomainSynchronizer : IDomainSynchronizer
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IFennedorClientFactory _fennedorClientFactory;
    private readonly IDomainManager _domainManager;

    /// <summary>
    /// Maps an organization id to the continuation that clears the entry; a present key means a
    /// sync is running.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _activeTasks = new();

    public DomainSynchronizer(IFennedorClientFactory fennedorClientFactory, IDomainManager domainManager)
    {
        _fennedorClientFactory = fennedorClientFactory;
        _domainManager = domainManager;
    }

    /// <inheritdoc />
    public Task SynchronizeDomains(Organization organization)
    {
        var orgId = organization.Id.ToString();
        // Created unstarted so that it can be registered before any work runs; if registration
        // fails, it is never started.
        var sync = new Task(() => Synchronize(organization));
        var task = sync.ContinueWith(_ => { _activeTasks.TryRemove(orgId, out _); });
        if (!_activeTasks.TryAdd(orgId, task))
        {
            throw new Exception("Domain synchronization is already running for this organization.");
        }
        sync.Start(TaskScheduler.Default);

        // The continuation is returned, so awaiting it also waits for the entry's removal.
        return task;
    }

    private void Synchronize(Organization organization)
    {
        try
        {
            _log.LogDebug("Synchronize domains for {Organization} ...", organization.Name);

            var client = _fennedorClientFactory.GetFennedorClientForOrganization(organization.Id);
            var trustedDomains = client.GetTrustedDomainsOfOrganization(organization.RefId).Select(x => x.Domain).ToList();
            var domains = _domainManager.GetDomainsByOrganizationId(organization.Id);

            // With remote [a.com, B.org] and local [b.ORG, c.net], a.com is added, c.net is
            // deleted and b.ORG is kept as stored.
            foreach (var domainName in trustedDomains.Where(x => !domains.Any(d => string.Equals(d.DomainName, x, StringComparison.OrdinalIgnoreCase))))
            {
                _domainManager.AddDomain(new Domain { OrganizationId = organization.Id, DomainName = domainName });
            }

            foreach (var domain in domains.Where(d => !trustedDomains.Contains(d.DomainName, StringComparer.OrdinalIgnoreCase)))
            {
                _domainManager.DeleteDomain(domain.Id);
            }

            _log.LogInformation("Synchronize domains for {Organization} finished.", organization.Name);
        }
        catch (Exception e)
        {
            // Errors are swallowed here, so the returned task completes normally even when the
            // sync fails.
            _log.LogError(e, "Error while synchronize domains for {Organization}. {Message}", organization.Name, e.Message);
        }
    }
}
