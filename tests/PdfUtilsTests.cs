/*
 * xUnit tests for the PdfUtils signing and PDF processing code: certificate loading and subject
 * parsing, compression and image re-encoding, page jobs such as grey conversion and stamping,
 * signing of one or all pages, and CMS checking against a trusted chain. Results are read back
 * with iTextSharp to find image streams, page text and signature byte ranges, and each PDF
 * signature is verified independently with SignedCms. Some tests run the pdftoppm and openssl
 * command-line tools, and the trust test installs a root certificate and a CRL for the current
 * user, removing them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text.pdf;
using PdfUtils;
using Xunit;

public class PdfUtilsTests
{
    /// <summary>
    /// Lazy, so the test certificate file is built once on first use and shared by every test in
    /// the class.
    /// </summary>
    static readonly Lazy<string> Pfx = Make.TestPfx;

    public static PrStream[] Images(string pdf)
    {
        var reader = new PdfReader(pdf);
        // Walks every object number in the cross-reference table and keeps streams whose Subtype
        // is Image, so images are found wherever they sit, not only on a page.
        return Enumerable.Range(0, reader.XrefSize).Select(reader.GetPdfObject).OfType<PrStream>()
            .Where(s => PdfName.Image.Equals(s.Get(PdfName.Subtype))).ToArray();
    }

    /// <summary>
    /// Resolves an indirect reference before reading the integer.
    /// </summary>
    public static int Number(PdfDictionary d, PdfName key) { return ((PdfNumber)PdfReader.GetPdfObject(d.Get(key))).IntValue; }

    /// <summary>
    /// The raw content stream read as ASCII, enough to search for operators and literal text.
    /// </summary>
    static string PageText(string pdf, int page) { return Encoding.ASCII.GetString(new PdfReader(pdf).GetPageContent(page)); }

    // The signature fields, after checking that each one's CMS is valid over its revision, and
    // whether the last one covers the whole file.
    public static IList<string> AssertSignaturesValid(string pdf, out SignedCms cms, bool wholeFile = true)
    {
        var fields = new PdfReader(pdf).AcroFields;
        var names = fields.GetSignatureNames();
        byte[] file = File.ReadAllBytes(pdf);
        int[] r = null;
        cms = null;
        foreach (string name in names)
        {
            var dict = fields.GetSignatureDictionary(name);
            // ByteRange holds offset and length pairs for the two signed spans, which skip the
            // Contents hex string; joining them rebuilds exactly the signed bytes.
            r = dict.GetAsArray(PdfName.Byterange).ArrayList.Select(o => ((PdfNumber)o).IntValue).ToArray();
            // Detached, since the signature carries no content of its own; the rebuilt bytes
            // supply it.
            cms = new SignedCms(new ContentInfo(file.Skip(r[0]).Take(r[1]).Concat(file.Skip(r[2]).Take(r[3])).ToArray()), true);
            cms.Decode(dict.GetAsString(PdfName.Contents).GetOriginalBytes());
            // true checks the signature value only, without building a chain to a trusted root.
            cms.CheckSignature(true);
        }
        // Uses the byte range of the last field: it covers the whole file only when its second
        // span ends at the last byte, so anything appended after that signature makes this false.
        Assert.Equal(wholeFile, file.Length == r[2] + r[3]);
        return names;
    }

    [Fact]
    public void LoadFromFileReadsSubjectAndSerial()
    {
        var s = new PdfDigitalSignature();
        Assert.True(s.loadFromFile(Pfx.Value, "secreto"));
        Assert.Equal("Firmante Prueba", s.getSubjectByKey("CN"));
        Assert.Equal("Acme", s.getSubjectByKey("O"));
        // Subject keys are matched case-sensitively, so lower-case cn finds nothing.
        Assert.Null(s.getSubjectByKey("cn"));
        var cert = new X509Certificate2(Pfx.Value, "secreto");
        // The serial is compared with the framework's own reading of the same PFX.
        Assert.Equal(cert.GetSerialNumberString(), s.getSerialNumber());
        // A wrong password surfaces as a CryptographicException rather than a false return.
        Assert.ThrowsAny<CryptographicException>(() => new PdfDigitalSignature().loadFromFile(Pfx.Value, "otra"));
    }

    [Fact]
    public void SubjectPartWithoutEqualsFallsBackToThePairs()
    {
        var s = new PdfDigitalSignature();
        s.setX509Certificate(new X509Certificate2(Make.Pfx("/CN=Perez, Juan/O=Acme"), "secreto"));
        // A comma inside the CN makes the subject quote that value, so a split piece lacks an
        // equals sign; the expected CN is only the part before the comma with its opening quote,
        // and O still resolves.
        Assert.Equal("\"Perez", s.getSubjectByKey("CN"));
        Assert.Equal("Acme", s.getSubjectByKey("O"));
    }

    [Fact]
    public void CompressDecompressKeepsPagesAndOverwrites()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "a.pdf"), 3);
        // An empty string means success, and the missing sub folder of the destination is created.
        Assert.Equal("", PdfDigitalSignature.CompressDecompressSinglePDF(src, Path.Combine(dir, "sub", "b.pdf"), "", false, 25, false, false));
        Assert.Equal(3, PdfDigitalSignature.countPagesPDF(Path.Combine(dir, "sub", "b.pdf")));
        Assert.Contains("Pagina 2", PageText(Path.Combine(dir, "sub", "b.pdf"), 2));

        string target = Make.Pdf(Path.Combine(dir, "t.pdf"), 1);
        // With the last two flags true, the existing one-page target is kept as t.bak.pdf and
        // replaced by the three-page result.
        Assert.Equal("", PdfDigitalSignature.CompressDecompressSinglePDF(src, target, "", false, 25, true, true));
        Assert.Equal(3, PdfDigitalSignature.countPagesPDF(target));
        Assert.Equal(1, PdfDigitalSignature.countPagesPDF(Path.Combine(dir, "t.bak.pdf")));
        // With the source as destination and the last flag false it still succeeds, and the
        // listing below shows no backup or temporary file for a.pdf.
        Assert.Equal("", PdfDigitalSignature.CompressDecompressSinglePDF(src, src, "", false, 25, true, false));
        Assert.Equal(new[] { "a.pdf", "t.bak.pdf", "t.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        // A missing file and a non-PDF file both return an error message instead of throwing.
        Assert.Contains("An error occured", PdfDigitalSignature.CompressDecompressSinglePDF(Path.Combine(dir, "none.pdf"), Path.Combine(dir, "c.pdf"), "", false, 25, false, false));
        File.WriteAllText(Path.Combine(dir, "bad.pdf"), "no es pdf");
        Assert.Contains("An error occured", PdfDigitalSignature.CompressDecompressSinglePDF(Path.Combine(dir, "bad.pdf"), Path.Combine(dir, "c.pdf"), "", false, 25, false, false));
    }

    [Fact]
    public void CompressDecompressOpensProtectedPdfAndReencodesJpeg()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "p.pdf"), 2, Make.Jpeg(200, 100), "propietario");
        // Opening without a password is refused, which proves the source really is protected.
        Assert.Throws<BadPasswordException>(() => new PdfReader(src));
        string dest = Path.Combine(dir, "q.pdf");
        // With the password given and the fourth argument true, the single JPEG stays DCT-encoded
        // at its 200-pixel width but comes out smaller in bytes.
        Assert.Equal("", PdfDigitalSignature.CompressDecompressSinglePDF(src, dest, "propietario", true, 5, false, false));
        Assert.Equal(2, PdfDigitalSignature.countPagesPDF(dest));
        var image = Images(dest).Single();
        Assert.Equal(PdfName.Dctdecode, image.Get(PdfName.Filter));
        Assert.Equal(200, Number(image, PdfName.Width));
        Assert.True(PdfReader.GetStreamBytesRaw(image).Length < Make.Jpeg(200, 100).Length);
    }

    [Fact]
    public void CompressionScalesGreysAndLogsImages()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "w.pdf"), 1, Make.Jpeg(1200, 300)), logs = Temp.Dir();
        // A limit of 300 scales the 1200 by 300 JPEG by a quarter to 300 by 75, true turns it to
        // grey, and one line per image is written to ReduceImage.log in the logs folder.
        PdfDigitalSignature.Compression(src, Path.Combine(dir, "x.pdf"), 300, true, logs);
        var image = Images(Path.Combine(dir, "x.pdf")).Single();
        Assert.Equal(300, Number(image, PdfName.Width));
        Assert.Equal(75, Number(image, PdfName.Height));
        Assert.Equal(PdfName.Devicegray, image.Get(PdfName.Colorspace));
        using (var img = Image.FromStream(new MemoryStream(PdfReader.GetStreamBytesRaw(image))))
            Assert.Equal(300, img.Width);
        Assert.Matches(@"objeto \d+ jpeg: \d+ -> \d+ bytes", File.ReadAllText(Path.Combine(logs, "ReduceImage.log")));

        // Zero keeps the image at full size and in colour, and an empty logs path writes no log,
        // so the folder still holds only the first file.
        PdfDigitalSignature.Compression(src, Path.Combine(dir, "y.pdf"), 0, false, "");
        image = Images(Path.Combine(dir, "y.pdf")).Single();
        Assert.Equal(1200, Number(image, PdfName.Width));
        Assert.Equal(PdfName.Devicergb, image.Get(PdfName.Colorspace));
        Assert.Single(Directory.GetFiles(logs));
    }

    [Fact]
    public void ImageHelpers()
    {
        byte[] jpeg = Make.Jpeg(800, 400), png = File.ReadAllBytes(Temp.Png(Temp.Dir(), "p.png"));
        // The aspect ratio is kept: 800 by 400 resized to width 200 gives 200 by 100.
        byte[] small = PdfDigitalSignature.ResizeImage(jpeg, 200);
        using (var img = Image.FromStream(new MemoryStream(small))) { Assert.Equal(200, img.Width); Assert.Equal(100, img.Height); }
        // Width 0 keeps the size, but the result is still JPEG even from a PNG.
        Assert.Equal("jpeg", PdfDigitalSignature.GetImageFormat(PdfDigitalSignature.ResizeImage(png, 0)));
        using (var grey = new Bitmap(new MemoryStream(PdfDigitalSignature.ResizeImage(png, 0, true, true))))
        {
            var c = grey.GetPixel(5, 5);
            // Near-equal red, green and blue at a sample pixel show the grey option took effect.
            Assert.True(Math.Abs(c.R - c.B) < 8 && Math.Abs(c.R - c.G) < 8);
        }
        // When nothing has to change, the very same array comes back, not a copy; bytes that are
        // not an image are also returned as given.
        Assert.Same(png, PdfDigitalSignature.ResizeImage(png, 100, false));
        byte[] text = Encoding.ASCII.GetBytes("no es imagen");
        Assert.Same(text, PdfDigitalSignature.ResizeImage(text, 10));
        Assert.Equal("png", PdfDigitalSignature.GetImageFormat(png));
        Assert.Equal("jpeg", PdfDigitalSignature.GetImageFormat(jpeg));
        Assert.Null(PdfDigitalSignature.GetImageFormat(text));
        // Two bytes are too few to recognise and give null.
        Assert.Null(PdfDigitalSignature.GetImageFormat(new byte[2]));
        using (var ico = new MemoryStream()) { SystemIcons.Application.Save(ico); Assert.NotNull(PdfDigitalSignature.GetImageFormat(ico.ToArray())); }
        Assert.NotNull(PdfDigitalSignature.DetectImageType(png));
        Assert.Null(PdfDigitalSignature.DetectImageType(text));
        var s = new PdfDigitalSignature();
        // Without a level the colour is unchanged; level 255 sets every channel to the plain
        // average, (200 + 100 + 0) / 3 = 100.
        Assert.Equal(Color.FromArgb(200, 100, 0), s.Grayscale(Color.FromArgb(200, 100, 0)));
        Assert.Equal(Color.FromArgb(100, 100, 100), s.Grayscale(Color.FromArgb(200, 100, 0), 255));
        // Level 128 moves red about halfway from 200 towards the average 100, giving 150.
        Assert.Equal(150, s.Grayscale(Color.FromArgb(200, 100, 0), 128).R);
        using (var bmp = new Bitmap(7, 3))
            Assert.Equal("png", PdfDigitalSignature.GetImageFormat(PdfDigitalSignature.CopyImageToByteArray(bmp)));
    }

    [Fact]
    public void PageJobs()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "s.pdf"), 2, Make.Jpeg(200, 100));
        // Both page jobs keep the page count of the two-page source.
        PdfDigitalSignature.reduce(src, Path.Combine(dir, "r.pdf"));
        Assert.Equal(2, PdfDigitalSignature.countPagesPDF(Path.Combine(dir, "r.pdf")));
        PdfDigitalSignature.ToGreyScale(src, Path.Combine(dir, "g.pdf"));
        Assert.Equal(2, PdfDigitalSignature.countPagesPDF(Path.Combine(dir, "g.pdf")));
        // Rendered, the grey copy has no colour left, and its picture is still there.
        Make.Run("pdftoppm", "-r 20 -png -singlefile g.pdf g", dir);
        using (var page = new Bitmap(Path.Combine(dir, "g.png")))
        {
            // Every pixel is read row by row; channels within 8 of each other count as grey, and
            // both a dark and a near-white pixel must occur so the page is not blank.
            var pixels = Enumerable.Range(0, page.Width * page.Height).Select(p => page.GetPixel(p % page.Width, p / page.Width)).ToList();
            Assert.All(pixels, c => Assert.True(Math.Abs(c.R - c.G) < 8 && Math.Abs(c.G - c.B) < 8, c.ToString()));
            Assert.Contains(pixels, c => c.R < 100);
            Assert.Contains(pixels, c => c.R > 240);
        }
        PdfDigitalSignature.StampPDF(src, Path.Combine(dir, "st.pdf"), "COPIA CONTROLADA");
        // The stamp text appears as a literal drawn with Tj on page 2, so pages beyond the first
        // are stamped too.
        Assert.Contains("(COPIA CONTROLADA)Tj", PageText(Path.Combine(dir, "st.pdf"), 2));
        PdfDigitalSignature.QRText("hola", Path.Combine(dir, "q1.jpg"), 1);
        PdfDigitalSignature.QRText("hola", Path.Combine(dir, "q4.jpg"), 4);
        using (Image q1 = Image.FromFile(Path.Combine(dir, "q1.jpg")), q4 = Image.FromFile(Path.Combine(dir, "q4.jpg")))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, q1.RawFormat);
            // The last argument scales the QR image: 4 gives exactly four times the width that 1
            // gives.
            Assert.Equal(q1.Width * 4, q4.Width);
        }
        // A missing file throws rather than returning a count.
        Assert.ThrowsAny<Exception>(() => PdfDigitalSignature.countPagesPDF(Path.Combine(dir, "none.pdf")));
    }

    // Whether the page's content draws an image XObject of its resources.
    static bool DrawsImage(string pdf, int page)
    {
        // Looks only at the page's own XObject resources; an image inside a form XObject would not
        // count.
        var xobjects = new PdfReader(pdf).GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
        // Needs both an image resource and a Do operator in the content, so an unused resource is
        // not enough.
        return xobjects != null && xobjects.Keys.Any(k => PdfName.Image.Equals(((PdfDictionary)PdfReader.GetPdfObject(xobjects.Get(k))).Get(PdfName.Subtype)))
            && PageText(pdf, page).Contains(" Do");
    }

    [Fact]
    public void SignPdfSignsPagesAndStamps()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "s.pdf"), 4);
        var s = new PdfDigitalSignature();
        // Without a loaded certificate nothing is written.
        s.SignPDF(src, Path.Combine(dir, "none.pdf"));
        Assert.False(File.Exists(Path.Combine(dir, "none.pdf")));
        s.loadFromFile(Pfx.Value, "secreto");

        // Page -1 signs every page, one field per page, and no intermediate files remain beside
        // the source and the result.
        s.SignPDF(src, Path.Combine(dir, "all.pdf"), -1, 0, 748, 144, 780, "Aprobado", "Santiago");
        Assert.Equal(new[] { "Firma Pagina 1", "Firma Pagina 2", "Firma Pagina 3", "Firma Pagina 4" }, AssertSignaturesValid(Path.Combine(dir, "all.pdf"), out _));
        Assert.Equal(new[] { "all.pdf", "s.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));

        // One given page: the signed result is the output, and later passes build on it.
        s.SignPDF(src, Path.Combine(dir, "p2.pdf"), 2);
        // Only the chosen page gets a field, and again no intermediate file is left.
        Assert.Equal(new[] { "Firma Pagina 2" }, AssertSignaturesValid(Path.Combine(dir, "p2.pdf"), out _));
        Assert.Equal(new[] { "all.pdf", "p2.pdf", "s.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));

        // With the final flag true and page 2 signed, the last signature does not cover the whole
        // file, because images drawn on pages 1, 3 and 4 are added after signing.
        s.SignPDF(src, Path.Combine(dir, "p2s.pdf"), 2, 10, 700, 200, 760, "", "", true);
        Assert.Equal(new[] { "Firma Pagina 2" }, AssertSignaturesValid(Path.Combine(dir, "p2s.pdf"), out _, false));
        Assert.Equal(new[] { true, true, true }, new[] { 1, 3, 4 }.Select(p => DrawsImage(Path.Combine(dir, "p2s.pdf"), p)));

        s.SignPDF(src, Path.Combine(dir, "p4s.pdf"), 4, 10, 700, 200, 760, "", "", true);
        // Signing the last page covers the whole file, so there the images on the other pages were
        // added before the signature.
        Assert.Equal(new[] { "Firma Pagina 4" }, AssertSignaturesValid(Path.Combine(dir, "p4s.pdf"), out _));
        Assert.Equal(new[] { true, true, true }, new[] { 1, 2, 3 }.Select(p => DrawsImage(Path.Combine(dir, "p4s.pdf"), p)));
        // The source itself is left unstamped.
        Assert.False(DrawsImage(src, 1));
        // Five files: the source and four results, with no leftovers.
        Assert.Equal(5, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void SignPdf2SignsLastPageAndStampsTheOthers()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "s.pdf"), 2);
        var s = new PdfDigitalSignature();
        // Without a certificate nothing is written.
        s.SignPDF2(src, Path.Combine(dir, "none.pdf"));
        Assert.False(File.Exists(Path.Combine(dir, "none.pdf")));
        s.loadFromFile(Pfx.Value, "secreto");
        s.SignPDF2(src, Path.Combine(dir, "d.pdf"), -1, 0, 748, 144, 780, "Aprobado", "Santiago");
        // Only the last page is signed, and the signer certificate inside the CMS is the one
        // loaded.
        Assert.Equal(new[] { "Firma Pagina 2" }, AssertSignaturesValid(Path.Combine(dir, "d.pdf"), out var cms));
        Assert.Contains("CN=Firmante Prueba", cms.SignerInfos[0].Certificate.Subject);
        // The other page draws an image, the stamp added to it.
        Assert.Contains("Do", PageText(Path.Combine(dir, "d.pdf"), 1));
        // The temporary JPEG named after the source is removed afterwards.
        Assert.False(File.Exists(src + "tmp.jpg"));
    }

    [Fact]
    public void CheckSignTrustsOnlyATrustedChainAndUnalteredContent()
    {
        // A CA, its CRL, and a file signed by a certificate that the CA issued.
        string dir = Temp.Dir();
        // The end-entity certificate carries only digitalSignature key usage and is issued by a
        // throwaway CA; the CRL config lets openssl produce an empty CRL for that CA.
        File.WriteAllText(Path.Combine(dir, "doc.txt"), "contenido firmado");
        File.WriteAllText(Path.Combine(dir, "ext.cnf"), "keyUsage=digitalSignature\n");
        File.WriteAllText(Path.Combine(dir, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\ncrlnumber=crlnum\ndefault_md=sha256\ndefault_crl_days=30\ncrl_extensions=e\n[e]\nauthorityKeyIdentifier=keyid\n");
        File.WriteAllText(Path.Combine(dir, "index.txt"), "");
        File.WriteAllText(Path.Combine(dir, "crlnum"), "01\n");
        Make.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj /CN=CA-Prueba", dir);
        Make.Run("openssl", "req -newkey rsa:2048 -nodes -keyout ee.key -out ee.csr -subj /CN=Firmante", dir);
        Make.Run("openssl", "x509 -req -in ee.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out ee.pem -days 30 -extfile ext.cnf", dir);
        Make.Run("openssl", "ca -config ca.cnf -gencrl -keyfile ca.key -cert ca.pem -out ca.crl.pem", dir);
        Make.Run("openssl", "crl -in ca.crl.pem -outform DER -out ca.crl", dir);
        Make.Run("openssl", "cms -sign -nodetach -binary -outform DER -in doc.txt -signer ee.pem -inkey ee.key -out doc.p7m", dir);
        string p7m = Path.Combine(dir, "doc.p7m");
        // Before the CA is trusted, the correctly signed file is rejected.
        Assert.False(PdfDigitalSignature.checkSign(p7m));

        // Mono keeps the trusted roots and the CAs' CRLs in folders under ~/.config/.mono/certs.
        var ca = new X509Certificate2(Path.Combine(dir, "ca.pem"));
        // The CRL file is named after the CA's thumbprint.
        string crl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "certs", "CA", ca.Thumbprint + ".crl");
        using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(ca);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(crl));
                File.Copy(Path.Combine(dir, "ca.crl"), crl);
                // Once the CA is a trusted root and its CRL is present, verification passes.
                Assert.True(PdfDigitalSignature.checkSign(p7m));
                byte[] bytes = File.ReadAllBytes(p7m);
                // Changing one byte of the embedded content, the first letter of the signed text,
                // breaks the digest, so the check must fail again.
                bytes[Encoding.ASCII.GetString(bytes).IndexOf("contenido")] = (byte)'C';
                File.WriteAllBytes(p7m, bytes);
                Assert.False(PdfDigitalSignature.checkSign(p7m));
            }
            finally
            {
                // Runs even when an assertion fails, so the user's trust store and CRL folder are
                // left as before.
                roots.Remove(ca);
                File.Delete(crl);
            }
        }
    }
}
