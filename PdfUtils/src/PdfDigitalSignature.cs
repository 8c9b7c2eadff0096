/*
 * Puts visible digital signatures onto PDF pages with an X509 certificate, and also offers PDF
 * compression, image and greyscale helpers. An instance must first get its certificate through
 * setX509Certificate, loadFromStore or loadFromFile. Each of these calls afterLoading once a
 * certificate is set, and afterLoading splits the subject into the info list. getSubjectByKey,
 * SignPDF and SignPDF2 then read that shared state: the signer's CN goes into a QR JPEG and an
 * appearance text on each signed page. The static helpers do not use the certificate, but
 * BytesBefore and BytesAfter are totals shared by every call of CompressDecompressSinglePDF.
 */
using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing;
using ImageMagick;
using System.Drawing.Imaging;
using QRCoder;
using iTextSharp.text.pdf.security;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using Image = System.Drawing.Image;
using Rectangle = iTextSharp.text.Rectangle;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.X509;
using System.Linq;
using System.Collections.Generic;
using iTextSharp.text.pdf.parser;
namespace PdfUtils
{
    public partial class PdfDigitalSignature
    {
        /// <summary>
        /// Null until a loader sets it. SignPDF and SignPDF2 do nothing while it is null, and
        /// getSerialNumber dereferences it directly.
        /// </summary>
        private X509Certificate2 cert;
        /// <summary>
        /// Subject parts as (key, value) pairs in subject order, keys with leading spaces trimmed
        /// and values left as split. Null until afterLoading first runs, so getSubjectByKey needs a
        /// certificate to have been set.
        /// </summary>
        private List<KeyValuePair<string, string>> info;
        /// <summary>
        /// Passing null clears cert but skips afterLoading, so info keeps the pairs of the previous
        /// certificate.
        /// </summary>
        public void setX509Certificate(X509Certificate2 cert)
        {
            this.cert = cert;
            if (cert != null)
                this.afterLoading();
        }
        /// <summary>
        /// Running totals of input and output sizes over every compression that reached the size
        /// tally. They are static, so all callers in the process share them, and nothing here
        /// resets them.
        /// </summary>
        public static long BytesBefore { get; set; }
        public static long BytesAfter { get; set; }
        /// <summary>
        /// Opens the current user's personal store read-only and shows the Windows selection
        /// dialog, so it needs an interactive session. It returns false and leaves cert unchanged
        /// when nothing is picked.
        /// </summary>
        public Boolean loadFromStore()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            // SingleSelection limits the result to at most one certificate, so only index 0 is
            // read.
            X509Certificate2Collection selection = X509Certificate2UI.SelectFromCollection(store.Certificates, null, null, X509SelectionFlag.SingleSelection);
            if (selection.Count > 0)
            {
                cert = selection[0];
                this.afterLoading();
                return true;
            }
            return false;
        }
        public bool loadFromFile(string path, string pass)
        {
            // MachineKeySet puts the private key in the machine key container instead of the user
            // profile. A wrong password or unreadable file throws from this constructor to the
            // caller.
            this.cert = new X509Certificate2(path, pass, X509KeyStorageFlags.MachineKeySet);
            if (this.cert == null)
                return false;
           
            this.afterLoading();
            return true;
        }
        /// <summary>
        /// Splits the subject on every comma and each part on '=', keeping the text between the
        /// first and second '='. With subject CN=Test, O="A, B" the parts are "CN=Test", " O=\"A"
        /// and " B\"". The LINQ pass throws on the third part, and the fallback keeps CN→Test and
        /// O→"A, dropping the part without '='.
        /// </summary>
        public void afterLoading()
        {
            try
            {
                // The whole projection fails at the first part that has no '=', because index 1 is
                // then out of range. The catch rebuilds the list from scratch.
                info  = cert.Subject.Split(',').Select(x =>
                    new KeyValuePair<string, string>(x.Split('=')[0].TrimStart(' '), x.Split('=')[1])
                ).ToList();
            }
            catch (Exception)
            {
                // The fallback keeps only parts with at least one '=' and echoes every part, kept
                // or not, to the console.
                info = new List<KeyValuePair<string, string>>();
                foreach (var part in cert.Subject.Split(','))
                {
                    var pair = part.Split('=');
                    if(pair != null && pair.Length > 1)
                    {
                        KeyValuePair<string, string> p = new KeyValuePair<string, string>(pair[0].TrimStart(' '), pair[1]);
                        info.Add(p);
                    }

                    Console.WriteLine(part);
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success, otherwise the collected error text. The steps run in
        /// order: open the input with the password if one is given, and optionally re-encode its
        /// images in place. The document is then stamped into memory with form flattening and full
        /// compression and written to TempFile. Finally it is reopened and its pages are copied
        /// with PdfSmartCopy into OutputFile. With Overwrite, that output first goes to a temp
        /// file, and the temp file then takes the place of whatever is at OutputFile.
        /// </summary>
        public static string CompressDecompressSinglePDF(string InputFile, string OutputFile, string Password, bool CompressImages, int ImageQuality, bool Overwrite, bool KeepBackup)
        {
            string Error = "";
            try
            {
                System.IO.FileInfo FI = new System.IO.FileInfo(InputFile);
                // Reading CreationTime makes FileInfo load and cache the file's attributes, so
                // FI.Length later returns that snapshot rather than the current size.
                DateTime CreationTime = FI.CreationTime;
                DateTime LastWriteTime = FI.LastWriteTime;

                PdfReader PDFdoc = null;
                string TempFile = "";
                // A missing output folder is created. If that fails, the method returns at once
                // with only that error.
                if (!Directory.Exists(Path.GetDirectoryName(OutputFile)))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
                    }
                    catch (Exception ex)
                    {
                        Error += "Error. Could not Create Directory for File : " + InputFile + "\r\n" + ex.Message + "\r\n";
                        return Error;
                    }
                }

                // Its catch reports failures from opening, processing and the overwrite swap under
                // one message. Its finally closes the reader and removes TempFile whether or not
                // those steps succeeded.
                try
                {
                    // This loop is left through break once a reader has been built. A failed open
                    // closes the stream and is reported by the catch below, as a retry would fail again.
                    while (true)
                    {
                        // The reader keeps being used after this using block disposes the stream,
                        // because PdfReader takes in the stream's content while it is constructed.
                        using (System.IO.Stream inputPdfStream = new FileStream(InputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                            try
                            {
                                // The password is turned into bytes with the system's ANSI code
                                // page, so non-ASCII passwords depend on the machine's settings.
                                if (!string.IsNullOrEmpty(Password))
                                    PDFdoc = new PdfReader(inputPdfStream, System.Text.Encoding.Default.GetBytes(Password));

                                else
                                    PDFdoc = new PdfReader(inputPdfStream);

                                break;
                            }
                            catch (Exception err)
                            {
                                if (PDFdoc != null)
                                    PDFdoc.Close();
                                inputPdfStream.Close();
                                throw;
                            }
                    }


                    // An empty OverwriteTarget means normal mode; a non-empty one marks the final
                    // swap that replaces the original OutputFile.
                    string OverwriteTarget = "";
                    // Overwrite Mode (No Safemode) - Create a TempOutputfile
                    // All results are written to OutputFile...
                    if (Overwrite)
                    {
                        OverwriteTarget = OutputFile;
                        // GetTempFileName creates an empty file in the temp folder.
                        // FileMode.Create later overwrites it, and File.Move finally puts it in
                        // the target's place.
                        OutputFile = System.IO.Path.GetTempFileName();
                    }
                        // PDFDoc is the document to compress created with itext
                        // OutputFile is the name of the file to compress

                        if (CompressImages) ReduceResolution(PDFdoc, ImageQuality);
                        // The name is derived from the current OutputFile, e.g. out.pdf gives
                        // out.pdf.temp.pdf. The finally block deletes it.
                        TempFile = OutputFile + ".temp.pdf";

                        using (MemoryStream PDFStreamSource = new MemoryStream())
                        {
                            // PDF 1.5 is the version that allows the object and cross-reference
                            // streams that SetFullCompression writes.
                            PdfStamper ST = new PdfStamper(PDFdoc, PDFStreamSource, PdfWriter.VERSION_1_5);
                            ST.Writer.CompressionLevel = PdfStream.BEST_COMPRESSION;

                            // Flattening turns form fields into fixed page content, so the output
                            // has no fillable fields.
                            ST.FormFlattening = true;
                            ST.SetFullCompression();
                            // n is the page count plus one, so the loop covers pages 1 through
                            // NumberOfPages. GetPageContent returns each page's content bytes and
                            // SetPageContent stores them back as a new stream, so every page's
                            // content is re-encoded before the stamper writes it.
                            var n = PDFdoc.NumberOfPages + 1;
                            for (var i = 1; i < n; i++)
                            {
                                PDFdoc.SetPageContent(i, PDFdoc.GetPageContent(i));
                            }
                            ST.SetFullCompression();
                            // Closing the stamper completes the PDF in PDFStreamSource. The first
                            // reader is closed here and replaced below by a reader on TempFile.
                            ST.Close();
                            PDFdoc.Close();

                            // The in-memory result goes to disk so the second stage can open it as
                            // an ordinary file.
                            File.WriteAllBytes(TempFile, PDFStreamSource.ToArray());

                        }

                        // The intermediate file is reopened with the same password handling as the
                        // input.
                        using (Stream InputPDFStream = new FileStream(TempFile, FileMode.Open, FileAccess.Read, FileShare.Read))

                            try
                            {
                                if (!string.IsNullOrEmpty(Password))
                                    PDFdoc = new PdfReader(InputPDFStream, System.Text.Encoding.Default.GetBytes(Password));

                                else
                                    PDFdoc = new PdfReader(InputPDFStream);
                            }
                            catch (Exception ex)
                            {
                                Error += "Error. Could not read PDF File ! " + TempFile + " " + ex.Message + "\n\n";
                            }


                        // FileMode.Create truncates any existing file at OutputFile, including the
                        // temp file in overwrite mode.
                        using (FileStream outputPdfStream = new FileStream(OutputFile, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            Document PDFOutputdoc = new Document();


                            // PdfSmartCopy compares the streams it imports and writes identical
                            // ones only once, such as a logo repeated on every page.
                            PdfSmartCopy SmartCopy = new PdfSmartCopy(PDFOutputdoc, outputPdfStream);

                            SmartCopy.CompressionLevel = PdfStream.BEST_COMPRESSION;
                            SmartCopy.SetFullCompression();

                            // Dropping objects that nothing refers to only makes the output
                            // smaller, so a failure here is ignored.
                            try { PDFdoc.RemoveUnusedObjects(); }
                            catch { }

                            // The Document must be open before the copier accepts pages.
                            PDFOutputdoc.Open();

                            int NewPageCount = PDFdoc.NumberOfPages;
                            for (int PageCounter = 1; PageCounter <= NewPageCount; PageCounter++)
                            {
                                //Add Page to the new document from the source document
                                SmartCopy.AddPage(SmartCopy.GetImportedPage(PDFdoc, PageCounter));
                            }


                            //Close the Source Document
                            SmartCopy.FreeReader(PDFdoc);
                            PDFdoc.Close();

                            //Close the Destination Document
                            SmartCopy.Close();
                            PDFOutputdoc.Close();
                        }


                        // In overwrite mode the old file is backed up or deleted first, because
                        // File.Move does not replace an existing destination.
                        if (OverwriteTarget != String.Empty)
                        {
                            // Save or Delete Backup File
                            if (KeepBackup)
                            {
                                // For OverwriteTarget docs\a.pdf the backup is docs\a.bak.pdf. If
                                // that backup already exists, Move throws and the failure ends up
                                // in the error text.
                                var target = Path.Combine(Path.GetDirectoryName(OverwriteTarget), Path.GetFileNameWithoutExtension(OverwriteTarget) + ".bak.pdf");
                                File.Move(OverwriteTarget, target);
                            }
                            else
                            {
                                File.Delete(OverwriteTarget);
                            }

                            // Rename Temp File to Original File if Successfull
                            File.Move(OutputFile, OverwriteTarget);
                            // OutputFile now names the final file, so the size tally measures the
                            // result in its final place.
                            OutputFile = OverwriteTarget;
                        }

                        // The totals grow only when both files still exist, and any failure here
                        // is swallowed without changing Error.
                        try
                        {
                            // Log Compression Rate
                            if (File.Exists(InputFile) && File.Exists(OutputFile))
                            {
                                // FI holds the input's size from before an overwrite replaced it.
                                FileInfo srcsize = FI;
                                // For example, a 2,000,000-byte input written as 500,000 bytes
                                // adds those two numbers, and BytesAfter / BytesBefore gives the
                                // overall ratio.
                                BytesBefore += srcsize.Length;
                                FileInfo destsize = new FileInfo(OutputFile);
                                BytesAfter += destsize.Length;
                            }
                        }
                        catch { }

                    }
                catch (Exception ex2)
                {
                    Error += "An error occured while protecting PDF File : " + InputFile + "\r\n" + ex2.Message + "\r\n";
                }
                finally
                {
                    // Clean Up
                    if (PDFdoc != null)
                        PDFdoc.Close();
                    // The temp file is deleted even after a failure, and a failed delete is
                    // ignored.
                    if (File.Exists(TempFile))
                    {
                        try { File.Delete(TempFile); }
                        catch { }
                    }
                }
            }
            catch (Exception Err)
                {
                    // Catches what escapes the inner block, such as an invalid InputFile path
                    // given to FileInfo.
                    Error += "An error occured while compressing PDF File : " + InputFile + "\r\n" + Err.Message + "\r\n";

                }


            return Error;
        }

        /// <summary>
        /// Reads the whole input into memory and writes the returned bytes to OutputFile, replacing
        /// any existing file. The width, greyscale and log arguments go unchanged to the byte-array
        /// overload.
        /// </summary>
        public static void Compression(string InputFile, string OutputFile, int imageMaxWidth = 800, bool greyscale = false, string outputlogpath = "")
        {
            byte[] optimizedBytes = Compression(File.ReadAllBytes(InputFile), imageMaxWidth, greyscale, outputlogpath);
            File.WriteAllBytes(OutputFile, optimizedBytes);
        }
        /// <summary>
        /// Blends each colour channel toward the mean of R, G and B, with volume as the weight out
        /// of 255, and keeps alpha. For (200,100,0) the mean is 100. Volume 255 gives
        /// (100,100,100); volume 51 gives ratio 0.2, so R = 200·0.8 + 100·0.2 = 180, G = 100 and B
        /// = 20. A volume outside 0–255 can push a channel out of range, and Color.FromArgb then
        /// throws.
        /// </summary>
        public virtual Color Grayscale(Color color, short volume = 0)
        {
            if (volume == 0) return color;

            var r = color.R;
            var g = color.G;
            var b = color.B;
            var intensity = (r + g + b) / 3f;
            var ratio = volume / 255f;
            var inverseRatio = 1 - ratio;

            // Convert.ToInt32 rounds halves to the even integer, so a channel of 100.5 becomes
            // 100.
            return Color.FromArgb(color.A
            , Convert.ToInt32((r * inverseRatio) + (intensity * ratio))
            , Convert.ToInt32((g * inverseRatio) + (intensity * ratio))
            , Convert.ToInt32((b * inverseRatio) + (intensity * ratio))
            );
        }
        /// <summary>
        /// Always encodes as PNG, whatever the source format, so JPEG input comes back as lossless
        /// PNG bytes that are often larger.
        /// </summary>
        public static byte[] CopyImageToByteArray(Image theImage)
        {
            using (var ms = new MemoryStream())
            {
                theImage.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Re-encodes only when the image is wider than maxwidth, greyscale is asked for or toJpeg
        /// is true. Otherwise, and on any decode or encode failure, the caller's own array is
        /// returned. With the default toJpeg, even a JPEG is decoded and written again.
        /// </summary>
        public static byte[] ResizeImage(byte[] sourceimg, int maxwidth, bool toJpeg = true, bool greyscale = false)
        {
            MemoryStream MS = new System.IO.MemoryStream(sourceimg);
            try
            {
                
                using (MagickImage MI = new MagickImage(MS))
                {
                    // The non-short-circuit | gives the same result as || here, as none of the
                    // operands has side effects.
                    if ((maxwidth > 0 && MI.Width > maxwidth) | greyscale | toJpeg)
                    {
                        if (maxwidth > 0 && MI.Width > maxwidth)
                        {
                            // The height keeps the aspect ratio: 1600×1200 with maxwidth 800 gives
                            // 1200 / 1600 × 800 = 600.
                            var h = Convert.ToInt32(MI.Height / (double)MI.Width * maxwidth);

                            MI.Resize((uint)maxwidth, (uint)h);
                        }

                        if (toJpeg && MI.Format != MagickFormat.Jpeg)
                        {
                            MI.Format = MagickFormat.Jpeg;
                        }

                        if (greyscale)
                        {
                            MI.Grayscale();
                        }

                        // ToByteArray encodes in MI.Format: JPEG when toJpeg is set, otherwise the
                        // format the image was read in.
                        return MI.ToByteArray();
                    }
                    else
                        // return source buffer
                        return sourceimg;
                }
                
            }
            catch (Exception ex)
            {
                return sourceimg;
            }

        }

        /// <summary>
        /// Compares the first four bytes with the signature tables in the order listed and returns
        /// the first match's lowercase name. Anything unmatched goes to the GDI+ check in
        /// DetectImageType. Input shorter than four bytes, or null, makes BlockCopy throw, and the
        /// catch returns null.
        /// </summary>
        public static string GetImageFormat(byte[] byteArray)
        {
            try
            {
                // Image signatures
                byte[] bmp = System.Text.Encoding.ASCII.GetBytes("BM");
                byte[] gif = System.Text.Encoding.ASCII.GetBytes("GIF");
                byte[] png = new byte[] { 137, 80, 78, 71 };
                byte[] tiff = new byte[] { 73, 73, 42 };
                byte[] tiff2 = new byte[] { 77, 77, 42 };
                byte[] jpeg = new byte[] { 255, 216, 255, 224 };
                byte[] jpeg2 = new byte[] { 255, 216, 255, 225 };


                // Compose a byte array from the first 4 bytes of the image
                byte[] bytes = new byte[4];
                // Take limits each comparison to that signature's length, so the two- and
                // three-byte entries ignore the remaining bytes.
                Buffer.BlockCopy(byteArray, 0, bytes, 0, 4);

                if (bmp.SequenceEqual(bytes.Take(bmp.Length)))
                    return "bmp";

                if (gif.SequenceEqual(bytes.Take(gif.Length)))
                    return "gif";

                if (png.SequenceEqual(bytes.Take(png.Length)))
                    return "png";

                if (tiff.SequenceEqual(bytes.Take(tiff.Length)))
                    return "tiff";

                if (tiff2.SequenceEqual(bytes.Take(tiff2.Length)))
                    return "tiff";

                if (jpeg.SequenceEqual(bytes.Take(jpeg.Length)))
                    return "jpeg";

                if (jpeg2.SequenceEqual(bytes.Take(jpeg2.Length)))
                    return "jpeg";

                // Names from this fallback come from ImageFormat.ToString, such as "Jpeg" or "Png"
                // with a capital letter, or a bracketed GUID text for unknown formats. They do not
                // match the lowercase names above.
                return DetectImageType(byteArray);
            }
            catch (Exception ex) { return null; }
        }

        /// <summary>
        /// Decodes the bytes with System.Drawing and returns the format name. Data that GDI+ cannot
        /// load returns null.
        /// </summary>
        public static string DetectImageType(byte[] imageBytes)
        {
            try
            {
                // Obtener el formato de la imagen
                using (var ms = new MemoryStream(imageBytes))
                using (var i = System.Drawing.Image.FromStream(ms))
                    return i.RawFormat.ToString();
               
                
            }
            catch (Exception ex) { }

            return null; // Unknown image type
        }
        /// <summary>
        /// True when either the signature tables or the GDI+ fallback recognise the bytes.
        /// </summary>
        private static bool IsImage(byte[] byteArray)
        {
            return GetImageFormat(byteArray) != null;
        }
        /// <summary>
        /// Works in two passes over the same reader. The first edits the annotation dictionaries of
        /// every page in memory; the second imports the pages, so the copy reads the edited
        /// dictionaries.
        /// </summary>
        public static void reduce(string inputPdfPath, string outputPdfPath)
        {
            // FileMode.Open without a FileAccess argument asks for read-write access, so the input
            // file must be writable.
            using (FileStream inputStream = new FileStream(inputPdfPath, FileMode.Open))
            using (FileStream outputStream = new FileStream(outputPdfPath, FileMode.Create))
            {
                PdfReader reader = new PdfReader(inputStream);
                Document document = new Document();
                PdfCopy pdfCopy = new PdfCopy(document, outputStream);

                // Clear the resources of image annotations on each page, before the pages are copied
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    PdfArray annots = reader.GetPageN(i).GetAsArray(PdfName.ANNOTS);
                    if (annots != null)
                    {
                        foreach (PdfObject annot in annots.ArrayList)
                        {
                            PdfDictionary annotDict = annot as PdfDictionary;
                            if (annotDict != null && PdfName.IMAGE.Equals(annotDict.Get(PdfName.SUBTYPE)))
                            {
                                // Putting PdfNull replaces the annotation's Resources entry
                                // outright.
                                annotDict.Put(PdfName.RESOURCES, PdfNull.PDFNULL);
                            }
                        }
                    }
                }

                // The Document must be opened before PdfCopy accepts pages. Closing it afterwards
                // completes the output before the reader is released.
                document.Open();

                // Copy all pages to the new document
                for (int pageIndex = 1; pageIndex <= reader.NumberOfPages; pageIndex++)
                {
                    PdfImportedPage importedPage = pdfCopy.GetImportedPage(reader, pageIndex);
                    pdfCopy.AddPage(importedPage);
                }

                document.Close();
                reader.Close();
            }
        }

        
        /// <summary>
        /// Walks every object number in the reader's cross-reference table. Each image stream it
        /// picks is replaced in place with a JPEG at the given quality. Images using JBIG2, JPX,
        /// CCITT or Flate filters are left alone. Width and height stay the decoded pixel size, so
        /// only the encoding changes. The changes live in the reader, so a stamper built on it
        /// afterwards writes them out.
        /// </summary>
        public static void ReduceResolution(PdfReader reader,long quality)
        {
            int n = reader.XrefSize;
            for (int i = 0; i < n; i++)
            {
                PdfObject obj = reader.GetPdfObject(i);

                if (obj == null || !obj.IsStream())
                    continue;

                // A stream without a Subtype yields null here and is skipped as not being an
                // image.
                PdfName subtype = (PdfName)(PdfReader.GetPdfObject(((PdfDictionary)PdfReader.GetPdfObject(obj)).Get(PdfName.SUBTYPE)));
                if (!PdfName.IMAGE.Equals(subtype))
                    continue;

                PRStream stream = (PRStream)obj;
                PdfImageObject image;
                PdfName filter;

                try {
                     image = new PdfImageObject(stream);
                     // A Filter given as an array of filters fails this cast, and the catch moves
                     // on to the next object.
                     filter = (PdfName)image.Get(PdfName.FILTER);

                    if(PdfName.JBIG2DECODE.Equals(filter) || PdfName.JPXDECODE.Equals(filter) || PdfName.CCITTFAXDECODE.Equals(filter) || PdfName.FLATEDECODE.Equals(filter))
                          continue;

                    // GetDrawingImage decodes the stream through System.Drawing; a null result
                    // means it could not be converted.
                    System.Drawing.Image img = image.GetDrawingImage();

                    if (img == null)
                        continue;

                    int W = img.Width;
                    int H = img.Height;

                    // Copying into a new Bitmap gives the encoder a plain GDI+ bitmap whatever the
                    // decoded image type was.
                    using (img)
                    using (Bitmap bmp = new Bitmap(img))
                    {
                        ImageCodecInfo jpegEncoder = ImageCodecInfo.GetImageEncoders()[1];
                        EncoderParameters myEncoderParameters = new EncoderParameters(1);
                        // Encoder.Quality takes a long from 0 to 100; for example, 50 trades
                        // visible detail for a much smaller stream.
                        myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);

                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, jpegEncoder, myEncoderParameters);

                            ms.Position = 0;

                            stream.SetData(ms.ToArray());
                            stream.SetData(ms.ToArray(), false, PdfStream.BEST_IMAGE_COMPRESSION);
                            stream.Put(PdfName.TYPE, PdfName.XOBJECT);
                            stream.Put(PdfName.SUBTYPE, PdfName.IMAGE);
                            stream.Put(PdfName.FILTER, filter);

                            // The final Filter is DCTDecode, matching the JPEG bytes just stored.
                            // Width, height, eight bits per component and DeviceRGB describe what
                            // the encoder wrote.
                            stream.Put(PdfName.FILTER, PdfName.DCTDECODE);
                            stream.Put(PdfName.WIDTH, new PdfNumber(W));
                            stream.Put(PdfName.HEIGHT, new PdfNumber(H));
                            stream.Put(PdfName.BITSPERCOMPONENT, new PdfNumber(8));
                            stream.Put(PdfName.COLORSPACE, PdfName.DEVICERGB);

                        }
                    }
                }
                catch
                {
                    // A failure on one image leaves it out and continues with the next object.
                    continue;
                }
                finally
                {
                    // Discard objects that are no longer used
                    reader.RemoveUnusedObjects();
                }
            }
        }

        /// <summary>
        /// Imports each page twice from the same reader. importedPage only supplies the size, and
        /// greyscalePage gets a white underlay and a grey Saturation overlay through a page stamp.
        /// As in reduce, the input is opened for read-write.
        /// </summary>
        public static void ToGreyScale(string inputPdfPath, string outputPdfPath)
        {
            using (FileStream inputStream = new FileStream(inputPdfPath, FileMode.Open))
            using (FileStream outputStream = new FileStream(outputPdfPath, FileMode.Create))
            {
                PdfReader reader = new PdfReader(inputStream);
                Document document = new Document();
                PdfCopy pdfCopy = new PdfCopy(document, outputStream);

                document.Open();

                // Copy all pages to the new document
                for (int pageIndex = 1; pageIndex <= reader.NumberOfPages; pageIndex++)
                {
                    PdfImportedPage importedPage = pdfCopy.GetImportedPage(reader, pageIndex);
                    PdfImportedPage greyscalePage = pdfCopy.GetImportedPage(reader, pageIndex);
                    PdfCopy.PageStamp stamp = pdfCopy.CreatePageStamp(greyscalePage);
                    // White paper under the page, so that the blend below has a backdrop everywhere
                    PdfContentByte paper = stamp.GetUnderContent();
                    paper.SetColorFill(iTextSharp.text.BaseColor.WHITE);
                    paper.Rectangle(0, 0, importedPage.Width, importedPage.Height);
                    paper.Fill();
                    PdfContentByte content = stamp.GetOverContent();
                    // Fill the page area with grey in the Saturation blend mode: the page keeps
                    // its lightness and takes the grey's zero saturation.
                    content.SetColorFill(iTextSharp.text.BaseColor.GRAY);
                    // SaveState and RestoreState confine the blend mode to this one rectangle, so
                    // nothing drawn later on the page inherits it.
                    content.SaveState();
                    content.SetGState(new PdfGState { BlendMode = new PdfName("Saturation") });
                    content.SetColorFill(iTextSharp.text.BaseColor.GRAY);
                    content.Rectangle(0, 0, importedPage.Width, importedPage.Height);
                    content.Fill();
                    content.RestoreState();
                    // AlterContents writes the under and over content into the imported page.
                    // Without it the stamp would be lost when the page is added.
                    stamp.AlterContents();

                    pdfCopy.AddPage(greyscalePage);
                }

                document.Close();
                reader.Close();
            }
        }

        /// <summary>
        /// Writes the text centred at the point (300, 300), in points from the page's lower-left
        /// corner, on every page. On an A4 page of 595×842 points that is near the horizontal
        /// middle, in the lower half. Helvetica-Bold with CP1252 is not embedded, so characters
        /// outside Windows-1252 do not show.
        /// </summary>
        public static void StampPDF(string sourceFile, string destinationFile, string text)
        {
            using (Stream Source = new FileStream(sourceFile, FileMode.Open))
            {
                using (Stream Destination = new FileStream(destinationFile, FileMode.Create))
                {
                    PdfReader PDFdoc = new PdfReader(Source);
                    PdfStamper Stamper = new PdfStamper(PDFdoc, Destination);
                    int TP = PDFdoc.NumberOfPages;

                    // loop over 

                    for (int EachPage = 1; EachPage <= TP; EachPage++)
                    {
                        PdfContentByte ContentByte = Stamper.GetOverContent(EachPage);

                        // The font is the same on every page, so creating it inside the loop only
                        // repeats work.
                        BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

                        //non default font so you need to set the font and size
                        ContentByte.SetFontAndSize(bf, 12);

                        //The Text writing process begins
                        ContentByte.BeginText();
                        ContentByte.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, 300, 300, 0);
                        //Mark the end of Text writing process
                        ContentByte.EndText();
                    }

                    // close the streams and the document
                    Stamper.Close();
                    PDFdoc.Close();

                }
            }
        }


        /// <summary>
        /// ECC level Q lets the code still be read when about a quarter of it is damaged.
        /// requestedVersion -1 lets the library choose the smallest QR version that holds the text,
        /// so longer text gives a larger grid. With pixelsPerModule 1, each module is one pixel,
        /// and the bitmap is saved as JPEG whatever the path's extension.
        /// </summary>
        public static void QRText(string qrtext, string filepath,int pixelsPerModule)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrtext, QRCodeGenerator.ECCLevel.Q, forceUtf8: false, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default, requestedVersion: -1))
            using (QRCode qr = new QRCode(qrCodeData))

            using (var bitmap = qr.GetGraphic(pixelsPerModule))
                bitmap.Save(filepath, ImageFormat.Jpeg);
        }

        /// <summary>
        /// Returns the page count. A file that PdfReader cannot open throws from the constructor to
        /// the caller.
        /// </summary>
        public static int countPagesPDF(string sourceFile)
        {
            int numberofpages = -1;
            using (PdfReader reader = new PdfReader(sourceFile))
            {


                numberofpages = reader.NumberOfPages;
                reader.Close();
            }

            return numberofpages;
        }

        public string getSubjectByKey(string key)
        {
            // Matching is exact and case sensitive, and the first match wins. Returns null when
            // the key is absent. info is set by afterLoading, which every way of setting the
            // certificate calls.
            for(int i = 0; i < info.Count; i++)
            {
                // Keys keep case and lose only leading spaces. With subject "CN=Test, O=Org", "O"
                // matches and " O" or "o" do not.
                if (info[i].Key.Equals(key))
                    return info[i].Value;
            }
            return null;
        }
        public string getSerialNumber()
        {
            // GetSerialNumberString gives the serial as a hexadecimal string. It throws while no
            // certificate has been set.
            return this.cert.GetSerialNumberString();
        }
        /// <summary>
        /// Signs page pagetosign, or every page when it is zero or less, with one incremental
        /// signature per page. Each page runs a separate pass from srcfile to destinationFile, and
        /// the result is renamed to become the next pass's source. The field rectangle is built as
        /// (left, top) to (right, bottom) in points from the lower-left, so the defaults span x
        /// 0–144 and y 748–780. Without a certificate, nothing is written.
        /// </summary>
        public void SignPDF(string sourceFile, string destinationFile, int pagetosign =-1,int left = 0, int top = 748, int right = 144, int bottom = 780, string reason="", string location="", bool stampEvenNotsigned=false, bool cbSignWithTSA = false)
        {
            if (cert != null)
            {
                ICollection<Org.BouncyCastle.X509.X509Certificate> chain;
                // The chain holds only the signer's certificate, converted from its DER bytes into
                // the BouncyCastle type that iText's signing API takes.
                chain = new Org.BouncyCastle.X509.X509Certificate[] { new X509CertificateParser().ReadCertificate(cert.RawData) };

                DateTime now = DateTime.Now;
                // The timestamp carries a six-digit fraction of a second and the local offset,
                // such as +01:00. The same string feeds both the QR code and the field text.
                string computerInfo = " FIRMADO POR: " + getSubjectByKey("CN") + "\n"
                    +"FECHA: " + now.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz");


                // The QR file sits beside the input, e.g. doc.pdf gives doc.pdftmp.jpg. An
                // existing file with that name is overwritten and then deleted at the end.
                string qrimage = sourceFile + "tmp.jpg";
                QRText(computerInfo, qrimage,1);
                // This reader only counts pages and is closed before any pass starts.
                iTextSharp.text.pdf.PdfReader pdfpagereader = new iTextSharp.text.pdf.PdfReader(sourceFile);
                int numberOfPages = pdfpagereader.NumberOfPages;
                pdfpagereader.Close();
                string srcfile = sourceFile;
                // Removing an old destination first matters because the loop's File.Exists checks
                // treat any file there as this run's output.
                if (System.IO.File.Exists( destinationFile))
                    System.IO.File.Delete(destinationFile);
                for (int i = 1; i <= numberOfPages; i++)
                {
                    if(pagetosign == i || pagetosign <=0)
                    {

                        if (File.Exists(srcfile))
                        {
                            using (PdfReader reader = new iTextSharp.text.pdf.PdfReader(srcfile))
                            {
                              

                                // Create signature
                                //Open file for writing
                                if (File.Exists(destinationFile))
                                    File.Delete(destinationFile);

                                // '\0' keeps the source's PDF version, and a null temp file makes
                                // iText prepare the signed document in memory.
                                using (FileStream fs = new FileStream(destinationFile, FileMode.Create))
                                // Append mode keeps the signatures of the passes before valid.
                                using (var st = PdfStamper.CreateSignature(reader, fs, '\0', null, true))
                                {
                              
                                    iTextSharp.text.pdf.PdfSignatureAppearance sap = st.SignatureAppearance;



                                    sap.SignatureCreator = "Aurora PDF Signer 1.0";
                                    // The reason and location are optional, you don't
                                    // have to set them

                                    if (!string.IsNullOrEmpty(reason))
                                        sap.Reason = reason;
                                    if (!string.IsNullOrEmpty(location))
                                        sap.Location = location;

                                    // We use this constructor to create an Image instance from a file name
                                    iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(qrimage);
                                    // We set this signature graphic

                                    sap.SignatureGraphic = image;


                                    // The appearance draws the QR graphic beside the description
                                    // text.
                                    sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                                    if (image.Width > 60 || image.Height > 60)
                                        image.ScaleToFit(60, 60);
                                    // Acro6Layers leaves out the extra status layers that older
                                    // viewers drew over the signature field.
                                    sap.Acro6Layers = true;
                                    sap.Layer2Text = computerInfo;
                                    sap.Layer4Text = computerInfo;
                                    sap.ImageScale = (float)(1.0 / image.Width);

                                    // Field names must be unique in a document. Naming each field
                                    // after its page lets every pass add a new field next to the
                                    // earlier signatures.
                                    sap.SetVisibleSignature(new Rectangle(left, top, right, bottom), i, "Firma Pagina " + i.ToString());

                                    // Without a timestamp authority, the signing time comes only
                                    // from the local clock.
                                    TSAClientBouncyCastle tsaClient = null;
                                    if (cbSignWithTSA == true)
                                    {
                                        tsaClient = new TSAClientBouncyCastle("http://ts.cartaodecidadao.pt/tsa/server", "", "");
                                    }

                                    // Signing uses the certificate's private key, so the
                                    // certificate must come with one, as from a PFX file or a
                                    // store entry that has a key. The digest is SHA-256.
                                    IExternalSignature pks = new X509Certificate2Signature(cert, "SHA-256");
                                    // An estimated size of 0 lets iText reserve its default space
                                    // for the detached CMS signature, which is embedded in the
                                    // PDF.
                                    MakeSignature.SignDetached(sap, pks, chain, null, null, tsaClient, 0, CryptoStandard.CMS);

                                    st.Close();
                                }
                                reader.Close();
                            }

                        }

                    }
                    else
                    {
                        // Pages that are not signed only get the QR image drawn on them. This
                        // branch writes destinationFile from srcfile, the result of the passes
                        // before it. The stamp is appended, so a signature already in srcfile
                        // stays valid.
                        if(stampEvenNotsigned == true)
                        { using (PdfReader reader = new iTextSharp.text.pdf.PdfReader(srcfile))
                            {
                                using (FileStream fs = new FileStream(destinationFile, FileMode.Create))
                                using (var st = new PdfStamper(reader, fs, '\0', true))

                                {
                                    PdfContentByte up = st.GetOverContent(i);
                                    // We use this constructor to create an Image instance from a file name
                                    iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(qrimage);

                                    if (image.Width > 60 || image.Height > 60)
                                        image.ScaleToFit(60, 60);
                                    // The image's lower-left corner goes to (left, bottom). With
                                    // the defaults that is (0, 780), and an image of up to 60
                                    // points reaches y 840.
                                    image.SetAbsolutePosition(left, bottom);
                                    up.AddImage(image);
                                    st.Close();
                                    fs.Close();
                                }
                                reader.Close();
                            }}

                    }
                    // After every page but the last whose pass wrote destinationFile (signing or
                    // stamping), the result is renamed to a numbered temporary file that becomes
                    // the next pass's source.
                    if(i < numberOfPages && File.Exists(destinationFile))
                    {
                        // For destination out.pdf, after page 2 the pass result becomes
                        // out.pdf.tmp.2.pdf, and out.pdf.tmp.1.pdf from the pass before is
                        // deleted. After page 1 there is no earlier file to remove.
                        srcfile = destinationFile + ".tmp."+i.ToString() + ".pdf";
                        if (File.Exists(srcfile))
                            File.Delete(srcfile);
                        File.Move(destinationFile, srcfile);
                        if (File.Exists(destinationFile + ".tmp." + (i - 1).ToString() + ".pdf"))
                            File.Delete(destinationFile + ".tmp." + (i - 1).ToString() + ".pdf");
                    }
                    
                }
                    // The QR image is deleted once all passes are done, since every pass reads it
                    // from disk.
                    if(System.IO.File.Exists(qrimage))
                        System.IO.File.Delete(qrimage);
                  // srcfile differs from sourceFile only when a numbered temporary file was
                  // created, so the caller's input is never deleted here. When the last pass
                  // wrote nothing, that newest temporary file is the result.
                  if(srcfile!= sourceFile && System.IO.File.Exists(srcfile))
                        if (System.IO.File.Exists(destinationFile))
                            System.IO.File.Delete(srcfile);
                        else
                            System.IO.File.Move(srcfile, destinationFile);

            }
          
        }

        /// <summary>
        /// Writes one signature into a single non-append output instead of one per page. Every page
        /// before the last gets the QR and the text drawn as plain page content. The last page gets
        /// the real signature field with the same appearance.
        /// </summary>
        public void SignPDF2(string sourceFile, string destinationFile, int pagetosign = -1, int left = 0, int top = 748, int right = 144, int bottom = 780, string reason = "", string location = "", bool stampEvenNotsigned = false, bool cbSignWithTSA = false)
        {
            if (cert == null)
                return;

            ICollection<Org.BouncyCastle.X509.X509Certificate> chain;
            chain = new Org.BouncyCastle.X509.X509Certificate[] { new X509CertificateParser().ReadCertificate(cert.RawData) };
            
            DateTime now = DateTime.Now;
              // Unlike SignPDF, the text has no leading space and the timestamp keeps milliseconds
              // only.
              string computerInfo = "FIRMADO POR: " + getSubjectByKey("CN") + "\n"
                    + "FECHA: " + now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
            
            string qrimage = sourceFile + "tmp.jpg";
            QRText(computerInfo, qrimage, 1);
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(qrimage);
            // The QR is limited to 50 points for the signature field; the other pages get their
            // own 45-point copy.
            if (image.Width > 50 || image.Height > 50)
                                    image.ScaleToFit(50, 50);
            
            PdfReader pdfReader = new PdfReader(sourceFile);
            using(FileStream fs = new FileStream(destinationFile,FileMode.Create))
            {
                // Without append mode the whole document is rewritten, with room for one
                // signature.
                PdfStamper stamper = PdfStamper.CreateSignature(pdfReader,fs,'\0');
                for (int i = 1; i <= pdfReader.NumberOfPages; i++)
                {
                    // SignatureAppearance is the same object on every pass, so each call to
                    // SetVisibleSignature replaces the previous position. Only the last page's
                    // position is in force when signing happens.
                    PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                    signatureAppearance.SignatureCreator ="Aurora PDF Signer 1.1";
                    if (!string.IsNullOrEmpty(reason))
                        signatureAppearance.Reason = reason;
                    if (!string.IsNullOrEmpty(location))
                        signatureAppearance.Location = location;
                    signatureAppearance.SignatureGraphic = image;
                    
                    signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                    signatureAppearance.Acro6Layers = true;
                    signatureAppearance.Layer2Text = computerInfo;
                    signatureAppearance.Layer4Text = computerInfo;
                    signatureAppearance.ImageScale = (float)(1.0 / image.Width);
                    signatureAppearance.SetVisibleSignature(new Rectangle(left, top, right, bottom), i, "Firma Pagina " + i.ToString());
                    
                    // Signing has to come last because SignDetached writes out the document, so
                    // the overlays on the earlier pages must already be added. A one-page file is
                    // signed on the first pass and gets no overlay.
                    if (i == pdfReader.NumberOfPages)
                    {
                        IExternalSignature externalSignature = new X509Certificate2Signature(cert, "SHA-256");
                        MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, CryptoStandard.CMS);
                    }
                    else
                    {
                        PdfContentByte over = stamper.GetOverContent(i);
                        // We use this constructor to create an Image instance from a file name
                        iTextSharp.text.Image image2 = iTextSharp.text.Image.GetInstance(qrimage);
                        if (image2.Width > 45 || image2.Height > 45)
                           image2.ScaleToFit(45, 45);
                        // Lower-left corner at (left, bottom); with the defaults the image starts
                        // at (0, 780) and is at most 45 points on each side.
                        image2.SetAbsolutePosition(left, bottom);
                        over.AddImage(image2);
                        ColumnText columnText = new ColumnText(over);
                        // The text column starts 45 points right of left, so the defaults give x
                        // 45–144 and y 748–780. Text at 5 points that does not fit the box is left
                        // undrawn by Go.
                        columnText.SetSimpleColumn(new Rectangle(left+45 , top, right, bottom));
                        columnText.AddElement(new Paragraph(computerInfo, FontFactory.GetFont("Arial", 5f, iTextSharp.text.BaseColor.BLACK)));
                        columnText.Go();
                    }
                    }
                    stamper.Close();
                    pdfReader.Close();
                    
            }
            if (System.IO.File.Exists(qrimage))
                System.IO.File.Delete(qrimage);

        }

        /// <summary>
        /// Reads the whole file as one DER-encoded CMS/PKCS#7 message, such as a .p7s or .p7m file,
        /// not as a signed PDF. Decode sits outside the try, so data that is not CMS throws to the
        /// caller instead of returning false.
        /// </summary>
        public static bool checkSign( string filePath)
        {
            // Leer el archivo firmado
            byte[] signedBytes = File.ReadAllBytes(filePath);

            // Decodificar el archivo firmado
            SignedCms signedCms = new SignedCms();
            // The message is decoded as non-detached, so the signed content is expected inside the
            // file itself.
            signedCms.Decode(signedBytes);

            // Verificar la firma
            try
            {
                // false checks the signature value and validates the signer's certificate chain,
                // with its revocation status, against the trusted roots.
                signedCms.CheckSignature(new X509Certificate2Collection(), false);
                Console.WriteLine("El archivo está firmado correctamente.");
                return true;
            }
            catch (CryptographicException)
            {
                Console.WriteLine("La firma del archivo no es válida.");
            }
            return false;
        }
    }
}
