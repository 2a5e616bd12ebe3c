using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace DocumentToImage.Tests;

/// <summary>Small files the tests make themselves: a multi-page PDF and PNG images.</summary>
internal static class TestFiles
{
    public static string NewDir()
    {
        var dir = Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A PDF of <paramref name="pages"/> pages of 612×792 pt, each with a black bar and its number.</summary>
    public static string Pdf(string dir, string name, int pages)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + 2 * i} 0 R")) + $"] /Count {pages} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (int i = 0; i < pages; i++)
        {
            var content = $"0 0 0 rg 72 600 468 40 re f BT /F1 36 Tf 72 500 Td (Page {i + 1}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var path = Path.Combine(dir, name);
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>A PNG filled with one colour; with alpha when the colour is not opaque.</summary>
    public static string Png(string dir, string name, int width, int height, Color color)
    {
        var path = Path.Combine(dir, name);
        using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>Pixels that differ between two images of the same size, within a rectangle.</summary>
    public static int ChangedPixels(string before, string after, Rectangle area)
    {
        using var a = new Bitmap(before);
        using var b = new Bitmap(after);
        int changed = 0;
        for (int y = area.Top; y < area.Bottom; y += 2)
            for (int x = area.Left; x < area.Right; x += 2)
                if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) changed++;
        return changed;
    }
}
