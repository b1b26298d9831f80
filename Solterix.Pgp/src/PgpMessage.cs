/*
 * Reads an OpenPGP message in steps and writes its plain content to an output stream. Load parses
 * packets until it copies out literal data or stops at a layer that needs input from the caller.
 * After an encrypted layer the caller chooses a key or passphrase and calls Decrypt; after a
 * one-pass signature layer it calls ProcessSignedData with the signers' keys. Compressed layers
 * are opened without stopping. Each nested layer replaces the packet factory field, and an
 * encrypted message's integrity check runs only once all of its content is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Solterix.Pgp
{
    public class PgpMessage
    {
        /// <summary>
        /// Factory for the innermost layer opened so far; DecodeDataStream replaces it.
        /// </summary>
        private PgpObjectFactory _pgpObjectFactory;

        private List<PgpPublicKeyEncryptedData>
            _publicKeyEncryptedData;

        private List<PgpPbeEncryptedData>
            _passwordBasedEncryptedData;

        private PgpLiteralData _literalData;

        /// <summary>
        /// Encrypted layer still waiting for its integrity check; VerifyIntegrity clears it.
        /// </summary>
        private PgpEncryptedData _decryptedData;

        /// <summary>
        /// Destination given to Load; Decrypt and ProcessSignedData write to it later.
        /// </summary>
        private Stream _outputStream;

        // Signature data
        private List<PgpOnePassSignature> _onePassSignatures;
        private PgpSignatureList _signatureList;

        public bool Encrypted { get; private set; }
        public bool IntegrityProtected { get; private set; }
        /// <summary>
        /// Both id lists are rebuilt on each access and stay empty until the matching layer has
        /// been parsed.
        /// </summary>
        public List<string> EncryptionKeyIds => GetEncryptionKeyIds();
        public bool HasPassphrase => _passwordBasedEncryptedData != null && _passwordBasedEncryptedData.Count > 0;

        public bool Compressed { get; private set; }
        public CompressionAlgorithmTag CompressionAlgorithm { get; private set; }

        public bool Signed { get; private set; }
        public List<string> SigningKeyIds => GetSigningKeyIds();

        public List<PgpSignatureVerifier> SignatureVerifiers { get; private set; }
        
        /// <summary>
        /// Must be called first, since the other public methods rely on the fields it sets.
        /// </summary>
        public void Load(Stream inputStream, Stream outputStream)
        {
            _outputStream = outputStream;
            DecodeDataStream(inputStream);
        }

        private void DecodeDataStream(Stream dataStream)
        {
            _pgpObjectFactory = new PgpObjectFactory(dataStream);
            DecodeNextPgpObject();
        }

        /// <summary>
        /// Reads one object and acts on it. Compressed data recurses into its content. Encrypted
        /// and one-pass signature layers are recorded and the walk stops there. Literal data is
        /// copied to the output in full. Anything else, including the null returned at end of
        /// stream, raises an exception.
        /// </summary>
        private void DecodeNextPgpObject()
        {
            PgpObject pgpObject = _pgpObjectFactory.NextPgpObject();

            if (pgpObject is PgpEncryptedDataList)
            {
                DecodeEncryptedDataList((PgpEncryptedDataList) pgpObject);
            }
            else if (pgpObject is PgpCompressedData)
            {
                DecodeCompressedData((PgpCompressedData) pgpObject);
            }
            else if (pgpObject is PgpOnePassSignatureList)
            {
                DecodeOnePassSignatureList((PgpOnePassSignatureList) pgpObject);
            }
            else if (pgpObject is PgpLiteralData)
            {
                PgpLiteralData literalData = (PgpLiteralData) pgpObject;
                Stream dataStream = literalData.GetDataStream();
                dataStream.CopyTo(_outputStream);
            }
            else
            {
                throw new Exception("Unkown PGP message type");
            }
        }

        /// <summary>
        /// Splits the recipients into public-key and password entries, since a message can carry
        /// both; any other entry type aborts.
        /// </summary>
        private void DecodeEncryptedDataList(PgpEncryptedDataList encryptedDataList)
        {
            Encrypted = true;

            _publicKeyEncryptedData = new List<PgpPublicKeyEncryptedData>();
            _passwordBasedEncryptedData = new List<PgpPbeEncryptedData>();

            foreach (var encryptedData in encryptedDataList.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    _publicKeyEncryptedData.Add(encryptedData as PgpPublicKeyEncryptedData);
                }
                else if (encryptedData is PgpPbeEncryptedData)
                {
                    _passwordBasedEncryptedData.Add(encryptedData as PgpPbeEncryptedData);
                }
                else
                {
                    throw new Exception("Invalid data object in encrypted data list.");
                }
            }
        }

        private List<string> GetEncryptionKeyIds()
        {
            List<string> keyIds = new List<string>();

            if (_publicKeyEncryptedData != null)
            {
                foreach (PgpPublicKeyEncryptedData encryptedData in _publicKeyEncryptedData)
                {
                    keyIds.Add(PgpUtils.KeyIdToString(encryptedData.KeyId));
                }
            }
            
            return keyIds;
        }

        /// <summary>
        /// Picks the recipient entry whose key id equals the private key's, opens the session key
        /// with it and parses the layer inside. For an unsigned message the content has already
        /// been copied by then, so the integrity check runs at once. For a signed one it waits for
        /// ProcessSignedData, which reads the rest.
        /// </summary>
        public void Decrypt(PgpPrivateKey privateKey)
        {
            PgpPublicKeyEncryptedData data = _publicKeyEncryptedData.Where(x => x.KeyId == privateKey.KeyId)
                .FirstOrDefault();

            if (data == null)
            {
                throw new Exception("Unable to decrypt the message with the given privateKey.");
            }

            IntegrityProtected = data.IsIntegrityProtected();
            _decryptedData = data;

            // Left open: ProcessSignedData reads the rest of a signed message from it.
            Stream decryptedStream = data.GetDataStream(privateKey);
            DecodeDataStream(decryptedStream);

            if (!Signed)
            {
                VerifyIntegrity();
            }
        }

        /// <summary>
        /// Throws when the layer has no modification detection code or the code does not match.
        /// Clearing the field first makes the check run once per layer, and a message that was
        /// never decrypted passes because the field is null.
        /// </summary>
        private void VerifyIntegrity()
        {
            PgpEncryptedData data = _decryptedData;
            _decryptedData = null;

            if (data != null && (!data.IsIntegrityProtected() || !data.Verify()))
            {
                throw new Exception("Message integrity check failed.");
            }
        }

        public void Decrypt(string passphrase)
        {
            if (passphrase == null)
            {
                throw new Exception("Passphrase needed to decrypt the data.");
            }

            // Only the first password entry is tried, even when the message has several.
            PgpPbeEncryptedData encryptedData = _passwordBasedEncryptedData.FirstOrDefault();

            if (encryptedData == null)
            {
                throw new Exception("Message was not encrypted with a passphrase.");
            }

            IntegrityProtected = encryptedData.IsIntegrityProtected();
            _decryptedData = encryptedData;

            // Left open: ProcessSignedData reads the rest of a signed message from it.
            Stream decryptedStream = encryptedData.GetDataStreamUtf8(passphrase.ToCharArray());
            DecodeDataStream(decryptedStream);

            if (!Signed)
            {
                VerifyIntegrity();
            }
        }

        /// <summary>
        /// Records the expected signers; the signed content and signatures stay in the stream for
        /// ProcessSignedData.
        /// </summary>
        private void DecodeOnePassSignatureList(PgpOnePassSignatureList onePassSignatureList)
        {
            Signed = true;
            _onePassSignatures = new List<PgpOnePassSignature>();

            for (int i = 0; i < onePassSignatureList.Count; i++)
            {
                _onePassSignatures.Add(
                    onePassSignatureList[
                        i]);
            }
        }

        private List<string> GetSigningKeyIds()
        {
            List<string> keyIds = new List<string>();

            if (_onePassSignatures != null)
            {
                foreach (PgpOnePassSignature onePassSignature in _onePassSignatures)
                {
                    keyIds.Add(PgpUtils.KeyIdToString(onePassSignature.KeyId));
                }
            }

            return keyIds;
        }

        public List<PgpSignatureVerifier> ProcessSignedData(PgpPublicKey publicKey)
        {
            List<PgpPublicKey> keys = new List<PgpPublicKey>();

            if (publicKey != null)
            {
                keys.Add(publicKey);
            }

            return ProcessSignedData(keys);
        }

        /// <summary>
        /// Builds one verifier per one-pass signature, each with the key of the same id or with
        /// none. It streams the literal content to the output while hashing it into every verifier,
        /// then reads the trailing signature list and checks each signature with the verifier at
        /// the same index. It throws when the message was not signed or the packets are out of that
        /// order. A signature whose key was not supplied leaves its verifier's SignatureValid
        /// false.
        /// </summary>
        public List<PgpSignatureVerifier> ProcessSignedData(List<PgpPublicKey> publicKeys)
        {
            if (!Signed)
            {
                throw new InvalidOperationException("Message was not signed.");
            }
            
            SignatureVerifiers = new List<PgpSignatureVerifier>();
            
            foreach (PgpOnePassSignature onePassSignature in _onePassSignatures.OfType<PgpOnePassSignature>()) // OfType will default to suppress null entries
            {
                PgpSignatureVerifier verifier = new PgpSignatureVerifier(onePassSignature);
                PgpPublicKey key = publicKeys.Where(x => x.KeyId == onePassSignature.KeyId).FirstOrDefault(); // Get the pulic key thats needed to verify the signature

                verifier.InitVerify(key);
                SignatureVerifiers.Add(verifier);
            }
            
            // Reads from the innermost layer, where the literal packet follows the one-pass
            // signatures.
            _literalData = _pgpObjectFactory.NextPgpObject() as PgpLiteralData;

            if (_literalData == null)
            {
                throw new Exception("Invalid message structure. Literal data list expected.");
            }

            Stream literalDataStream = _literalData.GetDataStream();

            int bytesRead = 0;

            byte[] buffer = new byte[1 << 12];
            // Reads in 4096-byte chunks; the same bytes go to the output and to every verifier.
            while ((bytesRead = literalDataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                _outputStream.Write(buffer, 0, bytesRead); // We output the original data to the outputStream
                SignatureVerifiers.ForEach(x => x.Update(buffer, 0 , bytesRead));
            }
            
            _signatureList = _pgpObjectFactory.NextPgpObject() as PgpSignatureList;
            
            if(_signatureList == null)
                throw new Exception("Invalid message structure. Signature list expected.");

            // This implementation is based on single pass signatures where we do not have more than one signature.
            for (int i = 0; i < _signatureList.Count; i++)
            {
                SignatureVerifiers[i].Verify(_signatureList[i]);
            }

            // The encrypted layer has only now been read to its end, so its integrity check runs
            // here.
            VerifyIntegrity();

            return SignatureVerifiers;
        }

        /// <summary>
        /// Records the algorithm and parses the uncompressed content as a new packet stream.
        /// </summary>
        private void DecodeCompressedData(PgpCompressedData compressedData)
        {
            Compressed = true;
            CompressionAlgorithm = compressedData.Algorithm;

            // Left open: ProcessSignedData reads the rest of a signed message from it.
            Stream dataStream = compressedData.GetDataStream();
            DecodeDataStream(dataStream);
        }
    }
}
