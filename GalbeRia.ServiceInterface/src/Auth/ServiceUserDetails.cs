using ServiceStack.Auth;

namespace GalbeRia.ServiceInterface.Auth;

/// <summary>
/// The provider details of a <see cref="ServiceUser"/>.
/// </summary>
public class ServiceUserDetails : UserAuthDetails
{
}
