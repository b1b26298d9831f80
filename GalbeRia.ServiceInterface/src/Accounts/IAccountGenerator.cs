/*
 * Creates an Account for a username, with an optional password defaulting to null.
 */
namespace GalbeRia.ServiceInterface.Accounts;

public interface IAccountGenerator
{
    public Account CreateFennedorAccount(string username, string password = null);
}
