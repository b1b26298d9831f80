/*
 * Creates a new OpenPGP key ring: a primary key for signing and certification plus one encryption
 * subkey, both protected with the given password. There are two paths. One uses RSA for both keys;
 * the other uses P-256, with ECDSA for the primary and ECDH for the subkey. Each path fills
 * SecretKeyRing and PublicKeyRing, which stay null until one has run and are replaced by every
 * later call. The public properties set key size, prime testing, certification level and the
 * cipher and hash that guard the secret keys, so they must be set before generating.
 */
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Solterix.Pgp
{
    public class PgpKeyGenerator
    {
        /// <summary>
        /// Both rings come from the same generator, so they describe the same keys.
        /// </summary>
        public PgpSecretKeyRing SecretKeyRing { get;  private set; }
        public PgpPublicKeyRing PublicKeyRing { get; private set; }

        /// <summary>
        /// Bit length used for both RSA keys.
        /// </summary>
        public int RsaKeyLength { get; set; } = 2048;
        /// <summary>
        /// Passed to the RSA generator as the certainty of its prime tests; a higher value tests
        /// more and runs longer.
        /// </summary>
        public int RsaCertainty { get; set; } = 8;
        public int CertificationLevel { get; set; } = PgpSignature.DefaultCertification;
        
        /// <summary>
        /// Cipher and hash that protect the secret keys under the password; they are not the
        /// preferences announced to senders.
        /// </summary>
        public SymmetricKeyAlgorithmTag SymmetricKeyAlgorithm { get; set; } = SymmetricKeyAlgorithmTag.Aes256;
        public
            HashAlgorithmTag HashAlgorithm { get; set; } = HashAlgorithmTag.Sha256;

        /// <summary>
        /// Generates two independent RSA pairs of RsaKeyLength bits, binds the first to the
        /// username under the password and adds the second as subkey. The primary gets sign and
        /// certify flags and the subkey only encryption flags, so senders encrypt to the subkey.
        /// </summary>
        public void GenerateKeyRingWithRsaKeys(string username, string password)
        {
            AsymmetricCipherKeyPair masterKeyPair = GenerateRsaKeyPair(RsaKeyLength);
            AsymmetricCipherKeyPair subKeyPair = GenerateRsaKeyPair(RsaKeyLength);

            // RsaGeneral allows both signing and encryption at algorithm level; the key flags
            // narrow each key to its role.
            PgpKeyPair masterEncodedKeyPair =
                new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, masterKeyPair, DateTime.UtcNow);
            PgpKeyPair subEncodedKeyPair =
                new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, subKeyPair, DateTime.UtcNow);

            PgpSignatureSubpacketGenerator masterKeySubpacketGenerator = CreateMasterKeySubpacketGenerator();
            PgpSignatureSubpacketGenerator subKeySubpacketGenerator = new PgpSignatureSubpacketGenerator();

            subKeySubpacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subKeySubpacketGenerator.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);

            // The two true arguments select UTF-8 encoding of the password and a SHA-1 check over
            // the protected secret key data; no unhashed subpackets are added.
            PgpKeyRingGenerator keyRingGenerator = new PgpKeyRingGenerator(CertificationLevel, masterEncodedKeyPair,
                username, SymmetricKeyAlgorithm, HashAlgorithm, true, password.ToCharArray(), true,
                masterKeySubpacketGenerator.Generate(), null, new SecureRandom());

            keyRingGenerator.AddSubKey(subEncodedKeyPair, subKeySubpacketGenerator.Generate(), null);
            
            SecretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            PublicKeyRing = keyRingGenerator.GeneratePublicKeyRing();
        }

        /// <summary>
        /// Same layout as the RSA path with curve keys; the primary is tagged ECDsa for signing and
        /// the subkey ECDH for encryption.
        /// </summary>
        public void GenerateKeyRingWithEccKeys(string username, string password)
        {
            AsymmetricCipherKeyPair masterKeyPair = GenerateECKeyPair();
            AsymmetricCipherKeyPair subKeyPair = GenerateECKeyPair();

            PgpKeyPair masterEncodedKeyPair =
                new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, masterKeyPair, DateTime.UtcNow);
            PgpKeyPair subEncodedKeyPair =
                new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, subKeyPair, DateTime.UtcNow);

            PgpSignatureSubpacketGenerator masterKeySubpacketGenerator = CreateMasterKeySubpacketGenerator();
            PgpSignatureSubpacketGenerator subKeySubpacketGenerator = CreateEncryptionKeySubpacketGenerator();

            // Unlike the RSA call, this overload has no UTF-8 flag for the password; the true
            // argument selects the SHA-1 check.
            PgpKeyRingGenerator keyRingGenerator = new PgpKeyRingGenerator(CertificationLevel, masterEncodedKeyPair,
                username, SymmetricKeyAlgorithm, HashAlgorithm, password.ToCharArray(), true,
                masterKeySubpacketGenerator.Generate(), null, new SecureRandom());

            keyRingGenerator.AddSubKey(subEncodedKeyPair, subKeySubpacketGenerator.Generate(), null);
            
            SecretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            PublicKeyRing = keyRingGenerator.GeneratePublicKeyRing();
        }

        private AsymmetricCipherKeyPair GenerateRsaKeyPair(int keyLength)
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            // The public exponent is 0x13, that is 19, and RsaCertainty sets the prime-test
            // certainty.
            gen.Init(new Org.BouncyCastle.Crypto.Parameters.RsaKeyGenerationParameters(BigInteger.ValueOf(0x13),
                new SecureRandom(), keyLength, RsaCertainty));
            return gen.GenerateKeyPair();
        }

        private AsymmetricCipherKeyPair GenerateECKeyPair()
        {
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            // prime256v1 is the X9.62 name of the NIST P-256 curve; each call makes a fresh random
            // pair on it.
            gen.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(
                X962NamedCurves.GetOid("prime256v1"), new SecureRandom()));
            return gen.GenerateKeyPair();
        }

        /// <summary>
        /// Self-signature subpackets for the primary key: creation time, algorithm preferences,
        /// primary user id, sign and certify flags and the modification detection feature.
        /// </summary>
        private static PgpSignatureSubpacketGenerator CreateMasterKeySubpacketGenerator()
        {
            PgpSignatureSubpacketGenerator subPacketGenerator = new PgpSignatureSubpacketGenerator();

            subPacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            // Order matters: senders take the first listed algorithm they also support, so AES-256
            // is tried first.
            subPacketGenerator.SetPreferredSymmetricAlgorithms(false, new int[]
            {
                (int) SymmetricKeyAlgorithmTag.Aes256, (int) SymmetricKeyAlgorithmTag.Aes128,
                (int) SymmetricKeyAlgorithmTag.Aes192, (int) SymmetricKeyAlgorithmTag.Cast5,
                (int) SymmetricKeyAlgorithmTag.TripleDes
            });
            
            subPacketGenerator.SetPreferredHashAlgorithms(false, new int[]
            {
                (int)HashAlgorithmTag.Sha256, (int)HashAlgorithmTag.Sha512, (int)HashAlgorithmTag.Sha1
            });
            
            subPacketGenerator.SetPreferredCompressionAlgorithms(false, new[]
            {
                (int)CompressionAlgorithmTag.ZLib,
                (int)CompressionAlgorithmTag.Zip
            });
            
            // Marks the single user id created with the ring as the primary one.
            subPacketGenerator.SetPrimaryUserId(false, true);
            subPacketGenerator.SetKeyFlags(false, PgpKeyFlags.CanSign | PgpKeyFlags.CanCertify);
            // Tells senders that the key holder can read messages that carry a modification
            // detection code.
            subPacketGenerator.SetFeature(false, Features.FEATURE_MODIFICATION_DETECTION);
            
            return subPacketGenerator;
        }

        /// <summary>
        /// Subpackets for the binding signature of an encryption-only subkey; the RSA path builds
        /// the same set inline.
        /// </summary>
        private static PgpSignatureSubpacketGenerator CreateEncryptionKeySubpacketGenerator()
        {
            PgpSignatureSubpacketGenerator subPacketGenerator = new PgpSignatureSubpacketGenerator();
            subPacketGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            subPacketGenerator.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);
            
            return subPacketGenerator;
        }
    }
}
