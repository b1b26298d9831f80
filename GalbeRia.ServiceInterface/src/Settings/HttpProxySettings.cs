namespace GalbeRia.ServiceInterface.Settings;

/// <summary>
/// Proxy for the requests to the Fennedor service. Address, Username and Password are used with
/// CustomProxy only.
/// </summary>
public class HttpProxySettings
{
    public HttpProxySettingsType Type { get; set; } = HttpProxySettingsType.SystemDefault;
    public string Address { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
