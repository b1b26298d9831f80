/*
 * Turns the proxy settings into an IWebProxy in one place, CreateProxy, and uses it in two ways.
 * ApplyProxySettings installs it for the Fennedor clients. CheckConnection tries a single GET
 * through it with its own client, without touching the installed proxy. In both, a null proxy
 * stands for the system default.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Settings;
using Microsoft.Extensions.Logging;
using Solterix.Client.Base;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.ProxyManager;

/// <summary>
/// The proxy of the Fennedor clients is HttpMessageHandlerFactory.Proxy: none set means the system
/// proxy, an empty WebProxy means a direct connection.
/// </summary>
public class ProxyManager : IProxyManager
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    /// <inheritdoc />
    public string LastErrorMessage { get; private set; }

    /// <inheritdoc />
    public void ApplyProxySettings(HttpProxySettings settings, string url)
    {
        var proxy = CreateProxy(settings);
        // Set even when null, which puts an earlier custom or direct proxy back to the system
        // default.
        HttpMessageHandlerFactory.Proxy = proxy;

        _log.LogInformation("Proxy {ProxyType} applied for {Url}: {Proxy}", settings.Type, url,
            proxy?.GetProxy(new Uri(url))?.ToString() ?? "system default");
    }

    /// <inheritdoc />
    public async Task<ConnectionStatus> CheckConnection(HttpProxySettings settings, string url)
    {
        LastErrorMessage = null;
        using var handler = new HttpClientHandler();
        var proxy = CreateProxy(settings);
        // Left unset when null, so the handler keeps its default, the system proxy.
        if (proxy != null) handler.Proxy = proxy;
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

        try
        {
            using var response = await client.GetAsync(url);
            // Any status other than 407 counts as Connected, error codes from the target included,
            // since the request got past the proxy.
            if (response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired) return ConnectionStatus.Connected;

            LastErrorMessage = response.ReasonPhrase;
            return ConnectionStatus.ProxyAuthenticationRequired;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            LastErrorMessage = e.Message;
            return ConnectionStatus.ProxyAuthenticationRequired;
        }
        catch (Exception e)
        {
            // Everything else, including the 30-second timeout, reports NotConnected with the
            // exception message.
            _log.LogWarning("Connection check for {Url} failed: {Message}", url, e.Message);
            LastErrorMessage = e.Message;
            return ConnectionStatus.NotConnected;
        }
    }

    private static IWebProxy CreateProxy(HttpProxySettings settings)
    {
        switch (settings.Type)
        {
            case HttpProxySettingsType.NoProxy:
                // A WebProxy with no address sends requests directly.
                return new WebProxy();
            case HttpProxySettingsType.CustomProxy:
                var proxy = new WebProxy(settings.Address);
                if (!string.IsNullOrEmpty(settings.Username))
                    proxy.Credentials = new NetworkCredential(settings.Username, settings.Password);
                return proxy;
            default:
                return null;
        }
    }
}
