/*
 * Turns one configuration value into an absolute workspace folder and the fixed paths beneath it,
 * all computed once in the constructor and exposed read-only. The certificate path is only derived
 * here; it is never created or checked.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.Workspace;

/// <summary>
/// The workspace is App:WorkspacePath (default ../data, relative to the working directory); its
/// folders are created when missing.
/// </summary>
public class WorkspaceManager : IWorkspaceManager
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    public WorkspaceManager(IConfiguration configuration)
    {
        // The relative default is resolved against the current working directory at construction,
        // so that directory must already be set. Later changes to it do not move the workspace.
        WorkspacePath = Path.GetFullPath(configuration.GetValue("App:WorkspacePath", "../data")!);
        DatabasePath = Path.Combine(WorkspacePath, "db");
        MailEncryptionPath = Path.Combine(WorkspacePath, "encryption");
        MailDecryptionPath = Path.Combine(WorkspacePath, "decryption");
        CertificateFileName = Path.Combine(WorkspacePath, "certificate.pfx");

        // CreateDirectory also creates WorkspacePath as a parent, and it does nothing for folders
        // that already exist.
        Directory.CreateDirectory(DatabasePath);
        Directory.CreateDirectory(MailEncryptionPath);
        Directory.CreateDirectory(MailDecryptionPath);

        _log.LogDebug("Using workspace: {WorkspacePath}", WorkspacePath);
    }

    /// <inheritdoc />
    public string WorkspacePath { get; }

    /// <inheritdoc />
    public string DatabasePath { get; }

    /// <inheritdoc />
    public string CertificateFileName { get; }

    /// <inheritdoc />
    public string MailEncryptionPath { get; }

    /// <inheritdoc />
    public string MailDecryptionPath { get; }
}
