/*
 * Produces a CMS/PKCS#7 signature with the file content embedded, written beside the input under
 * the same path plus ".p7s". SignFile reads the file, gets a certificate from GetCertificate,
 * signs and encodes it. Any failure is logged through LogError and reported as 0; success returns
 * 1. GetCertificate keeps only current-user personal certificates that are valid now and mention
 * Signature, asks the user to pick one in a dialog, and keeps the pick in a static field. Later
 * calls then skip the dialog until ClearCachedCertificate resets it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace ZALVETIA
{
    public static class FileSigner
    {
        /// <summary>
        /// Certificate picked by the user and shared by all calls; null means the next
        /// GetCertificate shows the selection dialog again.
        /// </summary>
        private static X509Certificate2 _cachedCert = null;
        private static readonly object _certLock = new object();

        public static int SignFile(string inputFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
                {
                    LogError("SIGN_FILE", "Ulazni file ne postoji: " + inputFile);
                    // Returns 0 instead of throwing, so callers only ever see 1 or 0 and the
                    // reason is found in the log.
                    return 0;
                }

                byte[] content = File.ReadAllBytes(inputFile);

                X509Certificate2 selectedCert = GetCertificate();
                if (selectedCert == null)
                {
                    LogError("SIGN_FILE", "Certifikat nije odabran.");
                    return 0;
                }

                // WriteAllBytes overwrites an existing file of this name without warning.
                string outputFile = inputFile + ".p7s";
                ContentInfo contentInfo = new ContentInfo(content);
                // detached is false, so the original bytes are embedded in the .p7s rather than
                // kept only in the input file.
                SignedCms signed = new SignedCms(contentInfo, false);
                CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, selectedCert);
                // Replaces the signer's default digest algorithm with the one named by this OID.
                signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.2");
                // The local time from DateTime.Now is stored as a signed attribute, so it is
                // covered by the signature.
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
                // silent is false, so the platform may show a PIN or key-access prompt if the
                // private key's provider needs one.
                signed.ComputeSignature(signer, false);
                File.WriteAllBytes(outputFile, signed.Encode());

                return 1;
            }
            catch (Exception ex)
            {
                LogError("SIGN_FILE", ex.ToString());
                return 0;
            }
        }

        private static X509Certificate2 GetCertificate()
        {
            // Unlocked fast path; the check is repeated inside the lock so two concurrent first
            // calls show the dialog only once.
            if (_cachedCert != null)
                return _cachedCert;

            lock (_certLock)
            {
                if (_cachedCert != null)
                    return _cachedCert;

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // validOnly is false, so only the validity period relative to now filters
                    // here; chain validation is not required.
                    X509Certificate2Collection validCerts = store.Certificates.Find(
                        X509FindType.FindByTimeValid,
                        DateTime.Now,
                        false);

                    X509Certificate2Collection signatureCerts = new X509Certificate2Collection();

                    foreach (X509Certificate2 cert in validCerts)
                    {
                        string subject = cert.Subject ?? "";
                        string friendly = cert.FriendlyName ?? "";

                        // The test is a case-insensitive substring match, so a subject containing
                        // "OU=Signature" or a friendly name such as "My signature key" both
                        // qualify.
                        if (subject.IndexOf("OU=Signature", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            friendly.IndexOf("Signature", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            signatureCerts.Add(cert);
                        }
                    }

                    if (signatureCerts.Count == 0)
                    {
                        LogError("CERT", "Nema važećeg Certilia Signature certifikata.");
                        // Nothing is cached on failure, so the next call searches the store again.
                        return null;
                    }

                    X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(
                        signatureCerts,
                        "Odabir certifikata",
                        "Odaberite Certilia Signature certifikat",
                        X509SelectionFlag.SingleSelection);

                    if (selected.Count == 0)
                    {
                        LogError("CERT", "Korisnik nije odabrao certifikat.");
                        return null;
                    }

                    // Only the first element is used; SingleSelection lets the dialog return at
                    // most one certificate anyway.
                    _cachedCert = selected[0];
                    return _cachedCert;
                }
            }
        }

        public static void ClearCachedCertificate()
        {
            lock (_certLock)
            {
                // Forces the next signing to show the dialog again; the previous certificate
                // object is not disposed here.
                _cachedCert = null;
            }
        }

        private static void LogError(string src, string msg)
        {
            // Logging errors are swallowed so an unwritable log never turns a signing result into
            // an exception.
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mysql_log.txt");
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
                    DateTime.Now, src, msg, Environment.NewLine);
                File.AppendAllText(logFile, line);
            }
            catch { }
        }
    }
}
