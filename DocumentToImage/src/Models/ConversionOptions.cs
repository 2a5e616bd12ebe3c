namespace DocumentToImage.Models;

/// <summary>一次转换的设置。</summary>
public class ConversionOptions
{
    public string OutputPath { get; set; } = string.Empty;
    public int Dpi { get; set; } = 150;
    /// <summary>png / jpg / bmp。</summary>
    public string Format { get; set; } = "png";
    /// <summary>每个文件最多转换的页数；0 = 全部。</summary>
    public int MaxPages { get; set; }
    /// <summary>输出文件名前缀；为空时取源文件名。</summary>
    public string? BaseFileName { get; set; }
    public bool AddWatermark { get; set; }
    public WatermarkOptions? Watermark { get; set; }
    public StitchOptions? Stitch { get; set; }
}
