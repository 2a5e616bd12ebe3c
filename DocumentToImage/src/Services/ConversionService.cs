using DocumentToImage.Models;

namespace DocumentToImage.Services;

/// <summary>一个文件的转换结果。</summary>
public sealed record ConversionResult(bool Success, string? ErrorMessage = null);

public interface IConversionService
{
    event EventHandler<int>? ProgressChanged;
    event EventHandler<string>? LogMessage;
    Task<ConversionResult> ConvertAsync(string filePath, ConversionOptions options);
}

/// <summary>
/// 按文档类型挑选转换器：PDF 直接渲染；Word / PowerPoint 经 Office 或 WPS（COM，在 STA 线程上）。
/// 选项先过 LicenseGate；启用拼接时再把本文档的逐页图片拼成大图。
/// </summary>
public sealed class ConversionService : IConversionService
{
    // 批量进度由 MainViewModel 按文件计算；单个文件内没有更细的进度可报。
#pragma warning disable CS0067
    public event EventHandler<int>? ProgressChanged;
#pragma warning restore CS0067
    public event EventHandler<string>? LogMessage;

    public Task<ConversionResult> ConvertAsync(string filePath, ConversionOptions options)
        => Task.Run(() => Convert(filePath, LicenseGate.Apply(options)));

    private ConversionResult Convert(string filePath, ConversionOptions options)
    {
        var lang = LanguageService.Instance;
        var fileName = Path.GetFileName(filePath);
        LogMessage?.Invoke(this, lang.LogStarting + fileName);
        try
        {
            List<string>? images;
            string success;
            switch (SelectedFile.GetDocumentType(filePath))
            {
                case DocumentType.Pdf:
                    LogMessage?.Invoke(this, lang.LogConverting + fileName);
                    var pdf = new PdfConverter(options);
                    images = pdf.Convert(filePath) ? pdf.GetGeneratedImages() : null;
                    if (images is null) return Fail(lang.PdfConversionFailed + ": " + fileName);
                    success = lang.PdfConvertedSuccess;
                    break;
                case DocumentType.Word:
                    if (!IsInstalled(WordConverter.WordProgIds)) return Fail(lang.ErrorNoWord);
                    LogMessage?.Invoke(this, lang.LogConverting + fileName);
                    // 只有 Word 的 COM 导出计入超时；导出的 PDF 在本线程渲染。超时则不释放：卡住的 COM 对象只归 STA 线程。
                    var word = new WordConverter(options);
                    images = OfficeStaRunner.Run(() => word.Convert(filePath)) ? word.GetGeneratedImages() : null;
                    word.Dispose();
                    if (images is not { Count: > 0 }) return Fail(lang.WordConversionFailed + ": " + fileName);
                    success = lang.WordConvertedSuccess;
                    break;
                case DocumentType.PowerPoint:
                    if (!IsInstalled(PptConverter.PptProgIds)) return Fail(lang.ErrorNoPpt);
                    LogMessage?.Invoke(this, lang.LogConverting + fileName);
                    var (slides, fonts, restricted) = OfficeStaRunner.Run(() =>
                    {
                        using var ppt = new PptConverter(options);
                        var ok = ppt.Convert(filePath);
                        return (ok ? ppt.GetGeneratedImages() : null, ppt.EmbeddedFonts.ToList(), ppt.HasRestrictedFonts);
                    });
                    if (fonts.Count > 0) LogMessage?.Invoke(this, lang.PptEmbeddedFontNotice(fonts, restricted));
                    images = slides;
                    if (images is null) return Fail(lang.PptConversionFailed + ": " + fileName);
                    success = lang.PptConvertedSuccess;
                    break;
                default:
                    return Fail(lang.ErrorUnsupportedFormat + ": " + fileName);
            }

            if (options.Stitch?.Enabled == true)
            {
                var baseName = options.BaseFileName ?? Path.GetFileNameWithoutExtension(filePath);
                LogMessage?.Invoke(this, lang.StitchResult(PageStitcher.Stitch(images, options, baseName).Count));
            }
            LogMessage?.Invoke(this, success + ": " + fileName);
            return new ConversionResult(true);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[转换] {fileName} 失败: {ex}");
            return Fail(lang.ErrorConversionFailed + ": " + ex.Message);
        }

        // 失败信息只随结果返回，由 MainViewModel 记入日志一次。
        ConversionResult Fail(string message) => new(false, message);
    }

    private static bool IsInstalled(string[] progIds) => progIds.Any(id => Type.GetTypeFromProgID(id) is not null);
}
