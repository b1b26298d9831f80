/*
 * Account states in the LiteDB namespace, with the same four members in the same order.
 */
namespace GalbeRia.ServiceInterface.LiteDB;

public enum AccountStatus
{
    Unknown,
    OK,
    KeyFailure,
    Deleted,
}
