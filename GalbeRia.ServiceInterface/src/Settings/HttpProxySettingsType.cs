/*
 * Proxy modes for HTTP settings; SystemDefault is zero, so it is the default.
 */
namespace GalbeRia.ServiceInterface.Settings;

public enum HttpProxySettingsType
{
    SystemDefault,
    NoProxy,
    CustomProxy
}
