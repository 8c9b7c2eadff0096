// Stand-in for the RFC 3161 time-stamp authority that PdfDigitalSignature.SignPDF names, which no
// machine here reaches. It listens on 127.0.0.1 only, takes each request as an HTTP proxy receives it
// ("POST http://<host>/<path>"), and answers it with a real time-stamp token, signed by a certificate
// that it makes when it starts. Point the client's proxy setting at it (http_proxy, or
// WebRequest.DefaultWebProxy). Start: mono TimeStampServer.exe <port>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TimeStampServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            TimeStampResponseGenerator responder = CreateResponder();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Time-stamp server on 127.0.0.1:" + port);
            // Serial numbers restart at 1 each time the server starts, and each connection carries
            // one request before it is closed.
            for (long serial = 1; ; serial++)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    try
                    {
                        Answer(stream, responder, serial);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e.Message);
                    }
                }
            }
        }

        // A self-signed RSA certificate for time stamping, and the generator of tokens signed with it.
        static TimeStampResponseGenerator CreateResponder()
        {
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();

            X509Name name = new X509Name("CN=Stand-in Time-Stamp Authority");
            X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(BigInteger.One);
            certificate.SetIssuerDN(name);
            certificate.SetSubjectDN(name);
            certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificate.SetPublicKey(pair.Public);
            certificate.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            X509Certificate cert = certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

            // Every token names this same fixed policy, whatever policy the request asks for.
            TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(pair.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            return new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        }

        static void Answer(NetworkStream stream, TimeStampResponseGenerator responder, long serial)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("request ended in its header");
                head.Append((char)b);
            }
            Console.WriteLine(head.ToString().Split('\r')[0]);
            if (Regex.IsMatch(head.ToString(), @"^Expect:\s*100-continue", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));

            // The body length comes only from Content-Length, so a chunked request or one without
            // that header makes int.Parse throw, which gets only a console message and no HTTP
            // error reply.
            byte[] body = new byte[int.Parse(Regex.Match(head.ToString(), @"^Content-Length:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value)];
            for (int read = 0; read < body.Length; )
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    throw new EndOfStreamException("request ended in its body");
                read += n;
            }

            byte[] reply = responder.Generate(new TimeStampRequest(body), BigInteger.ValueOf(serial), DateTime.UtcNow).GetEncoded();
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/timestamp-reply\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n"));
            Write(stream, reply);
        }

        static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
