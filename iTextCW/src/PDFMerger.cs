/*
 * Exposes native-callable entry points that read ANSI path strings from unmanaged memory and pass
 * them to managed overloads, which build a new PDF with iTextSharp's PdfCopy. Merging copies every
 * readable page of each input, in the given order, into one output. Rotation copies one input
 * while rewriting each page's /Rotate entry, either on every page or only on pages whose shape
 * differs from the preferred orientation. Both overloads follow the same order: create the output
 * stream and PdfCopy, open the document, import pages, then close the document to write the file.
 * Failures are logged with OutputDebugString and reported by returning false instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace iTextCW
{
    public class PDFMerger
    {
        [DllImport("kernel32.dll")]
        public static extern void OutputDebugString(string lpOutputString);

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool MergePDF(IntPtr inFilesPtr, int count, int stringSize, IntPtr outFilePtr)
        {
            // inFilesPtr points to count fixed-width slots of stringSize bytes each, so slot i
            // starts at offset stringSize * i; with stringSize 260, the third path (i = 2) starts
            // at byte 520 and is read up to its first null byte.
            string[] inFiles = new string[count];
            for (int i = 0; i < count; i++)
            {
                IntPtr fPtr = IntPtr.Add(inFilesPtr, stringSize * i);
                inFiles[i] = Marshal.PtrToStringAnsi(fPtr);
                // Every input path is checked before the output is created, so a missing input
                // leaves no output file behind.
                if (!File.Exists(inFiles[i]))
                {
                    OutputDebugString(string.Format("[ITextCW.MergePDF] File {0} not found.", inFiles[i]));
                    return false;
                }
            }

            string outFile = Marshal.PtrToStringAnsi(outFilePtr);
            return MergePDF(inFiles, outFile);
        }

        static bool MergePDF(string[] fileArray, string outFile)
        {
            Document document = new Document();
            PdfCopy copy;
            FileStream output;

            try
            {
                // FileMode.Create truncates an existing file; the stream is also kept in output so
                // it can be closed and deleted if an input later fails to open.
                copy = new PdfCopy(document, output = new FileStream(outFile, FileMode.Create));
            }
            catch(Exception ex)
            {
                OutputDebugString(string.Format("[ITextCW.MergePDF] Create output doc {0} failed: {1}", outFile, ex));
                return false;
            }

            // The document has to be open before PdfCopy can accept pages.
            document.Open();

            for (int i = 0; i < fileArray.Length; i++)
            {
                OutputDebugString(string.Format("[ITextCW.MergePDF] Merging file {0}", fileArray[i]));

                PdfReader reader;
                try
                {
                    reader = new PdfReader(fileArray[i]);
                }
                catch(Exception ex)
                {
                    // An input that is not a readable PDF leaves no partial output behind.
                    OutputDebugString(string.Format("[ITextCW.MergePDF] Read input {0} failed: {1}", fileArray[i], ex));
                    output.Close();
                    File.Delete(outFile);
                    return false;
                }
                int pages = reader.NumberOfPages;
                OutputDebugString(string.Format("[ITextCW.MergePDF] total pages {0}", pages));
                // iText numbers pages from 1, so j runs from 1 to pages inclusive.
                for (int j = 1; j <= pages; j++)
                {
                    try
                    {
                        PdfImportedPage page = copy.GetImportedPage(reader, j);
                        copy.AddPage(page);
                    }
                    catch(Exception ex)
                    {
                        // A page that fails to import is logged and skipped while the merge goes
                        // on, so the result can still be true with fewer pages in the output.
                        OutputDebugString(string.Format("[ITextCW.MergePDF] AddPage({0}, {1}) failed: {2}", fileArray[i], j, ex));
                    }
                }
                reader.Close();
            }

            try
            {
                // Closing the document writes the remaining structure of the output; an exception
                // here turns the result into false.
                document.Close();
                return true;
            }
            catch(Exception ex)
            {
                OutputDebugString(string.Format("[ITextCW.MergePDF] Save output doc {0} failed: {1}", outFile, ex));
                return false;
            }


        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool RotatePDF(IntPtr inFilePtr, IntPtr outFilePtr, int rotation)
        {
            string inFile = Marshal.PtrToStringAnsi(inFilePtr);
            string outFile = Marshal.PtrToStringAnsi(outFilePtr);
            // rotateAll is true, so every page gets the given rotation and the orientation flag
            // plays no part.
            return RotatePDF(inFile, outFile, rotation, true, false);
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool RotatePDFIfNeeded(IntPtr inFilePtr, IntPtr outFilePtr, int rotation, [MarshalAs(UnmanagedType.I1)]bool preferredOrientationIsPortrait)
        {
            string inFile = Marshal.PtrToStringAnsi(inFilePtr);
            string outFile = Marshal.PtrToStringAnsi(outFilePtr);
            // rotateAll is false, so only pages whose shape differs from the preferred orientation
            // are rotated.
            return RotatePDF(inFile, outFile, rotation, false, preferredOrientationIsPortrait);
        }

		static bool RotatePDF(string inFile, string outFile, int rotation, bool rotateAll, bool preferredOrientationIsPortrait)
		{
            // The input is checked before the output stream is created, so a missing input creates
            // no file.
            if (!File.Exists(inFile))
            {
                OutputDebugString(string.Format("[ITextCW.RotatePDF] File {0} not found.", inFile));
                return false;
            }
			Document doc = new Document();

            PdfCopy copy;
            FileStream output;

            try
            {
                copy = new PdfCopy(doc, output = new FileStream(outFile, FileMode.Create));
            }
            catch(Exception ex)
            {
                OutputDebugString(string.Format("[ITextCW.RotatePDF] Create output doc {0} failed: {1}", outFile, ex));
                return false;
            }
			
			doc.Open();

			PdfReader reader;
            try
            {
                reader = new PdfReader(inFile);
            }
            catch(Exception ex)
            {
                // An input that is not a readable PDF leaves no partial output behind.
                OutputDebugString(string.Format("[ITextCW.RotatePDF] Read input {0} failed: {1}", inFile, ex));
                output.Close();
                File.Delete(outFile);
                return false;
            }
			
			int totalPages = reader.NumberOfPages;
			OutputDebugString(string.Format("[ITextCW.RotatePDF] total pages {0}", totalPages));
			for (int i=1; i<=totalPages; i++)
			{
				// The /Rotate change is made in the reader's page dictionary before AddPage, so
				// the copied page is written with the new value.
				PdfImportedPage page = copy.GetImportedPage(reader, i);
                if (rotateAll)
                {
					AdjustRotation(page, reader, i, rotation);
                }
                else
                {
                    AdjustRotationIfNeeded(page, reader, i, rotation, preferredOrientationIsPortrait);
                }

                copy.AddPage(page);
			}

			reader.Close();

			try
			{
				doc.Close();
                return true;
			}
			catch(Exception ex)
			{
				OutputDebugString(string.Format("[ITextCW.RotatePDF] Save doc failed: {0}",ex));
                return false;
			}
		}

		static void AdjustRotation(PdfImportedPage importedPage, PdfReader reader, int documentPage, int rotation)
		{
            // The page's /Rotate entry is replaced with rotation exactly as passed, whatever value
            // it held before.
            reader.GetPageN(documentPage).Put(PdfName.ROTATE, new PdfNumber(rotation));
		}

        /// <summary>
        /// Width and height are read from the imported page before any change is made. With
        /// portrait preferred and rotation 90, an 842 by 595 page (wider than tall) gets /Rotate
        /// 90, while a 595 by 842 page keeps /Rotate 0. A square page matches neither branch and is
        /// left with /Rotate 0.
        /// </summary>
        static void AdjustRotationIfNeeded(PdfImportedPage importedPage, PdfReader reader, int documentPage, int rotation, bool preferredOrientationIsPortrait)
        {
            float width = importedPage.Width;
            float height = importedPage.Height;
            // Any existing rotation is cleared first, so a page that already has the preferred
            // shape ends up unrotated instead of keeping its old /Rotate value.
            if (importedPage.Rotation != 0)
            {
                reader.GetPageN(documentPage).Put(PdfName.ROTATE, new PdfNumber(0));
            }
            if (preferredOrientationIsPortrait)
            {
                if (width > height)
                {
                    reader.GetPageN(documentPage).Put(PdfName.ROTATE, new PdfNumber(rotation));
                    return;
                }
            }
            else
            {
                if (width < height)
                {
                    reader.GetPageN(documentPage).Put(PdfName.ROTATE, new PdfNumber(rotation));
                    return;
                }
            }
        }
    }
}
