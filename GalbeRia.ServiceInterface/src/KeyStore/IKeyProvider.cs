using System.Collections.Generic;
using System.Threading.Tasks;
using Fennedor.Common;

namespace GalbeRia.ServiceInterface.KeyStore;

/// <summary>
/// Extends the shared key provider with lookups by e-mail address.
/// </summary>
public interface IKeyProvider : IFennedorKeyProvider
{
    /// <summary>
    /// Get an <see cref="IFennedorSender"/> for an email address.
    /// </summary>
    /// <param name="address">The email username.</param>
    /// <returns>An <see cref="IFennedorSender"/> if the private key available.</returns>
    IFennedorSender GetFennedorSender(string address);

    /// <summary>
    /// Get an <see cref="IFennedorRecipient"/> for an email address.
    /// </summary>
    /// <param name="address">The email username.</param>
    /// <returns>An <see cref="IFennedorRecipient"/> if the private key available.</returns>
    Task<IFennedorRecipient> GetFennedorRecipientAsync(string address);

    /// <summary>
    /// Check if private keys available for all recipients.
    /// </summary>
    /// <param name="encryptionKeyIds">The encryption key ids from the header.</param>
    /// <returns><code>true</code> if private keys available for each recipient.</returns>
    bool HasPrivateKey(List<string> encryptionKeyIds);
}
