/*
 * Tests with no server for key derivation, secure-mail encryption and decryption, string
 * encryption, and the transport envelope, signature and message. FennedorKeysFixture generates
 * Alice's and Bob's keys once for the class and turns them into accounts. TestKeyProvider gives
 * the decoder private keys from accounts and public keys from rings. The Encrypt helper always
 * encrypts the fixed Mail bytes signed as Alice, and Decrypt returns the plain bytes with the
 * signature verifier. Each test instance works in its own temp directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fennedor.Client;
using Fennedor.Client.Transport;
using Fennedor.Client.Utils;
using Fennedor.Common;
using Fennedor.Common.Exceptions;
using MimeKit;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Shared by all FennedorTests, so the two key pairs are generated once, not per test.
    /// </summary>
    public class FennedorKeysFixture
    {
        /// <summary>
        /// The mixed-case address lets F1 check that UserId is lower-cased while the PGP user id
        /// keeps the case as given.
        /// </summary>
        public Keys AliceKeys { get; } = FennedorKeyManagement.GenerateUserKeys("Alice@Example.com", "alice-pw");
        public Keys BobKeys { get; } = FennedorKeyManagement.GenerateUserKeys("bob@example.com", "bob-pw");

        /// <summary>
        /// The account keeps the password so it can unlock its private keys when the decoder asks
        /// for them.
        /// </summary>
        public FennedorAccount Account(Keys keys, string password)
        {
            var account = new FennedorAccount { Username = keys.UserId, Password = password };
            account.SetSecretKey(PgpUtils.LoadSecretKeyFromString(keys.PgpSecretKey), false);
            return account;
        }

        public PgpPublicKeyRing Public(Keys keys) => PgpUtils.LoadPublicKeyFromString(keys.PgpPublicKey);
    }

    /// <summary>Private keys from the given accounts, public keys from the given rings.</summary>
    internal class TestKeyProvider : IFennedorKeyProvider
    {
        private readonly FennedorAccount[] _accounts;
        private readonly PgpPublicKeyRing[] _rings;

        public TestKeyProvider(FennedorAccount[] accounts, params PgpPublicKeyRing[] rings)
        {
            _accounts = accounts;
            _rings = rings;
        }

        /// <summary>
        /// Accounts are asked in array order and the first non-null key wins. If no account has the
        /// key, or the array is empty, the result is null.
        /// </summary>
        public async Task<PgpPrivateKey> GetPrivateKey(string keyId)
        {
            foreach (var account in _accounts)
            {
                var key = await account.GetPrivateKey(keyId);
                if (key != null) return key;
            }
            return null;
        }

        /// <summary>
        /// All keys of all rings are searched, subkeys included, by their string key id; null if
        /// none matches.
        /// </summary>
        public Task<PgpPublicKey> GetPublicKey(string keyId) => Task.FromResult(_rings
            .SelectMany(r => r.GetPublicKeys().Cast<PgpPublicKey>())
            .FirstOrDefault(k => PgpUtils.KeyIdToString(k.KeyId) == keyId));

        /// <summary>
        /// With no one-time key from the provider, a mail that needs one can only be opened if the
        /// key is passed in, as F2 shows.
        /// </summary>
        public string GetOneTimeEncryptionKey() => null;
    }

    public class FennedorTests : IClassFixture<FennedorKeysFixture>, IDisposable
    {
        private readonly FennedorKeysFixture _keys;
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets a fresh directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fennedor-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly byte[] Mail = Encoding.UTF8.GetBytes("From: alice@example.com\r\nTo: bob@example.com\r\nSubject: Hi\r\n\r\nHello Bob\r\n");

        public FennedorTests(FennedorKeysFixture keys)
        {
            _keys = keys;
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Deletes the directory and everything the test wrote into it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private string PathOf(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// A new Alice account is built on every call.
        /// </summary>
        private byte[] Encrypt(IEnumerable<IFennedorRecipient> recipients, string otek = null)
        {
            using var output = new MemoryStream();
            FennedorEncoder.EncryptStream(new MemoryStream(Mail), output, _keys.Account(_keys.AliceKeys, "alice-pw"), recipients, otek);
            return output.ToArray();
        }

        private static (byte[] Plain, PgpSignatureVerifier Verifier) Decrypt(byte[] secureMail, IFennedorKeyProvider provider, string otek = null)
        {
            using var output = new MemoryStream();
            var verifier = FennedorDecoder.DecryptStream(new MemoryStream(secureMail), output, provider, otek);
            return (output.ToArray(), verifier);
        }

        [Fact]
        public void F1_PasswordHashAndKey_AndUserKeys()
        {
            var hash = FennedorKeyManagement.GetPasswordHash("Alice@Example.com", "secret");
            // Two addresses that differ only in case give the same hash, and the hash decodes to
            // 32 bytes.
            Assert.Equal(hash, FennedorKeyManagement.GetPasswordHash("alice@example.com", "secret"));
            Assert.Equal(32, Convert.FromBase64String(hash).Length);
            Assert.NotEqual(hash, FennedorKeyManagement.GetPasswordHash("alice@example.com", "secret2"));
            Assert.NotEqual(hash, FennedorKeyManagement.GetPasswordHash("bob@example.com", "secret"));
            var key = FennedorKeyManagement.GetPasswordKey("ALICE@example.com", "secret");
            Assert.Equal(key, FennedorKeyManagement.GetPasswordKey("alice@example.com", "secret"));
            // The same address and password give a password key that differs from the hash.
            Assert.NotEqual(hash, key);
            // An empty address or a null password is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => FennedorKeyManagement.GetPasswordHash("", "secret"));
            Assert.Throws<ArgumentException>(() => FennedorKeyManagement.GetPasswordKey("alice@example.com", null));

            var keys = _keys.AliceKeys;
            Assert.Equal("alice@example.com", keys.UserId);
            Assert.Equal(1, keys.Version);
            var ring = _keys.Public(keys);
            Assert.Equal("Alice@Example.com", PgpUtils.GetFirstUserId(ring.GetPublicKey()));
            Assert.Equal(PgpUtils.FingerprintToString(ring.GetPublicKey().GetFingerprint()), keys.Fingerprint);
            Assert.Equal(ring.GetPublicKeys().Cast<PgpPublicKey>().Select(k => PgpUtils.KeyIdToString(k.KeyId)), keys.KeyIds);
            // KeyIds follow the ring's key order: the primary key, then its one subkey.
            Assert.Equal(2, keys.KeyIds.Count);
            var secret = PgpUtils.LoadSecretKeyFromString(keys.PgpSecretKey);
            foreach (var secretKey in secret.GetSecretKeys().Cast<PgpSecretKey>())
            {
                // Each secret key opens with alice-pw, and a wrong password throws PgpException
                // instead of returning null.
                Assert.NotNull(secretKey.ExtractPrivateKeyUtf8("alice-pw".ToCharArray()));
                Assert.Throws<PgpException>(() => secretKey.ExtractPrivateKeyUtf8("wrong".ToCharArray()));
            }
        }

        [Fact]
        public async Task F2_SecureMail_ForRecipient_AndKeylessRecipientWithOtek()
        {
            var alice = _keys.Account(_keys.AliceKeys, "alice-pw");
            var bob = _keys.Account(_keys.BobKeys, "bob-pw");
            var aliceRing = _keys.Public(_keys.AliceKeys);
            var bobRing = _keys.Public(_keys.BobKeys);

            // The padded, mixed-case address is still accepted for Bob.
            var secureMail = Encrypt(new[] { new FennedorRecipient(" Bob@Example.com ", bobRing) });
            var info = FennedorDecoder.GetMessageEncryptionInfo(new MemoryStream(secureMail));
            Assert.False(info.HasPassphrase);
            // The mail is encrypted to both Alice's and Bob's encryption keys, so the sender can
            // read it too; sorting makes the check independent of order.
            Assert.Equal(new[] { aliceRing, bobRing }.Select(r => PgpUtils.KeyIdToString(PgpUtils.GetEncryptionKey(r).KeyId)).OrderBy(x => x),
                info.EncryptionKeyIds.OrderBy(x => x));

            var (plain, verifier) = Decrypt(secureMail, new TestKeyProvider(new[] { bob }, aliceRing));
            Assert.Equal(Mail, plain);
            Assert.True(verifier.SignatureValid);
            Assert.Equal(PgpUtils.KeyIdToString(PgpUtils.GetSigningKey(alice.GetSecretKey()).KeyId), verifier.SignerKeyId);
            // The sender can read what it sent; a stranger cannot.
            Assert.Equal(Mail, Decrypt(secureMail, new TestKeyProvider(new[] { alice }, aliceRing)).Plain);
            // With no private keys at all, decryption throws.
            Assert.ThrowsAny<Exception>(() => Decrypt(secureMail, new TestKeyProvider(Array.Empty<FennedorAccount>(), aliceRing)));

            var keyless = new IFennedorRecipient[] { new FennedorRecipient("carol@example.org"), new FennedorRecipient("bob@example.com", bobRing) };
            // A recipient with no key makes encryption fail unless a one-time key is given, and a
            // key of only spaces counts as missing.
            Assert.ThrowsAny<Exception>(() => Encrypt(keyless));
            Assert.Contains("no one time encryption key", Assert.ThrowsAny<Exception>(() => Encrypt(keyless, "  ")).Message);
            var withOtek = Encrypt(keyless, "otek-123");
            Assert.True(FennedorDecoder.GetMessageEncryptionInfo(new MemoryStream(withOtek)).HasPassphrase);

            var carol = new TestKeyProvider(Array.Empty<FennedorAccount>(), aliceRing);
            // The provider offers no one-time key, so decoding throws OtekRequiredException.
            Assert.Throws<OtekRequiredException>(() => Decrypt(withOtek, carol));
            (plain, verifier) = Decrypt(withOtek, carol, " otek-123 ");
            Assert.Equal(Mail, plain);
            Assert.True(verifier.SignatureValid);
            // Bob can still open this mail with his own private key, without the one-time key.
            Assert.Equal(Mail, Decrypt(withOtek, new TestKeyProvider(new[] { bob }, aliceRing)).Plain);

            // One encoder for two mails: the second is not encrypted to the first one's recipients or one-time key.
            var encoder = new FennedorEncoder();
            await encoder.EncodeAsync(new MemoryStream(Mail), new MemoryStream(), alice, keyless, "otek-123");
            using var second = new MemoryStream();
            await encoder.EncodeAsync(new MemoryStream(Mail), second, alice, Array.Empty<IFennedorRecipient>());
            var secondInfo = FennedorDecoder.GetMessageEncryptionInfo(new MemoryStream(second.ToArray()));
            Assert.False(secondInfo.HasPassphrase);
            Assert.Single(secondInfo.EncryptionKeyIds);

            // Files: same result through the file overloads.
            File.WriteAllBytes(PathOf("mail.eml"), Mail);
            await FennedorEncoder.EncryptFileAsync(PathOf("mail.eml"), PathOf("mail.sm"), alice, new[] { new FennedorRecipient("bob@example.com", bobRing) });
            Assert.True(FennedorDecoder.DecryptFile(PathOf("mail.sm"), PathOf("out.eml"), new TestKeyProvider(new[] { bob }, aliceRing)).SignatureValid);
            Assert.Equal(Mail, File.ReadAllBytes(PathOf("out.eml")));
        }

        [Fact]
        public void F3_EncryptionHelper_RoundTrip()
        {
            var bobRing = _keys.Public(_keys.BobKeys);
            var encrypted = FennedorEncryptionHelper.EncryptString("password key", PgpUtils.GetEncryptionKey(bobRing));
            Assert.NotEqual("password key", encrypted);
            var bobSecret = PgpUtils.LoadSecretKeyFromString(_keys.BobKeys.PgpSecretKey);
            Assert.Equal("password key", FennedorEncryptionHelper.DecryptString(encrypted, bobSecret, "bob-pw"));
            Assert.ThrowsAny<Exception>(() => FennedorEncryptionHelper.DecryptString(encrypted, bobSecret, "wrong"));
        }

        [Fact]
        public void F4_Envelope_Signature_TransportMessage_DetectAndExtract()
        {
            var alice = _keys.Account(_keys.AliceKeys, "alice-pw");
            var envelope = new FennedorEnvelope { From = MailboxAddress.Parse("alice@example.com") };
            envelope.To.Add(MailboxAddress.Parse("bob@example.com"));
            envelope.To.Add(MailboxAddress.Parse("dave@example.com"));
            envelope.Cc.Add(MailboxAddress.Parse("carol@example.org"));
            envelope.Bcc.Add(MailboxAddress.Parse("eve@example.net"));
            envelope.SaveToFile(PathOf("fennedor.envelope"));
            var loaded = FennedorEnvelope.FromFile(PathOf("fennedor.envelope"));
            // The loaded envelope has Version "1.0" even though the test never set it.
            Assert.Equal("1.0", loaded.Version);
            Assert.Equal("alice@example.com", loaded.From.Address);
            Assert.Equal(new[] { "bob@example.com", "dave@example.com" }, loaded.To.Select(a => a.Address));
            Assert.Equal("carol@example.org", Assert.Single(loaded.Cc).Address);
            Assert.Equal("eve@example.net", Assert.Single(loaded.Bcc).Address);
            // A file with only a From field is rejected, with a message naming an X-FENNEDOR
            // field.
            File.WriteAllText(PathOf("bad.envelope"), "X-FENNEDOR-From: alice@example.com\r\n");
            Assert.Contains("X-FENNEDOR field", Assert.ThrowsAny<Exception>(() => FennedorEnvelope.FromFile(PathOf("bad.envelope"))).Message);

            var secureMail = Encrypt(new[] { new FennedorRecipient("bob@example.com", _keys.Public(_keys.BobKeys)) });
            File.WriteAllBytes(PathOf("fennedor.securemail"), secureMail);
            // The signature covers the secure mail followed by the envelope, so Verify joins the
            // two in that order.
            new TransportSignatureGenerator(alice).CreateSignature(PathOf("fennedor.securemail"), PathOf("fennedor.envelope"), PathOf("fennedor.signature"));
            // Verification uses only Alice's primary public key.
            var verifierKeys = new InMemoryKeyProvider();
            verifierKeys.AddKey(_keys.Public(_keys.AliceKeys).GetPublicKey());
            bool Verify(byte[] envelopeBytes) => new PgpDetachedVerifier(verifierKeys).Verify(
                new MemoryStream(secureMail.Concat(envelopeBytes).ToArray()), File.OpenRead(PathOf("fennedor.signature"))).SignatureIsValid;
            var envelopeBytes = File.ReadAllBytes(PathOf("fennedor.envelope"));
            Assert.True(Verify(envelopeBytes));
            // Adding one more To line to the envelope makes the signature invalid.
            Assert.False(Verify(envelopeBytes.Concat(Encoding.ASCII.GetBytes("X-FENNEDOR-To: mallory@example.com\r\n")).ToArray()));

            // The secure mail, envelope and signature files are packed into one MIME message,
            // which is disposed once it is written.
            using (var message = TransportMessageBuilder.Build("alice@example.com", alice.KeyId, "Secure", PathOf("fennedor.securemail"), PathOf("fennedor.envelope"), PathOf("fennedor.signature")))
                message.WriteTo(PathOf("transport.eml"));
            // The format is detected the same way from a path and from a stream.
            Assert.Equal(FileFormat.FennedorTransportMail, DetectFileFormat.DetectFormat(PathOf("transport.eml")));
            using (var stream = new MemoryStream(File.ReadAllBytes(PathOf("transport.eml"))))
                Assert.Equal(FileFormat.FennedorTransportMail, DetectFileFormat.DetectFormat(stream));
            // Plain mail is reported as Unknown.
            Assert.Equal(FileFormat.Unknown, DetectFileFormat.DetectFormat(new MemoryStream(Mail)));

            new SecureMailExtractor(PathOf("transport.eml")).WriteTo(PathOf("extracted.sm"));
            // Extraction gives back exactly the secure mail bytes that went in.
            Assert.Equal(secureMail, File.ReadAllBytes(PathOf("extracted.sm")));
            Assert.Equal(FileFormat.FennedorSecureMail, DetectFileFormat.DetectFormat(PathOf("extracted.sm")));
            Assert.Equal(FileFormat.FennedorSecureMail, DetectFileFormat.DetectFormat(new MemoryStream(secureMail)));
            // A stream that holds no transport message makes extraction throw.
            Assert.ThrowsAny<Exception>(() => new SecureMailExtractor(new MemoryStream(Mail)).WriteTo(new MemoryStream()));
        }
    }
}
