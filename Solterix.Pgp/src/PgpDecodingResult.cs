/*
 * Carries what PgpDecoder and PgpDetachedVerifier learned about a message. Its setters are
 * internal, so only this assembly fills it, and SignerId is derived from SignerKey on each read,
 * returning null when no key was found.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpDecodingResult
    {
        public PgpPublicKey SignerKey { get; internal set; }
        public bool Compressed { get; internal set; }
        public bool HasSignature { get; internal set; }
        public bool SignatureIsValid { get; internal set; }
        public string SignerId { get => GetSignerId(); }
        public string ValidationMessage { get; internal set; }

        private string GetSignerId()
        {
            if (SignerKey == null)
            {
                return null;
            }

            return PgpUtils.GetFirstUserId(SignerKey);
        }
    }
}
