/*
 * Checks whether a user-chosen file can serve as a watermark image, returning either a rejection
 * with a localized message or an accepted result with size, format, alpha and an optional warning.
 * Validate runs cheap checks first (existence, byte size), then DetectFormat sniffs the leading
 * bytes, and only then is the file fully decoded to read its dimensions and pixel format.
 * IsExtensionAllowed and DialogFilter are separate helpers for file pickers, and Validate itself
 * never consults the extension list.
 */
using System.Drawing;
using System.IO;
using System.Text;

namespace DocumentToImage.Services;

public static class WatermarkImageValidator
{
    /// <summary>
    /// 2 MiB, i.e. 2097152 bytes; the error message receives this divided by 1 MiB, so it shows 2.
    /// </summary>
    public const long MaxFileBytes = 2L * 1024L * 1024L;
    public const int MinDimension = 32;
    public const int MaxDimension = 2048;
    public const int RecommendedDimension = 256;

    /// <summary>
    /// Compares the lowercased extension against AllowedExtensions, so ".PNG" and ".png" both pass;
    /// a name with no extension yields an empty string and is rejected.
    /// </summary>
    public static bool IsExtensionAllowed(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return AllowedExtensions.Contains(ext);
    }

    public static string DialogFilter =>
        "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|" +
        "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|" +
        "All files (*.*)|*.*";

    public static WatermarkImageValidationResult Validate(string path)
    {
        var lang = LanguageService.Instance;
        // A missing path and an unreadable length both report the same not-found message with
        // Unknown format.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrImageNotFound, WatermarkImageFormat.Unknown);

        long fileBytes;
        try { fileBytes = new FileInfo(path).Length; }
        catch { return WatermarkImageValidationResult.Reject(lang.WatermarkErrImageNotFound, WatermarkImageFormat.Unknown); }

        // The size limit is applied before any content is read, so oversized files are never
        // opened for sniffing or decoding.
        if (fileBytes > MaxFileBytes)
            return WatermarkImageValidationResult.Reject(
                lang.WatermarkErrImageTooLarge(MaxFileBytes / (1024L * 1024L)),
                WatermarkImageFormat.Unknown);

        // WebP and SVG are named explicitly so the user gets a specific message instead of the
        // generic not-an-image one.
        var format = DetectFormat(path);
        if (format == WatermarkImageFormat.WebP)
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrWebPUnsupported, format);
        if (format == WatermarkImageFormat.Svg)
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrSvgUnsupported, format);
        if (format == WatermarkImageFormat.Unknown)
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrNotImage, format);

        int width, height;
        bool hasAlpha;
        try
        {
            // Decoding from an in-memory copy means the image works on a buffer rather than an
            // open handle on the file; validateImageData asks the decoder to check the data, so
            // corrupt files end up in the catch below.
            using var ms = new MemoryStream(File.ReadAllBytes(path));
            using var img = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
            width = img.Width;
            height = img.Height;
            hasAlpha = Image.IsAlphaPixelFormat(img.PixelFormat);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[水印] 图片解码失败: " + ex.GetType().Name + ": " + ex.Message);
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrImageDecodeFailed, format);
        }

        // Each side is checked separately: a 40x20 image fails the minimum even though its larger
        // side is fine.
        if (width < MinDimension || height < MinDimension)
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrImageTooSmall(MinDimension), format);

        if (width > MaxDimension || height > MaxDimension)
            return WatermarkImageValidationResult.Reject(lang.WatermarkErrImageTooBig(MaxDimension), format);

        // Only one warning is kept, chosen in order: a missing alpha channel wins over a large
        // size, so a 1000x1000 JPEG warns about alpha only.
        string? warning = null;
        if (!hasAlpha)
            warning = lang.WatermarkWarnNoAlpha;
        else if (Math.Max(width, height) > RecommendedDimension)
            warning = lang.WatermarkWarnImageLarge(RecommendedDimension);
        else if ((double)Math.Max(width, height) / Math.Min(width, height) > 20)
            warning = lang.WatermarkWarnAspectRatio;

        return new WatermarkImageValidationResult
        {
            Accepted = true,
            WarningMessage = warning,
            Format = format,
            HasAlpha = hasAlpha,
            Width = width,
            Height = height,
            FileBytes = fileBytes,
        };
    }

    /// <summary>
    /// Reads at most 64 leading bytes and classifies them; any I/O failure or an empty file gives
    /// Unknown.
    /// </summary>
    private static WatermarkImageFormat DetectFormat(string path)
    {
        byte[] head;
        try
        {
            using var fs = File.OpenRead(path);
            head = new byte[(int)Math.Min(64L, fs.Length)];
            int read = fs.Read(head, 0, head.Length);
            // A short read trims the buffer so signature checks never compare stale zero bytes.
            if (read < head.Length) Array.Resize(ref head, read);
        }
        catch
        {
            return WatermarkImageFormat.Unknown;
        }

        if (head.Length == 0) return WatermarkImageFormat.Unknown;

        {
            // A byte-order mark or leading nulls are stripped so XML or SVG text is still
            // recognized; this text test runs before the binary signatures.
            string text = Encoding.UTF8.GetString(head).TrimStart('\uFEFF', '\0');
            if (text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                return WatermarkImageFormat.Svg;
        }

        if (StartsWith(head, PngSignature)) return WatermarkImageFormat.Png;
        if (StartsWith(head, JpegSignature)) return WatermarkImageFormat.Jpeg;
        if (StartsWith(head, BmpSignature)) return WatermarkImageFormat.Bmp;
        if (StartsWith(head, GifSignature)) return WatermarkImageFormat.Gif;
        if (StartsWith(head, TiffLittleSignature) || StartsWith(head, TiffBigSignature))
            return WatermarkImageFormat.Tiff;
        // Besides the four-byte RIFF prefix, bytes 8 to 11 must spell "WEBP", so at least 12 bytes
        // are required.
        if (head.Length >= 12 && StartsWith(head, WebPRiffSignature) &&
            head[8] == (byte)'W' && head[9] == (byte)'E' && head[10] == (byte)'B' && head[11] == (byte)'P')
            return WatermarkImageFormat.WebP;

        return WatermarkImageFormat.Unknown;
    }

    /// <summary>
    /// Prefix match; data shorter than the signature never matches.
    /// </summary>
    private static bool StartsWith(byte[] data, params byte[] signature)
    {
        if (data.Length < signature.Length) return false;
        for (int i = 0; i < signature.Length; i++)
            if (data[i] != signature[i]) return false;
        return true;
    }

    /// <summary>
    /// Display name for a detected format, with "?" for Unknown or any other value.
    /// </summary>
    public static string FormatName(WatermarkImageFormat format) => format switch
    {
        WatermarkImageFormat.Png => "PNG",
        WatermarkImageFormat.Jpeg => "JPEG",
        WatermarkImageFormat.Bmp => "BMP",
        WatermarkImageFormat.Gif => "GIF",
        WatermarkImageFormat.Tiff => "TIFF",
        WatermarkImageFormat.WebP => "WebP",
        WatermarkImageFormat.Svg => "SVG",
        _ => "?",
    };

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] JpegSignature = [255, 216, 255];
    private static readonly byte[] BmpSignature = [66, 77];
    private static readonly byte[] GifSignature = [71, 73, 70, 56];
    private static readonly byte[] TiffLittleSignature = [73, 73, 42, 0];
    private static readonly byte[] TiffBigSignature = [77, 77, 0, 42];
    private static readonly byte[] WebPRiffSignature = [82, 73, 70, 70];

    private static readonly string[] AllowedExtensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];
}
