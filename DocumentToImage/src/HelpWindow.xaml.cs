using System.ComponentModel;
using System.Windows;
using DocumentToImage.Services;

namespace DocumentToImage;

/// <summary>使用帮助（帮助菜单打开）：一页简短的使用说明。</summary>
public partial class HelpWindow : Window, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string LTitle => LanguageService.Instance.HelpGuide;
    public string LClose => LanguageService.Instance.Close;
    /// <summary>
    /// Chinese and English are expression-bodied properties rather than fields. The trial limits
    /// are therefore read each time the body is built.
    /// </summary>
    public string LBody => LanguageService.Instance.IsChinese ? Chinese : English;

    /// <summary>
    /// Keep the two texts in step: both use the same seven numbered steps.
    /// </summary>
    private static string Chinese =>
        "1. 添加文档：点「添加文件」，或把 Word、PPT、PDF 文件拖到窗口里；正式版还可「添加目录」整批导入。\n\n" +
        "2. 设置输出：选择输出目录、图片分辨率 (DPI)、输出格式 (PNG / JPEG / BMP) 和每个文件转换的页数。\n\n" +
        "3. 水印：勾选「添加水印」，点「设置」选择文字或图片水印，调整位置、大小、透明度和角度；右侧实时预览。文字可用 {file} {date} {time}，用 | 分行。\n\n" +
        "4. 多页拼接：启用后按纵向、横向、宫格或自定义行列把多页合成大图，一张放不下会自动续页；水印只加在拼好的大图上。\n\n" +
        "5. 转换：点「开始转换」。转换中可暂停、继续或停止（当前文件完成后生效），日志区显示每个文件的结果。\n\n" +
        "6. Word 与 PPT 需要本机安装 Microsoft Office 或 WPS；PDF 不需要。\n\n" +
        $"7. 试用版每个文件最多 {LicenseGate.TrialMaxPagesPerFile} 页、单次最多 {LicenseGate.TrialMaxFilesPerBatch} 个文件；在「文件 → 激活软件」输入激活码解除限制。";

    private static string English =>
        "1. Add documents: click Add Files, or drag Word, PPT and PDF files onto the window. The full version can also import a whole folder.\n\n" +
        "2. Output: choose the output folder, the resolution (DPI), the format (PNG / JPEG / BMP) and how many pages of each file to convert.\n\n" +
        "3. Watermark: tick Add watermark and open Settings to pick a text or image watermark and set its position, size, opacity and angle, with a live preview. Text may use {file} {date} {time}, and | starts a new line.\n\n" +
        "4. Multi-page stitch: combines pages into one image (vertical, horizontal, grids or custom rows × columns); pages that do not fit continue on another image, and the watermark goes on the stitched image only.\n\n" +
        "5. Convert: click Start Conversion. Pause, resume or stop take effect after the current file; the log shows the result of each file.\n\n" +
        "6. Word and PPT files need Microsoft Office or WPS on this computer; PDF files do not.\n\n" +
        $"7. The trial converts at most {LicenseGate.TrialMaxPagesPerFile} pages per file and {LicenseGate.TrialMaxFilesPerBatch} files per batch; enter a license key under File → Activate License to remove the limits.";

    public HelpWindow()
    {
        InitializeComponent();
        WindowSizing.ClampToWorkArea(this);
        DataContext = this;
        // The handler is kept in a local so that the same delegate instance can be removed on
        // Closed.
        EventHandler onLanguageChanged = (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        LanguageService.Instance.LanguageChanged += onLanguageChanged;
        Closed += (_, _) => LanguageService.Instance.LanguageChanged -= onLanguageChanged;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
