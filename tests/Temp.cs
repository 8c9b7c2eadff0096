using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;

static class Temp
{
    public static string Dir()
    {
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
            g.FillRectangle(Brushes.Blue, 0, 0, 20, 20);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
