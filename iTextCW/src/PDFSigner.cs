/*
 * Signs a PDF for a native caller: paths and the certificate password are read as ANSI strings
 * from unmanaged memory, and appearance settings come from a marshalled struct. The private key
 * and certificate from the certificate file produce a detached CMS signature with SHA-256 in a new
 * output file. On failure the input reader and output stream are closed, the partial output is
 * deleted, and the exception message is copied as ANSI text into the caller's buffer. The struct
 * fixes the field layout the native side must fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace iTextCW
{
	/// <summary>
	/// Interface of the iTextCW library
	/// </summary>
	public class PDFSigner
	{
		[DllImport("kernel32.dll")]
		public static extern void OutputDebugString(string lpOutputString);

		[return: MarshalAs(UnmanagedType.I1)]
		public static bool Sign(IntPtr inputPDFPtr,
                                      IntPtr outputPDFPtr,
                                      IntPtr certFilePtr,
                                      IntPtr certPasswordPtr,
						        [In, MarshalAs(UnmanagedType.Struct)]
							        ref _PdfSigAppearanceGrp saGrp,
                                      [MarshalAs(UnmanagedType.I1)]bool append,
                                         IntPtr errmsg,
                                      int strSize)
		{
            string inputPDF = Marshal.PtrToStringAnsi(inputPDFPtr);
            string outputPDF = Marshal.PtrToStringAnsi(outputPDFPtr);
            string certFile = Marshal.PtrToStringAnsi(certFilePtr);
            string certPassword = Marshal.PtrToStringAnsi(certPasswordPtr);
			PdfReader reader = null;
			FileStream output = null;

			try
			{
				// The '\0' keeps the input's PDF version and null uses no temporary file; with
				// append true the signature is added as an incremental update, leaving earlier
				// revisions and signatures intact.
				PdfSignatureAppearance sa =
					PdfStamper.CreateSignature(reader = new PdfReader(inputPDF),
					output = new FileStream(outputPDF, FileMode.Create, FileAccess.Write),
																 '\0', null,
																 append).SignatureAppearance;

				// The caller's integer is cast straight to the enum, so it must use the same
				// numeric values as PdfSignatureAppearance.RenderingMode.
				sa.SignatureRenderingMode = (PdfSignatureAppearance.RenderingMode)saGrp.SignatureRenderingMode;
				sa.SignatureCreator = saGrp.SignatureCreator;
				sa.Contact = saGrp.Contact;
				sa.LocationCaption = saGrp.LocationCaption;
				sa.Location = saGrp.Location;
				sa.ReasonCaption = saGrp.ReasonCaption;
				sa.Reason = saGrp.Reason;

				if (!string.IsNullOrEmpty(saGrp.ImageFile))
				{
					sa.SignatureGraphic = iTextSharp.text.Image.GetInstance(saGrp.ImageFile);
				}

				// Without Visible no rectangle or page is set, so the signature gets no visible
				// appearance. LLX and LLY give the lower-left corner and URX and URY the
				// upper-right corner, in PDF units.
				if (saGrp.Visible)
				{
					sa.SetVisibleSignature(new Rectangle(saGrp.LLX, saGrp.LLY, saGrp.URX, saGrp.URY),
										   saGrp.Page, saGrp.FieldName);
				}

				// Exportable storage lets the private key be converted into a BouncyCastle key
				// pair below.
				X509Certificate2 x509Cert2 = new X509Certificate2(certFile, certPassword, X509KeyStorageFlags.Exportable);
				Org.BouncyCastle.X509.X509Certificate cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509Cert2);

				// The chain holds only the signer's own certificate.
				List<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
				chain.Add(cert);

				IExternalSignature es = new PrivateKeySignature(Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(x509Cert2.PrivateKey).Private, "SHA-256");

				// The nulls mean no CRL, OCSP or timestamp is embedded, and an estimated size of 0
				// lets the library choose the reserved signature size.
				MakeSignature.SignDetached(sa, es, chain, null, null, null, 0, CryptoStandard.CMS);

				return true;
			}
			catch (Exception ex)
			{
				OutputDebugString(string.Format("[ITextCW.Sign] {0}", ex.Message));
				// A failed signing leaves no broken output file and no open input behind.
				reader?.Close();
				if (output != null)
				{
					output.Close();
					File.Delete(outputPDF);
				}

				// Pass exception message
				byte[] ansiBytes = Encoding.Default.GetBytes(ex.Message);
				// At most strSize - 1 bytes are copied, followed by a terminator. With a 64-byte
				// buffer and a 100-byte message, the first 63 bytes arrive.
				var len = ansiBytes.Length >= strSize ? strSize - 1 : ansiBytes.Length;
				// If strSize is 0, len is -1 and nothing is written, so a zero-length buffer is
				// never touched.
				if (len >= 0)
				{
					Marshal.Copy(ansiBytes, 0, errmsg, len);
					Marshal.WriteByte(errmsg, len, 0);
				}

				return false;
			}
		}
	}

	/// <summary>
	/// Interface between non-.Net and .Net classes
	/// </summary>
	[ComVisible(true)]
	public struct _PdfSigAppearanceGrp
	{
		/// <summary>
		/// Fields are marshalled in declaration order: 32-bit integers, then BSTR strings, then
		/// Visible as a single byte. The native struct must keep the same order and types.
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int SignatureRenderingMode;
		[MarshalAs(UnmanagedType.I4)]
		public int LLX;
		[MarshalAs(UnmanagedType.I4)]
		public int LLY;
		[MarshalAs(UnmanagedType.I4)]
		public int URX;
		[MarshalAs(UnmanagedType.I4)]
		public int URY;
		[MarshalAs(UnmanagedType.I4)]
		public int Page;
		[MarshalAs(UnmanagedType.BStr)]
		public String SignatureCreator;
		[MarshalAs(UnmanagedType.BStr)]
		public String Contact;
		[MarshalAs(UnmanagedType.BStr)]
		public String LocationCaption;
		[MarshalAs(UnmanagedType.BStr)]
		public String Location;
		[MarshalAs(UnmanagedType.BStr)]
		public String ReasonCaption;
		[MarshalAs(UnmanagedType.BStr)]
		public String Reason;
		[MarshalAs(UnmanagedType.BStr)]
		public String FieldName;
		[MarshalAs(UnmanagedType.BStr)]
		public String ImageFile;
		[MarshalAs(UnmanagedType.U1)]
		public Boolean Visible;
	};
}
