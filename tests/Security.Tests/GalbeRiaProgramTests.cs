using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Client;
using GalbeRia.ServiceInterface.ApiKeys;
using GalbeRia.ServiceInterface.Auth;
using GalbeRia.ServiceInterface.ProxyManager;
using GalbeRia.ServiceInterface.Settings;
using LiteDB;
using ServiceStack.Auth;
using ServiceStack.OrmLite;
using Solterix.Pgp;
using Xunit;
using Legacy = GalbeRia.ServiceInterface.LiteDB;

namespace Security.Tests;

/// <summary>
/// The GalbeRia program as its users start it: its built GalbeRia.dll in a child process, configured
/// from the command line (and CONF_ variables), a temporary workspace, the stand-in Fennedor server.
/// </summary>
public class GalbeRiaProgramFixture : IDisposable
{
    /// <summary>
    /// The child process runs for the fixture's lifetime; it is killed with its whole process tree
    /// in Dispose.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// Stdout and stderr both append here from event callbacks on other threads, so every access
    /// locks it.
    /// </summary>
    private readonly StringBuilder _output = new();

    public GalbeRiaProgramFixture() : this(false) { }

    /// <summary>
    /// Workspace is already set when this body runs, because auto-property initializers run before
    /// the constructor body.
    /// </summary>
    protected GalbeRiaProgramFixture(bool prepared)
    {
        Fennedor = new FennedorServerFixture();
        Directory.CreateDirectory(Workspace);
        var args = new List<string> { $"--App:WorkspacePath={Workspace}", $"--App:FennedorApiEndpoint={Fennedor.Url}" };
        // Proxy and HttpsUrl are assigned only on this branch and stay null for the plain fixture.
        if (prepared)
        {
            Proxy = new ForwardProxy();
            // The settings file is written before the program starts, so the program reads these
            // proxy settings at startup.
            var settings = new SettingsFile(Path.Combine(Workspace, "settings.json"), null);
            settings.Settings.ProxySettings = ProxySettings("proxy-user");
            settings.Save();

            Directory.CreateDirectory(Path.Combine(Workspace, "db"));
            // One organization is seeded in the legacy file with the key server's organization id
            // and API key; the migration test later looks for "Legacy Org".
            using (var db = new LiteDatabase(Path.Combine(Workspace, "db", "GalbeRia.db")))
                db.GetCollection<Legacy.Organization>().Insert(new Legacy.Organization
                    { RefId = Fennedor.Org.Id, Name = "Legacy Org", ApiKey = Fennedor.Org.ApiKey, ApiKeyUsername = Fennedor.Org.ApiKeyUser });

            HttpsUrl = $"https://127.0.0.1:{FreePort()}";
            args.Add($"--Kestrel:Endpoints:Https:Url={HttpsUrl}");
            // A 3-second expiry lets the prepared test wait 3.5 s and see the session end.
            args.Add("--App:Auth:SessionExpiry=3");
            args.Add("--App:Auth:AdminPassword=prepared-secret");
        }
        Url = $"http://127.0.0.1:{FreePort()}";
        args.Add($"--Kestrel:Endpoints:Http:Url={Url}");

        // For a test output folder such as bin/Debug/net10.0, the parent's name is "Debug", so the
        // program is looked up under the same build configuration.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Five levels up from the test output folder (net10.0, Debug, bin, Security.Tests, tests)
        // is the folder that holds the GalbeRia project.
        var program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", "GalbeRia", "bin", configuration, "net10.0", "GalbeRia.dll"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Workspace, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(program);
        args.ForEach(start.ArgumentList.Add);
        // The double underscore stands for the configuration section separator, so this supplies
        // App:PidFile through the CONF_ prefix that test G1 relies on.
        start.Environment["CONF_App__PidFile"] = PidFile;
        _process = Process.Start(start)!;
        // Handlers are attached before BeginOutputReadLine/BeginErrorReadLine so no early line is
        // lost.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = new HttpClient();
        // Polls every 250 ms until a GET on the HTTP root returns a success status; a refused
        // connection surfaces as an AggregateException through .Result and just means "not yet".
        for (var waited = 0; ; waited += 250)
        {
            try
            {
                if (client.GetAsync(Url).Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) { }
            // Gives up after about 60 s or as soon as the process exits; disposing here is needed
            // because a constructor that throws leaves no object for the caller to dispose.
            if (waited > 60000 || _process.HasExited)
            {
                Dispose();
                throw new InvalidOperationException("GalbeRia did not start:\n" + Output);
            }
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Reads Proxy.Url, so it needs the prepared fixture; passing null as userName yields settings
    /// with no proxy credentials.
    /// </summary>
    public HttpProxySettings ProxySettings(string userName) =>
        new() { Type = HttpProxySettingsType.CustomProxy, Address = Proxy.Url, Username = userName, Password = "proxy-password" };

    public FennedorServerFixture Fennedor { get; }
    public ForwardProxy Proxy { get; }
    public string Workspace { get; } = Path.Combine(Path.GetTempPath(), "galberia-" + Guid.NewGuid().ToString("N"));
    public string PidFile => Path.Combine(Workspace, "galberia.pid");
    public string Url { get; }
    public string HttpsUrl { get; }
    public int ProcessId => _process.Id;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// Each call returns a new client with its own handler and cookies, so a client reused across
    /// requests keeps the session cookie from /auth/credentials. Given a user name, every request
    /// carries a Basic header over "user:password" in UTF-8.
    /// </summary>
    public HttpClient Client(string userName = null, string password = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        if (userName != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));
        return client;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port, which is read back and released for the
        // program to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill(true) ends the dotnet host together with any child processes; WaitForExit follows
        // so the workspace files are released before deletion.
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Proxy?.Dispose();
        Fennedor.Dispose();
        // Deletion errors are ignored so cleanup never fails a run.
        try { Directory.Delete(Workspace, true); } catch (IOException) { }
    }
}

/// <summary>The program started on a workspace prepared before: proxy settings, a legacy LiteDB file; HTTPS, a 3 s session expiry and another admin password.</summary>
public sealed class PreparedGalbeRiaProgramFixture : GalbeRiaProgramFixture
{
    public PreparedGalbeRiaProgramFixture() : base(true) { }
}

/// <summary>A loopback HTTP forward proxy: asks for basic credentials, keeps each absolute request URL and forwards the request.</summary>
public sealed class ForwardProxy : IDisposable
{
    /// <summary>
    /// Bound to port 0; the actual port is read back into Url once the listener has started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public ForwardProxy()
    {
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        // Accepts connections forever, starting Forward for each one without awaiting it, so
        // several requests are served at once.
        Task.Run(async () =>
        {
            while (true) _ = Forward(await _listener.AcceptTcpClientAsync());
        });
    }

    public string Url { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// Handles one absolute-form HTTP request per connection: reads the header block, demands proxy
    /// credentials, records the target URL, relays the request to the target and copies the
    /// response back.
    /// </summary>
    private async Task Forward(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            // Reads one byte at a time up to the blank line that ends the headers; a closed
            // connection before that ends the handler.
            while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0) return;
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n").Where(l => l != "").ToList();
            // Only the presence of a Basic Proxy-Authorization header is checked; its user and
            // password are not compared.
            if (!lines.Any(l => l.StartsWith("Proxy-Authorization: Basic ", StringComparison.OrdinalIgnoreCase)))
            {
                // The 407 challenge closes the connection, so a client holding credentials retries
                // on a new one.
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
            var parts = lines[0].Split(' ');
            var target = new Uri(parts[1]);
            // The full target URL is kept for tests that check which service paths went through
            // the proxy.
            Requests.Enqueue(target.ToString());
            using var server = new TcpClient();
            await server.ConnectAsync(target.Host, target.Port);
            // Rewritten to origin form ("GET /publickeys/address/a@b HTTP/1.1"), dropping the
            // client's connection headers and forcing Connection: close so the target ends the
            // response by closing.
            var request = $"{parts[0]} {target.PathAndQuery} {parts[2]}\r\n"
                          + string.Concat(lines.Skip(1).Where(l => !l.StartsWith("Proxy-Connection:") && !l.StartsWith("Connection:")).Select(l => l + "\r\n"))
                          + "Connection: close\r\n\r\n";
            var upstream = server.GetStream();
            await upstream.WriteAsync(Encoding.ASCII.GetBytes(request));
            // Request-body bytes are pumped upstream in the background; the response copy below is
            // what the handler waits on, and it ends when the target closes.
            _ = stream.CopyToAsync(upstream);
            await upstream.CopyToAsync(stream);
        }
    }

    public void Dispose() => _listener.Stop();
}

public class GalbeRiaProgramTests : IClassFixture<GalbeRiaProgramFixture>
{
    private readonly GalbeRiaProgramFixture _program;

    public GalbeRiaProgramTests(GalbeRiaProgramFixture program) { _program = program; }

    /// <summary>
    /// Wraps a JSON literal as application/json UTF-8 request content.
    /// </summary>
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task G1_G2_G3_G4_StartsSignsInServesUiAndAdminDatabase()
    {
        // G1: started from its command line and CONF_ variables, pid file written.
        Assert.Equal(_program.ProcessId.ToString(), File.ReadAllText(_program.PidFile));

        // G2: admin/admin created at first start; credentials keep a session cookie, basic signs in per request.
        var session = _program.Client();
        // The session client keeps the cookie this sign-in returns; the /auth call below succeeds
        // through that cookie alone.
        var signIn = await session.PostAsync("/auth/credentials", Json("{\"UserName\":\"admin\",\"Password\":\"admin\"}"));
        Assert.Equal(HttpStatusCode.OK, signIn.StatusCode);
        Assert.Contains("\"UserName\":\"admin\"", await signIn.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await session.GetAsync("/auth")).StatusCode);
        // A new client with only a Basic header is signed in for that single request.
        Assert.Equal(HttpStatusCode.OK, (await _program.Client("admin", "admin").GetAsync("/auth")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client().PostAsync("/auth/credentials", Json("{\"UserName\":\"admin\",\"Password\":\"wrong\"}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client("admin", "wrong").GetAsync("/auth")).StatusCode);

        // G3: the UI root and a client-side route both answer with index.html (the UI path is relative to the program).
        var index = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "../../../../../GalbeRia/wwwroot/index.html"));
        Assert.Equal(index, await session.GetStringAsync("/"));
        // A client-side route that is not a file still yields index.html.
        Assert.Equal(index, await session.GetStringAsync("/organizations/1/accounts"));

        // G4: the admin database view for the admin, refused anonymously.
        var tables = await session.GetStringAsync("/admin-ui/database");
        // The table list must name ServiceUser, and that table's rows must include the admin user.
        Assert.Contains("\"ServiceUser\"", tables);
        Assert.Contains("\"admin\"", await session.GetStringAsync("/admin-ui/database/ServiceUser"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client().GetAsync("/admin-ui/database")).StatusCode);
    }

    [Fact]
    public async Task G5_G15_PublicKeysAddedAndFound_ApiKeySignsInUntilDeleted()
    {
        // G5: an armored key added when signed in, found by address and by key id.
        var generator = new PgpKeyGenerator();
        // Generates an ECC key ring for the address, protected with the passphrase "secret".
        generator.GenerateKeyRingWithEccKeys("carol@example.net", "secret");
        var armored = PgpUtils.SavePublicKeyToString(generator.PublicKeyRing);
        // The armored key has line breaks and quotes, so it is embedded through the JSON
        // serializer rather than by concatenation.
        var body = "{\"Key\":" + ServiceStack.Text.JsonSerializer.SerializeToString(armored) + "}";
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client().PostAsync("/publickeys", Json(body))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _program.Client("admin", "admin").PostAsync("/publickeys", Json(body))).StatusCode);

        // The address is asked for with a capital C, so the lookup must match addresses without
        // regard to case.
        foreach (var path in new[] { "/publickeys/address/Carol@example.net", "/publickeys/id/" + PgpUtils.KeyIdToString(generator.PublicKeyRing.GetPublicKey().KeyId) })
        {
            // Lookups are made anonymously, so reading keys needs no sign-in.
            var found = ServiceStack.Text.JsonSerializer.DeserializeFromString<GetPublicKeyResult>(await _program.Client().GetStringAsync(path));
            // Comparing the encoded rings checks that the whole key ring comes back unchanged, not
            // just its id.
            Assert.Equal(generator.PublicKeyRing.GetEncoded(), PgpUtils.LoadPublicKeyFromString(found.Key).GetEncoded());
        }

        // G15: a key created for the admin in the program's auth database signs in with Bearer; deleted, it no longer does.
        var repository = new OrmLiteAuthRepository<ServiceUser, ServiceUserDetails>(
            new OrmLiteConnectionFactory(Path.Combine(_program.Workspace, "db", "GalbeRia.sqlite"), SqliteDialect.Provider));
        var manager = new ApiKeyManager(repository);
        var adminId = repository.GetUserAuthByUserName("admin").Id.ToString();
        var apiKey = manager.CreateApiKey(adminId, "test");
        Assert.Contains(manager.GetApiKeys(adminId), k => k.Id == apiKey.Id);

        var bearer = _program.Client();
        // The API key id alone is sent as the Bearer token.
        bearer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Id);
        Assert.Equal(HttpStatusCode.OK, (await bearer.GetAsync("/admin-ui/database")).StatusCode);
        manager.DeleteApiKey(apiKey.Id);
        Assert.DoesNotContain(manager.GetApiKeys(adminId), k => k.Id == apiKey.Id);
        // After the key is deleted from the database, the same Bearer token is refused, so the
        // program checks keys against the database per request.
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.GetAsync("/admin-ui/database")).StatusCode);
    }
}

public class GalbeRiaPreparedWorkspaceTests : IClassFixture<PreparedGalbeRiaProgramFixture>
{
    private readonly PreparedGalbeRiaProgramFixture _program;

    public GalbeRiaPreparedWorkspaceTests(PreparedGalbeRiaProgramFixture program) { _program = program; }

    [Fact]
    public async Task G2_G6_G16_G17_SessionExpiryProxyAppliedLiteDbMigratedHttpsWithWorkspaceCertificate()
    {
        // G2: the admin has the configured password; a session lasts the configured expiry.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client("admin", "admin").GetAsync("/auth")).StatusCode);
        var session = _program.Client();
        // The sign-in result is not asserted here; the /auth call below confirms the session.
        await session.PostAsync("/auth/credentials", new StringContent("{\"UserName\":\"admin\",\"Password\":\"prepared-secret\"}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, (await session.GetAsync("/auth")).StatusCode);
        // Waits 3.5 s, past the configured 3-second expiry.
        await Task.Delay(3500);
        Assert.Equal(HttpStatusCode.Unauthorized, (await session.GetAsync("/auth")).StatusCode);

        // G16: the legacy LiteDB file was migrated at start and renamed.
        var db = Path.Combine(_program.Workspace, "db", "GalbeRia.db");
        // The legacy file no longer exists under its own name, and a ".migrated" copy does.
        Assert.False(File.Exists(db));
        Assert.True(File.Exists(db + ".migrated"));
        Assert.Contains("\"Legacy Org\"", await _program.Client("admin", "prepared-secret").GetStringAsync("/admin-ui/database/Organization"));

        // G6: a key of a user of the Fennedor service, looked up with the migrated organization's client through the proxy.
        var address = $"u{Guid.NewGuid():N}"[..12] + "@example.net";
        var registration = new FennedorClient(_program.Fennedor.Url);
        // Registration yields a token, which is then used to create the account on the key server.
        registration.CreateAccount(address, "secret", registration.RegisterAccount(address).RegistrationToken);
        // The key is not stored locally, so the program has to fetch it from the service through
        // the configured proxy.
        var found = await _program.Client().GetStringAsync("/publickeys/address/" + address);
        Assert.Contains("BEGIN PGP PUBLIC KEY BLOCK", found);
        // The proxy's log must contain the service's address-lookup URL, compared without regard
        // to case.
        Assert.Contains(_program.Proxy.Requests, r => r.StartsWith(_program.Fennedor.Url + "/publickeys/address", StringComparison.OrdinalIgnoreCase));

        // G6: the proxy check.
        var proxyManager = new ProxyManager();
        Assert.Equal(ConnectionStatus.Connected, await proxyManager.CheckConnection(_program.ProxySettings("proxy-user"), _program.Fennedor.Url));
        // Settings without a user name get the proxy's 407 challenge.
        Assert.Equal(ConnectionStatus.ProxyAuthenticationRequired, await proxyManager.CheckConnection(_program.ProxySettings(null), _program.Fennedor.Url));
        // Loopback port 1 is expected to have no listener, so the check reports NotConnected and
        // records an error message.
        Assert.Equal(ConnectionStatus.NotConnected, await proxyManager.CheckConnection(new HttpProxySettings { Type = HttpProxySettingsType.CustomProxy, Address = "http://127.0.0.1:1" }, _program.Fennedor.Url));
        Assert.NotNull(proxyManager.LastErrorMessage);

        // G17: HTTPS serves with the certificate stored in the workspace.
        string served = null;
        // The callback records the served certificate's thumbprint and accepts it; the
        // assignment's value is non-null, so it returns true.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => (served = cert!.Thumbprint) != null };
        using var https = new HttpClient(handler);
        Assert.Equal(HttpStatusCode.OK, (await https.GetAsync(_program.HttpsUrl)).StatusCode);
        // The workspace's certificate.pfx is loaded without a password; matching thumbprints show
        // Kestrel serves that certificate.
        var stored = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(_program.Workspace, "certificate.pfx"), null);
        Assert.Equal(stored.Thumbprint, served);
    }
}
