/*
 * Re-encrypts the secret keys of a ring under a new password and returns the resulting ring.
 */
using System.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace Solterix.Pgp
{
    public class PgpKeyUtils
    {
        /// <summary>
        /// Copies each key that holds private material under the new password and cipher, then
        /// inserts the copy in place of the key with the same id. InsertSecretKey returns a new
        /// ring, so the argument ring is not changed. A ring with no private keys comes back as the
        /// same object.
        /// </summary>
        public static PgpSecretKeyRing CopySecretKeyRingWithNewPassword(PgpSecretKeyRing keyRing, string oldPassword,
            string newPassword, SymmetricKeyAlgorithmTag keyEncryptionAlgorithm = SymmetricKeyAlgorithmTag.Aes256)
        {
            SecureRandom random = new SecureRandom();
            PgpSecretKeyRing newSecretKeyRing = keyRing;

            foreach (PgpSecretKey secretKey in newSecretKeyRing.GetSecretKeys().OfType<PgpSecretKey>())
            {
                if (secretKey.IsPrivateKeyEmpty) // We could have some public keys in here (eg. signer public keys)
                {
                    continue;
                }

                PgpSecretKey newSecretKey = PgpSecretKey.CopyWithNewPasswordUtf8(secretKey, oldPassword.ToCharArray(),
                    newPassword.ToCharArray(), keyEncryptionAlgorithm, random);

                newSecretKeyRing = PgpSecretKeyRing.InsertSecretKey(newSecretKeyRing, newSecretKey);
            }

            return newSecretKeyRing;
        }
    }
}
