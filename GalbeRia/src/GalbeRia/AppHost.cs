/*
 * Configures the ServiceStack host: it registers services from the assembly that holds
 * PublicKeyManagementService, sets global JSON and TypeScript generation options, builds the
 * HostConfig and installs two error handlers. Configure(Funq.Container) applies the settings and
 * calls SetupErrorHandlers last, after SetConfig. Exceptions thrown inside services are logged
 * with a new Guid and turned into a ServiceStack error DTO. Exceptions raised outside services get
 * a plain-text body and a status code written straight to the response. The IHostingStartup hook
 * registers no services.
 */
using System;
using System.Net;
using GalbeRia.ServiceInterface;
using Solterix.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceStack;
using ServiceStack.Configuration;
using ServiceStack.Host;
using ServiceStack.NativeTypes.TypeScript;
using ServiceStack.Text;
using ServiceStack.Web;

namespace GalbeRia;

public class AppHost : AppHostBase, IHostingStartup
{
    public AppHost() 
        : base(nameof(GalbeRia), typeof(PublicKeyManagementService).Assembly) { }

    public void Configure(IWebHostBuilder builder)
    {
        // The callback is empty, so this hosting-startup hook adds nothing to the service
        // collection.
        builder.ConfigureServices((_) => { });
    }

    public override void Configure(Funq.Container container)
    {
        var config = Resolve<IConfiguration>();
        // A missing key reads as false, so the Metadata feature stays off unless Development is
        // set to true.
        var isDevelopment = config.GetValue("Development", false);

        // Make dates serializable as ISO8601 as Javascript UTC
        // https://docs.servicestack.net/json-c-sharp
        JsConfig.DateHandler = DateHandler.ISO8601;
        
        // Enable deserializing TimeSpan as ISO8601 or .net TimeSpan
        JsConfig.TimeSpanHandler = TimeSpanHandler.StandardFormat;

        // We want type information 
        JsConfig.ExcludeTypeInfo = false;

        // Generated TypeScript DTOs use Uint8Array for C# byte[] return types; the key built here
        // is "Byte[]".
        TypeScriptGenerator.ReturnTypeAliases[nameof(Byte)+"[]"] = "Uint8Array";

        var hostConfig = new HostConfig()
        {
            // Since the client is usually browser we prefer json 
            DefaultContentType = MimeTypes.Json,

            // set back to default ServiceStack 500 errors format
            WriteErrorsToResponse = true,
            UseSameSiteCookies = true,

            // feature settings
            EnableFeatures = isDevelopment ? Feature.All : Feature.All.Remove(Feature.Metadata)
        };

        this.SetConfig(hostConfig);

        SetupErrorHandlers();
    }

    public void SetupErrorHandlers()
    {
        _log.LogDebug("Configure app host {ClassName} ...", GetType().Name);

        // The Guid only goes into the log and not into the response, so it identifies the log
        // entry alone.
        ServiceExceptionHandlers.Add((httpReq, request, exception) =>
        {
            var errorId = Guid.NewGuid();
            var exceptionName = exception.GetType().Name;
            var message = exception.Message;
            _log.LogError(exception, "Service Error: {ExceptionName}: {Message}; Id:{ErrorId}", exceptionName, message, errorId);

            return DtoUtils.CreateErrorResponse(request, exception);
        });

        // Runs for exceptions outside service execution, such as a failure while the request is
        // read, and writes the body itself instead of returning a DTO.
        UncaughtExceptionHandlers.Add(async (httpReq, httpRes, operationName, exception) =>
        {
            var errorId = Guid.NewGuid();
            var exceptionName = exception.GetType().Name;
            var message = exception.Message;
            _log.LogError(exception, "Error: {ExceptionName}: {Message}; Operation:{OperationName}; Id:{ErrorId}",
                exceptionName, message, operationName, errorId);


            string error;
            // Specially handle bad request, here usually the query string is malformed.
            if (exception is Microsoft.AspNetCore.Http.BadHttpRequestException bad)
            {
                // BadHttpRequestException carries its own status code, for example 400, so that
                // code is passed through instead of 500.
                httpRes.StatusCode = bad.StatusCode;
                error = bad.Message;
            }
            else
            {
                httpRes.StatusCode = (int)HttpStatusCode.InternalServerError;
                error = $"Error: {exceptionName}: {exception.Message}; Operation:{operationName}";
            }

            await httpRes.WriteAsync(error);
            // The request is ended once the text is written, so later handlers don't add to this
            // response.
            httpRes.EndRequest(skipHeaders: true);
        });

        _log.LogDebug("Configure app host {ClassName} done", GetType().Name);
    }

    /// <summary>
    /// Resolved once through reflection on the declaring type of the static initializer, which is
    /// AppHost.
    /// </summary>
    private static readonly ILogger _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType!);
}
