using System;
using System.IO;
using iTextSharp.text.pdf;
using ImageMagick;

namespace PdfUtils
{
    public partial class PdfDigitalSignature
    {
        /// <summary>
        /// Every image stream whose bytes IsImage recognises goes through ResizeImage: at most
        /// imageMaxWidth wide (0: no limit), JPEG, grey when asked. Everything else stays. With an
        /// outputlogpath, a line for each image is appended to ReduceImage.log in that folder.
        /// </summary>
        public static byte[] Compression(byte[] pdf, int imageMaxWidth, bool greyscale, string outputlogpath)
        {
            PdfReader reader = new PdfReader(pdf);
            for (int i = 0; i < reader.XrefSize; i++)
            {
                PRStream stream = reader.GetPdfObject(i) as PRStream;
                if (stream == null || !PdfName.IMAGE.Equals(PdfReader.GetPdfObject(stream.Get(PdfName.SUBTYPE))))
                    continue;

                byte[] before = PdfReader.GetStreamBytesRaw(stream);
                if (!IsImage(before))
                    continue;
                byte[] after = ResizeImage(before, imageMaxWidth, true, greyscale);
                if (after == before)
                    continue;

                // The dictionary is rewritten to describe the new 8-bit JPEG data.
                MagickImageInfo info = new MagickImageInfo(after);
                stream.SetData(after, false);
                stream.Put(PdfName.FILTER, PdfName.DCTDECODE);
                stream.Put(PdfName.WIDTH, new PdfNumber(info.Width));
                stream.Put(PdfName.HEIGHT, new PdfNumber(info.Height));
                stream.Put(PdfName.BITSPERCOMPONENT, new PdfNumber(8));
                stream.Put(PdfName.COLORSPACE, greyscale ? PdfName.DEVICEGRAY : PdfName.DEVICERGB);

                if (!string.IsNullOrEmpty(outputlogpath))
                    File.AppendAllText(Path.Combine(outputlogpath, "ReduceImage.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss} objeto {1} {2}: {3} -> {4} bytes", DateTime.Now, i, GetImageFormat(before), before.Length, after.Length) + Environment.NewLine);
            }

            using (MemoryStream output = new MemoryStream())
            {
                PdfStamper stamper = new PdfStamper(reader, output);
                stamper.Close();
                reader.Close();
                return output.ToArray();
            }
        }
    }
}
