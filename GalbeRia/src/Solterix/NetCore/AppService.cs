using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Solterix.NetCore;

public static class AppService
{
    public static string BinPath => AppContext.BaseDirectory;

    public static void ChangeWorkingDirectory(string path)
    {
        Directory.SetCurrentDirectory(path);
    }

    /// <summary>
    /// Writes the process id to App:PidFile when it is set.
    /// </summary>
    public static void WritePidFile(IConfiguration configuration)
    {
        var pidFile = configuration.GetValue<string>("App:PidFile");
        if (string.IsNullOrEmpty(pidFile)) return;

        File.WriteAllText(ResolveAbsolutePath(pidFile), Environment.ProcessId.ToString());
    }

    /// <summary>
    /// A relative path is taken from the program's folder.
    /// </summary>
    public static string ResolveAbsolutePath(string path)
    {
        return Path.GetFullPath(path, BinPath);
    }
}
