using System.Security.Cryptography.X509Certificates;

namespace GalbeRia.ServiceInterface.Certificates;

/// <summary>
/// Loads and stores the server TLS certificate on disk.
/// </summary>
public interface ICertificateManager
{
    /// <summary>
    /// Get the server SSL certificate from file.
    /// </summary>
    /// <returns>A <see cref="X509Certificate2"/>.</returns>
    X509Certificate2 GetServerCertificate(); 
        
    /// <summary>
    /// Save the given SSL certificate to disk.
    /// </summary>
    /// <param name="certificate">A <see cref="X509Certificate2"/></param>
    void SetServerCertificate(X509Certificate2 certificate);
}
