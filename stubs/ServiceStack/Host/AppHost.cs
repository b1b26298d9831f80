// Stand-in of ServiceStack's host (ServiceStack is not served here): AppHostBase on ASP.NET Core,
// its start-up order (ConfigureAppHost hooks, IConfigureAppHost, Configure, plugins) and the
// mapping of the services' request DTO routes onto endpoints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Funq
{
    /// <summary>The IoC container handed to Configure: the application's service provider.</summary>
    public class Container
    {
        public Container(IServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }

        public IServiceProvider ServiceProvider { get; }

        public T Resolve<T>() => ServiceProvider.GetRequiredService<T>();
    }
}

namespace ServiceStack
{
    public interface IPlugin
    {
        void Register(IAppHost appHost);
    }

    public interface IAppHost
    {
        List<IPlugin> Plugins { get; }
        T Resolve<T>();
        IServiceProvider GetApplicationServices();
    }

    /// <summary>Types in the AppHost's and the service assemblies that configure the host before Configure runs.</summary>
    public interface IConfigureAppHost
    {
        void Configure(IAppHost appHost);
    }

    public abstract class ServiceStackHost : IAppHost
    {
        protected ServiceStackHost(string serviceName, params Assembly[] serviceAssemblies)
        {
            ServiceName = serviceName;
            ServiceAssemblies = serviceAssemblies.ToList();
        }

        public static ServiceStackHost Instance { get; private set; }

        public string ServiceName { get; }
        public List<Assembly> ServiceAssemblies { get; }
        public List<IPlugin> Plugins { get; } = new();
        public Funq.Container Container { get; private set; }
        public IApplicationBuilder App { get; private set; }

        /// <summary>Service types added by plugins (the auth service).</summary>
        internal List<Type> ExtraServices { get; } = new();

        public abstract void Configure(Funq.Container container);

        public T Resolve<T>() => Container.Resolve<T>();

        public IServiceProvider GetApplicationServices() => App.ApplicationServices;

        internal void Init(IApplicationBuilder app)
        {
            App = app;
            Instance = this;
            Container = new Funq.Container(app.ApplicationServices);

            var hooks = app.ApplicationServices.GetServices<AppHostHook>().ToList();
            foreach (var hook in hooks) hook.Before?.Invoke(this);
            var assemblies = ServiceAssemblies.Append(GetType().Assembly).Distinct().ToList();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => typeof(IConfigureAppHost).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                ((IConfigureAppHost)Activator.CreateInstance(type)).Configure(this);
            Configure(Container);
            foreach (var hook in hooks) hook.After?.Invoke(this);
            foreach (var plugin in Plugins.ToList()) plugin.Register(this);

            var endpoints = app as IEndpointRouteBuilder
                            ?? throw new InvalidOperationException("UseServiceStack needs a WebApplication");
            var services = ServiceAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract)
                .Concat(ExtraServices).Distinct();
            foreach (var serviceType in services)
                ServiceRunner.MapService(this, endpoints, serviceType);
        }
    }

    public abstract class AppHostBase : ServiceStackHost
    {
        protected AppHostBase(string serviceName, params Assembly[] serviceAssemblies)
            : base(serviceName, serviceAssemblies) { }
    }

    internal record AppHostHook(Action<ServiceStackHost> Before, Action<ServiceStackHost> After);

    public static class AppHostExtensions
    {
        public static IApplicationBuilder UseServiceStack(this IApplicationBuilder app, AppHostBase appHost)
        {
            appHost.Init(app);
            return app;
        }

        /// <summary>Hooks run by the host at Init: beforeConfigure before Configure, afterConfigure after it.</summary>
        public static IWebHostBuilder ConfigureAppHost(this IWebHostBuilder builder,
            Action<ServiceStackHost> beforeConfigure = null, Action<ServiceStackHost> afterConfigure = null)
        {
            return builder.ConfigureServices(services => services.AddSingleton(new AppHostHook(beforeConfigure, afterConfigure)));
        }

        public static T Resolve<T>(this IServiceProvider serviceProvider) => serviceProvider.GetRequiredService<T>();
    }
}
