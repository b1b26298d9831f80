/*
 * Holds a process-wide logger factory and a default Log with category "Fennedor.Client"; assigning
 * Factory rebuilds Log at once, and the static constructor does this with a plain LoggerFactory
 * before any member is first used.
 */
namespace Fennedor.Client.Log;

using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

public static class Logger
{
    private static ILoggerFactory _loggerFactory;

    public static ILogger Log { get; private set; }

    [SuppressMessage("Info Code Smell", "S1104:Fields should not have public accessibility")]
    static Logger()
    {
        Factory = new LoggerFactory();
    }

    public static ILoggerFactory Factory
    {
        get
        {
            return _loggerFactory;
        }
        set
        {
            _loggerFactory = value;
            Init();
        }
    }

    private static void Init()
    {
        Log = _loggerFactory.CreateLogger("Fennedor.Client");
    }
}
