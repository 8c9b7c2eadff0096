// Stand-in for the parts of iTextSharp 5.5 (not served here) that the project calls and the
// served iTextSharp.LGPLv2.Core names otherwise or lacks; everything else is LGPL's own.
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using DrawingImage = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

// In the global namespace, so that callers that name iTextSharp.text.Image in full find it.
public static class ImageExtensions
{
    extension(Image)
    {
        // The picture is encoded in the given format and read back as PDF image data.
        public static Image GetInstance(DrawingImage image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return Image.GetInstance(ms.ToArray());
            }
        }
    }
}

// iTextSharp 5's upper-case names for LGPL's constants, and the signature rendering mode.
public static class ITextSharp5Names
{
    extension(PdfName)
    {
        public static PdfName ANNOTS => PdfName.Annots;
        public static PdfName BITSPERCOMPONENT => PdfName.Bitspercomponent;
        public static PdfName CCITTFAXDECODE => PdfName.Ccittfaxdecode;
        public static PdfName COLORSPACE => PdfName.Colorspace;
        public static PdfName DCTDECODE => PdfName.Dctdecode;
        public static PdfName DEVICEGRAY => PdfName.Devicegray;
        public static PdfName DEVICERGB => PdfName.Devicergb;
        public static PdfName FILTER => PdfName.Filter;
        public static PdfName FLATEDECODE => PdfName.Flatedecode;
        public static PdfName HEIGHT => PdfName.Height;
        public static PdfName IMAGE => PdfName.Image;
        public static PdfName JBIG2DECODE => PdfName.Jbig2Decode;
        public static PdfName JPXDECODE => PdfName.Jpxdecode;
        public static PdfName RESOURCES => PdfName.Resources;
        public static PdfName SUBTYPE => PdfName.Subtype;
        public static PdfName WIDTH => PdfName.Width;
        public static PdfName XOBJECT => PdfName.Xobject;
    }

    extension(PdfNull)
    {
        public static PdfNull PDFNULL => PdfNull.Pdfnull;
    }

    extension(BaseColor)
    {
        public static BaseColor BLACK => BaseColor.Black;
        public static BaseColor GRAY => BaseColor.Gray;
        public static BaseColor WHITE => BaseColor.White;
    }

    extension(PdfStream)
    {
        public static int BEST_IMAGE_COMPRESSION => PdfStream.BEST_COMPRESSION;
    }

    extension(CryptoStandard)
    {
        public static CryptoStandard CMS => CryptoStandard.Cms;
    }

    extension(PdfSignatureAppearance appearance)
    {
        public static RenderingModes RenderingMode => new RenderingModes();

        public PdfSignatureAppearance.SignatureRender SignatureRenderingMode
        {
            get { return appearance.Render; }
            set { appearance.Render = value; }
        }
    }

    public class RenderingModes
    {
        public PdfSignatureAppearance.SignatureRender GRAPHIC_AND_DESCRIPTION => PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
    }

    public static void SetSimpleColumn(this ColumnText column, Rectangle rect)
    {
        column.SetSimpleColumn(rect.Left, rect.Bottom, rect.Right, rect.Top);
    }
}

namespace iTextSharp.text.pdf.parser
{
    // The picture of an image XObject stream, as ReduceResolution reads it.
    public class PdfImageObject
    {
        private readonly PrStream stream;

        public PdfImageObject(PrStream stream)
        {
            this.stream = stream;
        }

        // An entry of the image's dictionary, with an indirect reference resolved.
        public PdfObject Get(PdfName key)
        {
            return PdfReader.GetPdfObject(stream.Get(key));
        }

        // DCTDecode data is a whole JPEG file, which System.Drawing decodes; other data gives null.
        public DrawingImage GetDrawingImage()
        {
            if (!PdfName.Dctdecode.Equals(Get(PdfName.Filter)))
                return null;
            return DrawingImage.FromStream(new MemoryStream(PdfReader.GetStreamBytesRaw(stream)));
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    // iTextSharp 5's name for LGPL's time-stamp client, which does the exchange.
    public class TSAClientBouncyCastle : TsaClientBouncyCastle
    {
        public TSAClientBouncyCastle(string url, string username, string password) : base(url, username, password)
        {
        }
    }
}
