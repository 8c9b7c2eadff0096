/*
 * xUnit tests for the DALREVIO helpers: SQL dialect text for each database provider, static SQL
 * value formatting, file listing and copying, check digits, pop-up window scripts, registry
 * access, session encryption, image conversion and the logger. Provider and key tests run the code
 * inside a new application domain whose configuration file is written for each case, and one test
 * moves the working directory, so parallel execution is switched off for the whole assembly. The
 * dialect tests instead set the provider field directly and so need no configuration.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DALREVIO;
using iTextSharp.text.pdf;
using Xunit;
using P = DALREVIO.DalreVioper.ProvidersEnum;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DalreVioTests
{
    /// <summary>
    /// Overwrites the provider after construction, so the dialect tests do not depend on any
    /// configuration file.
    /// </summary>
    static DalreVioper For(P provider) { var d = new DalreVioper(); d.m_provider = provider; return d; }

    /// <summary>
    /// Derives from MarshalByRefObject so calls made through the unwrapped proxy run inside the
    /// other domain, where that domain's configuration file is the one read.
    /// </summary>
    public class ProviderProbe : MarshalByRefObject
    {
        public P Provider() { return new DalreVioper().m_provider; }
        public string Encrypt(string text) { return SessionEncryption.Encrypt(text); }
    }

    // The provider that DalreVioper picks in an application domain with this configuration.
    static P ProviderWith(string config) { return With(config, p => p.Provider()); }

    /// <summary>
    /// Wraps the XML in a configuration element, creates a domain based on this one's folder so the
    /// test assemblies still load, runs call against a probe created there, and always unloads the
    /// domain, even when call throws.
    /// </summary>
    static T With<T>(string config, Func<ProviderProbe, T> call)
    {
        string file = Path.Combine(Temp.Dir(), "app.config");
        File.WriteAllText(file, "<configuration>" + config + "</configuration>");
        var domain = AppDomain.CreateDomain("cfg", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
        try { return call((ProviderProbe)domain.CreateInstanceAndUnwrap(typeof(ProviderProbe).Assembly.FullName, typeof(ProviderProbe).FullName)); }
        finally { AppDomain.Unload(domain); }
    }

    static string Connection(string provider)
    {
        // One connection string named ConnectionString whose providerName is the argument; the
        // data source is never used by these tests.
        return "<connectionStrings><add name='ConnectionString' connectionString='Data Source=x' providerName='" + provider + "'/></connectionStrings>";
    }

    [Fact]
    public void ProviderComesFromDataAccessThenProviderDBThenXmlElseUnknown()
    {
        // The test writes ConnectionString.xml relative to the working directory, so it moves to a
        // temporary folder and restores the old directory in finally for later tests.
        string cwd = Environment.CurrentDirectory;
        const string oracleSetting = "<appSettings><add key='ProviderDB' value='5'/></appSettings>";
        try
        {
            Environment.CurrentDirectory = Temp.Dir();
            // With no configuration and no XML file the provider is unknown.
            Assert.Equal(P.DB_UNKNOWN_PROV, ProviderWith(""));
            File.WriteAllText("ConnectionString.xml", "<Config><ProviderDB>9</ProviderDB></Config>");
            // From here on the XML file exists; an Npgsql providerName alone gives DB_MYSQL, and
            // adding a ProviderDB setting of 5 turns that into DB_ORACLE.
            Assert.Equal(P.DB_MYSQL, ProviderWith(Connection("Npgsql")));
            Assert.Equal(P.DB_ORACLE, ProviderWith(Connection("Npgsql") + oracleSetting));
            // SQLite and SqlClient provider names win over the same ProviderDB setting.
            Assert.Equal(P.DB_SQLITE, ProviderWith(Connection("System.Data.SQLite") + oracleSetting));
            Assert.Equal(P.DB_SQL, ProviderWith(Connection("System.Data.SqlClient") + oracleSetting));
            File.WriteAllText("ConnectionString.xml", "<Config/>");
            // With an XML file holding no provider and a non-numeric ProviderDB, the result falls
            // back to DB_SQL rather than unknown.
            Assert.Equal(P.DB_SQL, ProviderWith("<appSettings><add key='ProviderDB' value='x'/></appSettings>"));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void SqlServerDialect()
    {
        // Outputs are compared verbatim, including the trailing spaces that some functions return.
        var d = For(P.DB_SQL);
        var dt = new DateTime(2024, 3, 5, 14, 7, 9, 123);
        // SQL Server date literals use the ODBC {ts ...} escape and keep milliseconds.
        Assert.Equal("{ts'2024-03-05 14:07:09.123'}", d.getSqDateTimeFormat(dt));
        Assert.Equal("datepart(year,{ts'2024-03-05 14:07:09.123'})", d.yearFunction(dt));
        Assert.Equal("datepart(month,x)", d.monthFunction("x"));
        Assert.Equal("datepart(day,x)", d.dayFunction("x"));
        Assert.Equal("datepart(hour,x)", d.hourFunction("x"));
        Assert.Equal("datepart(year,getdate())", d.yearFunction());
        Assert.Equal("datepart(weekday,getdate())", d.WeekDayFunction());
        Assert.Equal("getdate() ", d.SystemDateTimeFunction());
        Assert.Equal("NEWID() ", d.guidFunction());
        Assert.Equal("IDENTITY(1,1)", d.identityFunction());
        Assert.Equal("Datetime", d.dateTimeType());
        Assert.Equal("Image", d.imageType());
        Assert.Equal("MAX", d.varchar_max_lenght());
        Assert.Equal("@", d.ParameterChar());
        // Single quotes are doubled and the N prefix marks Unicode text, so a'b becomes N'a''b'.
        Assert.Equal("N'a''b'", d.getSqlStringUnicodeFormat("a'b"));
        // Bytes become 0x plus uppercase hex, an empty array becomes null, an empty string becomes
        // NULL padded with spaces, and non-hex text throws ArgumentException instead of reaching
        // the SQL text.
        Assert.Equal("0x0AFF", d.getSqBynaryFormat(new byte[] { 10, 255 }));
        Assert.Equal("null", d.getSqBynaryFormat(new byte[0]));
        Assert.Equal(" NULL ", d.getSqBynaryFormat(""));
        Assert.Throws<ArgumentException>(() => d.getSqBynaryFormat("0A; DROP"));
        // The date 1900-01-01 is treated as no date and becomes NULL.
        Assert.Equal(" NULL ", d.getSqDateTimeFormatNullEvenIn1900(new DateTime(1900, 1, 1)));
        Assert.Equal(" NULL ", d.getSqDateTimeFormatNull(null));
        Assert.StartsWith("datediff(ww, dateadd( dd, day(x) * -1, x) + 1,x) + 1", d.weekofMonth("x"));
        Assert.Contains("upper(table_name) = upper('T''1')", d.QueryStrGetPrimaryKey("T'1"));
    }

    [Fact]
    public void OtherDialects()
    {
        // The same instant is used for every dialect; the Oracle and MySQL literals drop the
        // milliseconds.
        var dt = new DateTime(2024, 3, 5, 14, 7, 9, 123);
        var o = For(P.DB_ORACLE);
        Assert.Equal("TO_DATE('2024-03-05 14:07:09', 'YYYY-MM-DD HH24:MI:SS')", o.getSqDateTimeFormat(dt));
        Assert.Equal("TO_CHAR(x,'YYYY') ", o.yearFunction("x"));
        Assert.Equal(":", o.ParameterChar());
        Assert.Equal("", o.identityFunction());
        Assert.Equal("DATE", o.dateTimeType());
        Assert.Equal("BLOB ", o.imageType());
        Assert.Equal("4000", o.varchar_max_lenght());
        Assert.Equal("sys_guid() ", o.guidFunction());
        Assert.Equal(" TO_BLOB (HEXTORAW ('0A')) ", o.getSqBynaryFormat("0A"));
        Assert.Equal("TO_CHAR(x,'HH24') ", o.hourFunction("x"));
        Assert.Equal("'a'", o.getSqlStringUnicodeFormat("a"));
        Assert.Contains("ALL_CONSTRAINTS", o.QueryStrGetPrimaryKey("t"));
        var m = For(P.DB_MYSQL);
        Assert.Equal("NOW() ", m.SystemDateTimeFunction());
        Assert.Equal("UUID() ", m.guidFunction());
        Assert.Equal("'2024-03-05 14:07:09'", m.getSqDateTimeFormat(dt));
        Assert.Contains("constraint_name = 'PRIMARY'", m.QueryStrGetPrimaryKey("t"));
        // The MySQL dialect doubles backslashes, unlike the static formatter tested below.
        Assert.Equal(@"'a\\b'", m.getSqlStringUnicodeFormat(@"a\b"));
        // Runs of spaces in the Informix query are collapsed before matching, so the expected text
        // does not depend on the query's layout.
        Assert.Contains("from sysconstraints c, systables t, sysindexes i, syscolumns col where t.tabname = 't' and t.tabid = c.tabid and i.tabid = c.tabid and i.idxname = c.idxname and col.colno in (i.part1,",
            System.Text.RegularExpressions.Regex.Replace(For(P.DB_INFORMIX).QueryStrGetPrimaryKey("t"), " +", " "));
        var s = For(P.DB_SQLITE);
        Assert.Equal("datetime() ", s.SystemDateTimeFunction());
        Assert.Equal("hex(randomblob(16))", s.guidFunction());
        Assert.Equal("pragma table_info('t')", s.QueryStrGetPrimaryKey("t"));
        // The unknown provider still produces generic SQL rather than throwing, and an empty
        // primary-key query.
        var u = For(P.DB_UNKNOWN_PROV);
        Assert.Equal("now() ", u.SystemDateTimeFunction());
        Assert.Equal("year(x)", u.yearFunction("x"));
        Assert.Equal("WEEKDAY(NOW())", u.WeekDayFunction());
        Assert.Equal("", u.QueryStrGetPrimaryKey("t"));
        Assert.Equal("0x0A", u.getSqBynaryFormat("0A"));
    }

    [Fact]
    public void StaticValueFormatters()
    {
        // Single quotes are doubled but the backslash stays as it is; null becomes the bare
        // keyword NULL.
        Assert.Equal(@"'O''Neil\x'", DalreVioper.getSqlStringFormat(@"O'Neil\x"));
        Assert.Equal("NULL", DalreVioper.getSqlStringFormat(null));
        // Only the quote is doubled; the backslash before it is kept, and the accented letter
        // passes through under the N prefix.
        Assert.Equal(@"N'\''é'", DalreVioper.getSqlUnicodeStringFormat(@"\'é"));
        Assert.Equal("'a'", DalreVioper.getSqlStringTrimFormat("  a "));
        Assert.Equal("NULL", DalreVioper.getSqlStringNullableBlankFormat(""));
        Assert.Equal("'a'", DalreVioper.getSqlStringNullableBlankFormat("a"));
        Assert.Equal("ab", DalreVioper.removeSqlStringQuote("a'b"));
        Assert.Equal("''", DalreVioper.getSqlFullLikeFormat(null));
        Assert.Equal("F Like '%a''b%'", DalreVioper.getSqlFullLikeField("F", "a'b"));
        // The search text is split on blanks, empty pieces are dropped and the words are joined
        // with %, so " a  b " matches a followed anywhere later by b.
        Assert.Equal("F Like '%a%b%'", DalreVioper.getSqlFullExtendedLikeFormatField("F", " a  b "));
        // A decimal comma is normalised to a point; text that does not parse gives 0, and null
        // gives NULL.
        Assert.Equal("3.5", DalreVioper.getSqlNumericFormat("3,5"));
        Assert.Equal("-2.25", DalreVioper.getSqlNumericFormat("-2.25"));
        Assert.Equal("0", DalreVioper.getSqlNumericFormat("abc"));
        Assert.Equal("NULL", DalreVioper.getSqlNumericFormat(null));
        Assert.Equal("42", DalreVioper.getSqlIntegerFormat(42));
    }

    [Fact]
    public void FileHelperListsNewestAndCopies()
    {
        string root = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // Every last-write time is set some hours back from a single now, so the order is fixed:
        // skip_c at 0, b at 1, sub/d at 2, a at 3 and old at 100, beyond the 10-hour cutoff.
        var now = DateTime.Now;
        foreach (var (name, age) in new[] { ("a.txt", 3), ("b.txt", 1), ("skip_c.txt", 0), ("old.txt", 100), ("sub/d.txt", 2) })
        {
            File.WriteAllText(Path.Combine(root, name), name);
            File.SetLastWriteTime(Path.Combine(root, name), now.AddHours(-age));
        }
        // Newest first within the cutoff; the file whose name starts with skip is excluded,
        // old.txt is too old, and sub/d.txt is absent because this listing stays in the top
        // folder.
        Assert.Equal(new[] { "b.txt", "a.txt" }, FileHelper.GetNewestTopFile(root, now.AddHours(-10), 5, "skip", "*.txt"));
        // A null filter keeps every name, and a count of 1 returns only the newest.
        Assert.Equal(new[] { "skip_c.txt" }, FileHelper.GetNewestTopFile(root, now.AddHours(-10), 1, null, "*.txt"));
        Assert.Equal("d.txt", FileHelper.GetNewestFile(new DirectoryInfo(Path.Combine(root, "sub")), now.AddHours(-10)).Name);
        Assert.Equal("skip_c.txt", FileHelper.GetNewestFile(new DirectoryInfo(root), now.AddHours(-10)).Name);
        // A cutoff in the future leaves no match and gives null.
        Assert.Null(FileHelper.GetNewestFile(new DirectoryInfo(root), now.AddHours(1)));
        // The recursive listing counts all five files, the one in sub included; a missing folder
        // gives an empty list rather than throwing.
        Assert.Equal(5, FileHelper.GetFilesRecursive(root).Count);
        Assert.Empty(FileHelper.GetFilesRecursive(Path.Combine(root, "missing")));
        string copy = Path.Combine(Temp.Dir(), "copy");
        FileHelper.CopyDirectory(root, copy);
        // Each file's content is its relative name, so reading it back proves the copy kept the
        // subfolder layout and put the right file there.
        Assert.Equal("sub/d.txt", File.ReadAllText(Path.Combine(copy, "sub", "d.txt")));
    }

    [Fact]
    public void Mod11CheckDigits()
    {
        // AddCheckDigit appends one digit: 6 after 123, 0 after 0, 1 after 6 and 4 after 1111111.
        Assert.Equal("1236", Mod11.AddCheckDigit("123"));
        Assert.Equal("00", Mod11.AddCheckDigit("0"));
        Assert.Equal("61", Mod11.AddCheckDigit("6"));
        Assert.Equal("11111114", Mod11.AddCheckDigit("1111111"));
        // CalculateCheckDigit and GetCheckDigit give different digits for the same input: 123
        // gains 0 from the first, while the second returns 6, the digit AddCheckDigit appends.
        Assert.Equal("1230", Mod11.CalculateCheckDigit("123"));
        Assert.Equal("6", Mod11.GetCheckDigit("123"));
        Assert.Equal("0", Mod11.GetCheckDigit("6"));
        Assert.Equal("9", Mod11.GetCheckDigit("111111111"));
        Assert.Equal("cba", Mod11.invertirCadena("abc"));
        Assert.Equal(2, Mod11.obtenerSumaPorDigitos("123"));
        // A letter in the input changes the sum instead of failing: 1a3 gives 8 where 123 gives 2.
        Assert.Equal(8, Mod11.obtenerSumaPorDigitos("1a3"));
    }

    [Fact]
    public void OpenWindowScripts()
    {
        // The whole script is compared verbatim, including the trailing comma left after the last
        // option.
        Assert.Equal("javascript:void window.open ('u', 'n', 'fullScreen=1,resizable=0,menuBar=1,toolbar=0,location=1,statusBar=0,copyhistory=1,scrollBar=0,')",
            OpenWindowJS.GetScript("u", "n", true, true, false, false, true, false, true, false));
        // The sized overload adds width, height and top, and the script ends by focusing the
        // window it opened.
        string s = OpenWindowJS.GetScript("u", "n", "10", "20", "5", false, true, false, true, false, true);
        Assert.StartsWith("var popUp = window.open ('u', 'n', 'resizable=1,width=10,height=20,top=5,menuBar=0,toolbar=1,location=0,statusBar=1,copyhistory=0,scrollBar=1,');", s);
        Assert.EndsWith("popUp.focus();}", s);
        Assert.Contains("newTab.location = 'p.html';", OpenWindowJS.GetfullSizedScript("p.html"));
    }

    [Fact]
    public void RegistryWritesAndReads()
    {
        // Writes a real value under the given key path and reads it back; a key that does not
        // exist reads as null.
        RegistryManager.WriteValue(@"Software\DalreVioTest", "Name", "valor");
        Assert.Equal("valor", RegistryManager.ReadValue(@"Software\DalreVioTest", "Name"));
        Assert.Null(RegistryManager.ReadValue(@"Software\DalreVioTest\Missing", "Name"));
    }

    [Fact]
    public void SessionEncryptionRoundTripsOnlyItsOwnText()
    {
        string c = SessionEncryption.Encrypt("sesión 42");
        Assert.NotEqual("sesión 42", c);
        Assert.Equal("sesión 42", SessionEncryption.Decrypt(c));
        // A 16-byte buffer holds only an IV-sized block with nothing after it, so decryption must
        // fail; text that is not Base64 fails earlier with FormatException.
        Assert.ThrowsAny<Exception>(() => SessionEncryption.Decrypt(Convert.ToBase64String(new byte[16])));
        Assert.Throws<FormatException>(() => SessionEncryption.Decrypt("no base64!"));
        // Encrypting the same text twice yields different output, as each result carries its own
        // IV.
        Assert.NotEqual(c, SessionEncryption.Encrypt("sesión 42"));
        // The key comes from the SessionEncryptionKey setting, the IV from the first block.
        byte[] b = Convert.FromBase64String(With("<appSettings><add key='SessionEncryptionKey' value='0123456789abcdef'/></appSettings>", p => p.Encrypt("sesión 42")));
        // Decrypting independently with the standard Aes defaults, CBC with PKCS7 padding, from
        // byte 16 onward confirms the layout the code must produce.
        using (var aes = System.Security.Cryptography.Aes.Create())
        {
            // The 16 ASCII characters of the setting give a 16-byte, AES-128 key.
            aes.Key = System.Text.Encoding.UTF8.GetBytes("0123456789abcdef");
            aes.IV = b.Take(16).ToArray();
            Assert.Equal("sesión 42", System.Text.Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(b, 16, b.Length - 16)));
        }
    }

    [Fact]
    public void ImageConversions()
    {
        // The source PNG is expected to be 40 pixels wide, so each converted file is checked both
        // for its format and for an unchanged width.
        string dir = Temp.Dir(), png = Temp.Png(dir, "src.png");
        foreach (var (convert, fmt) in new (Action<string, string>, ImageFormat)[] {
            (ClsImgConvert.ToJpg, ImageFormat.Jpeg), (ClsImgConvert.ToBmp, ImageFormat.Bmp), (ClsImgConvert.ToGif, ImageFormat.Gif),
            (ClsImgConvert.ToTiff, ImageFormat.Tiff), (ClsImgConvert.ToPng, ImageFormat.Png) })
        {
            // The extension is the format's name, such as out.Jpeg, so each iteration writes a
            // separate file.
            string dest = Path.Combine(dir, "out." + fmt);
            convert(png, dest);
            using (var img = Image.FromFile(dest)) { Assert.Equal(fmt, img.RawFormat); Assert.Equal(40, img.Width); }
        }
        string pdf = Path.Combine(dir, "img.pdf");
        ClsImgConvert.ToPDF(png, pdf);
        using (new FileStream(pdf, FileMode.Open)) { } // ToPDF let go of its file
        var reader = new PdfReader(pdf);
        Assert.Equal(1, reader.NumberOfPages);
        // Finding an image XObject among all the PDF's streams shows that the picture was
        // embedded, not just an empty page added.
        Assert.Contains(Enumerable.Range(0, reader.XrefSize).Select(reader.GetPdfObject).OfType<PrStream>(), s => PdfName.Image.Equals(s.Get(PdfName.Subtype)));
        Assert.True(ClsImgConvert.IsValidImage(png));
        File.WriteAllText(Path.Combine(dir, "t.txt"), "text");
        // A text file and a missing path both count as invalid rather than throwing.
        Assert.False(ClsImgConvert.IsValidImage(Path.Combine(dir, "t.txt")));
        Assert.False(ClsImgConvert.IsValidImage(Path.Combine(dir, "missing.png")));
        // The output names are made by appending to outDir, hence the trailing slash; the
        // converted file keeps the base name and takes the format's name as extension.
        string imgDir = Temp.Dir(), outDir = Temp.Dir() + "/";
        Temp.Png(imgDir, "src.png");
        ClsImgConvert.ToDirectoryToImagenFormat(imgDir, outDir, ImageFormat.Bmp);
        using (var img = Image.FromFile(outDir + "src.Bmp")) Assert.Equal(ImageFormat.Bmp, img.RawFormat);
    }

    [Fact]
    public void ImageBytesBase64AndFiles()
    {
        string dir = Temp.Dir(), png = Temp.Png(dir, "a.png");
        byte[] bytes = ClsImgConvert.imagePathToByteArray(png);
        // The source image is 20 pixels high, so the decoded bitmap must be too.
        using (var bmp = ClsImgConvert.ByteToImage(bytes)) Assert.Equal(20, bmp.Height);
        string b64 = ClsImgConvert.imagePathTobase64(png);
        Assert.Equal(Convert.ToBase64String(bytes), b64);
        // Converting to Base64 as BMP and decoding again checks that the chosen format is honoured
        // in the encoded bytes.
        using (var img = ClsImgConvert.Base64ToImage(b64))
        using (var back = ClsImgConvert.Base64ToImage(ClsImgConvert.ImageToBase64(img, ImageFormat.Bmp)))
            Assert.Equal(ImageFormat.Bmp, back.RawFormat);
        string file = Path.Combine(dir, "b.bin");
        // The target is first filled with 100 more bytes than will be written, so the equality
        // check shows the write truncates the file instead of overlaying its start.
        File.WriteAllBytes(file, new byte[bytes.Length + 100]);
        ClsImgConvert.ByteArrayToFileWithBinaryWriter(bytes, file);
        Assert.Equal(bytes, File.ReadAllBytes(file));
    }

    [Fact]
    public void SaveImageDownloadsFromUrl()
    {
        byte[] served = File.ReadAllBytes(Temp.Png(Temp.Dir(), "w.png"));
        // A local HttpListener on a free port serves one request from a background thread; its
        // prefix is the URL without the file name.
        string url = "http://127.0.0.1:" + Temp.FreePort() + "/w.png";
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url.Replace("w.png", ""));
            listener.Start();
            new Thread(() => { var c = listener.GetContext(); c.Response.OutputStream.Write(served, 0, served.Length); c.Response.Close(); }).Start();
            string dest = Path.Combine(Temp.Dir(), "saved.jpg");
            // The served PNG is downloaded and saved as JPEG, then checked for format and width.
            ClsImgConvert.SaveImage(url, dest, ImageFormat.Jpeg);
            using (var img = Image.FromFile(dest)) { Assert.Equal(ImageFormat.Jpeg, img.RawFormat); Assert.Equal(40, img.Width); }
        }
    }

    [Fact]
    public void LoggerAppendsDatedLines()
    {
        string file = Path.Combine(Temp.Dir(), "log.txt");
        var logger = new Logger(file);
        logger.Log("uno");
        logger.Log("dos");
        var lines = File.ReadAllLines(file);
        // Two calls give two lines, each a 24-hour timestamp, a space and the message.
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d uno$", lines[0]);
        Assert.EndsWith(" dos", lines[1]);
    }
}
