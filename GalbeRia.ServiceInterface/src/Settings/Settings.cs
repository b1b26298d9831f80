namespace GalbeRia.ServiceInterface.Settings;

/// <summary>
/// The gateway settings kept in the settings file.
/// </summary>
public class Settings
{
    public HttpProxySettings ProxySettings { get; set; } = new();
}
