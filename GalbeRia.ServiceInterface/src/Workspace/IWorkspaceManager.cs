namespace GalbeRia.ServiceInterface.Workspace;

/// <summary>
/// Paths for workspace storage. Mail processing writes its temporary files under the encryption and
/// decryption paths.
/// </summary>
public interface IWorkspaceManager
{
    /// <summary>
    /// Gets the path to the workspace base directory.
    /// </summary>
    string WorkspacePath { get; }
        
    /// <summary>
    /// Gets the path to the database directory.
    /// </summary>
    string DatabasePath { get; }
        
    /// <summary>
    /// Gets the Fennedor certificate file name for TLS.
    /// </summary>
    string CertificateFileName { get; }
        
    /// <summary>
    /// Gets the path to the mail encryption directory for temporary files with mail encryption processing.
    /// </summary>
    string MailEncryptionPath { get; }
        
    /// <summary>
    /// Gets the path to the mail decryption directory for temporary files with mail decryption processing.
    /// </summary>
    string MailDecryptionPath { get; }
}
