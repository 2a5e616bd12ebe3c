/*
 * Stitch is the entry point. GridOf turns the layout into rows and columns, Stitch splits the page
 * list into sheets of that size, and DrawSheet decodes and composes each sheet and saves it. The
 * watermark is applied to the saved sheet file afterwards, so it comes after the save. Sheets
 * already written are deleted if any step throws, and the per-page files are deleted only once
 * every sheet has succeeded.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using DocumentToImage.Models;

namespace DocumentToImage.Services;

/// <summary>
/// 多页拼接：把一个文档逐页导出的图片按排布合成大图。一张排不下时续到下一张；
/// 水印只加在拼好的大图上。生成了大图就删掉逐页图片，一张都没生成则保留逐页输出。
/// </summary>
public static class PageStitcher
{
    /// <summary>拼接 pageImages（按页序），返回生成的大图路径；未启用拼接或失败时返回空列表。</summary>
    public static List<string> Stitch(IReadOnlyList<string> pageImages, ConversionOptions options, string baseName)
    {
        var sheets = new List<string>();
        var stitch = options.Stitch;
        // Stitching off, null stitch options or no pages all give an empty list, which tells the
        // caller to keep the per-page images.
        if (stitch is not { Enabled: true } || pageImages.Count == 0) return sheets;

        var (rows, cols) = GridOf(stitch, pageImages.Count);
        int perSheet = rows * cols;
        // Ceiling division: 7 pages in a 2x2 grid give perSheet 4 and sheetCount (7 + 3) / 4 = 2,
        // with 3 pages on the second sheet. Vertical and Horizontal layouts size the grid to the
        // page count, so they always give one sheet.
        int sheetCount = (pageImages.Count + perSheet - 1) / perSheet;
        try
        {
            for (int s = 0; s < sheetCount; s++)
            {
                int first = s * perSheet;
                int count = Math.Min(perSheet, pageImages.Count - first);
                // The sheet number is 1-based and padded to three digits, giving names like
                // doc_stitch_001.png. GetUniqueFilePath chooses another name when that file
                // already exists.
                var path = PdfConverter.GetUniqueFilePath(options.OutputPath, $"{baseName}_stitch_{s + 1:D3}.{options.Format}");
                // The columns are capped at the pages on this sheet, and DrawSheet derives the
                // rows from that, so a short sheet has no empty columns or rows: 2 pages in a 3x4
                // grid make one row of 2.
                DrawSheet(pageImages, first, count, Math.Min(cols, count), stitch, path);
                sheets.Add(path);
                if (options.AddWatermark)
                {
                    // PageIndex and PageCount here count sheets, not source pages.
                    WatermarkService.Instance.ApplyWatermark(path, options.Watermark,
                        new WatermarkContext { PageIndex = s, PageCount = sheetCount, SourceFileName = baseName });
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[拼接] 失败，保留逐页输出: {ex.GetType().Name}: {ex.Message}");
            // TempFileCleaner.Delete logs and ignores its own failures, so cleaning up a partial
            // result cannot throw out of the catch.
            foreach (var sheet in sheets) TempFileCleaner.Delete(sheet);
            return new List<string>();
        }

        // Reached only when every sheet was written, so the per-page output is removed only once
        // the sheets replace it.
        foreach (var page in pageImages) TempFileCleaner.Delete(page);
        DebugLog.Write($"[拼接] {pageImages.Count} 页拼成 {sheets.Count} 张");
        return sheets;
    }

    /// <summary>每张大图的行 × 列。纵向长图一列放下所有页，横向一行放下所有页。</summary>
    private static (int Rows, int Cols) GridOf(StitchOptions stitch, int pages) => stitch.Layout switch
    {
        StitchLayout.Vertical => (pages, 1),
        StitchLayout.Horizontal => (1, pages),
        StitchLayout.Grid2x2 => (2, 2),
        StitchLayout.Grid2x3 => (2, 3),
        StitchLayout.Grid3x3 => (3, 3),
        StitchLayout.Grid3x4 => (3, 4),
        StitchLayout.Grid4x4 => (4, 4),
        _ => (Math.Clamp(stitch.Rows, 1, 50), Math.Clamp(stitch.Cols, 1, 50)),
    };

    /// <summary>
    /// Decodes count images starting at index first and places them row by row in cols columns.
    /// Each column is as wide as its widest page and each row as tall as its tallest page. The
    /// finished sheet is saved to path, and the page bitmaps are disposed even if decoding, drawing
    /// or saving fails.
    /// </summary>
    private static void DrawSheet(IReadOnlyList<string> pageImages, int first, int count, int cols,
        StitchOptions stitch, string path)
    {
        var pages = new List<Bitmap>(count);
        try
        {
            for (int i = 0; i < count; i++)
            {
                // 读进内存再解码，不锁住逐页文件（拼完要删）；GDI+ 在 Bitmap 存活期间会读这个流，故不释放它
                var ms = new MemoryStream(File.ReadAllBytes(pageImages[first + i]));
                pages.Add(new Bitmap(ms));
            }

            // 每列取该列最宽的页，每行取该行最高的页
            int rows = (count + cols - 1) / cols;
            // A negative gap is treated as no gap.
            int gap = Math.Max(0, stitch.Gap);
            var colWidths = new int[cols];
            var rowHeights = new int[rows];
            for (int i = 0; i < count; i++)
            {
                // Row-major placement: with cols 2, the page at index 2 goes to row 1, column 0.
                colWidths[i % cols] = Math.Max(colWidths[i % cols], pages[i].Width);
                rowHeights[i / cols] = Math.Max(rowHeights[i / cols], pages[i].Height);
            }
            // Gaps go only between cells: columns of 800 and 600 px with a gap of 10 give a width
            // of 1410.
            int width = colWidths.Sum() + gap * (cols - 1);
            int height = rowHeights.Sum() + gap * (rows - 1);

            using var sheet = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(sheet))
            {
                // Any space a smaller page leaves in its cell shows this white background.
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.HighQuality;
                using var borderPen = new Pen(Color.FromArgb(200, 200, 200), 1f);
                int y = 0;
                for (int r = 0; r < rows; r++)
                {
                    int x = 0;
                    // The second bound stops the last, partly filled row at count.
                    for (int c = 0; c < cols && r * cols + c < count; c++)
                    {
                        int i = r * cols + c;
                        var cell = new Rectangle(x, y, colWidths[c], rowHeights[r]);
                        // A page is drawn at its own pixel size at the cell's top-left corner and
                        // is never scaled.
                        g.DrawImage(pages[i], x, y, pages[i].Width, pages[i].Height);
                        if (stitch.DrawBorder)
                            g.DrawRectangle(borderPen, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
                        if (stitch.ShowPageNumber)
                            DrawPageNumber(g, cell, first + i + 1);
                        x += colWidths[c] + gap;
                    }
                    y += rowHeights[r] + gap;
                }
            }

            // 按扩展名（即输出格式）保存，与水印回写同一规则；不认识的格式存为 PNG
            sheet.Save(path, WatermarkService.GetImageFormat(Path.GetExtension(path).ToLowerInvariant()) ?? ImageFormat.Png);
        }
        finally
        {
            foreach (var page in pages) page.Dispose();
        }
    }

    /// <summary>在格子右下角标注页码（白底深灰字）。</summary>
    private static void DrawPageNumber(Graphics g, Rectangle cell, int pageNumber)
    {
        // The size scales with the cell's shorter side at 1/40 and is never below 10 px: a 1275 x
        // 1650 cell gives 31.875 px.
        float size = Math.Max(10f, Math.Min(cell.Width, cell.Height) / 40f);
        using var font = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Pixel);
        var text = pageNumber.ToString();
        var measured = g.MeasureString(text, font);
        float pad = size / 2f;
        // Bottom-right corner, inset by half the font size on both axes.
        float x = cell.Right - measured.Width - pad;
        float y = cell.Bottom - measured.Height - pad;
        using var back = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
        using var fore = new SolidBrush(Color.FromArgb(70, 70, 70));
        // The backdrop is white at alpha 200, so the number stays readable over dark page content.
        g.FillRectangle(back, x, y, measured.Width, measured.Height);
        g.DrawString(text, font, fore, x, y);
    }
}
