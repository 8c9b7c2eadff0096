/*
 * Utility classes for a web and desktop app. Mod11 computes modulus-11 check digits, each method
 * with its own weighting and remapping. OpenWindowJS builds JavaScript text for opening browser
 * windows. RegistryManager reads and writes string values under the current user's registry hive.
 * SessionEncryption turns text into Base64 AES ciphertext and back, sharing one process-wide key.
 * ClsImgConvert converts images between files, byte arrays, Base64 strings, PDF and downloaded
 * URLs through GDI+.
 */
using System;
using System.Linq;
using System.Web;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Configuration;

namespace DALREVIO
{
    /// <summary>
    /// Each method here weights the digits differently and handles remainders differently, so their
    /// results for the same input can differ.
    /// </summary>
    public class Mod11
    {

        /// <summary>
        /// Weights run 2..7 from the rightmost digit and then repeat. A raw result of 11 becomes 0
        /// and 10 becomes 1, so one digit is always appended. For example, "123" gives
        /// 3*2+2*3+1*4=16, then 16%11=5 and 11-5=6, returning "1236". An empty string gives 11,
        /// which becomes "0".
        /// </summary>
        public static string AddCheckDigit(string number)
        {
            int aux = 0;
            string retorno;
            int digitos = (number.Length - 1);
            int factor = 2;
            while (digitos >= 0)
            {
                aux += (int)Char.GetNumericValue(number[digitos]) * factor;
                factor = factor + 1;
                if (factor == 8)
                {
                    factor = 2;
                }
                digitos--;
            }

            retorno = (11 - (aux % 11)).ToString();
            if (retorno == "11")
            {
                retorno = "0";
            }
            else if (retorno == "10")
            {
                retorno = "1";
            }
            number += retorno;
            return number;
        }

        /// <summary>
        /// Weights run from the input length down to 1, left to right. For example, "12" gives
        /// 1*2+2*1=4, returning "124". An empty input returns "0".
        /// </summary>
        public static string CalculateCheckDigit(string CheckValue)
        {
            int i;
            int vResult = 0;
            for (i = 0; i <= (CheckValue.Length - 1); i++)
            {
                vResult = vResult + (int)Char.GetNumericValue(CheckValue[i]) * (CheckValue.Length - i);
            }
            vResult = vResult % 11;
            // Un resto 10 no cabe en un digito: vale 0, como en GetCheckDigit.
            return CheckValue + (vResult == 10 ? 0 : vResult).ToString();
        }


        /// <summary>
        /// Returns only the check digit, without the input. Weights cycle 2..9 from the rightmost
        /// digit. Remainders 0 and 1 map to "0", and any other remainder r gives 11-r, so the
        /// result is always one digit. For example, "123" gives 16%11=5, returning "6". An empty
        /// input returns "0".
        /// </summary>
        public static string GetCheckDigit(string number)
        {
            int aux = 0;
            int digitos = number.Length - 1;
            int factor = 2;
            while (digitos >= 0)
            {
                aux += (int)Char.GetNumericValue(number[digitos]) * factor;
                factor = factor + 1;
                if (factor > 9)
                {
                    factor = 2;
                }
                digitos--;
            }
            int valor = aux % 11;
            if (valor == 0 || valor == 1)
                return "0";
            else
                return (11 - valor).ToString();
        }

        /// <summary>
        /// Appends characters from last to first, so an empty input returns "".
        /// </summary>
        public static string invertirCadena(string cadena)
        {
            string cadenai = "";
            for (int i = cadena.Length - 1; i >= 0; i--)
            {
                cadenai += cadena.ToCharArray()[i].ToString();
            }
            return cadenai;

        }
        /// <summary>
        /// Unlike the other methods, weights start at 2 on the leftmost character and reset after
        /// 7. The returned value is 11 minus the remainder, so it ranges from 1 to 11, with no
        /// remapping of 10 or 11.
        /// </summary>
        public static int obtenerSumaPorDigitos(string cadena)
        { //Es para el caso de Mod11 estandar

            int valor = 2; //Order inicial del algoritmo

            int longitud = cadena.Length; //Cantidad de elementos del código
            int suma = 0; //Esqueleto de la suma
            // Kept one ahead of i, so each call passes i and i+1 as the bounds.
            int snum = 1;

            for (int i = 0; i < longitud; i++)
            {
                if (valor == 8)
                {//Reseteo del orden
                    valor = 2;
                }
                //Capturar cada elemento del codigo para ser multiplicado
                int capturaNumero = DALREVIO.ClsValida.iVal(DALREVIO.ClsUtils.javaSubString(cadena, i, snum), 0);
                snum++;
                capturaNumero = capturaNumero * valor;

                valor++;
                suma += capturaNumero;
            }
            suma = 11 - suma % 11;
            return suma;
        }
    }


    public static class OpenWindowJS
    {

        /// <summary>
        /// Produces a javascript: URL that calls window.open. Every flag becomes 1 or 0, each
        /// followed by a comma, so the feature string ends with a comma. URL and Name are placed as
        /// given inside single quotes.
        /// </summary>
        public static string GetScript(string URL, string Name, bool FullScreen, bool MenuBar,
        bool Resizable, bool Toolbar, bool Location, bool StatusBar, bool Copyhistory,
        bool ScrollBar)
        {
            string Script = "javascript:void window.open ('";

            Script += URL + "', '" + Name + "', '";

            Script += "fullScreen=" + (FullScreen ? "1" : "0") + ",";

            Script += "resizable=" + (Resizable ? "1" : "0") + ",";

            Script += "menuBar=" + (MenuBar ? "1" : "0") + ",";

            Script += "toolbar=" + (Toolbar ? "1" : "0") + ",";

            Script += "location=" + (Location ? "1" : "0") + ",";

            Script += "statusBar=" + (StatusBar ? "1" : "0") + ",";

            Script += "copyhistory=" + (Copyhistory ? "1" : "0") + ",";

            Script += "scrollBar=" + (ScrollBar ? "1" : "0") + ",";

            Script += "')";

            return Script;
        }


        /// <summary>
        /// Return the javascript code to open a new window, based upon the given properties
        /// </summary>
        /// <param name="URL">The URL to open in the new window.</param>
        /// <param name="Name">The name of the new window.</param>
        /// <param name="Width">The width of the new window in pixels.</param>
        /// <param name="Height">The height of the new window in pixels.</param>
        /// <param name="Top">The location of the top corner of the new window expressed in pixels.</param>
        /// <param name="MenuBar">True to show the menu bar for the new browser window.</param>
        /// <param name="Toolbar">True to show the toolbar for the new window.</param>
        /// <param name="Location">True to show the location (address bar) of the new window.</param>
        /// <param name="StatusBar">True to show the status bar of the new window.</param>
        /// <param name="Copyhistory">True to copy the browsing history of the current window to the new window.</param>
        /// <param name="ScrollBar">True to show the scroll bars on the new window.</param>
        public static string GetScript(
            string URL,
            string Name,
            string Width,
            string Height,
            string Top,
            bool MenuBar,
            bool Toolbar,
            bool Location,
            bool StatusBar,
            bool Copyhistory,
            bool ScrollBar)
        {
            // Produces a statement rather than a URL, so the returned window can be tested
            // afterwards. Resizing is always enabled. Width, Height and Top are inserted as given,
            // with no unit added.
            string Script = "var popUp = window.open ('";

            Script += URL + "', '" + Name + "', '";

            Script += "resizable=1,";

            Script += "width=" + Width + ",";

            Script += "height=" + Height + ",";

            Script += "top=" + Top + ",";

            Script += "menuBar=" + (MenuBar ? "1" : "0") + ",";

            Script += "toolbar=" + (Toolbar ? "1" : "0") + ",";

            Script += "location=" + (Location ? "1" : "0") + ",";

            Script += "statusBar=" + (StatusBar ? "1" : "0") + ",";

            Script += "copyhistory=" + (Copyhistory ? "1" : "0") + ",";

            Script += "scrollBar=" + (ScrollBar ? "1" : "0") + ",";

            Script += "');";

            // window.open yields null or undefined when a popup blocker stops it, so the user is
            // warned instead of focusing a window that does not exist.
            Script += "if (popUp == null || typeof(popUp) == 'undefined'){ alert('Por favor deshabilita el bloqueador de ventanas emergentes y vuelve a intentar.');} else {popUp.focus();}";
            return Script;
        }

        public static string GetfullSizedScript(string page)
        {
            // Opens a blank tab first and only then sets its location to page. page is spliced as
            // given between single quotes.
            return @" jquery.click(function(e){
                e.preventDefault();
                var newTab = window.open('', '_blank', 'channelmode=1,scrollbars=1,status=0,titlebar=0,toolbar=0,resizable=1');
                newTab.location = '" + page + @"';
                newTab.focus();
            }";
        }

    }

    public class RegistryManager
    {
        // Método para escribir un valor en el registro de Windows
        public static void WriteValue(string keyPath, string valueName, string value)
        {
            // Opens the key with write access. When it is missing, CreateSubKey creates it along
            // with any missing parent keys. The value is stored as a string.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(keyPath);
            }
            key.SetValue(valueName, value);
            key.Close();
        }

        // Método para leer un valor del registro de Windows
        public static string ReadValue(string keyPath, string valueName)
        {
            // Opened read-only. A missing value makes GetValue return null. A value that is not a
            // string, such as a DWORD, makes the cast throw InvalidCastException.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath);
            if (key == null)
            {
                return null; // O puedes lanzar una excepción, dependiendo de tu manejo de errores
            }
            string value = (string)key.GetValue(valueName);
            key.Close();
            return value;
        }
    }

    public class SessionEncryption
    {
        // Clave para cifrar y descifrar: el app setting SessionEncryptionKey (16, 24 o 32 caracteres);
        // sin él, una clave aleatoria que vale mientras dure el proceso.
        private static readonly byte[] Key = ConfigurationManager.AppSettings["SessionEncryptionKey"] != null
            ? Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["SessionEncryptionKey"]) : Aes.Create().Key;

        /// <summary>
        /// Output is Base64 of the IV followed by the ciphertext. Aes.Create defaults to CBC with
        /// PKCS7 padding, so plaintext "abc" gives 16 IV bytes plus one 16-byte block, which is 32
        /// bytes or 44 Base64 characters.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // Setting Key throws CryptographicException unless the configured setting encodes
                // to 16, 24 or 32 bytes.
                aesAlg.Key = Key; // el IV es aleatorio en cada cifrado y va delante del texto cifrado

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The IV is written before any ciphertext, because Decrypt reads it back from
                    // the first bytes.
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    // Disposing the writer flushes the CryptoStream, which writes the final padded
                    // block. That is why ToArray runs after this block; MemoryStream.ToArray still
                    // works once the stream is closed.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt and must use the same Key. Text from another process that used a random
        /// key, or altered data, usually fails with CryptographicException during unpadding.
        /// Invalid Base64 throws FormatException.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                aesAlg.Key = Key;
                // Take reads the first 16 bytes, the IV length for AES.
                aesAlg.IV = cipher.Take(aesAlg.IV.Length).ToArray();

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // The ciphertext window starts after the IV. Input shorter than 16 bytes makes the
                // count negative, and the constructor throws ArgumentOutOfRangeException.
                using (MemoryStream msDecrypt = new MemoryStream(cipher, aesAlg.IV.Length, cipher.Length - aesAlg.IV.Length))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }

    public class ClsImgConvert
    {
        /// <summary>
        /// Each To* method decodes the source through GDI+ and re-encodes it. Disposing the Bitmap
        /// releases the lock GDI+ keeps on the source file.
        /// </summary>
        public static void ToPng(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Png);
            }
        }

        public static void ToJpg(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Jpeg);
            }
        }

        public static void ToBmp(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Bmp);
            }
        }
        /// <summary>
        /// The image is decoded with GDI+ and handed to iTextSharp as JPEG, so other formats are
        /// re-encoded as JPEG inside the PDF.
        /// </summary>
        public static void ToPDF(string rutaImagen,string archivoPDF)
        {
            iTextSharp.text.Document doc = new iTextSharp.text.Document();
            FileStream pdf = new FileStream(archivoPDF, FileMode.Create);
            iTextSharp.text.pdf.PdfWriter.GetInstance(doc, pdf);
            doc.Open();
            using (FileStream image = new FileStream(rutaImagen, FileMode.Open))
            {
                iTextSharp.text.Image imagen = iTextSharp.text.Image.GetInstance(System.Drawing.Image.FromStream(image), System.Drawing.Imaging.ImageFormat.Jpeg);
                doc.Add(imagen);
            }
                // The document must be closed before the file stream, because closing it writes
                // the rest of the PDF to that stream.
                doc.Close();
                pdf.Close(); // the LGPL writer, unlike iTextSharp 5's, leaves its stream open
        }

        public static void ToGif(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Gif);
            }
        }

        public static void ToTiff(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Tiff);
            }
        }

        public static void ToWmf(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Wmf);
            }
        }

        public static void ToEmf(string source, string destination)
        {
            using (Bitmap bmp = new Bitmap(source))
            {
                bmp.Save(destination, ImageFormat.Emf);
            }
        }
       

        public static bool IsValidImage(string filePath)
        {
            // The && stops before opening a stream when the file is missing, so a missing path
            // returns false.
            return File.Exists(filePath) && IsValidImage(new FileStream(filePath, FileMode.Open, FileAccess.Read));
        }

        /// <summary>
        /// Takes ownership of the stream and always disposes it. Only ArgumentException, which
        /// FromStream throws for data it cannot decode, maps to false; I/O errors still propagate.
        /// </summary>
        private static bool IsValidImage(Stream imageStream)
        {
            try
            {
                using (imageStream)
                using (System.Drawing.Image.FromStream(imageStream))
                    return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }


        public static Bitmap ByteToImage(byte[] blob)
        {
            MemoryStream mStream = new MemoryStream();
            mStream.Write(blob, 0, blob.Length);
            // The stream stays open for the bitmap's lifetime, as GDI+ requires.
            Bitmap imagen = new Bitmap(mStream, false);
            return imagen;
        }

        /// <summary>
        /// File.Create overwrites an existing file. BinaryWriter.Write(byte[]) writes the raw bytes
        /// with no length prefix.
        /// </summary>
        public static void ByteArrayToFileWithBinaryWriter(byte[] data, string filePath)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(filePath)))
            {
                writer.Write(data);
                writer.Close();
                writer.Dispose();
            }
        }

        /// <summary>
        /// destination is concatenated directly with the file name, so it needs a trailing
        /// separator. The extension comes from ImageFormat.ToString, so with ImageFormat.Png,
        /// "foto.jpg" becomes destination + "foto.Png". Files with the same base name in different
        /// folders map to the same output, and the later one overwrites the earlier. Only
        /// FileNotFoundException is skipped, so a non-image file ends the loop with
        /// ArgumentException.
        /// </summary>
        public static void ToDirectoryToImagenFormat(string source, string destination, ImageFormat imgfmt)
        {
            foreach (string file in FileHelper.GetFilesRecursive(source))
            {
                try
                {
                    using (Bitmap bmp = new Bitmap(file))
                    {
                        string fle = Path.GetFileNameWithoutExtension(file) + "." + imgfmt.ToString();
                        bmp.Save(destination + fle, imgfmt);
                        bmp.Dispose();
                    }
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Encodes the image in the given format in memory, then Base64-encodes those bytes.
        /// </summary>
        public static string ImageToBase64(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                byte[] imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);
                return base64String;
            }
        }

        public static System.Drawing.Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            // The stream stays open for the image's lifetime, as GDI+ requires.
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);

            // The true argument tells GDI+ to apply color-management data embedded in the image.
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            return image;
        }

        /// <summary>
        /// The source is always re-encoded as PNG, whatever its original format. The inner using
        /// releases the file lock that FromFile holds before the bytes are read out.
        /// </summary>
        public static string imagePathTobase64(string path)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[] 
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(path, true))
                    (image as Bitmap).Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] imageBytes = ms.ToArray();
                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);
                return base64String;
            }
        }

        /// <summary>
        /// Same conversion as imagePathTobase64, but it returns the PNG bytes rather than Base64.
        /// </summary>
        public static byte[] imagePathToByteArray(string path)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                using (System.Drawing.Image image = System.Drawing.Image.FromFile(path, true))
                    (image as Bitmap).Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] blobImg = ms.ToArray();
                ms.Close();
                ms.Dispose();
                return blobImg;
            }
        }
        /// <summary>
        /// WebClient downloads the URL as a stream, which GDI+ decodes and saves in the chosen
        /// format. A download failure throws WebException; data that cannot be decoded throws
        /// ArgumentException from the Bitmap constructor.
        /// </summary>
        public static void SaveImage(string imageUrl, string filename, ImageFormat format)
        {
            using (WebClient client = new WebClient())
            using (Stream stream = client.OpenRead(imageUrl))
            using (Bitmap bitmap = new Bitmap(stream))
            {

                if (bitmap != null)
                {
                    bitmap.Save(filename, format);
                }

                stream.Flush();
                stream.Close();
                client.Dispose();
            }
        }
    }
}
