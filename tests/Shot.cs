/*
 * A screenshot of the whole X display the map window runs under (ImageMagick's import), as ARGB
 * values row by row, and where the map window's yellow marker stands in it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class Shot
{
    internal static readonly int Marker = Color.Yellow.ToArgb();
    internal int Width; internal int[] Pixels;
    internal Shot()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        Process.Start(new ProcessStartInfo("import", "-window root " + path) { UseShellExecute = false }).WaitForExit();
        using (Bitmap image = new Bitmap(path))
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Width = image.Width; Pixels = new int[image.Width * image.Height];
            Marshal.Copy(data.Scan0, Pixels, 0, Pixels.Length);
            image.UnlockBits(data);
        }
        File.Delete(path);
    }
    internal int At(double x, double y) { return Pixels[(int)y * Width + (int)x]; }
    /// <summary>Left, top, right and bottom of the pixels of one colour; right is -1 when there are none.</summary>
    internal int[] Box(int colour)
    {
        int[] box = { int.MaxValue, int.MaxValue, -1, -1 };
        for (int i = 0; i < Pixels.Length; i++)
            if (Pixels[i] == colour) { box[0] = Math.Min(box[0], i % Width); box[1] = Math.Min(box[1], i / Width); box[2] = Math.Max(box[2], i % Width); box[3] = Math.Max(box[3], i / Width); }
        return box;
    }
    /// <summary>In the overview the map fills its box, 160 m a side, so a world X/Z has one pixel.</summary>
    internal int At(int[] map, double x, double z)
    {
        return At(map[0] + x / 160 * (map[2] - map[0] + 1), map[1] + z / 160 * (map[3] - map[1] + 1));
    }
    /// <summary>The colour of a layer's (blank) map image.</summary>
    internal static int LayerColour(int layer) { using (Bitmap map = new Bitmap(Path.Combine(TestSupport.Resources, "maps", "display-0" + layer, "map.png"))) return map.GetPixel(0, 0).ToArgb(); }
    /// <summary>Takes screenshots until one satisfies the condition, for at most 15 s.</summary>
    internal static void Until(Func<Shot, bool> done)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !done(new Shot()); Thread.Sleep(200))
            if (clock.ElapsedMilliseconds > 15000) throw new TimeoutException("the map window never showed it");
    }
}
