/*
 * Converts PDFs made by TestFiles through PdfConverter. With the trial gate a 7-page file gives 5
 * images with numbered names at the requested DPI. A second run never overwrites the first run's
 * files. Pages are saved in the requested format, and a missing or broken PDF makes Convert return
 * false.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DocumentToImage.Models;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class PdfConversionTests
{
    /// <summary>
    /// MaxPages 0 with the trial gate applied becomes 5.
    /// </summary>
    private static ConversionOptions Options(string output, string format = "png") => new()
    {
        OutputPath = output,
        Dpi = 150,
        Format = format,
        MaxPages = 0,
    };

    [Fact]
    public void Trial_pdf_gives_the_capped_pages_at_the_requested_dpi_and_never_overwrites()
    {
        var dir = TestFiles.NewDir();
        var pdf = TestFiles.Pdf(dir, "report.pdf", 7);
        var output = Path.Combine(dir, "out");

        var converter = new PdfConverter(LicenseGate.Apply(Options(output)));
        Assert.True(converter.Convert(pdf));

        var images = converter.GetGeneratedImages();
        Assert.Equal(LicenseGate.TrialMaxPagesPerFile, images.Count);
        Assert.Equal(Enumerable.Range(1, 5).Select(i => Path.Combine(output, $"report_page_{i:D3}.png")), images);
        // At 150 dpi a 612 x 792 pt page is 612 * 150 / 72 = 1275 by 1650 px. PDF y runs upward,
        // so the bar's middle at 620 pt is (792 - 620) * 150 / 72 = 358 px from the top.
        using (var first = new Bitmap(images[0]))
        {
            Assert.Equal(1275, first.Width);
            Assert.Equal(1650, first.Height);
            // The black bar drawn at y = 600..640 pt is rendered.
            Assert.Equal(Color.Black.ToArgb(), first.GetPixel(600, (int)((792 - 620) * 150 / 72.0)).ToArgb());
        }

        var second = new PdfConverter(LicenseGate.Apply(Options(output)));
        Assert.True(second.Convert(pdf));
        // The first run's report_page_001.png is still there, so the new file gets a _1 suffix.
        Assert.Equal(Path.Combine(output, "report_page_001_1.png"), second.GetGeneratedImages()[0]);
    }

    [Theory]
    [InlineData("jpg", "image/jpeg")]
    [InlineData("bmp", "image/bmp")]
    public void Pdf_pages_are_saved_in_the_requested_format(string format, string mime)
    {
        var dir = TestFiles.NewDir();
        var pdf = TestFiles.Pdf(dir, "doc.pdf", 1);
        var converter = new PdfConverter(Options(Path.Combine(dir, "out"), format));

        Assert.True(converter.Convert(pdf));
        using var image = Image.FromFile(converter.GetGeneratedImages().Single());
        // The format is read from the decoded image's RawFormat, not from the file extension.
        Assert.Equal(mime, ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == image.RawFormat.Guid).MimeType);
    }

    [Fact]
    public void Missing_or_broken_pdf_gives_false()
    {
        var dir = TestFiles.NewDir();
        var broken = Path.Combine(dir, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");

        // Neither a missing file nor a file that is not a PDF throws; both make Convert return
        // false.
        Assert.False(new PdfConverter(Options(dir)).Convert(Path.Combine(dir, "missing.pdf")));
        Assert.False(new PdfConverter(Options(dir)).Convert(broken));
    }
}
