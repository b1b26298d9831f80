/*
 * Runs as a hosted background loop. Each pass starts account and domain synchronization for every
 * organization that has an api key, waits for all of them together, then sleeps for the configured
 * interval. The first pass begins as soon as the service starts. Cancellation ends the loop during
 * the sleep or before the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.Organizations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.Scheduler;

/// <summary>
/// Every App:Scheduler:Interval seconds (the first pass at start) synchronizes the accounts and
/// domains of every organization with an api key.
/// </summary>
public class SchedulerBackgroundService : BackgroundService
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IOrganizationManager _organizationManager;
    private readonly IAccountSynchronizer _accountSynchronizer;
    private readonly IDomainSynchronizer _domainSynchronizer;
    private readonly TimeSpan _interval;

    public SchedulerBackgroundService(IConfiguration configuration, IOrganizationManager organizationManager, IAccountSynchronizer accountSynchronizer, IDomainSynchronizer domainSynchronizer)
    {
        _organizationManager = organizationManager;
        _accountSynchronizer = accountSynchronizer;
        _domainSynchronizer = domainSynchronizer;
        // The value is in seconds with a default of 300, so a missing setting gives a five-minute
        // interval.
        _interval = TimeSpan.FromSeconds(configuration.GetValue("App:Scheduler:Interval", 300));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var tasks = new List<Task>();
            foreach (var organization in _organizationManager.GetOrganizations().Where(x => !string.IsNullOrEmpty(x.ApiKey)))
            {
                try
                {
                    // Both synchronizations of every organization run at the same time. The catch
                    // covers only exceptions thrown before a task is returned.
                    tasks.Add(_accountSynchronizer.SynchronizeAccounts(organization));
                    tasks.Add(_domainSynchronizer.SynchronizeDomains(organization));
                }
                catch (Exception e)
                {
                    _log.LogWarning("Synchronization of {Organization} skipped. {Message}", organization.Name, e.Message);
                }
            }
            // The sleep starts only after the slowest synchronization finishes, so passes never
            // overlap.
            await Task.WhenAll(tasks);

            try
            {
                await Task.Delay(_interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Stopping during the sleep ends the loop without an exception.
                break;
            }
        }
    }
}
