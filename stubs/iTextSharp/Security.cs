// Stand-in for iTextSharp 5's iTextSharp.text.pdf.security names that iTextCW calls: the detached
// CMS signature is made by iTextSharp.LGPLv2.Core, the signature value by BouncyCastle.
extern alias LGPL;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using LS = LGPL::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS, CADES }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public class PrivateKeySignature : IExternalSignature
    {
        private readonly ICipherParameters privateKey;
        private readonly string hashAlgorithm;
        private readonly string encryptionAlgorithm;

        public PrivateKeySignature(ICipherParameters privateKey, string hashAlgorithm)
        {
            this.privateKey = privateKey;
            // "SHA-256" becomes "SHA256", as the signer names of BouncyCastle spell it.
            this.hashAlgorithm = hashAlgorithm.Replace("-", "").ToUpperInvariant();
            if (privateKey is RsaKeyParameters) encryptionAlgorithm = "RSA";
            else if (privateKey is DsaKeyParameters) encryptionAlgorithm = "DSA";
            else if (privateKey is ECKeyParameters) encryptionAlgorithm = "ECDSA";
            else throw new System.ArgumentException("Unknown key algorithm: " + privateKey);
        }

        /// <summary>
        /// Gives the name without its hyphen, such as SHA256, where iTextSharp 5 gives the standard
        /// digest name, such as SHA-256.
        /// </summary>
        public string GetHashAlgorithm() { return hashAlgorithm; }

        public string GetEncryptionAlgorithm() { return encryptionAlgorithm; }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "with" + encryptionAlgorithm);
            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    public static class MakeSignature
    {
        private sealed class Adapter : LS.IExternalSignature
        {
            private readonly IExternalSignature signature;

            public Adapter(IExternalSignature signature) { this.signature = signature; }

            public string GetHashAlgorithm() { return signature.GetHashAlgorithm(); }

            public string GetEncryptionAlgorithm() { return signature.GetEncryptionAlgorithm(); }

            public byte[] Sign(byte[] message) { return signature.Sign(message); }
        }

        /// <summary>
        /// Signs and closes the document. Revocation data and time stamps are not handed on: iTextCW
        /// passes none.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, object crlList, object ocspClient, object tsaClient,
            int estimatedSize, CryptoStandard sigtype)
        {
            var signer = chain.First().SubjectDN;
            var names = signer.GetValueList(X509Name.CN);
            sap.PrepareAppearance(names.Count > 0 ? names[0] : signer.ToString());
            LS.MakeSignature.SignDetached(sap.Inner, new Adapter(externalSignature), chain, null, null, null, estimatedSize,
                sigtype == CryptoStandard.CADES ? LS.CryptoStandard.Cades : LS.CryptoStandard.Cms);
            sap.Output.Close();
        }
    }
}
