/*
 * Supplies the server certificate from the workspace's PFX file and creates it on first use. When
 * the file is missing, a self-signed RSA certificate for localhost and the loopback address is
 * generated and exported to that file. It is then loaded back like any existing file, so both
 * paths return a fresh certificate read from disk.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalbeRia.ServiceInterface.Workspace;
using Microsoft.Extensions.Logging;
using Solterix.Logging;

namespace GalbeRia.ServiceInterface.Certificates;

/// <summary>
/// The server certificate is the workspace's PFX file; when there is none, a self-signed one for
/// localhost is made and stored there.
/// </summary>
public class CertificateManager : ICertificateManager
{
    private static readonly ILogger _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    private readonly IWorkspaceManager _workspaceManager;

    public CertificateManager(IWorkspaceManager workspaceManager)
    {
        _workspaceManager = workspaceManager;
    }

    /// <inheritdoc />
    public X509Certificate2 GetServerCertificate()
    {
        var fileName = _workspaceManager.CertificateFileName;
        if (!File.Exists(fileName))
        {
            _log.LogInformation("No server certificate {FileName}, creating a self-signed one", fileName);
            // Disposed after saving; the caller gets the copy loaded from the file below.
            using var created = CreateSelfSignedCertificate();
            SetServerCertificate(created);
        }

        // The PFX is exported without a password, so it is loaded with null; each call returns a
        // new certificate object that the caller owns.
        return X509CertificateLoader.LoadPkcs12FromFile(fileName, null);
    }

    /// <inheritdoc />
    public void SetServerCertificate(X509Certificate2 certificate)
    {
        // Overwrites any existing file at that path.
        File.WriteAllBytes(_workspaceManager.CertificateFileName, certificate.Export(X509ContentType.Pfx));
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));

        var now = DateTimeOffset.UtcNow;
        // Valid from one day before now, which tolerates a clock running slightly behind, until
        // five years on.
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
    }
}
