/*
 * Encrypts and signs data for a sender and a set of recipients with one configured PgpEncoder. The
 * output is compressed, signed, integrity-protected and binary rather than ASCII-armored. Each
 * encode rebuilds the encoder's key list from the sender's own encryption key plus every recipient
 * that has a public key. When a one-time passphrase is given it is added as well, so recipients
 * without a key can open the message with it. The static helpers trim the one-time key, use a new
 * encoder per call and rewind the output stream afterwards.
 */
namespace Fennedor.Common;

using Solterix.Pgp;
using Org.BouncyCastle.Bcpg.OpenPgp;

public class FennedorEncoder
{
    /// <summary>
    /// Shared across calls on this instance; EncodeAsync changes its keys, password and signer, so
    /// concurrent calls on one instance would interfere with each other.
    /// </summary>
    private PgpEncoder _encoder;

    public FennedorEncoder()
    {
        _encoder = new PgpEncoder {
            EnableCompression = true,
            EnableSigning = true,
            EnableIntegrityCheck = true,
            ArmoredOutput = false
        };
    }

    /// <summary>
    /// Each call starts from no keys and no password, so reusing one instance encrypts only to that
    /// call's sender and recipients.
    /// </summary>
    public async Task EncodeAsync(string inputFilename, string outputFilename, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        using var inputStream = File.OpenRead(inputFilename);
        using var outputStream = File.Create(outputFilename);

        await EncodeAsync(inputStream, outputStream, sender, recipients, oneTimeEncryptionKey);
    }

    public async Task EncodeAsync(Stream inputStream, Stream outputStream, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        await Task.Run(() =>
        {
            // Example: with recipient A holding a key and B without one, a one-time key of null or
            // "  " throws here, while " k " passes. The whitespace test matches SetPassphrase, so
            // any key that passes here is always set.
            if (recipients.Any(x => x.PublicKey == null) && String.IsNullOrWhiteSpace(oneTimeEncryptionKey))
            {
                throw new Exception("Recipients without key found, but no one time encryption key was provided.");
            }

            _encoder.EncryptionKeys.Clear();
            _encoder.EncryptionPassword = null;
            SetSignerInformation(sender.GetSecretKey(), sender.GetSecretKeyPassword());
            // The sender's own encryption subkey is added as a target, so the sender can decrypt
            // what they sent.
            AddEncryptionKey(sender.GetSecretKey());

            // Recipients without a key are not encryption targets; they depend on the passphrase
            // checked above.
            foreach (var recipient in recipients.Where(x => x.PublicKey != null))
            {
                AddEncryptionKey(recipient.PublicKey);
            }

            if (oneTimeEncryptionKey != null)
            {
                // Trimmed again here, so a caller passing an untrimmed key straight to EncodeAsync
                // gets the same result as through the static helpers, for example " A B " becomes
                // "A B".
                SetPassphrase(oneTimeEncryptionKey.Trim());
            }
            _encoder.Encode(inputStream, outputStream);
        });
    }

    private void SetSignerInformation(PgpSecretKeyRing secretKeyRing, string signerKeyPassphrase)
    {
        var privateKey = PgpUtils.GetSigningKey(secretKeyRing);
        // The signing subkey is chosen from the sender's ring, and the passphrase goes to the
        // encoder to unlock it.
        _encoder.SetSigningInformation(privateKey, signerKeyPassphrase);
    }

    private void SetPassphrase(string passphrase)
    {
        if (!String.IsNullOrWhiteSpace(passphrase))
        {
            _encoder.EncryptionPassword = passphrase;
        }
    }

    private void AddEncryptionKey(PgpPublicKeyRing publicKeyRing)
    {
        var pgpPublicKey = PgpUtils.GetEncryptionKey(publicKeyRing);
        _encoder.EncryptionKeys.Add(pgpPublicKey);
    }

    private void AddEncryptionKey(PgpSecretKeyRing secretKeyRing)
    {
        var secretKey = PgpUtils.GetEncryptionKey(secretKeyRing);
        // Only the public half of the secret ring's encryption subkey is needed to encrypt to it.
        _encoder.EncryptionKeys.Add(secretKey.PublicKey);
    }

    public static void EncryptFile(string srcFileName, string dstFileName, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        EncryptFileAsync(srcFileName, dstFileName, sender, recipients, oneTimeEncryptionKey).GetAwaiter().GetResult();
    }

    public static async Task EncryptFileAsync(string srcFileName, string dstFileName, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        using var inputStream = File.OpenRead(srcFileName);
        using var outputStream = File.Create(dstFileName);
        // A file stream from File.Create is seekable, so the rewind in EncryptStreamAsync works on
        // this path.
        await EncryptStreamAsync(inputStream, outputStream, sender, recipients, oneTimeEncryptionKey);
    }

    public static void EncryptStream(Stream inputStream, Stream outputStream, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        EncryptStreamAsync(inputStream, outputStream, sender, recipients, oneTimeEncryptionKey).GetAwaiter().GetResult();
    }

    public static async Task EncryptStreamAsync(Stream inputStream, Stream outputStream, IFennedorSender sender, IEnumerable<IFennedorRecipient> recipients, string oneTimeEncryptionKey = null)
    {
        var encoder = new FennedorEncoder();
        if (oneTimeEncryptionKey != null)
        {
            oneTimeEncryptionKey = oneTimeEncryptionKey.Trim();
        }
        await encoder.EncodeAsync(inputStream, outputStream, sender, recipients, oneTimeEncryptionKey);
        // Rewinding lets callers read the result from the start of, for example, a MemoryStream; a
        // non-seekable output throws NotSupportedException here, after the data has been written.
        outputStream.Position = 0;
    }
}
