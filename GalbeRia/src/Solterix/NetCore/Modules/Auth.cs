/*
 * Hosting-startup module that sets up authentication in two phases. Configure(IServiceCollection)
 * registers an in-memory cache as ICacheClient. Configure(IAppHost) builds an AuthFeature with
 * GalbeRiaSession sessions and three providers: API key with secret keys only, credentials and
 * basic auth. Session lifetimes are read from configuration in seconds and replace the feature
 * defaults only when positive.
 */
using System;
using System.Collections.Generic;
using GalbeRia.ServiceInterface;
using GalbeRia.ServiceInterface.Auth;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Caching;
using ServiceStack.Configuration;

namespace Solterix.NetCore.Modules;

public class Auth : IHostingStartup, IConfigureAppHost
{
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureServices(Configure);
    }

    public void Configure(IServiceCollection services)
    {
        // One in-process cache is shared for the app's lifetime, so anything kept in it, sessions
        // included, is lost on restart.
        services.AddSingleton<ICacheClient>(new MemoryCacheClient());

        _log.LogDebug("Configure {ClassName} done", GetType().Name);
    }

    public void Configure(IAppHost appHost)
    {
        var config = appHost.Resolve<IConfiguration>();

        // Enable Authentication
        var authFeature = new AuthFeature(
            // Use custom user session with users flags and devices
            () => new GalbeRiaSession(),
            new IAuthProvider[]
            {
                // We need the credentials for the password change request 
                new CustomApiKeyAuthProvider{
                    RequireSecureConnection = false, 
                    KeyTypes = new[] { ApiKeyAuthProvider.KeyType.Secret },
                    ServiceRoutes = new Dictionary<Type, string[]>()
                },
                new CredentialsAuthProvider(),
                new BasicAuthProvider(),
            })
        {
            // We use custom
            IncludeAssignRoleServices = false
        };

        // Adjust expiry
        var sessionExpiry = GetSessionExpiry("App:Auth:SessionExpiry");
        // A null value leaves the AuthFeature default expiry in place.
        if (sessionExpiry != null) authFeature.SessionExpiry = sessionExpiry;

        var permanentSessionExpiry = GetSessionExpiry("App:Auth:PermanentSessionExpiry");
        if (permanentSessionExpiry != null) authFeature.PermanentSessionExpiry = permanentSessionExpiry;

        appHost.Plugins.Add(authFeature);

        _log.LogDebug("Register AuthFeature done.");

        // Ends the method here so execution doesn't run into the local function below.
        return;

        TimeSpan? GetSessionExpiry(string configPath)
        {
            // A missing key yields -1, and zero or negative counts as unset; for example, 3600
            // gives one hour and 0 gives null.
            var sec = config.GetValue(configPath, -1);
            return sec > 0 ? TimeSpan.FromSeconds(sec) : null;
        }
    }

    private static readonly ILogger _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
}
