using System;
using System.Drawing;
using System.Drawing.Imaging;
using DALREVIO;
using PdfUtils;

class Program
{
    static void Main()
    {
        // DALREVIO: SQL text for the provider, and a check digit.
        var dal = new DalreVioper { m_provider = DalreVioper.ProvidersEnum.DB_SQL };
        Console.WriteLine("SELECT * FROM Clientes WHERE Nombre = " + DalreVioper.getSqlStringFormat("O'Neil")
            + " AND Alta < " + dal.getSqDateTimeFormat(new DateTime(2024, 3, 5)));
        Console.WriteLine("Cuenta con digito: " + Mod11.AddCheckDigit("123"));

        // PdfUtils: a PDF made from a picture, stamped, then its image reduced to 100 pixels in grey.
        using (var bmp = new Bitmap(400, 200)) bmp.Save("ejemplo.png", ImageFormat.Png);
        ClsImgConvert.ToPDF("ejemplo.png", "ejemplo.pdf");
        PdfDigitalSignature.StampPDF("ejemplo.pdf", "ejemplo-sellado.pdf", "COPIA CONTROLADA");
        PdfDigitalSignature.Compression("ejemplo-sellado.pdf", "ejemplo-reducido.pdf", 100, true);
        Console.WriteLine("Paginas: " + PdfDigitalSignature.countPagesPDF("ejemplo-reducido.pdf"));
    }
}
