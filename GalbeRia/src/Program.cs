/*
 * Top-level entry point that starts the web app, optionally as a Windows service, and returns 0 on
 * normal shutdown or 1 if any exception escapes. A bootstrap logger is created before the try so
 * startup failures can be logged, and the finally block flushes it. Serilog, the pid file,
 * lifetime log messages, request logging, forwarded headers, the ServiceStack AppHost and the
 * Quasar UI are wired in that order, and then app.Run blocks until shutdown.
 */
using System;
using System.Net.Security;
using System.Runtime.Loader;
using GalbeRia;
using GalbeRia.ServiceInterface;
using Solterix.NetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using ServiceStack;
using ILogger = Microsoft.Extensions.Logging.ILogger;

AppBootstrap.CreateBootstrapLogger();

#pragma warning disable CS0618
System.Net.ServicePointManager.ServerCertificateValidationCallback = (_, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

#pragma warning restore CS0618

try
{
    AppBootstrap.ApplyServicestackLicense();
    // After this, relative paths resolve against the binary path instead of the directory the
    // process was started from.
    AppService.ChangeWorkingDirectory(AppService.BinPath);

    var builder = WebApplication.CreateBuilder(new WebApplicationOptions()
    {
        Args = args,
        ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : default
    });

    builder.Host
        .UseWindowsService();

    // Configure Serilog
    builder.Host.UseSerilog((context, loggerConfiguration) =>
    {
        // Falls back to an empty string when App:ServiceName is missing, so the ServiceName
        // property is still attached.
        var serviceName = context.Configuration.GetValue("App:ServiceName", "");

        loggerConfiguration
            .ReadFrom.Configuration(context.Configuration)
            .Enrich.WithProperty("ServiceName", serviceName)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId();
    });

    var app = builder.Build();

    Log.Debug("Configure services done");

    // Store pid
    AppService.WritePidFile(app.Configuration);

    var lifetime = app.Lifetime;
    lifetime.ApplicationStarted.Register(() => { Log.Information("Application is ready and listening on: {Url}", string.Join(", ", app.Urls)); });
    lifetime.ApplicationStopping.Register(() => { Log.Information("Application is stopping ..."); });
    lifetime.ApplicationStopped.Register(() => { Log.Information("Application has been stopped"); });

    app.UseSerilogRequestLogging(options =>
    {
        // Emit debug-level events instead of the defaults
        options.GetLevel = (httpContext, elapsed, ex) => ex == null && httpContext.Response.StatusCode <= 499
            ? Serilog.Events.LogEventLevel.Debug
            : Serilog.Events.LogEventLevel.Error;
    });
    // Store client IP
    app.UseForwardedHeaders(new ForwardedHeadersOptions
    {
        ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
    });

    app.UseServiceStack(new AppHost
    {
        AppSettings = new NetCoreAppSettings(app.Configuration)
    });

    // Server static Quasar files and enable client side routing
    var uiPath = app.Configuration.GetValue<string>("App:UiPath", "wwwroot");
    // App:UiPath defaults to wwwroot and is made absolute before the Quasar app is served from it.
    app.AddQuasarApplication(AppService.ResolveAbsolutePath(uiPath));

    app.Run();

    Log.Debug("Application terminated normally");
    return 0;
}
catch (Exception exception)
{
    Log.Fatal(exception, "Application terminated unexpectedly");
    return 1;
}
finally
{
    Log.CloseAndFlush();
}
