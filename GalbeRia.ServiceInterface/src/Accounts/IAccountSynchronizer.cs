using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Organizations;

namespace GalbeRia.ServiceInterface.Accounts;

/// <summary>
/// Start a background account sync for one organization.
/// </summary>
public interface IAccountSynchronizer
{
    /// <summary>
    /// Synchronize accounts from organization. <br/>
    /// This method will not wait until the synchronization is complete. 
    /// </summary>
    /// <param name="organization">Organization to synchronize.</param>
    /// <returns>A Task for the running synchronization.</returns>
    Task SynchronizeAccounts(Organization organization);
}
