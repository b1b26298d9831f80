using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Organizations;

namespace GalbeRia.ServiceInterface.Domains;

/// <summary>
/// Start a background domain sync for one organization.
/// </summary>
public interface IDomainSynchronizer
{
    /// <summary>
    /// Synchronize domains from organization. <br/>
    /// This method will not wait until the synchronization is complete. 
    /// </summary>
    /// <param name="organization">Organization to synchronize.</param>
    /// <returns>A Task for the running synchronization.</returns>
    Task SynchronizeDomains(Organization organization);
}
