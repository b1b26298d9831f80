// Stand-in of ServiceStack's AuthFeature and auth providers (ServiceStack is not served here):
// POST /auth/{provider} signs in with credentials (or basic) and keeps the session in the
// ICacheClient behind the "ss-id" cookie; /auth/logout ends it; a request with
// "Authorization: Bearer <api key>" or "Authorization: Basic ..." is signed in for itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ServiceStack.Auth;
using ServiceStack.Caching;
using ServiceStack.Web;

namespace ServiceStack.Auth
{
    public interface IAuthProvider
    {
        string Provider { get; }
    }

    public abstract class AuthProvider : IAuthProvider
    {
        public string Provider { get; protected set; }

        protected static IAuthRepository GetAuthRepository(IRequest request) =>
            ((NetCoreRequest)request).Context.RequestServices.GetRequiredService<IAuthRepository>();
    }

    public class CredentialsAuthProvider : AuthProvider
    {
        public CredentialsAuthProvider() { Provider = "credentials"; }

        public virtual bool TryAuthenticate(IRequest request, string userName, string password, out IUserAuth userAuth)
        {
            userAuth = null;
            return !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password)
                   && GetAuthRepository(request).TryAuthenticate(userName, password, out userAuth);
        }
    }

    /// <summary>User name and password from an "Authorization: Basic" header.</summary>
    public class BasicAuthProvider : CredentialsAuthProvider
    {
        public BasicAuthProvider() { Provider = "basic"; }

        internal static (string UserName, string Password) ReadHeader(string header)
        {
            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                var colon = text.IndexOf(':');
                return colon < 0 ? (null, null) : (text.Substring(0, colon), text.Substring(colon + 1));
            }
            catch (FormatException)
            {
                return (null, null);
            }
        }
    }

    /// <summary>An API key from the IManageApiKeys repository, sent as "Authorization: Bearer &lt;key&gt;".</summary>
    public class ApiKeyAuthProvider : AuthProvider
    {
        public static class KeyType
        {
            public const string Secret = "secret";
            public const string Publishable = "publishable";
        }

        public ApiKeyAuthProvider() { Provider = "apikey"; }

        public string[] KeyTypes { get; set; } = { KeyType.Secret };
        public bool RequireSecureConnection { get; set; } = true;
        /// <summary>Routes of the API key management services; the stand-in serves none.</summary>
        public Dictionary<Type, string[]> ServiceRoutes { get; set; }

        public virtual IUserAuth GetUserAuthByApiKey(IRequest request, string key)
        {
            if (RequireSecureConnection && !((NetCoreRequest)request).Context.Request.IsHttps)
                throw HttpError.Forbidden("Sending ApiKey over insecure connection forbidden");
            var repository = GetAuthRepository(request);
            var apiKey = (repository as IManageApiKeys)?.GetApiKey(key);
            // An unknown, cancelled, expired or wrong-type key gives null here, so the request
            // goes on without a signed-in user. ServiceStack's provider instead rejects such a key
            // with an error response.
            if (apiKey == null || apiKey.CancelledDate != null || apiKey.ExpiryDate <= DateTime.UtcNow || !KeyTypes.Contains(apiKey.KeyType))
                return null;
            return repository.GetUserAuth(apiKey.UserAuthId);
        }
    }

    internal class AuthenticateService : Service
    {
        public object Any(Authenticate request) => AuthFeature.Get((NetCoreRequest)Request).Authenticate((NetCoreRequest)Request, request);
    }
}

namespace ServiceStack
{
    public class AuthFeature : IPlugin
    {
        public const string SessionCookie = "ss-id";
        private const string SessionItem = "__session";
        private readonly ICacheClient _ownCache = new MemoryCacheClient();

        public AuthFeature(Func<IAuthSession> sessionFactory, IAuthProvider[] authProviders)
        {
            SessionFactory = sessionFactory;
            AuthProviders = authProviders;
        }

        public Func<IAuthSession> SessionFactory { get; }
        public IAuthProvider[] AuthProviders { get; }
        public TimeSpan? SessionExpiry { get; set; } = TimeSpan.FromDays(14);
        public TimeSpan? PermanentSessionExpiry { get; set; } = TimeSpan.FromDays(14);
        /// <summary>The stand-in has no role assignment services either way.</summary>
        public bool IncludeAssignRoleServices { get; set; } = true;

        public void Register(IAppHost appHost) => ((ServiceStackHost)appHost).ExtraServices.Add(typeof(AuthenticateService));

        internal static AuthFeature Get(NetCoreRequest request) => request.Host.Plugins.OfType<AuthFeature>().FirstOrDefault();

        /// <summary>The request's session: an unauthenticated one when nothing signs it in.</summary>
        public static IAuthSession GetSession(IRequest request)
        {
            var netRequest = (NetCoreRequest)request;
            if (netRequest.Items.TryGetValue(SessionItem, out var found)) return (IAuthSession)found;
            var feature = Get(netRequest);
            var session = feature?.LoadSession(netRequest) ?? new AuthUserSession { CreatedAt = DateTime.UtcNow };
            netRequest.Items[SessionItem] = session;
            return session;
        }

        private ICacheClient Cache(NetCoreRequest request) => request.Context.RequestServices.GetService<ICacheClient>() ?? _ownCache;

        private static string SessionKey(string id) => "urn:iauthsession:" + id;

        private IAuthSession LoadSession(NetCoreRequest request)
        {
            var header = request.GetHeader("Authorization");
            IUserAuth userAuth = null;
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && AuthProviders.OfType<ApiKeyAuthProvider>().FirstOrDefault() is { } apiKeyProvider)
            {
                userAuth = apiKeyProvider.GetUserAuthByApiKey(request, header.Substring(7).Trim());
                return userAuth == null ? NewSession() : CreateSession(userAuth, apiKeyProvider.Provider);
            }
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                && AuthProviders.OfType<BasicAuthProvider>().FirstOrDefault() is { } basicProvider)
            {
                var (userName, password) = BasicAuthProvider.ReadHeader(header);
                return basicProvider.TryAuthenticate(request, userName, password, out userAuth)
                    ? CreateSession(userAuth, basicProvider.Provider)
                    : NewSession();
            }
            var id = request.Context.Request.Cookies[SessionCookie];
            return (id != null ? Cache(request).Get<IAuthSession>(SessionKey(id)) : null) ?? NewSession();
        }

        private IAuthSession NewSession()
        {
            var session = SessionFactory?.Invoke() ?? new AuthUserSession();
            session.CreatedAt = DateTime.UtcNow;
            return session;
        }

        private IAuthSession CreateSession(IUserAuth userAuth, string provider)
        {
            var session = NewSession();
            session.Id = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
            session.UserAuthId = userAuth.Id.ToString();
            session.UserAuthName = userAuth.UserName ?? userAuth.Email;
            session.UserName = userAuth.UserName;
            session.DisplayName = userAuth.DisplayName;
            session.Email = userAuth.Email;
            session.Roles = userAuth.Roles?.ToList() ?? new List<string>();
            session.Permissions = userAuth.Permissions?.ToList() ?? new List<string>();
            session.AuthProvider = provider;
            session.IsAuthenticated = true;
            return session;
        }

        internal AuthenticateResponse Authenticate(NetCoreRequest request, Authenticate dto)
        {
            var provider = dto.provider?.ToLowerInvariant();
            if (provider == "logout")
            {
                var current = GetSession(request);
                if (current.Id != null) Cache(request).Remove(SessionKey(current.Id));
                request.Context.Response.Cookies.Delete(SessionCookie);
                request.Items[SessionItem] = NewSession();
                return new AuthenticateResponse();
            }
            if (provider == null)
            {
                var current = GetSession(request);
                if (!current.IsAuthenticated) throw HttpError.Unauthorized("Not Authenticated");
                return ToResponse(current);
            }

            var credentials = AuthProviders.OfType<CredentialsAuthProvider>().FirstOrDefault(p => p.Provider == provider)
                              ?? throw HttpError.NotFound($"No configuration was added for OAuth provider '{provider}'");
            var (userName, password) = (dto.UserName, dto.Password);
            var header = request.GetHeader("Authorization");
            if (userName == null && credentials is BasicAuthProvider && header?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
                (userName, password) = BasicAuthProvider.ReadHeader(header);
            if (!credentials.TryAuthenticate(request, userName, password, out var userAuth))
                throw HttpError.Unauthorized("Invalid UserName or Password");

            var session = CreateSession(userAuth, credentials.Provider);
            var permanent = dto.RememberMe == true;
            var expiry = (permanent ? PermanentSessionExpiry : SessionExpiry) ?? TimeSpan.FromDays(14);
            Cache(request).Set(SessionKey(session.Id), session, expiry);
            // A remembered sign-in keeps its session under this same ss-id cookie, which is only
            // given an expiry. ServiceStack instead keeps permanent sessions under a separate
            // ss-pid cookie.
            request.Context.Response.Cookies.Append(SessionCookie, session.Id, new CookieOptions
            {
                HttpOnly = true,
                Path = "/",
                Expires = permanent ? DateTimeOffset.UtcNow + expiry : null,
            });
            request.Items[SessionItem] = session;
            return ToResponse(session);
        }

        private static AuthenticateResponse ToResponse(IAuthSession session) =>
            new() { UserId = session.UserAuthId, SessionId = session.Id, UserName = session.UserName };
    }
}
