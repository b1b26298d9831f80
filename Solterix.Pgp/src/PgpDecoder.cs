/*
 * Decodes an OpenPGP message, writing its literal content to an output stream and returning a
 * result that records compression and signature status. Decoding is recursive: encrypted and
 * compressed packets open inner streams that are fed back into the same packet loop, so every
 * level shares the output stream, the result and the signature fields. A one-pass signature list
 * must come before the literal data so those bytes are hashed as they are written, and the
 * trailing signature list then completes the check.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.Linq;

namespace Solterix.Pgp
{
    public class PgpDecoder
    {
        public string Password { get; set; }
        public IKeyProvider KeyProvider { get; private set; }

        private Stream _outputStream;

        private PgpOnePassSignature _onePassSignature;
        private PgpSignature _signature;

        private PgpDecodingResult _decodingResult;

        public PgpDecoder(IKeyProvider keyProvider)
        {
            KeyProvider = keyProvider;
        }

        public PgpDecodingResult Decode(Stream inputStream, Stream outStream)
        {
            _decodingResult = new PgpDecodingResult();
            _outputStream = outStream;

            // GetDecoderStream accepts either ASCII-armored or raw binary input.
            Stream dataStream = PgpUtilities.GetDecoderStream(inputStream);
            DecodeDataStream(dataStream);
            return _decodingResult;
        }

        private void DecodeDataStream(Stream dataStream)
        {
            PgpObjectFactory objectFactory = new PgpObjectFactory(dataStream);
            PgpObject pgpObject;

            // Each known packet type goes to its handler; any other packet, such as a marker,
            // aborts decoding with an exception.
            while ((pgpObject = objectFactory.NextPgpObject()) != null)
            {
                if (pgpObject is PgpEncryptedDataList)
                {
                    DecodeEncryptedDataList(pgpObject as PgpEncryptedDataList);
                }
                else if (pgpObject is PgpCompressedData)
                {
                    DecodeCompressedData(pgpObject as PgpCompressedData);
                }
                else if (pgpObject is PgpLiteralData)
                {
                    DecodeLiteralData(pgpObject as PgpLiteralData);
                }
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    DecodeOnePassSignatureList(pgpObject as PgpOnePassSignatureList);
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

        private void DecodeEncryptedDataList(PgpEncryptedDataList encryptedDataList)
        {
            bool success = false;

            // Entries are tried in order, and the first one that decrypts and passes its integrity
            // check ends the loop. If none succeeds, the whole decode fails.
            foreach (var encryptedData in encryptedDataList.GetEncryptedDataObjects())
            {
                if (!(encryptedData is PgpEncryptedData))
                {
                    throw new Exception("Invalid data object in encrypted data list.");
                }

                if (DecryptEncryptedData(encryptedData as PgpEncryptedData))
                {
                    success = true;
                    break;
                }
            }

            if (!success)
            {
                throw new Exception("Unable to decrypt data.");
            }
        }

        private bool DecryptEncryptedData(PgpEncryptedData encryptedData)
        {
            var success = false;

            // Entries of any other encrypted type leave success false, so the list moves on to the
            // next entry.
            if (encryptedData is PgpPbeEncryptedData)
            {
                success = DecryptPbeEncryptedData(encryptedData as PgpPbeEncryptedData);
            }
            else if (encryptedData is PgpPublicKeyEncryptedData)
            {
                success = DecryptPublicKeyEncryptedData(encryptedData as PgpPublicKeyEncryptedData);
            }

            return success;
        }

        private bool DecryptPbeEncryptedData(PgpPbeEncryptedData pbeEncryptedData)
        {
            // Every failure inside, including a missing password, is caught and turned into false
            // so the caller can try another entry.
            try
            {
                if (Password == null)
                {
                    throw new Exception("Password needed to decrypt the data.");
                }

                using (var dataStream = pbeEncryptedData.GetDataStream(Password.ToCharArray()))
                {
                    DecodeDataStream(dataStream);

                    // The integrity check runs only after the inner data has been fully decoded,
                    // because it covers the whole decrypted stream. Data without integrity
                    // protection is rejected, as is data whose check fails.
                    if (!pbeEncryptedData.IsIntegrityProtected() || !pbeEncryptedData.Verify())
                    {
                        throw new Exception("Message integrity check failed.");
                    }
                }
                
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private bool DecryptPublicKeyEncryptedData(PgpPublicKeyEncryptedData pgpPublicKeyEncryptedData)
        {
            try
            {
                long keyId = pgpPublicKeyEncryptedData.KeyId;
                // The packet names the recipient key id; with no matching private key, this entry
                // fails and the next one is tried.
                PgpPrivateKey privateKey = KeyProvider.GetPrivateKey(keyId);

                if (privateKey == null)
                {
                    throw new Exception("Unable to get private key for key id: " + PgpUtils.KeyIdToString(keyId));
                }

                using (var dataStream = pgpPublicKeyEncryptedData.GetDataStream(privateKey))
                {
                    DecodeDataStream(dataStream);

                    if (!pgpPublicKeyEncryptedData.IsIntegrityProtected() || !pgpPublicKeyEncryptedData.Verify())
                    {
                        throw new Exception("Message integrity check failed.");
                    }
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private void DecodeCompressedData(PgpCompressedData compressedData)
        {
            using (var dataStream = compressedData.GetDataStream())
            {
                DecodeDataStream(dataStream);
            }

            // Set only after the inner stream is fully decoded, so an exception inside leaves the
            // flag unset.
            _decodingResult.Compressed = true;
        }

        private void DecodeOnePassSignatureList(PgpOnePassSignatureList onePassSignatureList)
        {
            if (onePassSignatureList.Count <= 0)
            {
                throw new Exception("No one pass signature found in one pass signature list.");
            }

            // Only the first one-pass signature is used; further entries in the list are ignored.
            _onePassSignature = onePassSignatureList[0];

            _decodingResult.HasSignature = true;

            var keyId = _onePassSignature.KeyId;
            var publicKey = KeyProvider.GetPublicKey(keyId);

            // Without the public key, the message is marked as signed but cannot be checked.
            // SignerKey stays null, so literal data is not hashed, and the signature list later
            // stops early, leaving SignatureIsValid false.
            if (publicKey == null)
            {
                _decodingResult.ValidationMessage = "Unable to get public key for key id: " + PgpUtils.KeyIdToString(keyId);
                return;
            }

            _onePassSignature.InitVerify(publicKey);
            _decodingResult.SignerKey = publicKey;
        }

        private void DecodeSignatureList(PgpSignatureList signatureList)
        {
            if (signatureList.Count <= 0)
            {
                throw new Exception("No signature found in signature list.");
            }

            _signature = signatureList[0];

            // A null signer key means the one-pass signature was never seen or never initialized,
            // so there is nothing to verify.
            if (_decodingResult.SignerKey == null)
            {
                return;
            }

            // The trailing signature must come from the key announced in the one-pass packet;
            // otherwise only a message is recorded and SignatureIsValid stays false.
            if (_signature.KeyId != _decodingResult.SignerKey.KeyId)
            {
                _decodingResult.ValidationMessage = "The signature key id does not match the one pass signature key id!";
                return;
            }

            _decodingResult.SignatureIsValid = _onePassSignature.Verify(_signature);

            if (_decodingResult.SignatureIsValid)
            {
                _decodingResult.ValidationMessage = "Signature is valid.";
            }
            else
            {
                _decodingResult.ValidationMessage = "Signature is *NOT* valid.";
            }
        }

        private void DecodeLiteralData(PgpLiteralData literalData)
        {
            Stream dataStream = literalData.GetDataStream();
            int bytesRead = 0;
            byte[] buffer = new byte[4096];

            // Content is copied in 4096-byte chunks. For example, a 10000-byte body is read as
            // 4096, 4096 and 1808 bytes, and each chunk is written out and, when verification was
            // set up, added to the signature hash.
            while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                _outputStream.Write(buffer, 0, bytesRead);

                // SignerKey is set only after InitVerify, so this test keeps Update from running
                // on an uninitialized signature.
                if (_onePassSignature != null && _decodingResult.SignerKey != null)
                {
                    _onePassSignature.Update(buffer, 0, bytesRead);
                }
            }
        }
    }
}
