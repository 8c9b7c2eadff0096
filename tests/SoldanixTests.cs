/*
 * Drives SOLDANIX.exe end to end under Mono and checks what it leaves on disk, then tests the
 * PdfSignerProc settings store on its own. Each run test builds a folder tree with Tree and writes
 * an app config for it with Configure into a fresh folder. It then starts the copied executable
 * there with Start and waits on Output before inspecting results with Files and the PdfUtilsTests
 * helpers. The first test depends on one thing: the settings store written beside the executable
 * on the first run carries over to later runs from the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using PdfSignerApi;
using Xunit;

public class SoldanixTests
{
    /// <summary>
    /// Build output folder: SOLDANIX.exe is copied from here, and Mono resolves the libraries from
    /// it.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // A source tree (PDFs at the root and in a subfolder, a zero-byte PDF, a .pdf that is no PDF),
    // empty destination and process folders, and the settings that point at them.
    static Dictionary<string, string> Tree(out string root)
    {
        root = Temp.Dir();
        foreach (string d in new[] { "in/sub", "out", "proc" })
            Directory.CreateDirectory(Path.Combine(root, d));
        // Only a.pdf carries an image, a 400x200 JPEG on each of its two pages, which the run must
        // shrink to the 100-wide limit and turn grey.
        Make.Pdf(root + "/in/a.pdf", 2, Make.Jpeg(400, 200));
        Make.Pdf(root + "/in/sub/b.pdf", 1);
        // The zero-byte file and the text file named .pdf exercise the skip branch and the error
        // branch, and both are expected to stay in the source folder.
        File.WriteAllBytes(root + "/in/empty.pdf", new byte[0]);
        File.WriteAllText(root + "/in/bad.pdf", "no es pdf");
        // SourceFolder ends in a backslash while the others end in a slash, and with
        // MONO_IOMAP=all the mixed separator still resolves on Unix. CertificatePassword matches
        // the one Pfx sets.
        return new Dictionary<string, string> {
            ["SourceFolder"] = root + "/in\\", ["DestinationFolder"] = root + "/out/", ["ProcessFolder"] = root + "/proc/",
            ["CertificateFile"] = Make.TestPfx.Value, ["CertificatePassword"] = "secreto", ["ImageMaxWidth"] = "100", ["GreyScale"] = "1", ["SignModel"] = "0" };
    }

    static void Configure(string dir, Dictionary<string, string> settings)
    {
        // Values go into single-quoted attributes without escaping, so they must not contain an
        // apostrophe, ampersand or angle bracket.
        File.WriteAllText(Path.Combine(dir, "SOLDANIX.exe.config"), "<configuration><appSettings>"
            + string.Concat(settings.Select(s => "<add key='" + s.Key + "' value='" + s.Value + "'/>")) + "</appSettings></configuration>");
    }

    // SOLDANIX.exe copied into dir, run under Mono as the README starts it; the libraries come from
    // the build folder and the Magick preload from this process.
    static Process Start(string dir)
    {
        // Copying the executable makes the config and any settings file it writes live in dir, so
        // tests never share them.
        File.Copy(Path.Combine(Bin, "SOLDANIX.exe"), Path.Combine(dir, "SOLDANIX.exe"), true);
        var psi = new ProcessStartInfo("mono", "SOLDANIX.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // MONO_IOMAP=all lets Mono map backslashes and letter case in paths, and MONO_PATH points
        // assembly lookup at the build folder.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["MONO_PATH"] = Bin;
        var p = Process.Start(psi);
        // Closing stdin at once gives the program end of input, so any console read returns
        // instead of waiting.
        p.StandardInput.Close();
        return p;
    }

    /// <summary>
    /// Reads stdout to the end before waiting, so a full pipe cannot stall the child.
    /// </summary>
    static string Output(Process p) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }

    /// <summary>
    /// Paths come back relative to dir and sorted, so arrays can be compared directly; for example,
    /// root/in/sub/b.pdf becomes sub/b.pdf.
    /// </summary>
    static string[] Files(string dir) { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray(); }

    [Fact]
    public void SignsTheTreeArchivesOriginalsAndKeepsItsSettings()
    {
        var settings = Tree(out string root);
        string dir = Temp.Dir();
        Configure(dir, settings);
        Output(Start(dir));

        // Signed files keep their names and subfolder, and the unreadable file leaves only
        // bad.pdf.1.reduced.pdf in the destination.
        Assert.Equal(new[] { "a.pdf", "bad.pdf.1.reduced.pdf", "sub/b.pdf" }, Files(root + "/out"));
        // SignModel 0 gives one signature per page, each named by its page number.
        Assert.Equal(new[] { "Firma Pagina 1", "Firma Pagina 2" }, PdfUtilsTests.AssertSignaturesValid(root + "/out/a.pdf", out _));
        Assert.Single(PdfUtilsTests.AssertSignaturesValid(root + "/out/sub/b.pdf", out _));
        var image = PdfUtilsTests.Images(root + "/out/a.pdf").Single();
        // The image goes from 400 wide down to ImageMaxWidth 100, and GreyScale 1 gives
        // DeviceGray.
        Assert.Equal(100, PdfUtilsTests.Number(image, PdfName.Width));
        Assert.Equal(PdfName.Devicegray, image.Get(PdfName.Colorspace));
        // Processed files leave the source, while skipped and failed ones stay.
        Assert.Equal(new[] { "bad.pdf", "empty.pdf" }, Files(root + "/in"));
        string run = Directory.GetDirectories(root + "/proc").Single();
        // Each run gets one folder whose name is a four-digit field, five two-digit fields and a
        // three-digit field, joined by hyphens.
        Assert.Matches(@"^\d{4}(-\d\d){5}-\d{3}$", Path.GetFileName(run));
        // Originals are archived there, beside the run's log, with a numeric stamp inserted before
        // the extension; subfolders are kept.
        Assert.Matches(@"^a\.\d{4}(-\d\d){5}-\d{3}\.pdf logfile\.txt sub/b\.[-\d]+\.pdf$", string.Join(" ", Files(run)));
        string log = File.ReadAllText(run + "/logfile.txt");
        Assert.Contains("empty.pdf es 0 no se procesara", log);
        Assert.Matches(@"Error procesando: .*bad\.pdf:", log);
        // The first run stores its settings as a single .dat file next to the executable.
        Assert.Single(Directory.GetFiles(dir, "*.dat"));

        // The stored settings win over the changed config, ProcessFolder aside.
        Make.Pdf(root + "/in/c.pdf", 2);
        Directory.CreateDirectory(root + "/proc2");
        settings["DestinationFolder"] = root + "/out2/";
        settings["ProcessFolder"] = root + "/proc2/";
        settings["SignModel"] = "1";
        Configure(dir, settings);
        Output(Start(dir));
        // out2 is never created, and c.pdf lands in the first destination with two signatures, so
        // neither the new DestinationFolder nor SignModel 1 took effect.
        Assert.False(Directory.Exists(root + "/out2"));
        Assert.Equal(2, PdfUtilsTests.AssertSignaturesValid(root + "/out/c.pdf", out _).Count);
        // The new ProcessFolder is used: c.pdf's original and a fresh log go to a run folder under
        // proc2.
        Assert.Matches(@"^c\.[-\d]+\.pdf logfile\.txt$", string.Join(" ", Files(Directory.GetDirectories(root + "/proc2").Single())));
    }

    [Fact]
    public void SignModelOneSignsWithSignPdf2()
    {
        var settings = Tree(out string root);
        settings["SignModel"] = "1";
        string dir = Temp.Dir();
        Configure(dir, settings);
        Output(Start(dir));
        // With SignModel 1 the two-page a.pdf gets a single signature, on page 2 only.
        Assert.Equal(new[] { "Firma Pagina 2" }, PdfUtilsTests.AssertSignaturesValid(root + "/out/a.pdf", out _));
    }

    [Fact]
    public void ErrorPathsEndTheRunBeforeAnyPdfIsTouched()
    {
        // Each case holds the setting to change, its new value and the text expected on stdout.
        // The value "proc" stands for the tree's own ProcessFolder, which makes the destination
        // and process folders match.
        var cases = new[] {
            ("SourceFolder", "", "Directorio Fuente no puede ser vacio"),
            ("DestinationFolder", "", "Directorio Destino no puede ser vacio"),
            ("DestinationFolder", "proc", "Directorio Proceso y destino No pueden ser iguales"),
            ("CertificateFile", "/no/existe.pfx", "Archivo de firma electronica no existe"),
            ("CertificatePassword", "otra", "certificado no pudo ser cargado") };
        // All processes are started before any is awaited, so the runs overlap, and ToList forces
        // the starts.
        var runs = cases.Select(c =>
        {
            var settings = Tree(out string root);
            settings[c.Item1] = c.Item2 == "proc" ? settings["ProcessFolder"] : c.Item2;
            string dir = Temp.Dir();
            Configure(dir, settings);
            return (message: c.Item3, root, process: Start(dir));
        }).ToList();
        foreach (var run in runs)
        {
            Assert.Contains(run.message, Output(run.process));
            // Nothing is moved out of the source tree.
            Assert.Equal(new[] { "a.pdf", "bad.pdf", "empty.pdf", "sub/b.pdf" }, Files(run.root + "/in"));
            Assert.Empty(Files(run.root + "/out"));
            // The process folder may receive folders or a log, but no PDF.
            Assert.Empty(Directory.GetFiles(run.root + "/proc", "*.pdf", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void SettingsFileRoundTripsUnderItsKeyOnly()
    {
        string path = Path.Combine(Temp.Dir(), "s.dat");
        // Every public field gets a non-default value, so the round trip below can catch one left
        // out.
        var signer = new PdfSigner { CertificateFile = "c.pfx", CertificatePassword = "clave", SourceFolder = @"C:\in\", ReasonToSign = "Visto", Location = "Lima",
            DestinationFolder = @"C:\out\", ProcessFolder = @"C:\proc\", GreyScale = true, ImageMaxWidth = 640, stampLeft = 1, stampTop = 748, stampRight = 144, stampBottom = 780, CompressImages = true, SignModel = 1 };
        Assert.True(new PdfSignerProc { path = path, aesKey = "<AES_KEY>" }.save(signer));
        // The password must not appear in plain text in the file.
        Assert.DoesNotContain("clave", File.ReadAllText(path));
        var back = new PdfSignerProc { path = path, aesKey = "<AES_KEY>" }.load();
        // Compares every public field of PdfSigner by value.
        foreach (var field in typeof(PdfSigner).GetFields())
            Assert.Equal(field.GetValue(signer), field.GetValue(back));
        // A different key must make load fail with an exception.
        Assert.ThrowsAny<Exception>(() => new PdfSignerProc { path = path, aesKey = "otra" }.load());
        // The target's parent is a file, so the folder cannot exist, and save reports false
        // instead of throwing.
        Assert.False(new PdfSignerProc { path = Path.Combine(path, "no", "s.dat"), aesKey = "<AES_KEY>" }.save(signer));
    }
}
