// Stand-in for the parts of iTextSharp 5.5 (not served here) that the project calls and the
// served iTextSharp.LGPLv2.Core names otherwise or lacks; everything else is LGPL's own.
using System.IO;
using iTextSharp.text;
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
