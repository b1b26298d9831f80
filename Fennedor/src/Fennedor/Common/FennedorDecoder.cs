/*
 * Decrypts a FENNEDOR message and, if it is signed, verifies the signature, taking keys from an
 * IFennedorKeyProvider. DecodeAsync loads the PGP message and asks the provider for a private key
 * for each of the message's encryption key IDs. Only when none is found does it fall back to a
 * one-time encryption key: the caller's, or else one requested from the provider. After decryption
 * it records the signer key IDs and verifies against the first public key the provider can supply.
 * The static helpers trim the one-time key and create a new decoder per call, and
 * GetMessageEncryptionInfo loads a message and builds FennedorMessageEncryptionInfo from it
 * without calling Decrypt.
 */
namespace Fennedor.Common;

using Fennedor.Common.Exceptions;
using Solterix.Pgp;
using Org.BouncyCastle.Bcpg.OpenPgp;

public class FennedorDecoder
{
    private IFennedorKeyProvider _keyProvider;

    /// <summary>
    /// Set only when the decoded message is signed; an unsigned decode leaves the value from an
    /// earlier call on the same instance, or null.
    /// </summary>
    public List<string> SignerKeyIds { get; private set; }

    public FennedorDecoder(IFennedorKeyProvider keyProvider)
    {
        _keyProvider = keyProvider;
    }

    public async Task<PgpSignatureVerifier> DecodeAsync(string encryptedFilename, string outputFilename, string oneTimeEncryptionKey = null)
    {
        using var encryptedStream = File.OpenRead(encryptedFilename);
        using var outputStream = File.Create(outputFilename);

        // Both file streams stay open until the awaited decode finishes, because the using
        // declarations dispose them at the end of the method.
        return await DecodeAsync(encryptedStream, outputStream, oneTimeEncryptionKey);
    }

    public async Task<PgpSignatureVerifier> DecodeAsync(byte[] encryptedData, Stream outputStream, string oneTimeEncryptionKey = null)
    {
        using var encryptedStream = new MemoryStream(encryptedData);
        return await DecodeAsync(encryptedStream, outputStream, oneTimeEncryptionKey);
    }

    public async Task<PgpSignatureVerifier> DecodeAsync(Stream encryptedStream, Stream outputStream, string oneTimeEncryptionKey = null)
    {
        var message = new PgpMessage();
        message.Load(encryptedStream, outputStream);

        if (!message.Encrypted)
        {
            throw new Exception("Message is not an encrypted FENNEDOR message.");
        }

        // A private key beats a passphrase: a message encrypted to both a known key and a
        // passphrase is opened with the key, and any one-time key is ignored.
        var privateKey = await FindPrivateKey(message.EncryptionKeyIds);
        if (privateKey == null)
        {
            if (message.HasPassphrase)
            {
                // The provider is asked only when the caller gave no key; with
                // FennedorSessionManager as provider this raises its OneTimeEncryptionKeyNeeded
                // event.
                if (string.IsNullOrEmpty(oneTimeEncryptionKey))
                {
                    oneTimeEncryptionKey = _keyProvider.GetOneTimeEncryptionKey();
                }
                if (string.IsNullOrEmpty(oneTimeEncryptionKey))
                {
                    // A distinct exception type, unlike the plain Exception for a missing private
                    // key, lets callers tell a missing one-time key apart from having no matching
                    // key.
                    throw new OtekRequiredException("One time encryption key for decrypting the message is required.");
                }
            } else {
                throw new Exception("No private key found for decryption");
            }
        }

        if (privateKey != null)
        {
            message.Decrypt(privateKey);
        }
        else if (!string.IsNullOrEmpty(oneTimeEncryptionKey))
        {
            message.Decrypt(oneTimeEncryptionKey);
        }
        else
        {
            throw new Exception("Unable to decrypt message. No key or passphrase available.");
        }

        // If no signature was found we are ready
        if (!message.Signed)
        {
            // A null result means the message is unsigned here, but VerifySignature can also
            // return null when ProcessSignedData yields nothing, so null alone doesn't tell the
            // two cases apart.
            return null;
        }

        SignerKeyIds = message.SigningKeyIds;

        // Verify signature
        return await VerifySignature(message);
    }

    private async Task<PgpSignatureVerifier> VerifySignature(PgpMessage message)
    {
        PgpPublicKey publicKey;
        
        try
        {
            publicKey = await FindPublicKey(message.SigningKeyIds);
        }
        catch (Exception)
        {
            // Any failure in the provider surfaces as this generic exception, and the original is
            // not attached as the inner exception.
            throw new Exception("Error while getting public key to verify the signature");
        }
        
        var publicKeys = new List<PgpPublicKey>();
        // The list is passed on even when it is empty, so a signature from an unknown signer still
        // goes through ProcessSignedData.
        if (publicKey != null)
        {
            publicKeys.Add(publicKey);
        }
        return message.ProcessSignedData(publicKeys).FirstOrDefault();
    }

    private async Task<PgpPrivateKey> FindPrivateKey(List<string> encryptionKeyIds)
    {
        // Tries the IDs in the message's order and uses the first key the provider returns; an
        // empty list yields null, which sends DecodeAsync down the passphrase path.
        foreach(var keyId in encryptionKeyIds)
        {
            var privateKey = await _keyProvider.GetPrivateKey(keyId);
            if (privateKey != null)
            {
                return privateKey;
            }
        }

        return null;
    }

    private async Task<PgpPublicKey> FindPublicKey(List<string> signingKeyIds)
    {
        foreach(var keyId in signingKeyIds)
        {
            var publicKey = await _keyProvider.GetPublicKey(keyId);
            if (publicKey != null)
            {
                return publicKey;
            }
        }

        return null;
    }

    public static PgpSignatureVerifier DecryptFile(string srcFileName, string dstFileName, IFennedorKeyProvider keyProvider, string oneTimeEncryptionKey = null)
    {
        // Blocks the caller on the async path; GetAwaiter().GetResult() rethrows the original
        // exception rather than an AggregateException.
        return DecryptFileAsync(srcFileName, dstFileName, keyProvider, oneTimeEncryptionKey).GetAwaiter().GetResult();
    }

    public static PgpSignatureVerifier DecryptStream(Stream inputStream, Stream outputStream, IFennedorKeyProvider keyProvider, string oneTimeEncryptionKey = null)
    {
        return DecryptStreamAsync(inputStream, outputStream, keyProvider, oneTimeEncryptionKey).GetAwaiter().GetResult();
    }

    public static async Task<PgpSignatureVerifier> DecryptFileAsync(string srcFileName, string dstFileName, IFennedorKeyProvider keyProvider, string oneTimeEncryptionKey = null)
    {
        if (oneTimeEncryptionKey != null)
        {
            // Trims whitespace from a typed key; a key that trims to empty is treated as absent by
            // DecodeAsync and is requested from the provider instead.
            oneTimeEncryptionKey = oneTimeEncryptionKey.Trim();
        }
        var decoder = new FennedorDecoder(keyProvider);
        return await decoder.DecodeAsync(srcFileName, dstFileName, oneTimeEncryptionKey);
    }

    public static async Task<PgpSignatureVerifier> DecryptStreamAsync(Stream inputStream, Stream outputStream, IFennedorKeyProvider keyProvider, string oneTimeEncryptionKey = null)
    {
        if (oneTimeEncryptionKey != null)
        {
            oneTimeEncryptionKey = oneTimeEncryptionKey.Trim();
        }
        var decoder = new FennedorDecoder(keyProvider);
        return await decoder.DecodeAsync(inputStream, outputStream, oneTimeEncryptionKey);
    }

    public static FennedorMessageEncryptionInfo GetMessageEncryptionInfo(string filename)
    {
        using var inputStream = File.OpenRead(filename);
        return GetMessageEncryptionInfo(inputStream);
    }

    public static FennedorMessageEncryptionInfo GetMessageEncryptionInfo(Stream inputStream)
    {
        var message = new PgpMessage();
        // Scratch output for Load, discarded when the method returns.
        using var outStream = new MemoryStream();
        message.Load(inputStream, outStream);
        return FennedorMessageEncryptionInfo.FromPgpMessage(message);
    }
}
