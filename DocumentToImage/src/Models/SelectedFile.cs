namespace DocumentToImage.Models;

public enum DocumentType
{
    Unknown,
    Word,
    PowerPoint,
    Pdf
}

/// <summary>文件列表里的一项。</summary>
public class SelectedFile
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    public DocumentType DocumentType { get; set; }

    /// <summary>按扩展名判断文档类型（不区分大小写）。</summary>
    public static DocumentType GetDocumentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".doc" or ".docx" => DocumentType.Word,
        ".ppt" or ".pptx" => DocumentType.PowerPoint,
        ".pdf" => DocumentType.Pdf,
        _ => DocumentType.Unknown
    };
}
