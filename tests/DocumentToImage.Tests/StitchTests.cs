/*
 * Checks that PageStitcher.Stitch merges page images into sheets by layout and writes them as
 * base_stitch_NNN files in the output folder. It also checks that it deletes the page files it
 * merged, and that it does nothing when stitching is off. Most tests build plain 100×150 PNG pages
 * with Pages, where each page has its own red channel so a sampled pixel shows which page landed
 * where. They then read back the sheet sizes and pixels.
 */
using System.Drawing;
using DocumentToImage.Models;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class StitchTests
{
    /// <summary>
    /// Pages are numbered from 1 with a red channel of 20 × page number, so page 7 is (140, 40,
    /// 60). That stays a valid colour only up to 12 pages.
    /// </summary>
    private static (string Dir, List<string> Pages) Pages(int count)
    {
        var dir = TestFiles.NewDir();
        var pages = Enumerable.Range(1, count)
            .Select(i => TestFiles.Png(dir, $"doc_page_{i:D3}.png", 100, 150, Color.FromArgb(255, 20 * i, 40, 60)))
            .ToList();
        return (dir, pages);
    }

    private static ConversionOptions Options(string dir, StitchOptions stitch) =>
        new() { OutputPath = dir, Format = "png", Stitch = stitch };

    [Fact]
    public void Pdf_converted_with_stitching_becomes_one_sheet_and_no_page_files()
    {
        var dir = TestFiles.NewDir();
        // The options returned by LicenseGate.Apply drive both the conversion and the stitch.
        var options = LicenseGate.Apply(new ConversionOptions
        {
            OutputPath = Path.Combine(dir, "out"), Dpi = 72, Format = "png",
            Stitch = new StitchOptions { Enabled = true, Layout = StitchLayout.Horizontal, Gap = 0 },
        });
        var converter = new PdfConverter(options);
        Assert.True(converter.Convert(TestFiles.Pdf(dir, "deck.pdf", 3)));

        var sheets = PageStitcher.Stitch(converter.GetGeneratedImages(), options, "deck");

        // Three 612×792 pt pages at 72 DPI render at 612×792 px each; side by side with no gap
        // they give 1836×792.
        Assert.Equal(new[] { Path.Combine(dir, "out", "deck_stitch_001.png") }, sheets);
        // Only the sheet is left in the output folder, so the three page files were removed after
        // stitching.
        Assert.Equal(sheets, Directory.GetFiles(Path.Combine(dir, "out")));
        using var sheet = new Bitmap(sheets[0]);
        Assert.Equal((3 * 612, 792), (sheet.Width, sheet.Height));
    }

    [Fact]
    public void Pages_past_one_grid_continue_on_another_sheet()
    {
        var (dir, pages) = Pages(7);

        var sheets = PageStitcher.Stitch(pages, Options(dir, new() { Enabled = true, Layout = StitchLayout.Grid2x2, Gap = 4 }), "doc");

        // Seven pages at four per 2×2 grid give one full sheet of pages 1–4 and a second sheet of
        // pages 5–7.
        Assert.Equal(2, sheets.Count);
        using var first = new Bitmap(sheets[0]);
        using var second = new Bitmap(sheets[1]);
        // Each sheet is two 100×150 cells plus one 4 px gap in each direction: 204×304.
        Assert.Equal((204, 304), (first.Width, first.Height));
        // Three pages left: two rows of the two columns, the last cell empty (white).
        Assert.Equal((204, 304), (second.Width, second.Height));
        // Page 7 fills the bottom-left cell (x 0–99, y 154–303), while (150, 250) falls in the
        // empty bottom-right cell.
        Assert.Equal(Color.White.ToArgb(), second.GetPixel(150, 250).ToArgb());
        Assert.Equal(Color.FromArgb(255, 20 * 7, 40, 60).ToArgb(), second.GetPixel(50, 250).ToArgb());
        Assert.All(pages, p => Assert.False(File.Exists(p)));
    }

    [Fact]
    public void Vertical_gives_one_image_as_tall_as_the_pages_and_the_gaps()
    {
        var (dir, pages) = Pages(7);

        var sheets = PageStitcher.Stitch(pages, Options(dir, new() { Enabled = true, Layout = StitchLayout.Vertical, Gap = 10 }), "doc");

        using var sheet = new Bitmap(sheets.Single());
        // Seven 150 px pages with six 10 px gaps give 1050 + 60 = 1110 px of height, at one page's
        // width.
        Assert.Equal((100, 7 * 150 + 6 * 10), (sheet.Width, sheet.Height));
        // y = 155 lies in the first gap, since page 1 ends at 149 and page 2 starts at 160, so it
        // shows the white background.
        Assert.Equal(Color.White.ToArgb(), sheet.GetPixel(50, 155).ToArgb());
    }

    [Fact]
    public void Custom_grid_draws_borders_and_page_numbers()
    {
        var (dir, pages) = Pages(3);
        var stitch = new StitchOptions { Enabled = true, Layout = StitchLayout.Custom, Rows = 1, Cols = 3, Gap = 0, DrawBorder = true, ShowPageNumber = true };

        using var sheet = new Bitmap(PageStitcher.Stitch(pages, Options(dir, stitch), "doc").Single());

        // One row of three 100×150 cells with no gap gives 300×150.
        Assert.Equal((300, 150), (sheet.Width, sheet.Height));
        // Borders are grey (200, 200, 200) at the left edge of each cell, here x = 100 for the
        // second cell and x = 0 for the first.
        Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), sheet.GetPixel(100, 75).ToArgb());
        Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), sheet.GetPixel(0, 75).ToArgb());
        // The pages' green channel is 40, so pixels with green above 150 in the last cell's 28×28
        // corner come from the page-number box.
        int light = 0;
        for (int y = 120; y < 148; y++)
            for (int x = 270; x < 298; x++)
                if (sheet.GetPixel(x, y).G > 150) light++;
        Assert.True(light > 20, "page number box in the bottom-right corner");
    }

    [Theory]
    [InlineData("png")]
    [InlineData("bmp")] // a bmp sheet reads back with no resolution
    public void Watermark_goes_on_the_sheet_once(string format)
    {
        var (dir, pages) = Pages(2);
        var plainDir = TestFiles.NewDir();
        // Stitching deletes the page files, so the unmarked run needs its own copies in a separate
        // folder.
        var plainPages = pages.Select(p => { var c = Path.Combine(plainDir, Path.GetFileName(p)); File.Copy(p, c); return c; }).ToList();
        var stitch = new StitchOptions { Enabled = true, Layout = StitchLayout.Horizontal, Gap = 0 };
        var watermark = new WatermarkOptions { Enabled = true, Text = "MARK", ColorHex = "#FFFFFF" };
        watermark.Active.Anchor = WatermarkAnchor.MidCenter;
        watermark.Active.Opacity = 1;
        watermark.Active.ScalePercent = 10;

        var marked = PageStitcher.Stitch(pages, new ConversionOptions { OutputPath = dir, Format = format, Stitch = stitch, AddWatermark = true, Watermark = watermark }, "doc").Single();
        var plain = PageStitcher.Stitch(plainPages, new ConversionOptions { OutputPath = plainDir, Format = format, Stitch = stitch }, "doc").Single();

        // Centred on the 200×150 sheet, so it sits across the seam between the two pages.
        Assert.True(TestFiles.ChangedPixels(plain, marked, new Rectangle(80, 50, 40, 50)) > 5);
        // A 10% watermark centred on the sheet leaves the top-left corner the same as in the
        // unmarked sheet.
        Assert.Equal(0, TestFiles.ChangedPixels(plain, marked, new Rectangle(0, 0, 40, 40)));
    }

    [Fact]
    public void Without_stitching_no_sheet_is_made_and_the_pages_stay()
    {
        var (dir, pages) = Pages(2);

        // Stitch returns an empty list both when Enabled is false and when no StitchOptions are
        // set, and the pages stay in place.
        Assert.Empty(PageStitcher.Stitch(pages, Options(dir, new() { Enabled = false }), "doc"));
        Assert.Empty(PageStitcher.Stitch(pages, new ConversionOptions { OutputPath = dir }, "doc"));
        Assert.All(pages, p => Assert.True(File.Exists(p)));
    }
}
