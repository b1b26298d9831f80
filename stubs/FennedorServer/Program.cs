// Stand-in of the Fennedor encryption service (the real one can't be had here): a program on the
// ServiceStack stand-in serving the routes FennedorClient calls, its state in memory, its
// organizations read from the seed JSON file named on the command line.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Caching;
using ServiceStack.Data;
using ServiceStack.OrmLite;

namespace FennedorServer;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var app = await StartAsync(args);
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// Builds and starts the server. args: ASP.NET Core options (e.g. --urls http://127.0.0.1:5100)
    /// and the seed file, the last argument ending in .json. The started app's Urls hold the bound
    /// addresses (also with port 0); its services hold the FennedorStore.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var seedFile = args.LastOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Usage: FennedorServer [--urls URL] SEED.json");
        var builder = WebApplication.CreateBuilder(args.Where(a => a != seedFile).ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        // The users and API keys live in an in-memory SQLite database, kept alive by one open connection.
        var connectionString = $"Data Source=fennedor-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        var keepAlive = new SqliteConnection(connectionString);
        keepAlive.Open();
        builder.Services
            .AddSingleton<IDbConnectionFactory>(new OrmLiteConnectionFactory(connectionString, SqliteDialect.Provider))
            .AddSingleton<IAuthRepository>(sp => new OrmLiteAuthRepository<UserAuth, UserAuthDetails>(sp.Resolve<IDbConnectionFactory>()))
            .AddSingleton<ICacheClient>(new MemoryCacheClient())
            .AddSingleton(FennedorStore.Load(seedFile));

        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(keepAlive.Dispose);
        app.UseServiceStack(new FennedorAppHost());
        await app.StartAsync();
        return app;
    }
}

public class FennedorAppHost : AppHostBase
{
    public FennedorAppHost() : base("Fennedor", typeof(FennedorAppHost).Assembly) { }

    public override void Configure(Funq.Container container)
    {
        var authRepository = container.Resolve<IAuthRepository>();
        authRepository.InitSchema();
        container.Resolve<FennedorStore>().CreateOrganizations(authRepository);

        Plugins.Add(new AuthFeature(() => new AuthUserSession(), new IAuthProvider[]
        {
            new CredentialsAuthProvider(),
            new ApiKeyAuthProvider { RequireSecureConnection = false },
        }));
    }
}
