using ServiceStack.Auth;

namespace GalbeRia.ServiceInterface.Auth;

/// <summary>
/// Signs in with a user's API key from the auth repository (see ApiKeyManager).
/// </summary>
public class CustomApiKeyAuthProvider : ApiKeyAuthProvider
{
}
