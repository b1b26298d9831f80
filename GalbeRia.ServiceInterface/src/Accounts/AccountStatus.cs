/*
 * Account states; Unknown is the zero default, and AccountSynchronizer assigns Deleted.
 */
namespace GalbeRia.ServiceInterface.Accounts;

public enum AccountStatus
{
    Unknown,
    OK,
    KeyFailure,
    Deleted,
}
