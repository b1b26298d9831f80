namespace Solterix.Logging;

using System;
using Microsoft.Extensions.Logging;

public static class LogManager
{
    // Set to Serilog's factory at bootstrap, before the classes that keep a static logger are used.
    public static ILoggerFactory Factory { get; set; } = new LoggerFactory();

    public static ILogger GetLogger(Type type)
    {
        return Factory.CreateLogger(type);
    }
}
