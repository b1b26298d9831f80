using ServiceStack;

namespace GalbeRia.ServiceInterface.Auth;

/// <summary>
/// The session of a signed-in gateway user.
/// </summary>
public class GalbeRiaSession : AuthUserSession
{
}
