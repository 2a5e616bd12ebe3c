/*
 * Names the watermark image kinds detected from file headers; Unknown is the zero default.
 */
namespace DocumentToImage.Services;

/// <summary>按文件头识别出的水印图片格式。</summary>
public enum WatermarkImageFormat
{
    Unknown,
    Png,
    Jpeg,
    Bmp,
    Gif,
    Tiff,
    WebP,
    Svg
}
