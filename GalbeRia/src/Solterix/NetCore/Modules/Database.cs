/*
 * Registers a SQLite connection factory as a singleton and adds the OrmLite admin database UI
 * plugin. The factory is built on first resolution, when it asks IWorkspaceManager for the
 * database folder, and it points at GalbeRia.sqlite inside that folder.
 */
using System.IO;
using GalbeRia.ServiceInterface.Workspace;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceStack;
using ServiceStack.Data;
using ServiceStack.OrmLite;

namespace Solterix.NetCore.Modules;

public class Database : IHostingStartup
{
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureServices(ConfigureServices);

        // Runs during AppHost configuration, after the services above are registered.
        builder.ConfigureAppHost(ConfigureAppHost);
    }

    public void ConfigureServices(WebHostBuilderContext context, IServiceCollection services)
    {
        services.AddSingleton<IDbConnectionFactory>(sp =>
        {
            // The workspace manager is resolved inside the factory, so it only has to be
            // registered by the time the connection factory is first requested.
            var workspaceManager = sp.GetRequiredService<IWorkspaceManager>();
            var dbFilename = Path.Combine(workspaceManager.DatabasePath, "GalbeRia.sqlite");
            _log.LogDebug("Using database: {dbFilename}", dbFilename);
            return new OrmLiteConnectionFactory(dbFilename, SqliteDialect.Provider);
        });
        
        _log.LogDebug("Configure {ClassName} done", GetType().Name);
    }

    public void ConfigureAppHost(IAppHost appHost)
    {
        // A browsable UI for developers to manage OrmLite
        appHost.Plugins.Add(new AdminDatabaseFeature());
    }

    private static readonly ILogger _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
}
