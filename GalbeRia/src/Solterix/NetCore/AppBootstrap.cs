using System;
using Serilog;
using Serilog.Extensions.Logging;
using ServiceStack;

namespace Solterix.NetCore;

public static class AppBootstrap
{
    /// <summary>
    /// Logs to the console until the host has read its Serilog configuration; the Solterix and
    /// Fennedor loggers write through it.
    /// </summary>
    public static void CreateBootstrapLogger()
    {
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .CreateBootstrapLogger();

        var loggerFactory = new SerilogLoggerFactory();
        Solterix.Logging.LogManager.Factory = loggerFactory;
        Fennedor.Client.Log.Logger.Factory = loggerFactory;
    }

    /// <summary>
    /// Registers a ServiceStack license only when the environment gives one.
    /// </summary>
    public static void ApplyServicestackLicense()
    {
        var licenseKey = Environment.GetEnvironmentVariable("SERVICESTACK_LICENSE");
        if (!string.IsNullOrEmpty(licenseKey)) Licensing.RegisterLicense(licenseKey);
    }
}
