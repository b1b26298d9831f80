/*
 * Adds configuration sources at startup and writes every resulting setting to the debug log.
 * Sources are layered so that later ones override earlier keys: config/appsettings.json, then
 * config/appsettings.Development.json, then environment variables with the CONF_ prefix, then
 * command-line arguments.
 */
using System;
using System.Linq;
using System.Reflection;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Solterix.NetCore.Modules;

/// <summary>
/// Inject configuration when startup
/// </summary>
public class ConfigurationInjection:IHostingStartup
{
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(Configure);
    }

    private void Configure(WebHostBuilderContext context, IConfigurationBuilder configBuilder)
    {
        var basePath = AppContext.BaseDirectory;
        configBuilder
            .SetBasePath(basePath)
            .AddJsonFile("config/appsettings.json", optional:true)
            .AddJsonFile("config/appsettings.Development.json", optional:true)
            .AddEnvironmentVariables("CONF_")
            .AddCommandLine(Environment.GetCommandLineArgs().Skip(1).ToArray());

        _log.LogDebug("App configuration {ClassName} done", GetType().Name);

        // Dump configuration
        DumpConfiguration(configBuilder.Build());
    }

    private void DumpConfiguration(IConfiguration configuration)
    {
        _log.LogDebug("-----------------------------");

        var configValues = configuration.AsEnumerable()
            .Where(c => c.Value != null)
            .OrderBy(c => c.Key);

        foreach (var confvalue in configValues)
        {
            // The key is padded to 50 characters so the values line up in the log.
            _log.LogDebug($"{confvalue.Key,-50}: {confvalue.Value}");
        }

        _log.LogDebug("-----------------------------");
    }

    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
}
