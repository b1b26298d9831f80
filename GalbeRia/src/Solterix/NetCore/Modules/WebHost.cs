/*
 * Configures Kestrel for the web host by clearing the URL list, raising the request body limit and
 * taking the HTTPS server certificate from the certificate manager in the AppHost's container.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using GalbeRia.ServiceInterface.Certificates;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Solterix.Logging;
using ServiceStack;

namespace Solterix.NetCore.Modules
{
    /// <summary>
    /// Main web host configuration settings.
    /// </summary>
    public class WebHost : IHostingStartup
    {
        /// <summary>
        /// Default class logger
        /// </summary>
        private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
       
        /// <summary>
        /// Webhost instance
        /// </summary>
        public WebHost()
        { }
        
        /// <summary>
        /// Configures webhost.
        /// </summary>
        /// <param name="builder"></param>
        public void Configure(IWebHostBuilder builder)
        {
            // An empty array sets the URL setting to an empty value, replacing URLs given earlier
            // through this builder setting.
            builder.UseUrls(new string[] { })
                   .UseKestrel((builderContext, options) =>
                   {
                       // 100 * 1024 * 1024 is 104,857,600 bytes, so request bodies up to 100 MB
                       // are accepted.
                       options.Limits.MaxRequestBodySize = 100 * 1024 * 1024;

                       options.ConfigureHttpsDefaults(listenOptions =>
                       {
                           // The service provider is reached through the static
                           // ServiceStackHost.Instance, so this callback relies on the AppHost
                           // already existing when HTTPS defaults are applied.
                           var sp = ServiceStackHost.Instance.GetApplicationServices();
                           var certificateManager = sp.GetRequiredService<ICertificateManager>();

                           listenOptions.ServerCertificate = certificateManager.GetServerCertificate();
                       });
                   });
        }
    }
}
