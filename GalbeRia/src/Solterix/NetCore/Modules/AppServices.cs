/*
 * Registers the application's services in the dependency injection container and, once the
 * ServiceStack AppHost is configured, applies proxy settings for the Fennedor API endpoint. The
 * builder hook wires two callbacks: the service-registration overload runs first, and
 * AfterConfigure runs later against the built container. Most services are singletons, so one
 * instance is shared for the application's lifetime, while the mail decoder and encoder are
 * transient. The settings singleton is built by a factory that depends on the workspace manager's
 * path, so the workspace manager is resolved first whenever settings are created.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.Reflection;

using Solterix.Logging;

using GalbeRia.ServiceInterface.MailProcessing;
using GalbeRia.ServiceInterface.Scheduler;
using GalbeRia.ServiceInterface.Workspace;
using GalbeRia.ServiceInterface.Settings;
using GalbeRia.ServiceInterface.Certificates;
using GalbeRia.ServiceInterface.ApiKeys;
using GalbeRia.ServiceInterface.ProxyManager;
using GalbeRia.ServiceInterface.ClientFactory;
using GalbeRia.ServiceInterface.KeyStore;
using GalbeRia.ServiceInterface.Accounts;
using GalbeRia.ServiceInterface.Domains;
using GalbeRia.ServiceInterface.Organizations;
using GalbeRia.ServiceInterface.Transactions;

using ServiceStack;
using System.IO;

namespace Solterix.NetCore.Modules
{
    /// <summary>
    /// Main services host config.
    /// </summary>
    public class AppServices : IHostingStartup
    {
        /// <summary>
        /// Must be a static logger instance
        /// </summary>
        private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        /// <summary>
        /// Default constructor
        /// </summary>
        public AppServices()
        {
        }

        /// <summary>
        /// Main method for configuring the application instance.
        /// </summary>
        /// <param name="builder"></param>
        public void Configure(IWebHostBuilder builder)
        {
            // The method group Configure binds to the (WebHostBuilderContext, IServiceCollection)
            // overload, the only one matching the delegate ConfigureServices takes, and
            // AfterConfigure is deferred until the AppHost is set up.
            builder.ConfigureServices(Configure)
                   .ConfigureAppHost(afterConfigure: AfterConfigure);
        }

        /// <summary>
        /// Executed after configure has run, inside the AppHost constructor.
        /// You can use this method to do application specific startup tasks.
        /// </summary>
        /// <param name="appHost"></param>
        private void AfterConfigure(ServiceStackHost appHost)
        {
            // resolve services only when the application is fully loaded
            var sp = appHost.GetApplicationServices();

            // get service dependencies
            var config = sp.GetRequiredService<IConfiguration>();

            // get required settings
            var fennedorApiEndpoint = config.GetValue<string>("App:FennedorApiEndpoint", "https://api.encryption-service.example");

            // Resolving ISettings here runs the factory registered in Configure if nothing has
            // requested it yet, so the settings file path comes from the workspace manager at this
            // point.
            var settings = sp.GetRequiredService<ISettings>();
            // The proxy manager is the same singleton other services receive, so the proxy
            // settings applied below affect every later user of it.
            var proxyManager = sp.GetRequiredService<IProxyManager>();

            // configure the fennedor proxy
            proxyManager.ApplyProxySettings(settings.Settings.ProxySettings, fennedorApiEndpoint);
        }

        /// <summary>
        /// Main method to configure the DI services.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="services"></param>
        public void Configure(WebHostBuilderContext context, IServiceCollection services)
        {
            // Registration order does not decide construction order; each singleton is created on
            // first resolution, and the hosted scheduler service is started by the host after the
            // container is built.
            services
                .AddSingleton<IWorkspaceManager, WorkspaceManager>()
                .AddSingleton<ISettings>(sp =>
                {
                    // This factory runs once, on the first request for ISettings, which in turn
                    // creates the workspace manager singleton.
                    var workspaceManager = sp.GetRequiredService<IWorkspaceManager>();
                    // For example, a WorkspacePath of /data/ws gives /data/ws/settings.json.
                    var settingsFilename = Path.Combine(workspaceManager.WorkspacePath, "settings.json");

                    // GetValue<string> with no default yields null when App:EncryptionKey is
                    // absent, and that null is passed to SettingsFile unchanged.
                    var encryptionKey = context.Configuration.GetValue<string>("App:EncryptionKey");
                    
                    // Only the file path is logged, never the encryption key.
                    _log.LogDebug("Using settings from: {settingsFilename}", settingsFilename);

                    return new SettingsFile(settingsFilename, encryptionKey);
                })
                .AddSingleton<ICertificateManager, CertificateManager>()
                .AddSingleton<IApiKeyManager, ApiKeyManager>()
                .AddSingleton<IProxyManager, ProxyManager>()
                .AddSingleton<IFennedorClientFactory, FennedorClientFactory>()
                .AddSingleton<IPrivateKeyReEncrypt, PrivateKeyUtility>()
                .AddSingleton<IPublicKeyStore, PublicKeyStoreCache>()
                .AddSingleton<IKeyProvider, KeyProvider>()
                .AddSingleton<IOrganizationRepository, OrganizationRepository>()
                .AddSingleton<IOrganizationManager, OrganizationManager>()
                .AddSingleton<IAccountRepository, AccountRepository>()
                .AddSingleton<IAccountManager, AccountManager>()
                .AddSingleton<IDomainRepository, DomainRepository>()
                .AddSingleton<IDomainManager, DomainManager>()
                .AddSingleton<ITransactionRepository, TransactionRepository>()
                .AddSingleton<ITransactionManager, TransactionManager>()
                .AddSingleton<IAccountGenerator, AccountGenerator>()
                .AddSingleton<IAccountImporter, AccountImporter>()
                .AddSingleton<IAccountSynchronizer, AccountSynchronizer>()
                .AddSingleton<IDomainSynchronizer, DomainSynchronizer>()

                .AddTransient<IMailDecoder, MailDecoder>()
                .AddTransient<IMailEncoder, MailEncoder>()
                
                .AddHostedService<SchedulerBackgroundService>()
                ;

            // Logged after all registrations are added but before any singleton has been created.
            _log.LogDebug("Configure {ClassName} done", GetType().Name);
        }
    }
}
