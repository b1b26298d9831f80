/*
 * Builds an Account from an organization's user key; the alias makes Organization mean the
 * GalbeRia type.
 */
using GalbeRia.ServiceInterface.Organizations;
using Fennedor.Client;
using Organization = GalbeRia.ServiceInterface.Organizations.Organization;

namespace GalbeRia.ServiceInterface.Accounts;

public interface IAccountImporter
{
    Account ImportAccount(Organization organization, Keys userKey);
}
