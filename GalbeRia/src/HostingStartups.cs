using Microsoft.AspNetCore.Hosting;

// The modules run in this order when the host is built.
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.ConfigurationInjection))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.WebHost))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.AppServices))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.Database))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.AuthRepository))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.Auth))]
[assembly: HostingStartup(typeof(Solterix.NetCore.Modules.LiteDb))]
[assembly: HostingStartup(typeof(GalbeRia.AppHost))]
