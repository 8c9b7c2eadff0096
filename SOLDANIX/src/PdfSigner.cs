/*
 * Holds the settings of a signing run and persists them as AES-encrypted XML in a single file.
 * save and load work only as a pair with the same path and the same key text, because the key is
 * rebuilt from that text on every call and the IV travels inside the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace PdfSignerApi
{
    /// <summary>
    /// The settings of a signing run.
    /// </summary>
    public class PdfSigner
    {
        public string CertificateFile;
        public string CertificatePassword;
        public string SourceFolder;
        public string ReasonToSign;
        public string Location;
        public string DestinationFolder;
        public string ProcessFolder;
        public bool GreyScale;
        public int ImageMaxWidth;
        public int stampLeft;
        public int stampTop;
        public int stampRight;
        public int stampBottom;
        public bool CompressImages;
        public int SignModel;
    }

    /// <summary>
    /// Keeps a PdfSigner in the file at path, encrypted with AES under the SHA-256 of aesKey; the
    /// file holds a random IV followed by the encrypted XML of the settings.
    /// </summary>
    public class PdfSignerProc
    {
        public string path;
        public string aesKey;

        private Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(aesKey));
            return aes;
        }

        public bool save(PdfSigner signer)
        {
            try
            {
                using (Aes aes = CreateAes())
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    // The IV is written in clear ahead of the ciphertext so load can read it back;
                    // Aes.Create supplies a fresh random IV for each save.
                    file.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block before the file is
                    // closed; any failure, a bad path included, is reported only as false.
                    using (CryptoStream crypto = new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        new XmlSerializer(typeof(PdfSigner)).Serialize(crypto, signer);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public PdfSigner load()
        {
            using (Aes aes = CreateAes())
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] iv = new byte[aes.IV.Length];
                // Reads as many bytes as the IV length, 16 for AES, and decrypts the remainder of
                // the file with them; unlike save, errors here reach the caller.
                file.Read(iv, 0, iv.Length);
                aes.IV = iv;
                using (CryptoStream crypto = new CryptoStream(file, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    return (PdfSigner)new XmlSerializer(typeof(PdfSigner)).Deserialize(crypto);
            }
        }
    }
}
