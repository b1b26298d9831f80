// Stand-in of ServiceStack's host configuration (ServiceStack is not served here): HostConfig and
// Feature (the /metadata list of operations only when enabled), the service and uncaught
// exception handlers, DtoUtils, response writing, NetCoreAppSettings and the TypeScript alias map.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using ServiceStack.Configuration;
using ServiceStack.Host;
using ServiceStack.Text;
using ServiceStack.Web;

namespace ServiceStack.Host
{
    /// <summary>Handles an exception thrown by a service; a non-null result is written as the error body.</summary>
    public delegate object HandleServiceExceptionDelegate(IRequest httpReq, object request, Exception ex);

    /// <summary>Handles an exception outside a service (reading the request); it writes the response itself.</summary>
    public delegate Task HandleUncaughtExceptionDelegate(IRequest httpReq, IResponse httpRes, string operationName, Exception ex);
}

namespace ServiceStack.Configuration
{
    /// <summary>The host's settings; the stand-in's only kind is NetCoreAppSettings.</summary>
    public interface IAppSettings
    {
    }
}

namespace ServiceStack.NativeTypes.TypeScript
{
    /// <summary>Type aliases for generated TypeScript; kept only, the stand-in generates no types.</summary>
    public static class TypeScriptGenerator
    {
        public static Dictionary<string, string> ReturnTypeAliases { get; } = new();
    }
}

namespace ServiceStack
{
    [Flags]
    public enum Feature : long
    {
        None = 0,
        Metadata = 1 << 0,
        All = long.MaxValue,
    }

    public static class FeatureExtensions
    {
        public static Feature Remove(this Feature features, Feature feature) => features & ~feature;
    }

    public class HostConfig
    {
        public string DefaultContentType { get; set; } = MimeTypes.Json;
        public bool WriteErrorsToResponse { get; set; } = true;
        public bool UseSameSiteCookies { get; set; }
        public Feature EnableFeatures { get; set; } = Feature.All;
    }

    public class NetCoreAppSettings : IAppSettings
    {
        public NetCoreAppSettings(IConfiguration configuration) { Configuration = configuration; }

        public IConfiguration Configuration { get; }
    }

    public static class DtoUtils
    {
        public static object CreateErrorResponse(object request, Exception ex) => new ErrorResponse
        {
            ResponseStatus = new ResponseStatus { ErrorCode = (ex as HttpError)?.ErrorCode ?? ex.GetType().Name, Message = ex.Message },
        };
    }

    public static class ResponseExtensions
    {
        public static Task WriteAsync(this IResponse response, string text) => ((HttpResponse)response.OriginalResponse).WriteAsync(text);

        /// <summary>Completes the response: nothing more is sent.</summary>
        public static void EndRequest(this IResponse response, bool skipHeaders = false) =>
            ((HttpResponse)response.OriginalResponse).CompleteAsync().GetAwaiter().GetResult();
    }

    public abstract partial class ServiceStackHost
    {
        public HostConfig Config { get; private set; } = new();
        public IAppSettings AppSettings { get; set; }
        public List<HandleServiceExceptionDelegate> ServiceExceptionHandlers { get; } = new();
        public List<HandleUncaughtExceptionDelegate> UncaughtExceptionHandlers { get; } = new();

        public void SetConfig(HostConfig config) => Config = config;

        internal async Task HandleException(NetCoreRequest request, string operationName, Exception exception)
        {
            if (request.Dto == null && UncaughtExceptionHandlers.Count > 0)
            {
                foreach (var handler in UncaughtExceptionHandlers)
                    await handler(request, request, operationName, exception);
                return;
            }
            var body = ServiceExceptionHandlers.Select(h => h(request, request.Dto, exception)).FirstOrDefault(r => r != null);
            await ServiceRunner.WriteError(request.Context, exception, body);
        }

        private void MapFeatures(IEndpointRouteBuilder endpoints, IEnumerable<Type> services)
        {
            if (!Config.EnableFeatures.HasFlag(Feature.Metadata)) return;
            var operations = services.SelectMany(s => s.GetMethods()).Select(m => m.GetParameters())
                .Where(p => p.Length == 1 && p[0].ParameterType.GetCustomAttributes(typeof(RouteAttribute), true).Length > 0)
                .Select(p => p[0].ParameterType.Name).Distinct().OrderBy(n => n).ToList();
            endpoints.MapGet("/metadata", context =>
            {
                context.Response.ContentType = MimeTypes.Json;
                return context.Response.WriteAsync(operations.ToJson());
            });
        }
    }
}
