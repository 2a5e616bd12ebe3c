/*
 * Stamps a text or image watermark onto exported images. ApplyWatermark reads a file into memory,
 * passes the decoded bitmap to ApplyWatermarkToBitmap, and writes the re-encoded result back over
 * the same path. ApplyWatermarkToBitmap checks the license gates and options, loads and optionally
 * feathers a logo, and then Render copies the source onto a fresh ARGB bitmap and calls the text
 * or image drawer. Both drawers size their block from the image's shorter side, then either tile
 * it through DrawTiled or place it once through ComputeAnchor and PaintRotated. The installed-font
 * set is read once per process and shared by every call through ResolveFontName.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentToImage.Models;

namespace DocumentToImage.Services
{
    /// <summary>
    /// Holds no per-instance state: apart from the lazily created shared instance, everything it
    /// uses lives in static fields and static helpers.
    /// </summary>
    public class WatermarkService
    {
        private static WatermarkService? _instance;
        /// <summary>
        /// Created on first access and shared by every caller after that.
        /// </summary>
        public static WatermarkService Instance => _instance ??= new WatermarkService();

        // Candidate fonts in preference order. ResolveFontName picks the first candidate that
        // is actually installed on this machine.
        private static readonly string[] FallbackFonts = new[]
        { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "SimSun", "Arial", "Tahoma", "Segoe UI" };

        /// <summary>
        /// Filled once when the type is initialized and reused for every font lookup afterwards.
        /// </summary>
        private static readonly HashSet<string> InstalledFonts = LoadInstalledFonts();

        private static HashSet<string> LoadInstalledFonts()
        {
            // Case-insensitive, so a configured name such as "arial" still matches the installed
            // "Arial".
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var collection = new InstalledFontCollection();
                foreach (var family in collection.Families)
                {
                    set.Add(family.Name);
                }
            }
            catch (Exception ex)
            {
                // A failed enumeration leaves the set empty, and ResolveFontName then falls
                // through to the generic sans-serif family instead of failing every render.
                DebugLog.Write("[水印] 枚举系统字体失败: " + ex.Message);
            }

            return set;
        }

        /// <summary>
        /// Loads an exported image from disk, draws the configured watermark over a copy and
        /// re-saves it. JPEG keeps a high quality (98).
        /// </summary>
        public void ApplyWatermark(string imagePath, WatermarkOptions? options = null, WatermarkContext? context = null)
        {
            // A missing file is only logged; nothing is thrown to the caller.
            if (!File.Exists(imagePath))
            {
                DebugLog.Write($"[水印] 文件不存在: {imagePath}");
                return;
            }

            // Without the base watermark permission the file is left untouched and nothing is
            // logged.
            if (!LicenseGate.AllowWatermark)
            {
                return;
            }

            // This runs before the enabled check, so a disabled image watermark without this
            // permission is logged as the paid-feature skip rather than as not enabled.
            if (!LicenseGate.AllowImageWatermark && options != null && options.Kind == WatermarkKind.Image)
            {
                DebugLog.Write("[水印] 跳过: 图片水印为付费功能");
                return;
            }

            if (options == null || !options.Enabled)
            {
                DebugLog.Write("[水印] 跳过: 未启用");
                return;
            }

            DebugLog.Write($"[水印] 开始应用: {imagePath}, Kind={options.Kind}, Scale={options.Active.ScalePercent}%");

            try
            {
                // Reading the whole file first means the Bitmap does not keep the file open, so
                // the same path can be overwritten at the end.
                byte[] originalBytes = File.ReadAllBytes(imagePath);
                using var ms = new MemoryStream(originalBytes);
                // Declared after the stream, so it is disposed before the stream it decodes from.
                using var source = new Bitmap(ms);
                // ApplyWatermarkToBitmap always returns a separate bitmap, which this method owns
                // and disposes.
                using var watermarked = ApplyWatermarkToBitmap(source, options, context);
                // The new bitmap has the default resolution; the file keeps the one it had, if it had one.
                if (source.HorizontalResolution > 0 && source.VerticalResolution > 0)
                    watermarked.SetResolution(source.HorizontalResolution, source.VerticalResolution);

                // The lower-cased extension chooses both the encoder and the output format, so the
                // bytes are re-encoded in the format the file name implies.
                string ext = Path.GetExtension(imagePath).ToLowerInvariant();
                var encoder = GetEncoder(ext);
                using var outStream = new MemoryStream();
                // JPEG goes through the codec directly so the quality parameter can be passed; if
                // no JPEG encoder is found, the plain Save below is used instead.
                if ((ext == ".jpg" || ext == ".jpeg") && encoder != null)
                {
                    using (var encoderParams = new EncoderParameters(1))
                    {
                        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 98L);
                        watermarked.Save(outStream, encoder, encoderParams);
                    }
                }
                else
                {
                    // For an extension GetImageFormat does not know, the format the source was
                    // decoded from is reused.
                    watermarked.Save(outStream, GetImageFormat(ext) ?? source.RawFormat);
                }

                // The file is overwritten only after encoding has finished in memory, so an
                // exception during encoding leaves the original bytes on disk.
                File.WriteAllBytes(imagePath, outStream.ToArray());
                DebugLog.Write($"[水印] 成功: {imagePath}");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller cannot tell a failed watermark
                // from a skipped one.
                DebugLog.Write($"[水印] 失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Renders the watermark over an in-memory bitmap and returns a NEW bitmap; the source
        /// is not modified, so callers keep ownership of it. When the watermark is disabled a
        /// copy of the source is returned so that callers can always dispose the result safely.
        /// </summary>
        public Bitmap ApplyWatermarkToBitmap(Bitmap source, WatermarkOptions? options = null, WatermarkContext? context = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Every early exit returns a copy and never the source itself, which keeps the rule
            // that the result is always a separate bitmap for the caller to dispose.
            if (!LicenseGate.AllowWatermark || options == null || !options.Enabled)
            {
                return new Bitmap(source);
            }

            if (!LicenseGate.AllowImageWatermark && options.Kind == WatermarkKind.Image)
            {
                DebugLog.Write("[水印] 跳过: 图片水印为付费功能");
                return new Bitmap(source);
            }

            if (options.Kind == WatermarkKind.Image)
            {
                // A null logo (blank or missing path, or an undecodable file) falls back to an
                // unwatermarked copy rather than to the text watermark.
                using var logo = LoadWatermarkImage(options);
                if (logo == null)
                {
                    return new Bitmap(source);
                }

                // Feathering builds a second bitmap. The finally block disposes it after Render
                // has already drawn it into the result.
                bool feather = options.ImageSettings.ImageEdgeFeatherPercent > 0d;
                Bitmap? feathered = feather ? FeatherEdges(logo, options.ImageSettings.ImageEdgeFeatherPercent) : null;
                try
                {
                    var logoToUse = feather ? feathered! : logo;
                    return Render(source, options, context, logoToUse);
                }
                finally
                {
                    feathered?.Dispose();
                }
            }

            // No logo is passed here, so Render takes its text branch.
            return Render(source, options, context, logo: null);
        }

        private static Bitmap Render(Bitmap source, WatermarkOptions options, WatermarkContext? context, Bitmap? logo)
        {
            // Build the result at the source's own dimensions as 32bpp ARGB so that the
            // watermark's alpha survives the composite.
            var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            try
            {
                // The quality settings apply to everything drawn through this Graphics, including
                // the source copy, the logo scaling and the text.
                using var g = Graphics.FromImage(result);
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Drawing the source first makes it the background; the watermark is then drawn on
                // top using its own alpha.
                g.DrawImage(source, 0, 0, source.Width, source.Height);

                // A null logo always leads to text drawing. Called from ApplyWatermarkToBitmap,
                // that only happens for the text kind, because an image kind with no logo returns
                // earlier.
                if (options.Kind == WatermarkKind.Image && logo != null)
                {
                    DrawImageWatermark(g, source.Width, source.Height, options, logo);
                }
                else
                {
                    DrawTextWatermark(g, source.Width, source.Height, options, context);
                }

                return result;
            }
            catch
            {
                // The half-built result is disposed before rethrowing, since the caller never
                // receives it.
                result.Dispose();
                throw;
            }
        }

        private static void DrawTextWatermark(Graphics graphics, int width, int height, WatermarkOptions options, WatermarkContext? context)
        {
            // Placeholders are expanded before the blank check, so a text of only "{file}" with no
            // context draws nothing.
            string text = ExpandVariables(options.Text, context);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Each "|" starts a new line; segments are trimmed and empty ones dropped, so "A || B
            // " gives the two lines "A" and "B".
            string[] lines = text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Text made only of separators, such as " | ", passes the blank check but yields no
            // lines here.
            if (lines.Length == 0)
            {
                return;
            }

            string fontName = ResolveFontName(options.FontName);
            Color baseColor = ParseColor(options.ColorHex);
            // The size starts from the image's shorter side and is then shrunk to fit the width;
            // see ComputeFontSize.
            float fontSize = ComputeFontSize(graphics, lines, width, height, options, fontName);
            // Rows are spaced 1.4 times the font size apart, so 20 px text gives rows 28 px apart;
            // this spacing also sets the block height used for placement.
            float lineHeight = fontSize * 1.4f;

            using var family = new FontFamily(fontName);
            using var font = new Font(family, fontSize, FontStyle.Regular);
            // Opacity sets the brush alpha and replaces any alpha parsed from the color string,
            // because FromArgb(alpha, color) keeps only the color's RGB.
            using var brush = new SolidBrush(Color.FromArgb(ToAlphaByte(options.Active.Opacity), baseColor));

            // The block is as wide as its widest line, measured with the final font.
            float blockWidth = 0f;
            foreach (var line in lines)
            {
                blockWidth = Math.Max(blockWidth, graphics.MeasureString(line, font).Width);
            }
            float blockHeight = lineHeight * lines.Length;

            // Shared by the tiled and single-placement paths. It draws relative to (x, y), so each
            // caller can move and rotate it through the Graphics transform.
            void DrawTextBlock(Graphics g, float x, float y)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    g.DrawString(lines[i], font, brush, x, y + i * lineHeight);
                }
            }

            // Tiled mode ignores anchor and margin and uses only the rotation.
            if (options.Active.Tiled)
            {
                DrawTiled(graphics, width, height, options, DrawTextBlock, blockWidth, blockHeight);
                return;
            }

            // The margin is a percentage of the shorter side, e.g. 2% of a 1000×600 image is 12
            // px.
            float margin = (float)(Math.Min(width, height) * options.Active.MarginPercent / 100d);
            var (x0, y0) = ComputeAnchor(width, height, blockWidth, blockHeight, options.Active.Anchor, margin);
            // The block is anchored first and then rotated about its own center.
            PaintRotated(graphics, DrawTextBlock, x0, y0, blockWidth, blockHeight, options.Active.RotationDeg);
        }

        private static float ComputeFontSize(Graphics graphics, string[] lines, int width, int height, WatermarkOptions options, string fontName)
        {
            // Starts at ScalePercent of the shorter side, e.g. 5% of a 1200×800 image gives 40,
            // with a floor of 8.
            float fontSize = (float)(Math.Min(width, height) * options.Active.ScalePercent / 100d);
            const float minFont = 8f;
            if (fontSize < minFont)
            {
                fontSize = minFont;
            }

            // Guard against watermarks wider than the canvas itself.
            using var family = new FontFamily(fontName);
            // This probe font measures every line at the starting size to find the widest.
            using var probe = new Font(family, fontSize, FontStyle.Regular);
            float maxLine = 0f;
            foreach (var line in lines)
            {
                maxLine = Math.Max(maxLine, graphics.MeasureString(line, probe).Width);
            }

            // If the widest line is wider than 90% of the image, the size is scaled down in
            // proportion: a 1200 px line on a 1000 px image (limit 900) turns 40 into 30.
            float maxAllowed = (float)(width * 0.9);
            if (maxLine > maxAllowed && maxLine > 0)
            {
                fontSize *= maxAllowed / maxLine;
            }

            // The shrink can drop below 8 again, so the floor is applied a second time; very long
            // text on a narrow image can then still be wider than the limit.
            return Math.Max(fontSize, minFont);
        }

        private static void DrawImageWatermark(Graphics graphics, int width, int height, WatermarkOptions options, Bitmap logo)
        {
            int shortSide = Math.Min(width, height);
            // The logo width is ScalePercent of the shorter side, capped at 90% of the image
            // width; its height then follows the logo's aspect ratio.
            float targetWidth = (float)(shortSide * options.Active.ScalePercent / 100d);
            float maxWidth = (float)(width * 0.9);
            if (targetWidth > maxWidth)
            {
                targetWidth = maxWidth;
            }
            // A target width under 2 px draws nothing, neither tiled nor placed.
            if (targetWidth < 2)
            {
                return;
            }

            // A 400×100 logo drawn 300 px wide becomes 75 px tall.
            float targetHeight = targetWidth * ((float)logo.Height / logo.Width);
            float maxHeight = height * 0.9f;
            // If the height is more than 90% of the image height, width and height shrink by the
            // same factor, so the aspect ratio is kept.
            if (targetHeight > maxHeight && targetHeight > 0)
            {
                float shrink = maxHeight / targetHeight;
                targetHeight *= shrink;
                targetWidth *= shrink;
            }

            using var attributes = new ImageAttributes();
            // Only the alpha-scale entry of an otherwise identity matrix is set, so colors stay
            // the same and each pixel's alpha is multiplied by the clamped opacity (0.05 to 1).
            var matrix = new ColorMatrix { Matrix33 = (float)Clamp01(options.Active.Opacity) };
            attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            // The key removes every pixel whose channels all lie between 245 and 255, including
            // near-white areas inside the logo, not only its background.
            if (options.ImageSettings.RemoveWhiteBackground)
            {
                // Treat near-white pixels as transparent so opaque white logo backgrounds blend in.
                attributes.SetColorKey(Color.FromArgb(245, 245, 245), Color.White, ColorAdjustType.Bitmap);
            }

            void DrawLogo(Graphics g, float x, float y)
            {
                // The size is rounded to whole pixels and kept at least 1, because the destination
                // is an integer Rectangle.
                int w = Math.Max(1, (int)Math.Round(targetWidth));
                int h = Math.Max(1, (int)Math.Round(targetHeight));
                // The full logo is drawn through the attributes, so opacity and the color key
                // apply to every copy, tiled or not.
                g.DrawImage(logo, new Rectangle((int)Math.Round(x), (int)Math.Round(y), w, h), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
            }

            if (options.Active.Tiled)
            {
                DrawTiled(graphics, width, height, options, DrawLogo, targetWidth, targetHeight);
                return;
            }

            // Uses the same shorter-side margin rule as the text path.
            float margin = (float)(shortSide * options.Active.MarginPercent / 100d);
            var (x0, y0) = ComputeAnchor(width, height, targetWidth, targetHeight, options.Active.Anchor, margin);
            PaintRotated(graphics, DrawLogo, x0, y0, targetWidth, targetHeight, options.Active.RotationDeg);
        }

        /// <summary>
        /// Applies a soft alpha falloff at the logo's border: pixels within
        /// <paramref name="featherPercent"/>/2 % (of the shorter side) of any edge are faded to
        /// transparent. Operates on a 32bpp ARGB copy; the source is never touched.
        /// </summary>
        private static Bitmap FeatherEdges(Bitmap source, double featherPercent)
        {
            int width = source.Width;
            int height = source.Height;
            // A logo narrower or shorter than 3 px, or a non-positive percent, gets an untouched
            // copy.
            if (width < 3 || height < 3 || featherPercent <= 0)
            {
                return new Bitmap(source);
            }

            // Redrawing into a fresh 32bpp ARGB bitmap gives a known 4-bytes-per-pixel layout for
            // the byte loop below, whatever the source's format.
            var copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try
            {
                using (var g = Graphics.FromImage(copy))
                {
                    g.DrawImage(source, 0, 0, width, height);
                }

                // The feather width is half the percent of the shorter side: 10% on a 200×100 logo
                // gives 5 px.
                float featherPx = (float)(Math.Min(width, height) * featherPercent / 200d);
                // Below one pixel there is nothing to fade, so the plain copy is returned.
                if (featherPx < 1f)
                {
                    return copy;
                }

                var bounds = new Rectangle(0, 0, width, height);
                BitmapData data = copy.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    // Stride can include row padding, so offsets are computed from it rather than
                    // from width × 4.
                    int stride = data.Stride;
                    int total = stride * height;
                    byte[] pixels = new byte[total];
                    // Pixels are copied into a managed array, edited, and copied back in one block
                    // before UnlockBits.
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, total);

                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int offset = y * stride + x * 4;
                            // In this format's memory order, byte 3 of each pixel is alpha.
                            byte alpha = pixels[offset + 3];
                            // Fully transparent pixels are left as they are.
                            if (alpha == 0)
                            {
                                continue;
                            }

                            // Distance in pixels to the nearest edge: 0 on the border, growing
                            // toward the middle.
                            int distance = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                            // Normalized to 0..1 across the feather band. With a 5 px band, a
                            // pixel 2 px in gets 0.4, which the smoothstep below turns into 0.352.
                            float edge = Math.Min(1f, distance / featherPx);
                            edge = edge * edge * (3f - 2f * edge); // smoothstep easing
                            // Alpha is multiplied, not replaced, so existing translucency is kept;
                            // border pixels become fully transparent and pixels beyond the band
                            // keep their alpha.
                            pixels[offset + 3] = (byte)(alpha * edge);
                        }
                    }

                    System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, total);
                }
                finally
                {
                    // Unlocked in finally, so the bitmap can still be used or disposed if the copy
                    // or loop throws.
                    copy.UnlockBits(data);
                }

                return copy;
            }
            catch
            {
                copy.Dispose();
                throw;
            }
        }

        private static Bitmap? LoadWatermarkImage(WatermarkOptions options)
        {
            // A blank or missing path is logged and returned as null, and the caller then draws no
            // watermark.
            if (string.IsNullOrWhiteSpace(options.ImagePath) || !File.Exists(options.ImagePath))
            {
                DebugLog.Write($"[水印] 水印图片不可用: {options.ImagePath}");
                return null;
            }

            try
            {
                // The bytes are read up front, so the Bitmap does not keep the file on disk open.
                byte[] bytes = File.ReadAllBytes(options.ImagePath);
                // GDI+ reads from the stream for as long as the Bitmap lives, so it is left open;
                // a MemoryStream holds no unmanaged resource and is collected with the Bitmap.
                var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            }
            catch (Exception ex)
            {
                // Decode failures are also returned as null instead of thrown.
                DebugLog.Write($"[水印] 水印图片加载失败: {ex.Message}");
                return null;
            }
        }

        // 3x3 placement of the watermark block inside the image; offsets never fall below the margin.
        private static (float X, float Y) ComputeAnchor(int width, int height, float blockWidth, float blockHeight, WatermarkAnchor anchor, float margin)
        {
            float Left() => margin;
            // Centering is clamped to the margin, so a block wider than the canvas starts at the
            // margin instead of at a negative x.
            float CenterX() => Math.Max(margin, (width - blockWidth) / 2f);
            // Width 1000, block 300 and margin 20 give x = 680.
            float Right() => Math.Max(margin, width - blockWidth - margin);
            float Top() => margin;
            float CenterY() => Math.Max(margin, (height - blockHeight) / 2f);
            float Bottom() => Math.Max(margin, height - blockHeight - margin);

            // Any value not matched by the cases below lands at the bottom-right.
            return anchor switch
            {
                WatermarkAnchor.TopLeft => (Left(), Top()),
                WatermarkAnchor.TopCenter => (CenterX(), Top()),
                WatermarkAnchor.TopRight => (Right(), Top()),
                WatermarkAnchor.MidLeft => (Left(), CenterY()),
                WatermarkAnchor.MidCenter => (CenterX(), CenterY()),
                WatermarkAnchor.MidRight => (Right(), CenterY()),
                WatermarkAnchor.BottomLeft => (Left(), Bottom()),
                WatermarkAnchor.BottomCenter => (CenterX(), Bottom()),
                _ => (Right(), Bottom()),
            };
        }

        // Covers the canvas around its center (half the diagonal plus one step) with staggered
        // rows. When the tile count would exceed MaxTiles the tile spacing grows instead, so
        // memory and time stay bounded.
        private const int MaxTiles = 20000;

        private static void DrawTiled(Graphics graphics, int width, int height, WatermarkOptions options, Action<Graphics, float, float> paint, float blockWidth, float blockHeight)
        {
            // Tiles are spaced 1.8 times the block size, with a 12 px minimum, leaving a gap of
            // 80% of the block between copies.
            float stepX = Math.Max(blockWidth * 1.8f, 12f);
            float stepY = Math.Max(blockHeight * 1.8f, 12f);
            // The radius reaches every canvas corner from the center plus one step, so the rotated
            // grid still covers the image at any angle. A 1000×600 image has a half-diagonal of
            // about 583.
            float radius = (float)Math.Sqrt((double)width * width + (double)height * height) / 2f + Math.Max(stepX, stepY);

            long ComputeTileCount(out int halfCols, out int halfRows)
            {
                halfCols = (int)Math.Ceiling(radius / stepX);
                halfRows = (int)Math.Ceiling(radius / stepY);
                // Counts a (2·halfCols+1) by (2·halfRows+1) grid centered on zero. The count is
                // computed as long because tiny steps can make it very large.
                return (2L * halfCols + 1) * (2L * halfRows + 1);
            }

            long tileCount = ComputeTileCount(out int halfCols, out int halfRows);
            if (tileCount > MaxTiles)
            {
                // Scaling both steps by sqrt(count / MaxTiles) divides the count by about that
                // ratio: 80,000 tiles gives a growth of 2 and roughly 20,000 tiles.
                float growth = (float)Math.Sqrt(tileCount / (double)MaxTiles);
                stepX *= growth;
                stepY *= growth;
                // Called again only to get the half-counts for the grown steps; its return value
                // is not used here.
                ComputeTileCount(out halfCols, out halfRows);
            }

            // Saving the state lets the translate and rotate be undone in finally, so later
            // drawing on this Graphics is unaffected.
            var state = graphics.Save();
            try
            {
                // The grid's origin is the canvas center, and the whole grid rotates about it.
                graphics.TranslateTransform(width / 2f, height / 2f);
                graphics.RotateTransform((float)options.Active.RotationDeg);

                for (int row = -halfRows; row <= halfRows; row++)
                {
                    float rowY = row * stepY;
                    // Odd rows shift half a step to the right, giving a staggered brick pattern.
                    float rowOffsetX = (row & 1) == 0 ? 0f : stepX / 2f;
                    for (int col = -halfCols; col <= halfCols; col++)
                    {
                        paint(graphics, col * stepX + rowOffsetX, rowY);
                    }
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Paints at (<paramref name="x"/>,<paramref name="y"/>) of the unrotated canvas, honoring
        /// the watermark rotation around the block's own center.
        /// </summary>
        private static void PaintRotated(Graphics graphics, Action<Graphics, float, float> paint, float x, float y, float blockWidth, float blockHeight, int rotationDeg)
        {
            // With no rotation the block is drawn directly and no transform is saved.
            if (rotationDeg == 0)
            {
                paint(graphics, x, y);
                return;
            }

            var state = graphics.Save();
            try
            {
                // Moves to the block's center, rotates, then moves back by half the block, so the
                // block turns in place and paint draws it at (0, 0).
                graphics.TranslateTransform(x + blockWidth / 2f, y + blockHeight / 2f);
                graphics.RotateTransform(rotationDeg);
                graphics.TranslateTransform(-blockWidth / 2f, -blockHeight / 2f);
                paint(graphics, 0, 0);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        private static string ExpandVariables(string? text, WatermarkContext? context)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Placeholders are matched ignoring case. "{file}" becomes empty without a context,
            // and date and time each read the local clock when the text is expanded.
            return text
                .Replace("{file}", context?.SourceFileName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
                .Replace("{time}", DateTime.Now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the preferred name if it is installed, then the first installed fallback, then the
        /// name of the generic sans-serif family.
        /// </summary>
        private static string ResolveFontName(string? preferred)
        {
            if (!string.IsNullOrWhiteSpace(preferred) && InstalledFonts.Contains(preferred))
            {
                return preferred;
            }

            foreach (var candidate in FallbackFonts)
            {
                if (InstalledFonts.Contains(candidate))
                {
                    return candidate;
                }
            }

            return FontFamily.GenericSansSerif.Name;
        }

        private static Color ParseColor(string? hex)
        {
            try
            {
                // "#RRGGBB" or "#AARRGGBB"
                string value = (hex ?? string.Empty).Trim().TrimStart('#');
                // Only 6 or 8 hex digits are accepted after any leading "#" characters are
                // stripped; "#FF8000" gives red 255, green 128, blue 0 at full alpha.
                if ((value.Length == 6 || value.Length == 8) && uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                {
                    if (value.Length == 8)
                    {
                        // Eight digits are read as AARRGGBB, so "80FF0000" gives alpha 128 and red
                        // 255.
                        return Color.FromArgb((byte)((rgba >> 24) & 0xFF), (byte)((rgba >> 16) & 0xFF), (byte)((rgba >> 8) & 0xFF), (byte)(rgba & 0xFF));
                    }

                    return Color.FromArgb(255, (byte)((rgba >> 16) & 0xFF), (byte)((rgba >> 8) & 0xFF), (byte)(rgba & 0xFF));
                }
            }
            catch
            {
            }

            // Anything else, including null, a wrong length or a non-hex digit, falls back to
            // gray.
            return Color.Gray;
        }

        private static int ToAlphaByte(double opacity)
        {
            // Opacity 0.5 gives 127.5, which Math.Round's default round-to-even turns into 128.
            return (int)Math.Round(255d * Clamp01(opacity));
        }

        private static double Clamp01(double value)
        {
            if (double.IsNaN(value))
            {
                return 1d;
            }

            // NaN counts as fully opaque. Other values are clamped to 0.05..1, so an opacity of 0
            // still draws at 0.05.
            return value < 0.05 ? 0.05 : (value > 1d ? 1d : value);
        }

        /// <summary>
        /// Maps a lower-cased extension to a GDI+ format; unknown extensions return null so the
        /// caller can reuse the source format.
        /// </summary>
        internal static ImageFormat? GetImageFormat(string extension)
        {
            return extension switch
            {
                ".png" => ImageFormat.Png,
                ".jpg" or ".jpeg" => ImageFormat.Jpeg,
                ".bmp" => ImageFormat.Bmp,
                ".gif" => ImageFormat.Gif,
                ".tif" or ".tiff" => ImageFormat.Tiff,
                _ => null
            };
        }

        private static ImageCodecInfo? GetEncoder(string extension)
        {
            // The extension is mapped to a MIME type, which selects the codec; only the JPEG
            // branch of ApplyWatermark uses the returned codec.
            string? mime = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".bmp" => "image/bmp",
                ".gif" => "image/gif",
                ".tiff" => "image/tiff",
                _ => null
            };
            return GetEncoderByMimeType(mime);
        }

        private static ImageCodecInfo? GetEncoderByMimeType(string? mimeType)
        {
            var encoders = ImageCodecInfo.GetImageEncoders();
            // Matched by the exact MIME string; a null MIME matches no encoder, so the result is
            // null.
            return encoders.FirstOrDefault(c => c.MimeType == mimeType);
        }
    }
}
