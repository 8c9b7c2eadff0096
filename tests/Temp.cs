/*
 * Builds test fixtures on the fly: unique scratch folders, small generated images, a free loopback
 * port, external commands run to completion, a self-signed certificate from openssl and PDFs
 * written with iTextSharp. The certificate is made once per test process through TestPfx and
 * reused, while everything else is new on each call.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;

static class Temp
{
    public static string Dir()
    {
        // Each call returns a new folder under a shared soldanix-tests folder in the system temp
        // path, and nothing removes it afterwards.
        string d = Path.Combine(Path.GetTempPath(), "soldanix-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(d);
        return d;
    }

    // A 40x20 picture with two colours.
    public static string Png(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        using (var bmp = new Bitmap(40, 20))
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Red);
            // The left 20x20 square is blue, and the right half stays red.
            g.FillRectangle(Brushes.Blue, 0, 0, 20, 20);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose an unused port. The listener is stopped so the
        // caller can bind it, though nothing holds the port in between.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

static class Make
{
    public static string Run(string file, string args, string dir = null)
    {
        // A null dir becomes an empty working directory, which means the current one.
        var psi = new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir ?? "" };
        using (var p = System.Diagnostics.Process.Start(psi))
        {
            // Stdout is read fully before stderr, and both are joined into the message shown when
            // the exit code is not zero.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Xunit.Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
            return output;
        }
    }

    /// <summary>
    /// Lazy, so the openssl steps run once per test process and all tests share the same file.
    /// </summary>
    public static readonly System.Lazy<string> TestPfx = new System.Lazy<string>(() => Pfx());

    // A self-signed certificate with its key, in a .pfx with password "secreto", and as PEM files.
    public static string Pfx(string subject = "/CN=Firmante Prueba/O=Acme/C=CL")
    {
        string dir = Temp.Dir();
        // -nodes leaves the PEM key unencrypted, and the certificate is valid for 30 days.
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"" + subject + "\"", dir);
        // Bundles key and certificate, each under PBE-SHA1-3DES with a SHA-1 MAC, protected by the
        // password secreto.
        Run("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in c.pem -inkey k.pem -out c.pfx -passout pass:secreto", dir);
        return Path.Combine(dir, "c.pfx");
    }

    public static byte[] Jpeg(int width, int height)
    {
        using (var bmp = new Bitmap(width, height))
        using (var g = Graphics.FromImage(bmp))
        using (var ms = new MemoryStream())
        {
            g.Clear(Color.Orange);
            // Draws a navy ellipse filling the left half on an orange ground.
            g.FillEllipse(Brushes.Navy, 0, 0, width / 2, height);
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms.ToArray();
        }
    }

    // A PDF of pages with a line of text each, and the JPEG image on every page when one is given.
    public static string Pdf(string path, int pages, byte[] jpeg = null, string ownerPassword = null)
    {
        using (var fs = new FileStream(path, FileMode.Create))
        {
            var doc = new iTextSharp.text.Document();
            var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, fs);
            // The owner password turns on encryption, with user password usuario and only printing
            // allowed.
            if (ownerPassword != null)
                writer.SetEncryption(true, "usuario", ownerPassword, iTextSharp.text.pdf.PdfWriter.AllowPrinting);
            doc.Open();
            for (int i = 1; i <= pages; i++)
            {
                // NewPage comes before every page after the first, so the document ends with
                // exactly pages pages.
                if (i > 1) doc.NewPage();
                doc.Add(new iTextSharp.text.Paragraph("Pagina " + i));
                if (jpeg != null) doc.Add(iTextSharp.text.Image.GetInstance(jpeg));
            }
            // Closing the document writes the PDF out before the stream is disposed.
            doc.Close();
        }
        return path;
    }
}
