/*
 * Registers an OrmLite auth repository over the shared IDbConnectionFactory, then, during AppHost
 * configuration, creates the auth tables and seeds an admin user. The repository singleton is
 * built on first resolution, so the connection factory must be registered by then. Seeding runs on
 * every start but does nothing once a user named admin exists.
 */
using System.Collections.Generic;
using GalbeRia.ServiceInterface.Auth;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Data;

namespace Solterix.NetCore.Modules;

public class AuthRepository : IHostingStartup, IConfigureAppHost
{
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureServices(Configure);
    }

    public void Configure(IServiceCollection services)
    {
        services.AddSingleton<IAuthRepository>(sp => new OrmLiteAuthRepository<ServiceUser, ServiceUserDetails>(sp.Resolve<IDbConnectionFactory>())
        {
            // We need to specify the user type, so use single roles table.
            UseDistinctRoleTables = false
        });

        _log.LogDebug("Configure {ClassName} done", GetType().Name);
    }

    public void Configure(IAppHost appHost)
    {
        // Failsafe for missing AuthTables
        var authRepo = appHost.Resolve<IAuthRepository>();
        // Creates any missing auth tables so the admin lookup below works on a fresh database.
        authRepo.InitSchema();
        
        // Create the admin user with the password from the configuration
        CreateAdminUser(authRepo, appHost.Resolve<IConfiguration>().GetValue<string>("App:Auth:AdminPassword"));

        _log.LogDebug("Register AuthFeature done.");
    }

    private void CreateAdminUser(IAuthRepository authRepo, string password)
    {
        // An existing admin account is left as it is, so changing AdminPassword later doesn't
        // change that account's password.
        if (authRepo.GetUserAuthByUserName("admin") != null) return;

        var newAdminUser = new ServiceUser { UserName = "admin", DisplayName = "Administrator" };
        var user = authRepo.CreateUserAuth(newAdminUser, password);
        var rolesToAssign = new List<string> { RoleNames.Admin };

        // The new account gets only the role named by RoleNames.Admin.
        authRepo.AssignRoles(user, rolesToAssign);
    }

    private static readonly ILogger _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
}
