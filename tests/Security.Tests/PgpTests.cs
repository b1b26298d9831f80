/*
 * Exercises the PGP helper library against BouncyCastle key rings: key generation and armoring,
 * signed and encrypted messages to a key or a password, detached signatures, password changes on a
 * key ring and the packet dump. Two ECC key rings, Alice and Bob, are generated on first use and
 * shared by the tests; every ring here uses the password "pw". Encoder builds a signing encoder
 * for one ring, Provider builds the key store a decoder or verifier reads, and Encode runs an
 * encoder over a UTF-8 string. Messages are decoded through PgpDecoder and, in places, step by
 * step through PgpMessage.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Solterix.Pgp;
using Xunit;

namespace Security.Tests
{
    public class PgpTests
    {
        /// <summary>
        /// The fields are static, so the ECC key generation runs once on first use and the rings
        /// are reused in every test.
        /// </summary>
        private static readonly Lazy<PgpKeyGenerator> Alice = new(() => Generate("alice@example.com", false));
        private static readonly Lazy<PgpKeyGenerator> Bob = new(() => Generate("bob@example.com", false));

        /// <summary>
        /// rsa chooses between RSA and ECC keys; the user id and password "pw" are used either way.
        /// </summary>
        private static PgpKeyGenerator Generate(string user, bool rsa)
        {
            var generator = new PgpKeyGenerator();
            if (rsa) generator.GenerateKeyRingWithRsaKeys(user, "pw");
            else generator.GenerateKeyRingWithEccKeys(user, "pw");
            return generator;
        }

        /// <summary>
        /// Compression, signing and integrity protection are all on. The signature uses the
        /// signer's signing key unlocked with "pw". The caller adds the encryption keys or a
        /// password.
        /// </summary>
        private static PgpEncoder Encoder(PgpKeyGenerator signer)
        {
            var encoder = new PgpEncoder { EnableCompression = true, EnableSigning = true, EnableIntegrityCheck = true };
            encoder.SetSigningInformation(PgpUtils.GetSigningKey(signer.SecretKeyRing), "pw");
            return encoder;
        }

        /// <summary>
        /// owner supplies a secret ring for decryption and may be null when a password is used
        /// instead. Every public key of signer is added so its signature can be checked.
        /// </summary>
        private static InMemoryKeyProvider Provider(PgpKeyGenerator owner, PgpKeyGenerator signer)
        {
            var provider = new InMemoryKeyProvider();
            if (owner != null) provider.AddSecretKeyRing(owner.SecretKeyRing, "pw");
            foreach (PgpPublicKey key in signer.PublicKeyRing.GetPublicKeys()) provider.AddKey(key);
            return provider;
        }

        private static byte[] Encode(PgpEncoder encoder, string text)
        {
            using var output = new MemoryStream();
            encoder.Encode(new MemoryStream(Encoding.UTF8.GetBytes(text)), output);
            return output.ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void P1_KeyRingIsGeneratedSavedArmoredAndLoadedBack(bool rsa)
        {
            var generator = Generate("carol@example.com", rsa);

            // Both rings are written as armored strings and parsed back, so the checks below cover
            // each save and load pair.
            var secret = PgpUtils.LoadSecretKeyFromString(PgpUtils.SaveSecretKeyToString(generator.SecretKeyRing));
            var pub = PgpUtils.LoadPublicKeyFromString(PgpUtils.SavePublicKeyToString(generator.PublicKeyRing));

            // Key ids must match in the same order, and the primary fingerprint must survive the
            // round trip.
            Assert.Equal(generator.PublicKeyRing.GetPublicKeys().Cast<PgpPublicKey>().Select(k => k.KeyId),
                pub.GetPublicKeys().Cast<PgpPublicKey>().Select(k => k.KeyId));
            Assert.Equal(generator.PublicKeyRing.GetPublicKey().GetFingerprint(), pub.GetPublicKey().GetFingerprint());
            Assert.Equal(generator.SecretKeyRing.GetSecretKey().KeyId, secret.GetSecretKey().KeyId);
            Assert.Equal("carol@example.com", PgpUtils.GetFirstUserId(pub.GetPublicKey()));
            Assert.True(PgpUtils.GetEncryptionKey(pub).IsEncryptionKey);
            // Extracting the private key with "pw" shows the loaded secret ring still opens with
            // its password.
            Assert.NotNull(PgpUtils.GetSigningKey(secret).ExtractPrivateKey("pw".ToCharArray()));
        }

        [Fact]
        public void P2_SignedCompressedMessageToKeyDecryptsWithValidSignature()
        {
            var encoder = Encoder(Alice.Value);
            encoder.EncryptionKeys.Add(PgpUtils.GetEncryptionKey(Bob.Value.PublicKeyRing));
            byte[] message = Encode(encoder, "hello bob");

            using var decoded = new MemoryStream();
            // Bob's secret ring decrypts, and Alice's public keys check the signature.
            var result = new PgpDecoder(Provider(Bob.Value, Alice.Value)).Decode(new MemoryStream(message), decoded);
            Assert.Equal("hello bob", Encoding.UTF8.GetString(decoded.ToArray()));
            Assert.True(result.Compressed && result.HasSignature && result.SignatureIsValid);
            Assert.Equal(Alice.Value.PublicKeyRing.GetPublicKey().KeyId, result.SignerKey.KeyId);

            // PgpMessage repeats the decode in steps. Load reads the structure and takes the
            // stream for the literal text. Decrypt unlocks it with Bob's private encryption key.
            // ProcessSignedData checks the signature against Alice's public keys, after which
            // output holds the text.
            var pgpMessage = new PgpMessage();
            using var output = new MemoryStream();
            pgpMessage.Load(new MemoryStream(message), output);
            Assert.True(pgpMessage.Encrypted);
            var bobSecret = PgpUtils.GetEncryptionKey(Bob.Value.SecretKeyRing);
            pgpMessage.Decrypt(bobSecret.ExtractPrivateKey("pw".ToCharArray()));
            Assert.True(pgpMessage.Compressed && pgpMessage.Signed && pgpMessage.IntegrityProtected);
            var verifiers = pgpMessage.ProcessSignedData(Alice.Value.PublicKeyRing.GetPublicKeys().Cast<PgpPublicKey>().ToList());
            Assert.True(verifiers.Single().SignatureValid);
            Assert.Equal("hello bob", Encoding.UTF8.GetString(output.ToArray()));

            // Only Alice holds her own key: the message to Bob does not open for her.
            Assert.ThrowsAny<Exception>(() => new PgpDecoder(Provider(Alice.Value, Alice.Value)).Decode(new MemoryStream(message), new MemoryStream()));

            // A message without integrity protection is refused.
            var unprotected = Encoder(Alice.Value);
            // Same encoder setup with integrity protection off, so the missing integrity check is
            // the only difference.
            unprotected.EnableIntegrityCheck = false;
            unprotected.EncryptionKeys.Add(PgpUtils.GetEncryptionKey(Bob.Value.PublicKeyRing));
            byte[] unprotectedMessage = Encode(unprotected, "hello bob");
            // The high-level decoder refuses it, while the step-by-step path decrypts but
            // ProcessSignedData throws.
            Assert.ThrowsAny<Exception>(() => new PgpDecoder(Provider(Bob.Value, Alice.Value)).Decode(new MemoryStream(unprotectedMessage), new MemoryStream()));
            var unprotectedPgpMessage = new PgpMessage();
            unprotectedPgpMessage.Load(new MemoryStream(unprotectedMessage), new MemoryStream());
            unprotectedPgpMessage.Decrypt(bobSecret.ExtractPrivateKey("pw".ToCharArray()));
            Assert.ThrowsAny<Exception>(() => unprotectedPgpMessage.ProcessSignedData(Alice.Value.PublicKeyRing.GetPublicKey()));

            // A signing subkey has no user id of its own.
            var rsa = Generate("dave@example.com", true);
            var subkey = rsa.SecretKeyRing.GetSecretKeys().Cast<PgpSecretKey>().Last();
            var bySubkey = new PgpEncoder { EnableSigning = true };
            bySubkey.SetSigningInformation(subkey, "pw");
            bySubkey.EncryptionKeys.Add(subkey.PublicKey);
            Assert.True(new PgpDecoder(Provider(rsa, rsa)).Decode(new MemoryStream(Encode(bySubkey, "by subkey")), new MemoryStream()).SignatureIsValid);
        }

        [Fact]
        public void P2_PasswordMessageAndStringHelpers()
        {
            // Encrypts to a password instead of a key; signing stays on.
            var encoder = Encoder(Alice.Value);
            encoder.EncryptionPassword = "letmein";
            byte[] message = Encode(encoder, "by password");

            // No secret ring is loaded, so only the password can open the message. Alice's public
            // keys verify the signature.
            var decoder = new PgpDecoder(Provider(null, Alice.Value)) { Password = "letmein" };
            using var decoded = new MemoryStream();
            Assert.True(decoder.Decode(new MemoryStream(message), decoded).SignatureIsValid);
            Assert.Equal("by password", Encoding.UTF8.GetString(decoded.ToArray()));

            var pgpMessage = new PgpMessage();
            using var output = new MemoryStream();
            pgpMessage.Load(new MemoryStream(message), output);
            // HasPassphrase is already set after Load, before any decryption, and Decrypt then
            // takes the password string.
            Assert.True(pgpMessage.HasPassphrase);
            pgpMessage.Decrypt("letmein");
            Assert.True(pgpMessage.ProcessSignedData(Alice.Value.PublicKeyRing.GetPublicKey()).Single().SignatureValid);

            var wrong = new PgpDecoder(Provider(null, Alice.Value)) { Password = "wrong" };
            Assert.ThrowsAny<Exception>(() => wrong.Decode(new MemoryStream(message), new MemoryStream()));

            // The string helpers round-trip text with a non-ASCII character, both armored and
            // unarmored. They use Bob's public encryption key, and his secret ring with "pw".
            foreach (bool armored in new[] { true, false })
            {
                string encrypted = PgpEncryption.EncryptString("text ü", PgpUtils.GetEncryptionKey(Bob.Value.PublicKeyRing), armored);
                Assert.Equal("text ü", PgpEncryption.DecryptString(encrypted, Bob.Value.SecretKeyRing, "pw"));
            }
        }

        [Fact]
        public void P3_DetachedSignatureVerifiesAndFailsOnAlteredDataOrUnknownKey()
        {
            // The signature is written to its own stream, apart from the data it covers.
            var signer = new PgpDetachedSigner();
            signer.SetSigningInformation(PgpUtils.GetSigningKey(Alice.Value.SecretKeyRing), "pw");
            byte[] data = Encoding.UTF8.GetBytes("signed content");
            using var signature = new MemoryStream();
            signer.Sign(new MemoryStream(data), signature);

            // Builds a verifier that holds only the public keys of known, with no secret ring, and
            // checks content against the signature made above.
            PgpDecodingResult Verify(byte[] content, PgpKeyGenerator known) =>
                new PgpDetachedVerifier(Provider(null, known)).Verify(new MemoryStream(content), new MemoryStream(signature.ToArray()));

            var valid = Verify(data, Alice.Value);
            Assert.True(valid.HasSignature && valid.SignatureIsValid);
            Assert.Equal("alice@example.com", PgpUtils.GetFirstUserId(valid.SignerKey));
            // One added character is enough for the signature to fail.
            Assert.False(Verify(Encoding.UTF8.GetBytes("signed content!"), Alice.Value).SignatureIsValid);
            // Knowing only Bob's keys, the verifier cannot find Alice's key; it reports the
            // signature as invalid with a message instead of throwing.
            var unknown = Verify(data, Bob.Value);
            Assert.False(unknown.SignatureIsValid);
            Assert.StartsWith("Unable to get public key", unknown.ValidationMessage);
        }

        [Fact]
        public void P4_CopiedKeyRingOpensWithNewPasswordOnly()
        {
            // Every secret key in the copy must open with "new" and be refused with "pw", so all
            // keys are re-encrypted, not just the primary.
            var copy = PgpKeyUtils.CopySecretKeyRingWithNewPassword(Bob.Value.SecretKeyRing, "pw", "new");
            foreach (PgpSecretKey key in copy.GetSecretKeys())
            {
                Assert.NotNull(key.ExtractPrivateKey("new".ToCharArray()));
                Assert.Throws<PgpException>(() => key.ExtractPrivateKey("pw".ToCharArray()));
            }
        }

        [Fact]
        public void P5_DumpWritesPacketKinds()
        {
            // The first dump input is a signed message encrypted to Bob. The second is Bob's
            // secret ring in binary form.
            var encoder = Encoder(Alice.Value);
            encoder.EncryptionKeys.Add(PgpUtils.GetEncryptionKey(Bob.Value.PublicKeyRing));
            using var ring = new MemoryStream();
            PgpUtils.SaveSecretKey(ring, Bob.Value.SecretKeyRing);

            // A signed message that is not encrypted: one-pass signature, literal data, signature.
            using var signed = new MemoryStream();
            // Alice's ring holds ECC keys, so the generator signs a binary document with ECDSA and
            // SHA-256.
            var signatureGenerator = new PgpSignatureGenerator(PublicKeyAlgorithmTag.ECDsa, HashAlgorithmTag.Sha256);
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, PgpUtils.GetSigningKey(Alice.Value.SecretKeyRing).ExtractPrivateKey("pw".ToCharArray()));
            // The one-pass packet goes before the literal data and the signature after it, with
            // Update fed the same bytes in between. false marks the one-pass packet as not nested.
            signatureGenerator.GenerateOnePassVersion(false).Encode(signed);
            byte[] content = Encoding.UTF8.GetBytes(new string('x', 10000));
            // Writes 10000 bytes of 'x' as binary literal data with an empty file name. Disposing
            // closes the literal packet before the signature is appended.
            using (var literal = new PgpLiteralDataGenerator().Open(signed, PgpLiteralData.Binary, "", content.Length, DateTime.Now)) literal.Write(content);
            signatureGenerator.Update(content);
            signatureGenerator.Generate().Encode(signed);

            // PgpDump writes to the console, so its output is captured in a StringWriter. The
            // finally block restores the console even if a dump throws.
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                new PgpDump().DumpPgpMessage(new MemoryStream(Encode(encoder, "dump me")));
                new PgpDump().DumpPgpMessage(new MemoryStream(ring.ToArray()));
                new PgpDump().DumpPgpMessage(new MemoryStream(signed.ToArray()));
            }
            finally
            {
                Console.SetOut(original);
            }

            string dump = writer.ToString();
            Assert.Contains("Encrypted Data List:", dump);
            Assert.Contains("Integrity Protected: True", dump);
            Assert.Contains("SecretKeyRing:", dump);
            Assert.Contains("UserId: bob@example.com", dump);
            // The signature list must be on the line right after the literal data line, which
            // checks the packet order of the hand-built message.
            Assert.Contains("Literal Data List packet:" + Environment.NewLine + "Signature List:", dump);
        }
    }
}
