// Stand-in for the Windows certificate picker (System.Security's X509Certificate2UI), which Mono
// does not implement. Compiled into ZALVETIA only when the build is not on Windows: a single
// selection takes the first certificate that has a private key; none gives an empty collection,
// as a cancelled dialog does.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(
            X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            foreach (X509Certificate2 certificate in certificates)
            {
                if (!certificate.HasPrivateKey) continue;
                selected.Add(certificate);
                if (selectionFlag == X509SelectionFlag.SingleSelection) break;
            }
            return selected;
        }
    }
}
