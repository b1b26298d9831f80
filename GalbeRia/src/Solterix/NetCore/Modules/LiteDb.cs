/*
 * Migrates a legacy LiteDB file, GalbeRia.db in the workspace database folder, into the SQLite
 * repositories once, after the AppHost has been configured. The run is skipped when a .migrated
 * marker file exists or when there is no source file. On success the source is renamed with the
 * .migrated suffix, which keeps the old data and serves as the marker on later starts. If the
 * migration throws, the file is not renamed, so the migration runs again on the next start.
 */
using System.IO;
using GalbeRia.ServiceInterface;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.LiteDB;
using GalbeRia.ServiceInterface.Organizations;
using GalbeRia.ServiceInterface.Workspace;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceStack;

namespace Solterix.NetCore.Modules;

public class LiteDb : IHostingStartup
{
    public void Configure(IWebHostBuilder builder)
    {
        // Passed as afterConfigure, so it runs after the AppHost and its plugins are configured
        // and the repositories resolve against a configured host.
        builder.ConfigureAppHost(afterConfigure: AfterConfigureAppHost);
    }

    public void AfterConfigureAppHost(IAppHost appHost)
    {
        _log.LogDebug("Check if legacy LiteDB must be migrated ...");

        var serviceProvider = appHost.GetApplicationServices();

        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        var workspaceManager = serviceProvider.GetRequiredService<IWorkspaceManager>();

        var liteDbFilename = Path.Combine(workspaceManager.DatabasePath, "GalbeRia.db");

        var fileInfo = new FileInfo(liteDbFilename);

        var sourceFilename = fileInfo.FullName;
        // For example, /data/GalbeRia.db becomes /data/GalbeRia.db.migrated.
        var migratedFilename = sourceFilename + ".migrated";

        // The marker is checked first, so a renamed file is never migrated twice even if a new
        // GalbeRia.db appears.
        if (File.Exists(migratedFilename))
        {
            _log.LogDebug("Legacy LiteDB was already migrated");
            return;
        }

        if (!File.Exists(sourceFilename))
        {
            _log.LogDebug("No legacy LiteDB '{FileName}' found", sourceFilename);
            return;
        }

        _log.LogDebug("Migrate legacy database: {FileName}", sourceFilename);

        using var db = new LiteDB.LiteDatabase(sourceFilename);

        var organizationRepository = serviceProvider.GetRequiredService<IOrganizationRepository>();
        var accountRepository = serviceProvider.GetRequiredService<IAccountRepository>();
        var domainRepository = serviceProvider.GetRequiredService<IDomainRepository>();

        var migrator = new LiteDbMigrator(db, organizationRepository, accountRepository, domainRepository);

        migrator.MigrateToSqlite();
        // The database is closed before the move because an open file can block the rename; the
        // using declaration alone would close it only at the end of the method.
        db.Dispose();
        
        File.Move(sourceFilename, migratedFilename);

        _log.LogDebug("Migrate legacy database finished");
    }

    private static readonly ILogger _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
}
