/*
 * Signs a PDF with a timestamp request and checks the token embedded in the result. The
 * process-wide web proxy is pointed at a free loopback port twice. First nothing listens there, so
 * the request must fail, and then TimeStampServer.exe answers on it. The token is pulled from the
 * signer's unsigned attributes and checked against the signature it covers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using PdfUtils;
using Xunit;

public class TimeStampTests
{
    [Fact]
    public void SignPdfWithTsaCarriesATokenOverItsSignature()
    {
        string dir = Temp.Dir(), src = Make.Pdf(Path.Combine(dir, "s.pdf"), 1);
        var s = new PdfDigitalSignature();
        s.loadFromFile(Make.TestPfx.Value, "secreto");
        int port = Temp.FreePort();
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // Every request now goes to this port, which nothing listens on yet.
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        try
        {
            Assert.ThrowsAny<WebException>(() => s.SignPDF(src, Path.Combine(dir, "down.pdf"), cbSignWithTSA: true));
            var psi = new ProcessStartInfo("mono", "TimeStampServer.exe " + port) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            using (var server = Process.Start(psi))
            {
                try
                {
                    // Blocks until the server prints its first line, so signing starts only after
                    // it is ready.
                    server.StandardOutput.ReadLine();
                    s.SignPDF(src, Path.Combine(dir, "ts.pdf"), cbSignWithTSA: true);
                }
                finally { server.Kill(); }
                // The next line the server printed is the request it received, showing the signer
                // posted to its fixed timestamp service through the proxy.
                Assert.StartsWith("POST http://ts.cartaodecidadao.pt/tsa/server ", server.StandardOutput.ReadLine());
            }
        }
        finally { WebRequest.DefaultWebProxy = proxy; }

        PdfUtilsTests.AssertSignaturesValid(Path.Combine(dir, "ts.pdf"), out SignedCms cms);
        var signer = new CmsSignedData(cms.Encode()).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        // The token sits in the signature timestamp unsigned attribute.
        var token = new TimeStampToken(new CmsSignedData(signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken].AttrValues[0].GetEncoded()));
        token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).Single());
        // The token's message imprint must be the hash of the signature value, computed with the
        // token's own algorithm.
        Assert.Equal(DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
    }
}
