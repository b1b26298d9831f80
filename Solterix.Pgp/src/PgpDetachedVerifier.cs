/*
 * Checks a detached signature against the bytes of an input stream or file. The signature stream,
 * armored or binary, is walked packet by packet, with compressed packets unwrapped recursively.
 * The first signature of a signature list is verified by hashing the whole input stream with the
 * signer's public key, obtained from the key provider.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpDetachedVerifier
    {
        private IKeyProvider _keyProvider;

        private PgpDecodingResult _decodingResult;
        /// <summary>
        /// Stored by Verify so the signature handler, reached through the packet loop, can read the
        /// signed data.
        /// </summary>
        private Stream _inputStream;

        public PgpDetachedVerifier(IKeyProvider keyProvider)
        {
            _keyProvider = keyProvider;
        }

        public PgpDecodingResult Verify(string inputFilename, string signatureFilename)
        {
            // Both files stay open until verification returns and are closed afterwards.
            using (var inputStream = File.OpenRead(inputFilename))
            {
                using (var signatureStream = File.OpenRead(signatureFilename))
                {
                    return Verify(inputStream, signatureStream);
                }
            }
        }

        public PgpDecodingResult Verify(Stream inputStream, Stream signatureStream)
        {
            _inputStream = inputStream;
            _decodingResult = new PgpDecodingResult();

            Stream dataStream = PgpUtilities.GetDecoderStream(signatureStream);
            DecodeDataStream(dataStream);
            return _decodingResult;
        }

        private void DecodeDataStream(Stream dataStream)
        {
            PgpObjectFactory objectFactory = new PgpObjectFactory(dataStream);
            PgpObject pgpObject;

            while ((pgpObject = objectFactory.NextPgpObject()) != null)
            {
                // Only compressed data and signature lists are accepted; any other packet aborts
                // with an exception.
                if (pgpObject is PgpCompressedData)
                {
                    DecodeCompressedData(pgpObject as PgpCompressedData);
                }
                else if (pgpObject is PgpSignatureList)
                {
                    DecodeSignatureList(pgpObject as PgpSignatureList);
                }
                else
                {
                    throw new Exception("Unknown data packet.");
                }
            }
        }

        private void DecodeCompressedData(PgpCompressedData compressedData)
        {
            using (var dataStream = compressedData.GetDataStream())
            {
                DecodeDataStream(dataStream);
            }

            _decodingResult.Compressed = true;
        }

        private void DecodeSignatureList(PgpSignatureList signatureList)
        {
            if (signatureList.Count <= 0)
            {
                throw new Exception("No signature found in signature list.");
            }

            var signature = signatureList[0];

            // HasSignature is set before the key lookup, so an unknown signer still reports a
            // signature, with a message and SignatureIsValid left false.
            _decodingResult.HasSignature = true;

            var keyId = signature.KeyId;
            var signerKey = _keyProvider.GetPublicKey(keyId);

            if (signerKey == null)
            {
                _decodingResult.ValidationMessage = "Unable to get public key for key id: " + PgpUtils.KeyIdToString(keyId);
                return;
            }

            _decodingResult.SignerKey = signerKey;

            // Initialized before hashing because Update needs an initialized signature. The input
            // is then read in 4096-byte chunks from its current position to its end.
            signature.InitVerify(signerKey);

            int bytesRead = 0;
            byte[] buffer = new byte[4096];
            while ((bytesRead = _inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                signature.Update(buffer, 0, bytesRead);
            }

            // Verify compares the hash of all input bytes with the signature, and the message text
            // follows that outcome.
            _decodingResult.SignatureIsValid = signature.Verify();

            if (_decodingResult.SignatureIsValid)
            {
                _decodingResult.ValidationMessage = "Signature is valid.";
            }
            else
            {
                _decodingResult.ValidationMessage = "Signature is *NOT* valid.";
            }
        }
    }
}
