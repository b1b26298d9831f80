using System.Threading.Tasks;
using GalbeRia.ServiceInterface.Settings;

namespace GalbeRia.ServiceInterface.ProxyManager;

/// <summary>
/// Result of a proxy connection check. ProxyAuthenticationRequired means the proxy answered but
/// requires credentials.
/// </summary>
public enum ConnectionStatus
{
    Connected,
    NotConnected,
    ProxyAuthenticationRequired
}

/// <summary>
/// Applies and tests the proxy settings for outgoing requests.
/// </summary>
public interface IProxyManager
{
    /// <summary>
    /// Get the last error message.
    /// </summary>
    string LastErrorMessage { get; }
        
    /// <summary>
    /// Apply proxy settings.
    /// </summary>
    /// <param name="settings">A <see cref="HttpProxySettings"/> instance</param>
    /// <param name="url">The url to apply the proxy.</param>
    void ApplyProxySettings(HttpProxySettings settings, string url);
        
    /// <summary>
    /// Check the proxy connection.
    /// </summary>
    /// <param name="settings">A <see cref="HttpProxySettings"/> instance.</param>
    /// <param name="url">The url to check.</param>
    /// <returns>A matching instance of <see cref="ConnectionStatus"/> with the status.</returns>
    Task<ConnectionStatus> CheckConnection(HttpProxySettings settings, string url);
}
