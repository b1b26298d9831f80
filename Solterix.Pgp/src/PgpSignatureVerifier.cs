/*
 * Wraps one one-pass signature and checks it against a signer's public key. The caller calls
 * InitVerify, then Update with the signed bytes, then Verify with the trailing signature. With a
 * null key every step is skipped, SignatureValid stays false and both signer properties return
 * empty strings.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpSignatureVerifier
    {
        private PgpOnePassSignature _onePassSignature;
        private PgpPublicKey _publicKey;

        public PgpPublicKey PublicKey => _publicKey;
        
        public bool SignatureValid { get; private set; } = false;

        public string SignerUserId => _publicKey == null ? "" : PgpUtils.GetFirstUserId(_publicKey);
        public string SignerKeyId => _publicKey == null ? "" : PgpUtils.KeyIdToString(_publicKey.KeyId);

        public PgpSignatureVerifier(PgpOnePassSignature onePassSignature)
        {
            _onePassSignature = onePassSignature;
        }

        public void InitVerify(PgpPublicKey publicKey)
        {
            _publicKey = publicKey;
            
            if (_publicKey != null)
            {
                _onePassSignature.InitVerify(publicKey);
            }
        }
        
        public void Update(byte[] buffer, int off, int length)
        {
            if (_publicKey != null)
            {
                _onePassSignature.Update(buffer, off, length);
            }
        }

        /// <summary>
        /// Stores the outcome of the check, so SignatureValid reflects the latest call with a key.
        /// </summary>
        public void Verify(PgpSignature signature)
        {
            if (_publicKey != null)
            {
                SignatureValid = _onePassSignature.Verify(signature);
            }
        }
    }
}
