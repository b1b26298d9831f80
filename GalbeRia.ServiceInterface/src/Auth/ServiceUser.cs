using ServiceStack.Auth;

namespace GalbeRia.ServiceInterface.Auth;

/// <summary>
/// A user of the gateway, kept by the auth repository.
/// </summary>
public class ServiceUser : UserAuth
{
}
