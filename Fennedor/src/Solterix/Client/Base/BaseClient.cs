/*
 * Wraps one ServiceStack JsonServiceClient per base URL and user. Each send runs inside a Polly
 * policy wrap, with the retry policy outermost and the authorisation-ensuring policy inside it;
 * the inner policy calls ReAuthenticate. Failures go through HandleException, which updates
 * ConnectionStatus and LastErrorMessage, and are then rethrown. Credentials come from the
 * constructor or from an AuthenticationRequired handler. The service client is created lazily and
 * reused, and Timeout and UserAgent are copied onto it when it is created and whenever Timeout
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Fennedor.Client.Log;
using ServiceStack;

namespace Solterix.Client.Base
{
    public enum AuthSecretType
    {
        Password,
        ApiKey
    }

    public enum ConnectionStatus
    {
        NotAuthenticated,
        Authenticated,
        ConnectionError
    }

    public class BaseClient
    {
        private static readonly ILogger _log = Logger.Factory.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This field is set only by the three-argument constructor with AuthSecretType.ApiKey.
        /// GetServiceClient turns it into a Bearer header.
        /// </summary>
        private readonly string _apiKey;

        /// <summary>
        /// Shared by all instances. Each constructor takes the current value as Id and then
        /// increments it, so the first client gets Id 0 and the second gets 1.
        /// </summary>
        private static long clientCounter = 0;

        protected readonly string _baseUrl;

        /// <summary>
        /// Stays null until GetServiceClient first runs. After that the same instance is reused for
        /// every request.
        /// </summary>
        protected JsonServiceClient _serviceClient;

        private string _username;

        private TimeSpan _timeout = TimeSpan.FromSeconds(30);

        public long Id { get; private set; }

        public string BaseUrl => _baseUrl;

        /// <summary>
        /// A new value is copied to the service client only when that client is created or when
        /// Timeout changes. Setting UserAgent alone does not update an existing client.
        /// </summary>
        public string UserAgent { get; set; }

        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                // The options are reapplied only on a real change. Before the service client
                // exists, SetHttpClientOptions returns early, and the value is applied at creation
                // instead.
                if (_timeout != value)
                {
                    _timeout = value;
                    SetHttpClientOptions();
                }
            }
        }


        public bool IsAuthenticated => ConnectionStatus == ConnectionStatus.Authenticated;

        /// <summary>
        /// Starts as NotAuthenticated, the enum's zero value. Only the three-argument constructor,
        /// a successful authentication or HandleException changes it.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get; private set; }

        public string LastErrorMessage { get; private set; }

        public string Username
        {
            get => _username;
            protected set
            {
                // The username can be set once. Assigning the same value does nothing, and so does
                // the first assignment over a null or empty value. Changing "userA" to "userB"
                // throws. This also applies when an AuthenticationRequired handler returns a
                // different username.
                if (_username == value)
                    return;
                if (!String.IsNullOrEmpty(_username))
                    throw new Exception("Username can only be set once.");
                _username = value;
            }
        }

        /// <summary>
        /// Stays null for API-key clients, which makes HasCredentials false for them. Logout clears
        /// it back to null.
        /// </summary>
        public string Password { get; protected set; }

        public event EventHandler<AuthenticationRequiredEventArgs> AuthenticationRequired;

        /// <summary>
        /// Handlers run synchronously and can change the event args in place. TryGetCredentials
        /// reads the credentials back from the args after this returns.
        /// </summary>
        private void OnAuthenticationRequired(AuthenticationRequiredEventArgs ea)
        {
            if (AuthenticationRequired != null)
            {
                AuthenticationRequired(this, ea);
            }
        }

        public event EventHandler<AuthenticatedEventArgs> Authenticated;

        private void OnAuthenticated(AuthenticatedEventArgs ea)
        {
            if (Authenticated != null)
            {
                Authenticated(this, ea);
            }
        }

        public event EventHandler LoggedOut;

        private void OnLoggedOut()
        {
            if (LoggedOut != null)
            {
                LoggedOut(this, EventArgs.Empty);
            }
        }

        public string ClientType { get; set; }

        public string ClientVersion { get; set; }

        public bool IsTrustedDevice { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }



        /// <summary>
        /// Passed to the retry policy each time a request is sent.
        /// </summary>
        public int RetryCount { get; set; } = 1;


        public BaseClient(string baseUrl)
        {
            _baseUrl = baseUrl;

            Id = clientCounter++;
        }

        /// <summary>
        /// A two-argument call binds here rather than to the overload with optional parameters. The
        /// client then stays NotAuthenticated.
        /// </summary>
        public BaseClient(string baseUrl, string username) : this(baseUrl)
        {
            Username = username;
        }


        /// <summary>
        /// Marks the client Authenticated without contacting the server. With the default null
        /// secret, Password stays null.
        /// </summary>
        public BaseClient(string baseUrl, string username, string authSecret = null,
            AuthSecretType authSecretType = AuthSecretType.Password) : this(baseUrl)
        {
            Username = username;

            switch (authSecretType)
            {
                case AuthSecretType.Password:
                    Password = authSecret;
                    break;

                case AuthSecretType.ApiKey:
                    _apiKey = authSecret;
                    break;
            }

            ConnectionStatus = ConnectionStatus.Authenticated;
        }

        public JsonServiceClient GetServiceClient()
        {
            if (_serviceClient == null)
            {
                // The proxy is read from HttpMessageHandlerFactory only at this point. Changing
                // that static property later does not affect a client that already exists.
                _serviceClient = new JsonServiceClient(_baseUrl) { Proxy = HttpMessageHandlerFactory.Proxy };
                if (!string.IsNullOrEmpty(_apiKey))
                    _serviceClient.AddHeader("Authorization", $"Bearer {_apiKey}");

                SetHttpClientOptions();
            }

            return _serviceClient;
        }


        private void SetHttpClientOptions()
        {
            if (_serviceClient == null) return;
            _serviceClient.Timeout = _timeout;
            _serviceClient.UserAgent = UserAgent;
        }


        internal void Send(IReturnVoid request)
        {
            try
            {
                // A new policy wrap is built on every call. Because the retry policy is passed
                // first, it is the outer one, so each retry attempt also passes through the
                // authorisation check.
                var policyWrap = Polly.Policy
                    .Wrap(PollyPolicy.GetDefaultRetryPolicy(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicy(ReAuthenticate));

                policyWrap.Execute(() => GetServiceClient().Send(request));
            }
            catch (Exception ex)
            {
                // HandleException records status and message first, and the bare throw then
                // rethrows the original exception with its stack trace intact.
                HandleException(ex);

                throw;
            }
        }

        internal TResponse Send<TResponse>(IReturn<TResponse> request)
        {
            try
            {
                var policyWrap = Polly.Policy
                    .Wrap(PollyPolicy.GetDefaultRetryPolicy(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicy(ReAuthenticate));

                return policyWrap.Execute(() => GetServiceClient().Send(request));
            }
            catch (Exception ex)
            {
                HandleException(ex);

                throw;
            }
        }

        internal async Task SendAsync(IReturnVoid request)
        {
            try
            {
                var policyWrap = Polly.Policy
                    .WrapAsync(PollyPolicy.GetDefaultRetryPolicyAsync(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicyAsync(ReAuthenticateAsync));

                // The asynchronous path uses the async policy variants and ReAuthenticateAsync.
                // Otherwise it matches the synchronous Send.
                await policyWrap.ExecuteAsync(async () => await GetServiceClient().SendAsync(request));
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        internal async Task<TResponse> SendAsync<TResponse>(IReturn<TResponse> request)
        {
            try
            {
                var policyWrap = Polly.Policy
                    .WrapAsync(PollyPolicy.GetDefaultRetryPolicyAsync(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicyAsync(ReAuthenticateAsync));

                return await policyWrap.ExecuteAsync(async () => await GetServiceClient().SendAsync(request));
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        internal void SendWithFile(IReturnVoid request, System.IO.FileInfo file)
        {
            try
            {
                var policyWrap = Polly.Policy
                    .Wrap(PollyPolicy.GetDefaultRetryPolicy(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicy(ReAuthenticate));

                // Posts the file together with the request DTO, using "upload" as the form field
                // name for the file.
                policyWrap.Execute(() => GetServiceClient().PostFileWithRequest(file, request, "upload"));
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        protected TResponse SendWithFile<TResponse>(IReturn<TResponse> request, System.IO.FileInfo file)
        {
            try
            {
                var policyWrap = Polly.Policy
                    .Wrap(PollyPolicy.GetDefaultRetryPolicy(RetryCount),
                        PollyPolicy.GetAuthorisationEnsuringPolicy(ReAuthenticate));

                return policyWrap.Execute(() => GetServiceClient().PostFileWithRequest<TResponse>(file, request, "upload"));
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }


        }

        private void HandleException(Exception ex)
        {
            // The loop unwraps nested AggregateExceptions, as Task-based sends produce. For
            // example, an aggregate wrapping an aggregate wrapping a WebServiceException ends at
            // the WebServiceException.
            while (ex is AggregateException)
                ex = ex.InnerException;

            if (ex is WebServiceException webEx)
            {
                LastErrorMessage = webEx.Message;

                // A 401 marks the client NotAuthenticated and raises LoggedOut. Any other HTTP
                // error status only records the message and leaves ConnectionStatus unchanged.
                // Exceptions that are not web service errors set ConnectionError.
                if (webEx.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    ConnectionStatus = ConnectionStatus.NotAuthenticated;
                    OnLoggedOut();

                    return;
                }
            }
            else
            {
                LastErrorMessage = ex.Message;
                ConnectionStatus = ConnectionStatus.ConnectionError;
            }
        }


        private bool HasCredentials()
        {
            // Both values must be non-empty. A username with no password, as with API-key clients,
            // counts as having no credentials.
            return !String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password);
        }

        private bool TryGetCredentials()
        {
            // The handler receives the current username and an empty password. Whatever it leaves
            // in the args is written back, and the username write can throw under the set-once
            // rule.
            var ea = new AuthenticationRequiredEventArgs { Username = Username, Password = "" };
            OnAuthenticationRequired(ea);

            Username = ea.Username;
            Password = ea.Password;

            return HasCredentials();
        }

        /// <summary>
        /// Returns a bool to the authorisation-ensuring policy. It uses the stored credentials, or
        /// asks the handler for them if none are stored, and turns any authentication exception
        /// into false so the original request failure can surface.
        /// </summary>
        private bool ReAuthenticate()
        {
            _log.LogTrace("Re-authenticate {Username}", Username);
            if (!HasCredentials())
            {
                if (!TryGetCredentials())
                {
                    _log.LogWarning("No credentials found, unable to re-authenticate.");
                    return false;
                }
            }
            try
            {
                InternalAuthenticate(Username, Password);
                _log.LogDebug("Re-authentication successfull for {Username}", Username);
                return true;
            }
            catch
            {
                _log.LogWarning("Re-authentication failed for {Username}", Username);
                return false;
            }
        }
        private async Task<bool> ReAuthenticateAsync()
        {
            _log.LogTrace("Re-authenticate {Username}", Username);
            if (!HasCredentials())
            {
                if (!TryGetCredentials())
                {
                    _log.LogWarning("No credentials found, unable to re-authenticate.");
                    return false;
                }
            }
            try
            {
                await InternalAuthenticateAsync(Username, Password);
                _log.LogDebug("Re-authentication successfull for {Username}", Username);
                return true;
            }
            catch
            {
                _log.LogWarning("Re-authentication failed for {Username}", Username);
                return false;
            }
        }

        protected virtual void InternalAuthenticate(string username, string password, string? authCode = null)
        {
            try
            {
                // The username is assigned before the request is sent, so a mismatch with an
                // already-set username throws before any network call.
                Username = username;
                var meta = GetAuthenticationMetaData();
                if (!string.IsNullOrEmpty(authCode))
                    meta.Add("AuthCode", authCode);

                SendAuthentication(username, password, meta);
                // The password is stored only after the server accepts it. A rejected password
                // never replaces the one held before.
                Password = password;
                LastErrorMessage = "";
                ConnectionStatus = ConnectionStatus.Authenticated;

                OnAuthenticated(new AuthenticatedEventArgs(Username, Password));
            }
            catch (WebServiceException webEx)
            {
                // On a plain 401, the handler is asked for new credentials and authentication is
                // retried recursively, without the auth code. This repeats as long as the handler
                // keeps supplying non-empty credentials. For 2FA-required or invalid-code errors,
                // the handler is not asked. Those errors go to HandleException, which reports
                // LoggedOut, and are then rethrown.
                if (webEx.StatusCode == (int)HttpStatusCode.Unauthorized && webEx.ErrorCode != "TwoFactorAuthenticationRequired" && webEx.ErrorCode != "InvalidAuthCode")
                {
                    if (TryGetCredentials())
                    {
                        InternalAuthenticate(Username, Password);
                        return;
                    }
                }
                HandleException(webEx);
                throw;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Mirrors InternalAuthenticate step for step, awaiting the send and any recursive retry.
        /// </summary>
        protected async Task InternalAuthenticateAsync(string username, string password, string? authCode = null)
        {
            try
            {
                Username = username;
                var meta = GetAuthenticationMetaData();
                if (!string.IsNullOrEmpty(authCode))
                    meta.Add("AuthCode", authCode);

                await SendAuthenticationAsync(username, password, meta);
                Password = password;
                LastErrorMessage = "";
                ConnectionStatus = ConnectionStatus.Authenticated;

                OnAuthenticated(new AuthenticatedEventArgs(Username, Password));
            }
            catch (WebServiceException webEx)
            {
                if (webEx.StatusCode == (int)HttpStatusCode.Unauthorized && webEx.ErrorCode != "TwoFactorAuthenticationRequired" && webEx.ErrorCode != "InvalidAuthCode")
                {
                    if (TryGetCredentials())
                    {
                        await InternalAuthenticateAsync(Username, Password);
                        return;
                    }
                }
                HandleException(webEx);
                throw;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses ServiceStack's "credentials" provider with RememberMe false. Callers ignore the
        /// returned response.
        /// </summary>
        private AuthenticateResponse SendAuthentication(string username, string password, Dictionary<string, string> meta)
        {
            return GetServiceClient().Send(new Authenticate
            {
                provider = "credentials",
                UserName = username,
                Password = password,
                RememberMe = false,
                Meta = meta
            });
        }

        private async Task<AuthenticateResponse> SendAuthenticationAsync(string username, string password,
            Dictionary<string, string> meta)
        {
            return await GetServiceClient().SendAsync(new Authenticate
            {
                provider = "credentials",
                UserName = username,
                Password = password,
                RememberMe = false,
                Meta = meta
            });
        }

        /// <summary>
        /// A key is added only for a non-empty value. IsTrustedDevice is sent only when a DeviceId
        /// is also present. For example, IsTrustedDevice true with an empty DeviceId sends no trust
        /// flag.
        /// </summary>
        private Dictionary<string, string> GetAuthenticationMetaData()
        {
            var meta = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(ClientType))
                meta.Add("ClientType", ClientType);
            if (!string.IsNullOrEmpty(ClientVersion))
                meta.Add("ClientVersion", ClientVersion);

            if (!string.IsNullOrEmpty(DeviceId))
                meta.Add("DeviceId", DeviceId);
            if (IsTrustedDevice && !string.IsNullOrEmpty(DeviceId))
                meta.Add("IsTrustedDevice", "true");
            if (!string.IsNullOrEmpty(DeviceName))
                meta.Add("DeviceName", DeviceName);
            return meta;
        }

        public void Logout()
        {
            try
            {
                // The logout goes through Send, so the retry and re-authentication policies apply.
                // The local state is cleared only after the server call succeeds, and Username is
                // kept.
                Send(new Authenticate { provider = "logout" });

                ConnectionStatus = ConnectionStatus.NotAuthenticated;
                Password = null;

                OnLoggedOut();
            }
            catch (Exception)
            {
                // Send already handled the error.
                throw;
            }
        }

        public async Task LogoutAsync()
        {
            try
            {
                await SendAsync(new Authenticate { provider = "logout" });

                ConnectionStatus = ConnectionStatus.NotAuthenticated;
                Password = null;

                OnLoggedOut();
            }
            catch (Exception)
            {
                // Send already handled the error.
                throw;
            }
        }


    }
}
