/*
 * Makes one detached PGP signature that covers the secure mail message followed by the envelope
 * data. The two inputs are read as a single concatenated stream and signed with the sender's
 * secret key and password. A verifier must join the same two inputs in the same order, or the
 * signature will not match. The file-based overload opens and disposes its three files and
 * delegates to the stream overload.
 */
using Solterix.Pgp;

namespace Fennedor.Common;

public class TransportSignatureGenerator
{
    private IFennedorSender _sender;
    
    public TransportSignatureGenerator(IFennedorSender sender)
    {
        _sender = sender;
    }

    public void CreateSignature(Stream secureMailStream, Stream envelopeDataStream, Stream signatureStream)
    {
        // List order sets byte order in the combined stream: message bytes first, envelope bytes
        // second.
        var streams = new List<Stream>();
        streams.Add(secureMailStream);
        streams.Add(envelopeDataStream);
        var streamsToDispose = new List<int>();
        using var combinationStream = new CombinationStream(streams, streamsToDispose);
        
        var signer = new PgpDetachedSigner();
        signer.SetSigningInformation(
            _sender.GetSecretKey().GetSecretKey(),
            _sender.GetSecretKeyPassword());
        signer.Sign(combinationStream, signatureStream);
    }
    
    public void CreateSignature(string secureMailMessageFileName, string envelopeDataFileName, string signatureFileName)
    {
        using var fsSignature = File.Create(signatureFileName);
        using var fsSecureMailMessage = File.OpenRead(secureMailMessageFileName);
        using var fsEnvelopeData = File.OpenRead(envelopeDataFileName);
        
        CreateSignature(fsSecureMailMessage, fsEnvelopeData, fsSignature);
    }
}
