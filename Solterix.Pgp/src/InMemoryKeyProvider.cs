/*
 * Keeps public and private keys in two dictionaries keyed by key id and serves IKeyProvider
 * lookups from them. Keys are added one at a time, from a secret key unlocked with a passphrase,
 * or from whole rings loaded from files through PgpUtils. Lookups for unknown ids return null.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class InMemoryKeyProvider : IKeyProvider
    {
        private Dictionary<long, PgpPublicKey> PublicKeys = new Dictionary<long, PgpPublicKey>();

        private Dictionary<long, PgpPrivateKey> PrivateKeys = new Dictionary<long, PgpPrivateKey>();

        public InMemoryKeyProvider()
        {
        }

        /// <summary>
        /// Returns null rather than throwing when the id is unknown, so callers such as PgpDecoder
        /// test for null.
        /// </summary>
        public PgpPublicKey GetPublicKey(long keyId)
        {
            if (PublicKeys.ContainsKey(keyId))
            {
                return PublicKeys[keyId];
            }

            return null;
        }

        public PgpPrivateKey GetPrivateKey(long keyId)
        {
            if (PrivateKeys.ContainsKey(keyId))
            {
                return PrivateKeys[keyId];
            }

            return null;
        }

        /// <summary>
        /// The first key added for an id wins; a later key with the same id is ignored, not
        /// replaced.
        /// </summary>
        public void AddKey(PgpPublicKey publicKey)
        {
            if (!PublicKeys.ContainsKey(publicKey.KeyId))
            {
                PublicKeys.Add(publicKey.KeyId, publicKey);
            }
        }

        public void AddKey(PgpPrivateKey privateKey)
        {
            if (!PrivateKeys.ContainsKey(privateKey.KeyId))
            {
                PrivateKeys.Add(privateKey.KeyId, privateKey);
            }
        }

        public void AddKey(PgpSecretKey secretKey, string passphrase)
        {
            // Extraction runs before either add, so if it throws, neither key is stored.
            PgpPrivateKey privateKey = secretKey.ExtractPrivateKey(passphrase.ToCharArray());
            this.AddKey(privateKey);
            this.AddKey(secretKey.PublicKey);
        }

        public void AddSecretKeyRing(PgpSecretKeyRing keyRing, string passphrase)
        {
            // Every secret key in the ring, primary and subkeys alike, is unlocked with the same
            // passphrase.
            foreach (var secretKey in keyRing.GetSecretKeys())
            {
                if (secretKey is PgpSecretKey)
                {
                    AddKey(secretKey as PgpSecretKey, passphrase);
                }
            }
        }

        public void AddPublicKey(string filename)
        {
            PgpPublicKeyRing keyRing = PgpUtils.LoadPublicKey(filename);
            // A null ring from PgpUtils adds nothing and raises no error.
            if (keyRing != null)
            {
                foreach (var publicKey in keyRing.GetPublicKeys())
                {
                    if (publicKey is PgpPublicKey)
                    {
                        AddKey(publicKey as PgpPublicKey);
                    }
                }
            }
        }

        public void AddSecretKey(string filename, string passphrase)
        {
            PgpSecretKeyRing keyRing = PgpUtils.LoadSecretKey(filename);
            AddSecretKeyRing(keyRing, passphrase);
        }

        /// <summary>
        /// One id is removed from both dictionaries, so a pair added through a secret key goes away
        /// together.
        /// </summary>
        public void RemoveKey(long keyId)
        {
            if (PublicKeys.ContainsKey(keyId))
            {
                PublicKeys.Remove(keyId);
            }

            if (PrivateKeys.ContainsKey(keyId))
            {
                PrivateKeys.Remove(keyId);
            }
        }
    }
}
