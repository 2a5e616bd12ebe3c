/*
 * Tests WatermarkService on rendered pages and plain PNGs, and WatermarkImageValidator and
 * WatermarkImageStore for image watermarks. Each drawing check copies or renders an unmarked page
 * and applies the watermark. It then counts the changed pixels in a rectangle, or samples colours.
 * Validator errors are compared with the strings that LanguageService.Instance produces.
 */
using System.Drawing;
using DocumentToImage.Models;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class WatermarkTests
{
    private static readonly LanguageService Lang = LanguageService.Instance;

    /// <summary>One rendered 612×792 pt page at 72 DPI (612×792 px).</summary>
    private static string RenderedPage(string dir, string name)
    {
        // One 612×792 pt page at 72 DPI renders at 612×792 px, so the rectangles below are its
        // 306×396 quadrants.
        var converter = new PdfConverter(new ConversionOptions { OutputPath = dir, Dpi = 72, Format = "png", BaseFileName = name });
        Assert.True(converter.Convert(TestFiles.Pdf(dir, name + ".pdf", 1)));
        return converter.GetGeneratedImages().Single();
    }

    [Fact]
    public void Text_watermark_is_drawn_where_its_anchor_puts_it()
    {
        var dir = TestFiles.NewDir();
        var page = RenderedPage(dir, "page");
        var before = Path.Combine(dir, "before.png");
        File.Copy(page, before);
        var options = new WatermarkOptions { Enabled = true, Text = "{file}|CONFIDENTIAL", ColorHex = "#FF0000" };
        options.Active.Anchor = WatermarkAnchor.BottomRight;
        options.Active.Opacity = 1;

        WatermarkService.Instance.ApplyWatermark(page, options, new WatermarkContext { SourceFileName = "page" });

        // ChangedPixels samples every second pixel, about 153×198 points per quadrant. The
        // BottomRight text must change more than 50 of these in the bottom-right quadrant and none
        // in the top-left.
        Assert.True(TestFiles.ChangedPixels(before, page, new Rectangle(306, 396, 306, 396)) > 50);
        Assert.Equal(0, TestFiles.ChangedPixels(before, page, new Rectangle(0, 0, 306, 396)));
    }

    [Fact]
    public void Disabled_watermark_leaves_the_file_unchanged()
    {
        var dir = TestFiles.NewDir();
        var page = RenderedPage(dir, "page");
        var bytes = File.ReadAllBytes(page);

        WatermarkService.Instance.ApplyWatermark(page, new WatermarkOptions { Enabled = false });
        WatermarkService.Instance.ApplyWatermark(page, null);

        // Neither a disabled options object nor null options rewrite the file.
        Assert.Equal(bytes, File.ReadAllBytes(page));
    }

    [Fact]
    public void Image_watermark_draws_the_imported_logo_tiled_over_the_page()
    {
        var dir = TestFiles.NewDir();
        var logo = TestFiles.Png(dir, "logo.png", 64, 64, Color.FromArgb(255, 0, 0, 255));
        Assert.True(WatermarkImageValidator.Validate(logo).Accepted);
        var imported = WatermarkImageStore.Import(logo);
        // Import copies the logo to a fixed path under the data folder, which TestSetup points at
        // the temporary root.
        Assert.Equal(Path.Combine(AppPaths.DataRoot, "watermark", "watermark.png"), imported);

        var page = TestFiles.Png(dir, "page.png", 400, 400, Color.White);
        var options = new WatermarkOptions { Enabled = true, Kind = WatermarkKind.Image, ImagePath = imported };
        options.Active.Opacity = 1;
        options.Active.Tiled = true;
        WatermarkService.Instance.ApplyWatermark(page, options);

        using var result = new Bitmap(page);
        int blue = 0;
        // Sampling every fourth pixel gives 100×100 samples, and the tiled logo must turn more
        // than 100 of them blue.
        for (int y = 0; y < 400; y += 4)
            for (int x = 0; x < 400; x += 4)
                if (result.GetPixel(x, y) is { B: > 200, R: < 50 }) blue++;
        Assert.True(blue > 100, $"blue samples: {blue}");

        WatermarkImageStore.Clear();
        Assert.False(File.Exists(imported));
    }

    [Fact]
    public void Validator_accepts_a_small_png_with_alpha()
    {
        // An alpha of 128 gives the PNG a translucent colour, which the validator reports as
        // HasAlpha.
        var png = TestFiles.Png(TestFiles.NewDir(), "logo.png", 64, 48, Color.FromArgb(128, 10, 20, 30));

        var result = WatermarkImageValidator.Validate(png);

        Assert.True(result.Accepted);
        Assert.Equal(WatermarkImageFormat.Png, result.Format);
        Assert.True(result.HasAlpha);
        Assert.Equal((64, 48), (result.Width, result.Height));
        Assert.Null(result.WarningMessage);
    }

    [Fact]
    public void Validator_rejects_what_cannot_serve_as_a_watermark_with_its_message()
    {
        var dir = TestFiles.NewDir();
        string Write(string name, byte[] bytes) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, bytes); return p; }
        var svg = Write("a.svg", "<svg xmlns='http://www.w3.org/2000/svg'/>"u8.ToArray());
        var webp = Write("a.webp", "RIFF\0\0\0\0WEBPVP8 "u8.ToArray());
        // A .png name over text content is rejected as not an image, so the extension alone does
        // not decide.
        var text = Write("a.png", "hello"u8.ToArray());
        // A zero-filled file one byte over MaxFileBytes gets the size message, not the
        // not-an-image one, so size is checked first.
        var huge = Write("huge.png", new byte[WatermarkImageValidator.MaxFileBytes + 1]);
        var tiny = TestFiles.Png(dir, "tiny.png", 16, 16, Color.Red);
        var wide = TestFiles.Png(dir, "wide.png", 3000, 40, Color.Red);

        Assert.Equal(Lang.WatermarkErrSvgUnsupported, WatermarkImageValidator.Validate(svg).ErrorMessage);
        Assert.Equal(Lang.WatermarkErrWebPUnsupported, WatermarkImageValidator.Validate(webp).ErrorMessage);
        Assert.Equal(Lang.WatermarkErrNotImage, WatermarkImageValidator.Validate(text).ErrorMessage);
        Assert.Equal(Lang.WatermarkErrImageTooLarge(2), WatermarkImageValidator.Validate(huge).ErrorMessage);
        // 16×16 falls below the 32 px minimum, and 3000 px wide is above the 2048 px maximum, as
        // the messages state.
        Assert.Equal(Lang.WatermarkErrImageTooSmall(32), WatermarkImageValidator.Validate(tiny).ErrorMessage);
        Assert.Equal(Lang.WatermarkErrImageTooBig(2048), WatermarkImageValidator.Validate(wide).ErrorMessage);
        Assert.Equal(Lang.WatermarkErrImageNotFound, WatermarkImageValidator.Validate(Path.Combine(dir, "none.png")).ErrorMessage);
    }
}
