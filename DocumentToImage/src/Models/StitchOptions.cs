namespace DocumentToImage.Models;

/// <summary>多页拼接的排布方式。</summary>
public enum StitchLayout
{
    Vertical,
    Horizontal,
    Grid2x2,
    Grid2x3,
    Grid3x3,
    Grid3x4,
    Grid4x4,
    Custom
}

/// <summary>多页拼接设置。</summary>
public class StitchOptions
{
    public bool Enabled { get; set; }
    public StitchLayout Layout { get; set; } = StitchLayout.Vertical;
    /// <summary>自定义行数（Custom 时使用，1–50）。</summary>
    public int Rows { get; set; } = 2;
    /// <summary>自定义列数（Custom 时使用，1–50）。</summary>
    public int Cols { get; set; } = 2;
    /// <summary>页间距（像素，0–200）。</summary>
    public int Gap { get; set; } = 10;
    public bool ShowPageNumber { get; set; }
    public bool DrawBorder { get; set; }
    public string PageRange { get; set; } = string.Empty;

    public StitchOptions Clone() => (StitchOptions)MemberwiseClone();
}
