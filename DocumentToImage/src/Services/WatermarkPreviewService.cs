/*
 * Builds a small preview of the current watermark settings by drawing a fake text page, passing it
 * through the same WatermarkService used for real output, and converting the result into a frozen
 * WPF BitmapSource. Any exception is logged and turned into a null return, so callers must handle
 * a missing preview.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using DocumentToImage.Models;

namespace DocumentToImage.Services;

public static class WatermarkPreviewService
{
    private const int PageWidth = 420;
    private const int PageHeight = 594;

    public static BitmapSource? Render(WatermarkOptions options)
    {
        try
        {
            using var placeholder = CreatePlaceholderPage();
            var context = new WatermarkContext
            {
                SourceFileName = LanguageService.Instance.WatermarkPreviewSample,
                PageIndex = 0,
                PageCount = 1,
            };
            // Works on a clone with Enabled forced on, so the preview shows the watermark even
            // while it is switched off, without changing the caller's options.
            var preview = options.Clone();
            preview.Enabled = true;
            using var watermarked = WatermarkService.Instance.ApplyWatermarkToBitmap(placeholder, preview, context);
            return ToBitmapSource(watermarked);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[水印预览] 渲染失败: " + ex.Message);
            return null;
        }
    }

    private static Bitmap CreatePlaceholderPage()
    {
        var bitmap = new Bitmap(PageWidth, PageHeight, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.White);

        using var border = new Pen(Color.FromArgb(215, 215, 215));
        graphics.DrawRectangle(border, 0, 0, PageWidth - 1, PageHeight - 1);

        using var textBrush = new SolidBrush(Color.FromArgb(90, 90, 90));
        using var titleFont = new Font("Segoe UI", 17f, FontStyle.Bold);
        graphics.DrawString("Aa", titleFont, textBrush, 40f, 38f);

        using var lineBrush = new SolidBrush(Color.FromArgb(212, 212, 212));
        for (int i = 0; i < 16; i++)
        {
            // Indices 4, 9 and 14 get half-width bars of 170 pixels, breaking the text into
            // paragraphs; bars start at y 100 and step by 26, so the last sits at y 490.
            int lineWidth = i % 5 == 4 ? 170 : 340;
            graphics.FillRectangle(lineBrush, 40, 100 + i * 26, lineWidth, 8);
        }

        return bitmap;
    }

    /// <summary>
    /// Round-trips through PNG bytes to move from a GDI+ bitmap to a WPF image.
    /// </summary>
    private static BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        stream.Position = 0;

        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        // OnLoad reads the whole stream during EndInit, which lets the using block dispose the
        // stream afterwards; Freeze makes the image immutable so it can be used from other
        // threads.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = stream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
        return bitmapImage;
    }
}
