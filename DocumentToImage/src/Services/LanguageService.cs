/*
 * Supplies every user-facing string of the application in Simplified Chinese or English from one
 * shared instance, choosing the text on each read by comparing the current language code with
 * "zh-CN". Each text property is computed on access rather than stored, so changing
 * CurrentLanguage changes every result at once. The setter then raises PropertyChanged for the
 * language flags and for a fixed list of text properties, so bound controls read them again, and
 * finally fires LanguageChanged for code that builds its own text. A few members are methods that
 * build sentences from counts, sizes or font lists. Several trial and license strings embed limits
 * read from LicenseGate and LicenseService each time they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DocumentToImage.Services
{
    /// <summary>
    /// The only state is the current language code and the event subscribers; every text member
    /// derives its result from that code alone, so nothing needs resetting when the language
    /// changes.
    /// </summary>
    public class LanguageService : INotifyPropertyChanged
    {
        /// <summary>
        /// Instance creates the object on its first read and returns the same one afterwards. The
        /// class declares no constructor, so the implicit public one remains, and a separately
        /// created instance would keep its own language code, apart from the shared one.
        /// </summary>
        private static LanguageService? _instance;
        public static LanguageService Instance => _instance ??= new LanguageService();

        /// <summary>
        /// Raised by OnPropertyChanged once per property name; a language switch raises a long
        /// series of these events, one name each, rather than a single event with an empty name.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Starts as "zh-CN", so Chinese text is shown until something assigns another code. Any
        /// code other than "zh-CN" produces English text, because every text property tests only
        /// IsChinese; for example, "fr-FR" yields English strings.
        /// </summary>
        private string _currentLanguage = "zh-CN";
        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                // Assigning the code that is already current returns without raising anything, so
                // repeated assignments, such as reapplying a saved setting, trigger no UI refresh.
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    // The order matters: the field and flags change first, then the listed text
                    // properties are announced, and LanguageChanged fires last. Going from "zh-CN"
                    // to "en-US" raises CurrentLanguage, IsChinese and IsEnglish, then each name
                    // in RefreshAllTextProperties, then LanguageChanged once.
                    OnPropertyChanged(nameof(CurrentLanguage));
                    OnPropertyChanged(nameof(IsChinese));
                    OnPropertyChanged(nameof(IsEnglish));
                    // This call is synchronous, so every PropertyChanged handler has finished
                    // before LanguageChanged is raised on the next line, and handlers of that
                    // event see bindings already showing the new language.
                    RefreshAllTextProperties();
                    LanguageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
        /// Raises one change notification per listed name, which makes bindings fetch those
        /// properties again in the new language. Only the names listed here are announced. Others,
        /// such as the pause and stop strings, the update prompts, the EULA strings and most
        /// watermark labels, send no notification on a switch and show new text only when a
        /// consumer reads them again, for example from a LanguageChanged handler. A new bound
        /// property needs its own line here to follow a switch.
        /// </summary>
        private void RefreshAllTextProperties()
        {
            OnPropertyChanged(nameof(AppTitle));
            OnPropertyChanged(nameof(DragDropHint));
            OnPropertyChanged(nameof(BrowseFiles));
            OnPropertyChanged(nameof(AddByDirectory));
            OnPropertyChanged(nameof(SelectedFiles));
            OnPropertyChanged(nameof(FileCount));
            OnPropertyChanged(nameof(Clear));
            OnPropertyChanged(nameof(OutputDirectory));
            OnPropertyChanged(nameof(Resolution));
            OnPropertyChanged(nameof(OutputFormat));
            OnPropertyChanged(nameof(Language));
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(AllPages));
            OnPropertyChanged(nameof(StartConvert));
            OnPropertyChanged(nameof(Ready));
            OnPropertyChanged(nameof(Completed));
            OnPropertyChanged(nameof(AllSuccess));
            OnPropertyChanged(nameof(About));
            OnPropertyChanged(nameof(MenuFile));
            OnPropertyChanged(nameof(MenuHelp));
            OnPropertyChanged(nameof(HelpGuide));
            OnPropertyChanged(nameof(OpenFolder));
            OnPropertyChanged(nameof(OpenFolderTip));
            OnPropertyChanged(nameof(TipActivateNow));
            OnPropertyChanged(nameof(TipBrowseFiles));
            OnPropertyChanged(nameof(TipAddDirectory));
            OnPropertyChanged(nameof(TipClear));
            OnPropertyChanged(nameof(TipRemoveFile));
            OnPropertyChanged(nameof(TipBrowseOutput));
            OnPropertyChanged(nameof(TipWatermarkSettings));
            OnPropertyChanged(nameof(TipStartConvert));
            OnPropertyChanged(nameof(MenuExit));
            OnPropertyChanged(nameof(CheckUpdate));
            OnPropertyChanged(nameof(LogStarting));
            OnPropertyChanged(nameof(LogSuccess));
            OnPropertyChanged(nameof(LogFailed));
            OnPropertyChanged(nameof(LogException));
            OnPropertyChanged(nameof(LogConverting));
            OnPropertyChanged(nameof(LogConvertingStatus));
            OnPropertyChanged(nameof(StitchTrialNotice));
            OnPropertyChanged(nameof(StitchEnableLabel));
            OnPropertyChanged(nameof(StitchEnableTooltip));
            OnPropertyChanged(nameof(StitchLayoutTooltip));
            OnPropertyChanged(nameof(StitchGapLabel));
            OnPropertyChanged(nameof(StitchGapTooltip));
            OnPropertyChanged(nameof(StitchShowPageNumberLabel));
            OnPropertyChanged(nameof(StitchShowPageNumberTooltip));
            OnPropertyChanged(nameof(StitchDrawBorderLabel));
            OnPropertyChanged(nameof(StitchDrawBorderTooltip));
            OnPropertyChanged(nameof(StitchRowsTooltip));
            OnPropertyChanged(nameof(StitchColsTooltip));
            OnPropertyChanged(nameof(StitchLayoutVertical));
            OnPropertyChanged(nameof(StitchLayoutHorizontal));
            OnPropertyChanged(nameof(StitchLayoutGrid2x2));
            OnPropertyChanged(nameof(StitchLayoutGrid2x3));
            OnPropertyChanged(nameof(StitchLayoutGrid3x3));
            OnPropertyChanged(nameof(StitchLayoutGrid3x4));
            OnPropertyChanged(nameof(StitchLayoutGrid4x4));
            OnPropertyChanged(nameof(StitchLayoutCustom));
            OnPropertyChanged(nameof(ButtonOk));
            OnPropertyChanged(nameof(WatermarkImageTrialNotice));
            OnPropertyChanged(nameof(NoDocumentFound));
            OnPropertyChanged(nameof(NoDocumentInFolder));
            OnPropertyChanged(nameof(FolderName));
            OnPropertyChanged(nameof(ErrorNoOffice));
            OnPropertyChanged(nameof(ErrorNoWord));
            OnPropertyChanged(nameof(ErrorNoPpt));
            OnPropertyChanged(nameof(ErrorUnsupportedFormat));
            OnPropertyChanged(nameof(ErrorConversionFailed));
            OnPropertyChanged(nameof(Dpi72));
            OnPropertyChanged(nameof(Dpi150));
            OnPropertyChanged(nameof(Dpi200));
            OnPropertyChanged(nameof(Dpi300));
            OnPropertyChanged(nameof(FormatPng));
            OnPropertyChanged(nameof(FormatJpeg));
            OnPropertyChanged(nameof(FormatBmp));
            OnPropertyChanged(nameof(Page1));
            OnPropertyChanged(nameof(Page2));
            OnPropertyChanged(nameof(Page5));
            OnPropertyChanged(nameof(Page10));
            OnPropertyChanged(nameof(Page20));
            OnPropertyChanged(nameof(Page50));
            OnPropertyChanged(nameof(Page100));
            OnPropertyChanged(nameof(LanguageChinese));
            OnPropertyChanged(nameof(LanguageEnglish));
            OnPropertyChanged(nameof(AboutTitle));
            OnPropertyChanged(nameof(LAppName));
            OnPropertyChanged(nameof(LSubTitle));
            OnPropertyChanged(nameof(LDescription));
            OnPropertyChanged(nameof(LDescription1));
            OnPropertyChanged(nameof(LDescription2));
            OnPropertyChanged(nameof(Developer));
            OnPropertyChanged(nameof(ContactEmail));
            OnPropertyChanged(nameof(SoftwareType));
            OnPropertyChanged(nameof(Shareware));
            OnPropertyChanged(nameof(Privacy));
            OnPropertyChanged(nameof(OpenSourceNotices));
            OnPropertyChanged(nameof(WebsiteLabel));
            OnPropertyChanged(nameof(SoftwareCopyright));
            OnPropertyChanged(nameof(Close));
            OnPropertyChanged(nameof(Settings));
            OnPropertyChanged(nameof(StartWithWindows));
            OnPropertyChanged(nameof(MinimizeToTray));
            OnPropertyChanged(nameof(ShowWindow));
            OnPropertyChanged(nameof(MinimizedToTray));
            OnPropertyChanged(nameof(ActivateMenu));
            OnPropertyChanged(nameof(ActivateMenuActivated));
            OnPropertyChanged(nameof(RegisterTitle));
            OnPropertyChanged(nameof(RegisterSubtitle));
            OnPropertyChanged(nameof(RegisterLicensedTo));
            OnPropertyChanged(nameof(RegisterLicensedToUnknown));
            OnPropertyChanged(nameof(RegisterLicenseKey));
            OnPropertyChanged(nameof(RegisterLicenseKeyHint));
            OnPropertyChanged(nameof(RegisterActivate));
            OnPropertyChanged(nameof(RegisterDeactivate));
            OnPropertyChanged(nameof(RegisterPurchaseHint));
            OnPropertyChanged(nameof(RegisterStatusPrefix));
            OnPropertyChanged(nameof(RegisterStatusTrial));
            OnPropertyChanged(nameof(RegisterStatusActivated));
            OnPropertyChanged(nameof(RegisterStatusInvalid));
            OnPropertyChanged(nameof(RegisterInvalidMessage));
            OnPropertyChanged(nameof(RegisterStatusMachineMismatch));
            OnPropertyChanged(nameof(RegisterStatusExpired));
            OnPropertyChanged(nameof(RegisterStatusNotConfigured));
            OnPropertyChanged(nameof(RegisterEmptyKey));
            OnPropertyChanged(nameof(RegisterSuccess));
            OnPropertyChanged(nameof(RegisterPerpetual));
            OnPropertyChanged(nameof(RegisterExpiresAt));
            OnPropertyChanged(nameof(RegisterDeactivateConfirm));
            OnPropertyChanged(nameof(RegisterActivating));
            OnPropertyChanged(nameof(RegisterStatusRevoked));
            OnPropertyChanged(nameof(RegisterStatusUnbound));
            OnPropertyChanged(nameof(RegisterStatusGrace));
            OnPropertyChanged(nameof(RegisterOfflineActivated));
            OnPropertyChanged(nameof(RegisterConfirmedActivated));
            OnPropertyChanged(nameof(RegisterDeviceLimitNotice));
            OnPropertyChanged(nameof(RegisterRevokedMessage));
            OnPropertyChanged(nameof(RegisterSelfService));
            OnPropertyChanged(nameof(TrialTitle));
            OnPropertyChanged(nameof(TrialNotice));
            OnPropertyChanged(nameof(ActivateNow));
            OnPropertyChanged(nameof(TrialDirectoryImportBlocked));
            OnPropertyChanged(nameof(TrialFileLimitReached));
            OnPropertyChanged(nameof(TrialPageLimitApplied));
            OnPropertyChanged(nameof(TrialPageHint));
            OnPropertyChanged(nameof(WatermarkEdgeFeather));
        }

        /// <summary>
        /// Both flags are false for any code other than these two; the text then falls back to
        /// English, since only IsChinese is consulted.
        /// </summary>
        public bool IsChinese => _currentLanguage == "zh-CN";
        public bool IsEnglish => _currentLanguage == "en-US";

        /// <summary>
        /// Fired after all property notifications when the language really changes, and also by
        /// NotifyLanguageChanged with no change at all. Handlers receive EventArgs.Empty and must
        /// read CurrentLanguage or the text properties themselves.
        /// </summary>
        public event EventHandler? LanguageChanged;

        /// <summary>
        /// Raises only LanguageChanged, leaving the language code untouched and raising no
        /// PropertyChanged, so only listeners of that event rebuild their text.
        /// </summary>
        public void NotifyLanguageChanged()
        {
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both branches return the same title, so the title text stays the same across languages
        /// even though it is announced on a switch.
        /// </summary>
        public string AppTitle => IsChinese ? "Page2Image" : "Page2Image";

        public string DragDropHint => IsChinese ? "拖拽文件到此处" : "Drag files here";
        public string BrowseFiles => IsChinese ? "添加文件" : "Add Files";
        public string AddByDirectory => IsChinese ? "添加目录" : "Add Folder";
        /// <summary>
        /// SelectedFiles and FileCount are fragments meant to surround a number. Their trailing and
        /// leading spaces give "Selected 3 file(s)" in English, and "已选择 3 个文件" in Chinese, when
        /// concatenated around a count of 3.
        /// </summary>
        public string SelectedFiles => IsChinese ? "已选择 " : "Selected ";
        public string FileCount => IsChinese ? " 个文件" : " file(s)";
        public string Clear => IsChinese ? "清空" : "Clear";
        public string OutputDirectory => IsChinese ? "输出目录" : "Output Directory";
        public string Resolution => IsChinese ? "图片分辨率 (DPI)" : "Resolution (DPI)";
        public string OutputFormat => IsChinese ? "输出格式" : "Output Format";
        public string Language => IsChinese ? "语言" : "Language";
        public string PageCount => IsChinese ? "转换页数" : "Pages to Convert";
        public string AllPages => IsChinese ? "全部页面" : "All Pages";
        public string StartConvert => IsChinese ? "开始转换" : "Start Conversion";
        public string Ready => IsChinese ? "就绪" : "Ready";
        public string Completed => IsChinese ? "转换完成" : "Completed";
        public string AllSuccess => IsChinese ? "所有文件转换成功！" : "All files converted successfully!";
        public string About => IsChinese ? "关于" : "About";

        // 暂停 / 继续 / 停止
        public string LPause  => IsChinese ? "暂停" : "Pause";
        /// <summary>
        /// The pause, resume and stop texts come in tooltip, status and log variants. Both tooltips
        /// say the action waits for the current file to finish. None of these names appear in
        /// RefreshAllTextProperties.
        /// </summary>
        public string LResume => IsChinese ? "继续" : "Resume";
        public string LStop   => IsChinese ? "停止" : "Stop";
        public string LTipPause => IsChinese ? "当前文件转换完成后暂停（不中断正在进行的文件）" : "Pause after the current file finishes";
        public string LTipStop  => IsChinese ? "停止转换：当前文件完成后不再继续，已生成的图片全部保留" : "Stop after the current file; generated images are kept";
        public string PauseRequested => IsChinese ? "正在暂停：等待当前文件完成…" : "Pausing: waiting for the current file...";
        public string PausedStatus   => IsChinese ? "已暂停，点击「继续」恢复转换" : "Paused. Click Resume to continue";
        public string ResumeRequested => IsChinese ? "继续转换" : "Resuming";
        public string StopRequested => IsChinese ? "正在停止：等待当前文件完成…" : "Stopping: waiting for the current file...";
        public string StoppedStatus => IsChinese ? "已停止（已生成的图片保留）" : "Stopped (generated images kept)";
        public string LogPaused      => IsChinese ? "用户暂停：将在当前文件完成后挂起" : "Paused by user: will pause after the current file";
        public string LogResumed     => IsChinese ? "用户继续：恢复转换" : "Resumed by user";
        public string LogStopRequested => IsChinese ? "用户停止：当前文件完成后不再继续，已生成的图片保留" : "Stop requested: will stop after the current file; generated images are kept";
        public string LogStopped     => IsChinese ? "已停止：未转换的文件已跳过，已生成的图片保留" : "Stopped: remaining files skipped, generated images kept";

        // 菜单
        public string MenuFile => IsChinese ? "文件" : "File";
        /// <summary>
        /// The menu captions MenuFile, MenuHelp, MenuExit and CheckUpdate are all announced on a
        /// language switch.
        /// </summary>
        public string MenuHelp => IsChinese ? "帮助" : "Help";
        public string MenuExit => IsChinese ? "退出" : "Exit";
        public string CheckUpdate => IsChinese ? "检查更新" : "Check for Updates";

        // 新版本提示
        public string UpdateAvailableBody => IsChinese
            ? "发现新版本 {0}（当前 {1}）。\n\n是否前往下载页面？"
            : "New version {0} found (current {1}).\n\nGo to the download page?";

        /// <summary>
        /// These are composite format strings with numbered placeholders: {0} takes the new
        /// version, {1} the current one and, in the notes variant, {2} the release notes.
        /// Formatting the English text with "2.1", "2.0" and "Bug fixes" gives "New version 2.1
        /// found (current 2.0)." followed by the notes and the question, with "\n\n" leaving a
        /// blank line between parts.
        /// </summary>
        public string UpdateAvailableBodyWithNotes => IsChinese
            ? "发现新版本 {0}（当前 {1}）。\n\n更新内容：\n{2}\n\n是否前往下载页面？"
            : "New version {0} found (current {1}).\n\nWhat's new:\n{2}\n\nGo to the download page?";
        /// <summary>
        /// The update results are plain sentences with no placeholders, and neither is announced on
        /// a language switch.
        /// </summary>
        public string UpdateUpToDate   => IsChinese ? "当前已是最新版本，无需更新。" : "You already have the latest version.";
        public string UpdateCheckFailed => IsChinese ? "暂时无法连接更新服务器，请稍后再试。" : "Could not reach the update server. Please try again later.";
        public string HelpGuide => IsChinese ? "使用帮助" : "User Guide";

        // 主窗口控件
        public string OpenFolder => IsChinese ? "打开" : "Open";
        /// <summary>
        /// The tooltip OpenFolderTip goes with the OpenFolder caption; both are announced on a
        /// switch.
        /// </summary>
        public string OpenFolderTip => IsChinese ? "在资源管理器中打开输出目录" : "Open the output folder in Explorer";

        // 工具栏提示文字（主页按钮）
        public string TipActivateNow => IsChinese ? "打开激活窗口，输入激活码解锁全部功能" : "Open the activation window and unlock all features";
        /// <summary>
        /// These are the toolbar tooltips. TipAddDirectory states that folder import is a
        /// full-version feature, matching TrialDirectoryImportBlocked further down.
        /// </summary>
        public string TipBrowseFiles => IsChinese ? "选择要转换的文档，可按住 Ctrl 多选" : "Pick documents to convert (hold Ctrl for multi-select)";
        public string TipAddDirectory => IsChinese ? "按目录批量导入，整个文件夹一次转换（正式版功能）" : "Import a whole folder at once (full version)";
        public string TipClear => IsChinese ? "清空已添加的文件列表" : "Clear the file list";
        public string TipRemoveFile => IsChinese ? "从列表中移除该文件" : "Remove this file from the list";
        public string TipBrowseOutput => IsChinese ? "选择图片保存位置" : "Choose where images are saved";
        public string TipWatermarkSettings => IsChinese ? "设置水印内容、位置、大小与透明度" : "Configure watermark content, position, size and opacity";
        public string TipStartConvert => IsChinese ? "把已添加的文档按当前设置转为图片" : "Convert the added documents with the current settings";

        // 日志
        public string LogStarting => IsChinese ? "开始转换: " : "Starting: ";
        /// <summary>
        /// The log prefixes end with a colon and a space, so a file name or message can be appended
        /// directly: LogFailed + "report.docx" gives "Failed: report.docx". LogConverting and
        /// LogConvertingStatus read the same in English but differ in Chinese.
        /// </summary>
        public string LogSuccess  => IsChinese ? "成功: " : "Success: ";
        public string LogFailed   => IsChinese ? "失败: " : "Failed: ";
        public string LogException => IsChinese ? "异常: " : "Exception: ";
        public string LogConverting => IsChinese ? "转换中: " : "Converting: ";
        public string LogConvertingStatus => IsChinese ? "正在转换: " : "Converting: ";
        /// <summary>
        /// The per-type success and failure messages are complete phrases without the trailing
        /// separator used by the prefixes above. None of them is announced on a language switch.
        /// </summary>
        public string WordConvertedSuccess => IsChinese ? "Word 转换成功" : "Word converted successfully";
        public string PptConvertedSuccess => IsChinese ? "PPT 转换成功" : "PPT converted successfully";
        public string PdfConvertedSuccess => IsChinese ? "PDF 转换成功" : "PDF converted successfully";
        public string WordConversionFailed => IsChinese ? "Word 转换失败" : "Word conversion failed";
        public string PptConversionFailed => IsChinese ? "PPT 转换失败" : "PPT conversion failed";
        public string PdfConversionFailed => IsChinese ? "PDF 转换失败" : "PDF conversion failed";

        // 拼接
        public string StitchTrialNotice => IsChinese ? $"试用版单文件最多 {LicenseGate.TrialMaxPagesPerFile} 页，激活后无页数限制" : $"Trial: max {LicenseGate.TrialMaxPagesPerFile} pages per file; activation removes the limit";
        public string WatermarkImageTrialNotice => IsChinese ? "图片水印为付费功能，需激活后使用" : "Image watermark is a paid feature; activation required";
        public string StitchEnableLabel => IsChinese ? "多页拼接（把多页合成一张大图）" : "Multi-page stitch (combine pages into one image)";
        /// <summary>
        /// The tooltip says that, with stitching enabled, the watermark is applied to the whole
        /// stitched image only.
        /// </summary>
        public string StitchEnableTooltip => IsChinese
            ? "启用后，水印将只作用于拼接后的整张大图"
            : "When enabled, the watermark is applied to the final stitched image only";
        /// <summary>
        /// The English text quotes the PageCount caption "Pages to Convert" inside escaped double
        /// quotes. If that caption changes, this sentence has to be edited separately to match.
        /// </summary>
        public string StitchLayoutTooltip => IsChinese
            ? "选择多页的排布方式；页数由「转换页数」决定，一排放不下会自动续页"
            : "Choose page layout; uses \"Pages to Convert\", auto-wraps if it won't fit";
        public string StitchGapLabel => IsChinese ? "页间距" : "Gap";
        public string StitchGapTooltip => IsChinese ? "页与页之间的留白（像素），0 表示紧挨着" : "Blank space between pages in pixels; 0 means no gap";
        public string StitchShowPageNumberLabel => IsChinese ? "显示页码" : "Show page numbers";
        public string StitchShowPageNumberTooltip => IsChinese ? "在每页右下角标注页码" : "Mark page numbers in the bottom-right corner of each page";
        public string StitchDrawBorderLabel => IsChinese ? "格子边框" : "Cell borders";
        public string StitchDrawBorderTooltip => IsChinese ? "给每页描一圈浅灰边框" : "Draw a light gray border around each cell";
        public string StitchRowsTooltip => IsChinese ? "行数" : "Rows";
        public string StitchColsTooltip => IsChinese ? "列数" : "Columns";
        public string StitchLayoutVertical => IsChinese ? "纵向长图（上下拼接）" : "Vertical long image";
        public string StitchLayoutHorizontal => IsChinese ? "横向拼接（左右拼接）" : "Horizontal strip";
        public string StitchLayoutGrid2x2 => IsChinese ? "四宫格 2行×2列" : "2×2 grid (4 cells)";
        public string StitchLayoutGrid2x3 => IsChinese ? "六宫格 2行×3列" : "2×3 grid (6 cells)";
        public string StitchLayoutGrid3x3 => IsChinese ? "九宫格 3行×3列" : "3×3 grid (9 cells)";
        public string StitchLayoutGrid3x4 => IsChinese ? "十二宫格 3行×4列" : "3×4 grid (12 cells)";
        public string StitchLayoutGrid4x4 => IsChinese ? "十六宫格 4行×4列" : "4×4 grid (16 cells)";
        public string StitchLayoutCustom => IsChinese ? "自定义行列" : "Custom rows × cols";
        /// <summary>
        /// This validation message is not in RefreshAllTextProperties, so it is read fresh whenever
        /// it is shown.
        /// </summary>
        public string StitchCustomInputInvalid => IsChinese
            ? "自定义行列必须为正整数，请检查行数和列数"
            : "Custom rows/cols must be positive integers; please check both fields";
        public string ButtonOk => IsChinese ? "确定" : "OK";
        /// <summary>
        /// Chooses the sentence from the count. Zero or a negative count gives the fallback saying
        /// per-page output was kept, while a positive count is inserted into the text.
        /// StitchResult(3) in English returns "Stitched into 3 image(s)", and StitchResult(0)
        /// returns the fallback.
        /// </summary>
        public string StitchResult(int count)
            => count <= 0
                ? (IsChinese ? "拼接未生成图片，已保留逐页输出" : "Stitch produced no image; kept per-page output")
                : (IsChinese ? $"已拼接为 {count} 张大图" : $"Stitched into {count} image(s)");

        // PowerPoint 嵌入字体提示
        public string PptEmbeddedFontNotice(IEnumerable<string> fonts, bool restricted)
        {
            // The font names are joined with the Chinese enumeration comma "、" in both languages,
            // so the English sentence also shows that separator: ["FontA", "FontB"] gives
            // "FontA、FontB". An empty sequence gives empty parentheses.
            string list = string.Join("、", fonts);
            // The conditional operator binds more loosely than +, so within each language the
            // restricted or plain sentence is chosen first and the shared closing sentence is then
            // appended. The English closing sentence starts with a space to separate it from the
            // preceding period.
            return IsChinese
                ? (restricted
                    ? $"该 PPT 含受限/只读嵌入字体（{list}），打开时可能弹出“以只读方式打开”对话框。"
                    : $"该 PPT 含嵌入字体（{list}）。")
                  + "本工具以只读副本打开，不会损坏原文件；若对话框阻塞将自动超时跳过。"
                : (restricted
                    ? $"This PPT has restricted/read-only embedded fonts ({list}); opening it may pop a 'open read-only' dialog."
                    : $"This PPT has embedded fonts ({list}).")
                  + " The tool opens a read-only copy and won't damage the original; if the dialog blocks, it will time out and skip.";
        }

        /// <summary>
        /// NoDocumentFound is a short heading; NoDocumentInFolder is the longer body naming the
        /// three document kinds the folder scan looks for.
        /// </summary>
        public string NoDocumentFound => IsChinese ? "未找到文档文件" : "No document files found";
        public string NoDocumentInFolder => IsChinese
            ? "在文件夹中未找到 Word、PPT 或 PDF 文件。"
            : "No Word, PPT or PDF files found in the folder.";
        public string FolderName => IsChinese ? "文件夹名称" : "Folder name";
        /// <summary>
        /// The error texts take no arguments, so any file name or detail has to be added by the
        /// caller; all five are announced on a language switch.
        /// </summary>
        public string ErrorNoOffice => IsChinese ? "未安装 Office 或 WPS 办公软件" : "Office or WPS is not installed";
        public string ErrorNoWord => IsChinese ? "未安装 Word 或 WPS 文字处理软件" : "Word or WPS is not installed";
        public string ErrorNoPpt => IsChinese ? "未安装 PowerPoint 或 WPS 演示软件" : "PowerPoint or WPS is not installed";
        public string ErrorUnsupportedFormat => IsChinese ? "不支持的文件格式" : "Unsupported file format";
        public string ErrorConversionFailed => IsChinese ? "转换失败" : "Conversion failed";

        // 下拉框项目
        public string Dpi72 => IsChinese ? "72 DPI (屏幕)" : "72 DPI (Screen)";
        /// <summary>
        /// These are the dropdown item captions. Only the descriptive word in parentheses changes
        /// with the language; the DPI numbers stay the same.
        /// </summary>
        public string Dpi150 => IsChinese ? "150 DPI (标准)" : "150 DPI (Standard)";
        public string Dpi200 => IsChinese ? "200 DPI (高质量)" : "200 DPI (High Quality)";
        public string Dpi300 => IsChinese ? "300 DPI (打印质量)" : "300 DPI (Print Quality)";
        public string FormatPng => IsChinese ? "PNG (推荐)" : "PNG (Recommended)";
        /// <summary>
        /// JPEG and BMP are not translated and return the same string in both languages.
        /// </summary>
        public string FormatJpeg => "JPEG";
        public string FormatBmp => "BMP";
        /// <summary>
        /// The page option captions embed the numbers as text; in English, Page1 alone uses the
        /// singular.
        /// </summary>
        public string Page1 => IsChinese ? "1 页" : "1 Page";
        public string Page2 => IsChinese ? "2 页" : "2 Pages";
        public string Page5 => IsChinese ? "5 页" : "5 Pages";
        public string Page10 => IsChinese ? "10 页" : "10 Pages";
        public string Page20 => IsChinese ? "20 页" : "20 Pages";
        public string Page50 => IsChinese ? "50 页" : "50 Pages";
        public string Page100 => IsChinese ? "100 页" : "100 Pages";
        /// <summary>
        /// Chinese has no plural, so both units return "页", while English returns "Page" or
        /// "Pages".
        /// </summary>
        public string PageUnitPlural => IsChinese ? "页" : "Pages";
        public string PageUnitSingular => IsChinese ? "页" : "Page";
        /// <summary>
        /// The language names do not depend on IsChinese, so each name reads the same whichever
        /// language is active.
        /// </summary>
        public string LanguageChinese => "简体中文";
        public string LanguageEnglish => "English";

        // 关于窗口
        public string AboutTitle => IsChinese ? "关于" : "About";
        /// <summary>
        /// LDescription joins the content of LDescription1 and LDescription2 into one sentence,
        /// with slightly different punctuation; all three are separate properties and all are
        /// announced on a switch.
        /// </summary>
        public string LAppName => IsChinese ? "综合文档转图片工具" : "Document to Image Tool";
        public string LSubTitle => IsChinese ? "支持 Word、PPT、PDF 转换为图片" : "Convert Word, PPT, PDF to Images";
        public string LDescription => IsChinese ? "支持批量转换，DPI 与输出格式可调；转换全程在本地完成，文档不会上传。" : "Batch conversion with adjustable DPI and output format. Everything runs locally — your documents never leave your computer.";
        public string LDescription1 => IsChinese ? "支持批量转换，DPI 与输出格式可调" : "Batch conversion with adjustable DPI and output format.";
        public string LDescription2 => IsChinese ? "转换全程在本地完成，文档不会上传" : "Everything runs locally — your documents never leave your computer.";
        /// <summary>
        /// These labels end with a colon (full-width in Chinese, followed by a space in English),
        /// so a value can be appended directly after them.
        /// </summary>
        public string Developer => IsChinese ? "出品方：" : "Vendor: ";
        public string ContactEmail => IsChinese ? "联系邮箱：" : "Email: ";
        public string SoftwareType => IsChinese ? "软件类型：" : "Software Type: ";
        public string Shareware => IsChinese ? "商业软件（试用 + 激活）" : "Commercial (trial + activation)";
        public string Privacy => IsChinese ? "隐私政策" : "Privacy Policy";
        public string WebsiteLabel => IsChinese ? "官网：" : "Website: ";
        public string SoftwareCopyright => IsChinese ? "软件著作权：" : "Software Copyright: ";
        public string Close => IsChinese ? "关闭" : "Close";
        public string Settings => IsChinese ? "设置" : "Settings";
        /// <summary>
        /// The settings and tray labels are all announced on a language switch.
        /// </summary>
        public string StartWithWindows => IsChinese ? "开机自启动" : "Start with Windows";
        public string MinimizeToTray => IsChinese ? "最小化到托盘" : "Minimize to Tray";
        public string ShowWindow  => IsChinese ? "显示窗口" : "Show Window";
        public string MinimizedToTray => IsChinese ? "已最小化到系统托盘" : "Minimized to system tray";

        // ========== 激活 / 许可证 ==========
        public string ActivateMenu => IsChinese ? "激活软件" : "Activate License";
        /// <summary>
        /// ActivateMenuActivated is the menu caption for an already activated license; which of the
        /// two captions is shown is left to the caller.
        /// </summary>
        public string ActivateMenuActivated => IsChinese ? "激活软件（已激活）" : "Activate License (Activated)";

        public string RegisterTitle => IsChinese ? "软件激活" : "Activate License";
        public string RegisterSubtitle => IsChinese ? "输入激活码，解锁完整功能。" : "Enter your license key to unlock all features.";
        public string RegisterLicensedTo => IsChinese ? "授权给" : "Licensed to";
        public string RegisterLicensedToUnknown => IsChinese ? "通用授权（未记录邮箱）" : "Generic license (no email on record)";
        public string RegisterLicenseKey => IsChinese ? "激活码" : "License key";
        /// <summary>
        /// The hint names the expected key prefix literally in both languages, so the text must
        /// change along with any change to the key format.
        /// </summary>
        public string RegisterLicenseKeyHint => IsChinese ? "粘贴收到的激活码（以 P2I1. 开头），然后点击“激活”。" : "Paste your license key (starts with P2I1.) and click Activate.";
        public string RegisterActivate => IsChinese ? "激活" : "Activate";
        public string RegisterDeactivate => IsChinese ? "取消激活" : "Deactivate";
        public string RegisterPurchaseHint => IsChinese ? "还没有激活码？" : "Don't have a license key yet?";
        /// <summary>
        /// RegisterStatusPrefix ends with a separator so that a status value can follow it:
        /// "Status: " + RegisterStatusExpired gives "Status: License key has expired".
        /// </summary>
        public string RegisterStatusPrefix => IsChinese ? "当前状态：" : "Status: ";
        public string RegisterStatusTrial => IsChinese ? "未激活（试用）" : "Not activated (trial)";
        public string RegisterStatusActivated => IsChinese ? "已激活" : "Activated";
        public string RegisterStatusInvalid => IsChinese ? "激活码无效" : "Invalid license key";
        public string RegisterInvalidMessage => IsChinese ? "激活码无效，请核对后重新输入。" : "Invalid license key. Please double-check and try again.";
        /// <summary>
        /// Like RegisterPrivacy, the Eula strings and RegisterUnsoldMessage, this message is not in
        /// RefreshAllTextProperties and is read only when shown.
        /// </summary>
        public string RegisterInviteNotLicenseMessage => IsChinese
            ? "你输入的是「兑换码」，不是「激活码」。请先到软件官网的「兑换码兑换」页面兑换成激活码，再回到这里激活。"
            : "What you entered is a redemption code, not a license key. Redeem it on the official invite-code exchange page first, then activate here.";
        public string RegisterStatusMachineMismatch => IsChinese ? "激活码与本机不匹配" : "License key does not match this machine";
        public string RegisterStatusExpired => IsChinese ? "激活码已过期" : "License key has expired";
        public string RegisterStatusNotConfigured => IsChinese ? "授权功能未启用" : "Licensing is not configured";
        public string RegisterEmptyKey => IsChinese ? "请先输入激活码" : "Please enter your license key";
        public string RegisterSuccess => IsChinese ? "激活成功，感谢支持！" : "Activated successfully. Thank you!";
        /// <summary>
        /// RegisterPerpetual and RegisterExpiresAt are alternative ways to describe a license term.
        /// RegisterExpiresAt carries no date, so the caller appends one.
        /// </summary>
        public string RegisterPerpetual => IsChinese ? "永久授权" : "Perpetual license";
        public string RegisterExpiresAt => IsChinese ? "有效期至" : "Valid until";
        public string RegisterDeactivateConfirm => IsChinese ? "确定要取消激活吗？取消后需要重新输入激活码。" : "Deactivate this machine? You will need to enter the license key again.";

        public string RegisterPrivacy => IsChinese ? "隐私政策" : "Privacy Policy";
        public string EulaTitle => IsChinese ? "软件许可协议" : "Software License Agreement";
        public string OpenSourceNotices => IsChinese ? "开源许可" : "Open Source Notices";
        public string EulaAccept => IsChinese ? "同意并继续" : "Agree and Continue";
        public string EulaDecline => IsChinese ? "不同意，退出" : "Decline and Exit";
        public string EulaClose => IsChinese ? "关闭" : "Close";
        /// <summary>
        /// The version and date are read from LicenseService.CurrentEulaVersion and CurrentEulaDate
        /// on each access, and the version is placed after a literal "v".
        /// </summary>
        public string EulaVersionLine => IsChinese
            ? $"协议版本 v{DocumentToImage.Services.LicenseService.CurrentEulaVersion} · 更新于 {DocumentToImage.Services.LicenseService.CurrentEulaDate}"
            : $"Version v{DocumentToImage.Services.LicenseService.CurrentEulaVersion} · Updated {DocumentToImage.Services.LicenseService.CurrentEulaDate}";

        // ========== 联网激活（机器绑定 + 在线校验） ==========
        public string RegisterActivating => IsChinese ? "正在联网激活…" : "Activating online…";
        /// <summary>
        /// RegisterStatusRevoked and RegisterStatusUnbound are short status values.
        /// RegisterRevokedMessage and RegisterDeviceUnboundNotice below are the longer explanations
        /// shown with them.
        /// </summary>
        public string RegisterStatusRevoked => IsChinese ? "授权已被撤销" : "License has been revoked";
        public string RegisterStatusUnbound => IsChinese ? "授权已在本机停用" : "License deactivated on this PC";
        public string RegisterUnsoldMessage => IsChinese ? "无法激活该激活码。若你已完成付款，请联系开发者并提供订单号与购买邮箱。" : "This license key cannot be activated. If you have already paid, please contact the developer with your order number and email.";
        public string RegisterStatusGrace => IsChinese ? "已激活（宽限中）· 请尽快联网续期" : "Activated (grace period) · please renew online";
        /// <summary>
        /// The 30-day period is fixed text here, unlike the trial limits, which are read from
        /// LicenseGate.
        /// </summary>
        public string RegisterOfflineActivated => IsChinese ? "激活成功（离线模式）。请在 30 天内联网一次完成确认。" : "Activated (offline). Please connect once within 30 days to confirm.";
        public string RegisterConfirmedActivated => IsChinese ? "激活成功，已完成联网确认。" : "Activated and confirmed online.";
        // 订阅续费
        public string RegisterSubscriptionActivated => IsChinese ? "激活成功（订阅）。到期前续期可延长有效期。" : "Activated (subscription). Renew before it expires to extend your subscription.";
        /// <summary>
        /// RegisterSubscriptionActivated, RegisterRenew, RegisterUnsoldMessage and
        /// RegisterDeviceUnboundNotice are not in RefreshAllTextProperties, while
        /// RegisterDeviceLimitNotice is.
        /// </summary>
        public string RegisterRenew => IsChinese ? "续期" : "Renew";
        /// <summary>
        /// Both notices quote the RegisterSelfService caption "Recover key / manage devices" (or
        /// its Chinese form) so the user can find that entry, so the three strings have to change
        /// together.
        /// </summary>
        public string RegisterDeviceLimitNotice => IsChinese ? "注意：该授权已绑定的设备数达到上限，这台电脑未能登记。请到「找回激活码 / 管理设备」解绑一台不再使用的设备后重试。" : "Note: this license has reached its device limit, so this PC was not registered. Unbind an unused device in \"Recover key / manage devices\", then retry.";
        public string RegisterDeviceUnboundNotice => IsChinese ? "该设备已在「管理设备」页被解绑，授权已在本机停用。如需在这台电脑继续使用，请重新输入激活码激活。" : "This device was unbound on the \"manage devices\" page, so the license has been deactivated here. Re-enter your license key to activate this PC again.";
        public string RegisterRevokedMessage => IsChinese ? "这份授权已被撤销（退款或违规），程序将回到试用模式。" : "This license has been revoked (refund or violation). The app will fall back to trial mode.";
        public string RegisterSelfService => IsChinese ? "找回激活码 / 管理设备" : "Recover key / manage devices";

        // 试用提醒
        public string TrialTitle => IsChinese ? "提示" : "Notice";
        /// <summary>
        /// The trial numbers are read from LicenseGate constants each time. Changing a
        /// limit there updates every trial message without editing these strings. For example,
        /// limits of 5 pages and 3 files would read "max 5 pages per file · max 3 files per batch".
        /// </summary>
        public string TrialNotice => IsChinese ? $"试用版限制：每个文件最多 {LicenseGate.TrialMaxPagesPerFile} 页 · 单次最多 {LicenseGate.TrialMaxFilesPerBatch} 个文件 · 不支持按目录导入" : $"Trial limits: max {LicenseGate.TrialMaxPagesPerFile} pages per file · max {LicenseGate.TrialMaxFilesPerBatch} files per batch · folder import disabled";
        /// <summary>
        /// ActivateNow is the short button caption; its tooltip is TipActivateNow.
        /// </summary>
        public string ActivateNow => IsChinese ? "立即激活" : "Activate now";

        /// <summary>
        /// Reads both trial limits from LicenseGate. The "\n\n" pairs separate the explanation, the
        /// limits and the closing yes-or-no question.
        /// </summary>
        public string TrialDirectoryImportBlocked => IsChinese
            ? $"按目录导入是正式版功能，试用版无法使用。\n\n试用版限制：每个文件最多 {LicenseGate.TrialMaxPagesPerFile} 页，单次最多 {LicenseGate.TrialMaxFilesPerBatch} 个文件。\n\n是否现在激活？"
            : $"Folder import is a full-version feature and is unavailable in the trial.\n\nTrial limits: max {LicenseGate.TrialMaxPagesPerFile} pages per file, max {LicenseGate.TrialMaxFilesPerBatch} files per batch.\n\nActivate now?";

        /// <summary>
        /// Each sentence inserts LicenseGate.TrialMaxFilesPerBatch or TrialMaxPagesPerFile when
        /// read; with a file limit of 3, the English reads "allows up to 3 files per batch".
        /// </summary>
        public string TrialFileLimitReached => IsChinese ? $"试用版单次最多添加 {LicenseGate.TrialMaxFilesPerBatch} 个文件，超出部分已自动忽略。激活后可批量处理任意数量文件。" : $"The trial version allows up to {LicenseGate.TrialMaxFilesPerBatch} files per batch; the rest were skipped. Activate to process unlimited files.";

        public string TrialPageLimitApplied => IsChinese ? $"试用版每个文件最多导出 {LicenseGate.TrialMaxPagesPerFile} 页，已自动按此上限处理。激活后可按需导出全部页面。" : $"The trial version exports at most {LicenseGate.TrialMaxPagesPerFile} pages per file. Activate to export all pages.";

        /// <summary>
        /// Of the watermark labels that follow, only WatermarkEdgeFeather is announced on a
        /// language switch; the rest show new text only when read again.
        /// </summary>
        public string TrialPageHint => IsChinese ? $"试用版最多 {LicenseGate.TrialMaxPagesPerFile} 页，超出部分将自动限制" : $"Trial: max {LicenseGate.TrialMaxPagesPerFile} pages, excess will be capped";
        public string WatermarkSection => IsChinese ? "水印" : "Watermark";
        public string WatermarkEnable => IsChinese ? "添加水印" : "Add watermark";
        public string WatermarkSettings => IsChinese ? "设置" : "Settings";
        public string WatermarkSettingsTitle => IsChinese ? "水印设置" : "Watermark settings";
        public string WatermarkKindLabel => IsChinese ? "类型" : "Type";
        public string WatermarkKindText => IsChinese ? "文字" : "Text";
        public string WatermarkKindImage => IsChinese ? "图片" : "Image";
        public string WatermarkContent => IsChinese ? "内容" : "Content";
        /// <summary>
        /// The hint names "|" as the separator between lines of watermark text.
        /// </summary>
        public string WatermarkTextHint => IsChinese ? "支持多行，用 | 分隔" : "Use | to separate lines";
        /// <summary>
        /// This string has no $ prefix, so {file}, {date} and {time} appear literally as the
        /// placeholders the user types. Adding $ would make the compiler treat them as expressions.
        /// </summary>
        public string WatermarkVariablesHint => IsChinese ? "可用变量：{file} 文件名 · {date} 日期 · {time} 时间" : "Variables: {file} name · {date} date · {time} time";
        public string WatermarkColor => IsChinese ? "颜色" : "Color";
        public string WatermarkFont => IsChinese ? "字体" : "Font";
        public string WatermarkImageLabel => IsChinese ? "水印图片" : "Watermark image";
        public string WatermarkPickImage => IsChinese ? "选择图片" : "Choose image";
        public string WatermarkRemoveImage => IsChinese ? "移除" : "Remove";
        public string WatermarkRemoveWhiteBg => IsChinese ? "自动去除白底" : "Remove white background";
        public string WatermarkImageNone => IsChinese ? "未选择图片" : "No image selected";
        /// <summary>
        /// The recommended size and the 2 MB figure are fixed text here, while the error and
        /// warning methods below take their numbers as arguments.
        /// </summary>
        public string WatermarkImageSpecHint => IsChinese ? "建议 PNG 透明图，256×256 左右，不超过 2MB" : "Recommended: PNG with alpha, around 256×256, under 2 MB";
        public string WatermarkPosition => IsChinese ? "位置" : "Position";
        public string WatermarkTiled => IsChinese ? "平铺整个页面" : "Tile across page";
        public string WatermarkRotation => IsChinese ? "角度" : "Angle";
        public string WatermarkSize => IsChinese ? "大小" : "Size";
        public string WatermarkOpacity => IsChinese ? "透明度" : "Opacity";
        public string WatermarkEdgeFeather => IsChinese ? "边缘柔化" : "Edge feather";
        public string WatermarkPreviewTitle => IsChinese ? "预览" : "Preview";
        public string WatermarkPreviewSample => IsChinese ? "示例文档" : "Sample";
        /// <summary>
        /// The color names are single characters in Chinese and full words in English.
        /// </summary>
        public string ColorGray => IsChinese ? "灰" : "Gray";
        public string ColorBlack => IsChinese ? "黑" : "Black";
        public string ColorWhite => IsChinese ? "白" : "White";
        public string ColorRed => IsChinese ? "红" : "Red";
        public string ColorBlue => IsChinese ? "蓝" : "Blue";
        public string ColorGreen => IsChinese ? "绿" : "Green";

        public string WatermarkPickDialogTitle => IsChinese ? "选择水印图片" : "Choose watermark image";
        /// <summary>
        /// Builds a one-line summary from its arguments; (256, 256, "PNG", true) gives "256×256 ·
        /// PNG · alpha" in English. The format name is inserted exactly as passed.
        /// </summary>
        public string WatermarkImageInfo(int width, int height, string format, bool hasAlpha) => IsChinese ? $"{width}×{height} · {format} · {(hasAlpha ? "含透明" : "无透明")}" : $"{width}×{height} · {format} · {(hasAlpha ? "alpha" : "no alpha")}";
        public string WatermarkErrImageNotFound          => IsChinese ? "找不到该图片文件" : "Image file not found";
        public string WatermarkErrNotImage               => IsChinese ? "这不是有效的图片文件（扩展名与文件内容不符）" : "Not a valid image file (content does not match its extension)";
        public string WatermarkErrImageDecodeFailed      => IsChinese ? "图片已损坏或格式不受支持" : "The image is corrupted or uses an unsupported format";
        public string WatermarkErrWebPUnsupported        => IsChinese ? "暂不支持 WebP，请另存为 PNG 后重试" : "WebP is not supported. Please save it as PNG and try again";
        public string WatermarkErrSvgUnsupported         => IsChinese ? "暂不支持矢量图（SVG），请导出为 PNG 后重试" : "SVG is not supported. Please export it as PNG and try again";
        /// <summary>
        /// The limit comes from the caller: WatermarkErrImageTooLarge(2) reads "Image is larger
        /// than 2 MB". The pixel variants repeat one number for width and height, so
        /// WatermarkErrImageTooSmall(64) reads "smaller than 64×64".
        /// </summary>
        public string WatermarkErrImageTooLarge(long maxMegabytes) => IsChinese ? $"图片文件超过 {maxMegabytes}MB，请换一张更小的图" : $"Image is larger than {maxMegabytes} MB. Please choose a smaller one";
        public string WatermarkErrImageTooSmall(int minPixels) => IsChinese ? $"图片尺寸小于 {minPixels}×{minPixels}，不适合做水印" : $"Image is smaller than {minPixels}×{minPixels}, too small for a watermark";
        public string WatermarkErrImageTooBig(int maxPixels)   => IsChinese ? $"图片尺寸超过 {maxPixels}×{maxPixels}，请换一张更小的图" : $"Image is larger than {maxPixels}×{maxPixels}. Please choose a smaller one";
        /// <summary>
        /// The Warn strings are advice, separate from the Err strings above;
        /// WatermarkWarnImageLarge(256) reads "Around 256×256 is enough".
        /// </summary>
        public string WatermarkWarnNoAlpha               => IsChinese ? "该图片没有透明通道，将以整体半透明方式叠加" : "No alpha channel; it will be drawn with uniform transparency";
        public string WatermarkWarnImageLarge(int recommended) => IsChinese ? $"建议 {recommended}×{recommended} 左右，更大的图片不会带来额外清晰度" : $"Around {recommended}×{recommended} is enough; larger images add no extra sharpness";
        public string WatermarkWarnAspectRatio           => IsChinese ? "图片过于狭长，作为水印可能不太协调" : "This image is very elongated and may not look good as a watermark";

        /// <summary>
        /// Every call in this class passes an explicit nameof. CallerMemberName only fills in the
        /// caller's own member name when the argument is left out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The handler list is read once through ?., so raising the event with no subscribers
            // does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
