namespace GalbeRia.ServiceInterface.Auth;

/// <summary>
/// Role names held by the service users.
/// </summary>
public static class RoleNames
{
    public const string Admin = "Admin";
}
