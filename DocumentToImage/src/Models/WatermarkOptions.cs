using System.Text.Json.Serialization;

namespace DocumentToImage.Models;

public enum WatermarkKind
{
    Text,
    Image
}

/// <summary>水印在页面上的九宫格位置（非平铺时）。</summary>
public enum WatermarkAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MidLeft,
    MidCenter,
    MidRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

/// <summary>一种水印（文字或图片）各自保存的外观设置。</summary>
public class WatermarkLayerSettings
{
    /// <summary>占页面短边的百分比：文字 1–10，图片 5–60。</summary>
    public double ScalePercent { get; set; }
    /// <summary>不透明度 0–1。</summary>
    public double Opacity { get; set; }
    public WatermarkAnchor Anchor { get; set; } = WatermarkAnchor.BottomRight;
    public bool Tiled { get; set; }
    public int RotationDeg { get; set; }
    /// <summary>距页边的留白，占短边的百分比。</summary>
    public double MarginPercent { get; set; } = 3;
    /// <summary>仅图片水印：近白像素视为透明。</summary>
    public bool RemoveWhiteBackground { get; set; }
    /// <summary>仅图片水印：边缘柔化百分比，0 = 不柔化。</summary>
    public double ImageEdgeFeatherPercent { get; set; }

    public WatermarkLayerSettings Clone() => (WatermarkLayerSettings)MemberwiseClone();
}

/// <summary>水印设置。文字与图片各有一份外观设置，切换类型时互不覆盖。</summary>
public class WatermarkOptions
{
    public bool Enabled { get; set; }
    public WatermarkKind Kind { get; set; } = WatermarkKind.Text;
    /// <summary>文字内容：| 分行，可用 {file} {date} {time}。</summary>
    public string Text { get; set; } = "{file}|{date}";
    public string FontName { get; set; } = "Microsoft YaHei";
    public string ColorHex { get; set; } = "#808080";
    /// <summary>导入到本地水印目录后的图片路径。</summary>
    public string? ImagePath { get; set; }

    public WatermarkLayerSettings TextSettings { get; set; } = new() { ScalePercent = 5, Opacity = 0.35 };
    public WatermarkLayerSettings ImageSettings { get; set; } = new() { ScalePercent = 20, Opacity = 0.6 };

    /// <summary>当前类型的外观设置。</summary>
    [JsonIgnore]
    public WatermarkLayerSettings Active => Kind == WatermarkKind.Image ? ImageSettings : TextSettings;

    public WatermarkOptions Clone()
    {
        var copy = (WatermarkOptions)MemberwiseClone();
        copy.TextSettings = TextSettings.Clone();
        copy.ImageSettings = ImageSettings.Clone();
        return copy;
    }
}

/// <summary>渲染水印时的文档信息，用于展开 {file} 等变量。</summary>
public class WatermarkContext
{
    public string? SourceFileName { get; set; }
    public int PageIndex { get; set; }
    public int PageCount { get; set; }
}
