/*
 * Acts as the main window view model of a document-to-image converter. It holds the file list, the
 * output settings, and the stitch and watermark options, and it drives a batch conversion through
 * IConversionService one file at a time. Settings are copied from the shared ConfigService config
 * in the constructor while _isLoadingConfig is true, so the change handlers skip saving until
 * loading ends. Stitch and watermark properties read and write the live Config.Stitch and
 * Config.Watermark objects in place, and watermark edits are debounced by two dispatcher timers.
 * TogglePause and StopConversion steer the running loop between files through a
 * TaskCompletionSource gate and a CancellationTokenSource.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentToImage.Models;
using DocumentToImage.Services;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;

namespace DocumentToImage.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Created in the constructor. Its ProgressChanged and LogMessage events feed Progress,
        /// ProgressPercent and LogMessages through the UI dispatcher.
        /// </summary>
        private readonly IConversionService _conversionService;
        /// <summary>
        /// True only from the setup in ConvertAsync until its finally block. It is a plain field,
        /// so every change must be followed by manual notifications for CanConvert, CanPause and
        /// CanStop, which are computed from it.
        /// </summary>
        private bool _isConverting;
        /// <summary>
        /// Starts true so that the generated On…Changed partials and SetWatermark skip saving while
        /// field initialisers and LoadConfig assign properties. The constructor clears it only
        /// after LoadConfig returns.
        /// </summary>
        private bool _isLoadingConfig = true;
        /// <summary>
        /// Set only inside SetWatermarkKind. While it is true, SetWatermark raises the property
        /// notification but does not apply the mutation, so a setter reached during the kind switch
        /// cannot write into the options.
        /// </summary>
        private bool _suppressWatermarkMutations;
        /// <summary>
        /// A new instance is created for each run. StopConversion cancels it, and the loop checks
        /// it before each file. The token is not handed to the conversion service, so cancellation
        /// never interrupts a file that is already converting.
        /// </summary>
        private CancellationTokenSource? _convertCts;
        /// <summary>
        /// Null means running. A non-null gate means a pause was requested, and the loop awaits its
        /// Task before starting the next file. Resume, stop and the finally block of ConvertAsync
        /// each complete it with TrySetResult and clear the field.
        /// </summary>
        private TaskCompletionSource? _pauseGate;
        /// <summary>
        /// Set when the loop breaks on cancellation. After the run it selects StoppedStatus instead
        /// of Completed.
        /// </summary>
        private bool _stoppedByUser;
        /// <summary>
        /// Debounces preview rendering for watermark edits. Each edit restarts it, so rendering
        /// happens once after the input pauses.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
        /// <summary>
        /// Debounces config writes for watermark edits in the same way as the preview timer, with a
        /// longer interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _watermarkSaveTimer;
        /// <summary>
        /// Enforced only in OnLogMessage, which removes the oldest entries from the front. Messages
        /// added directly elsewhere count toward the cap the next time OnLogMessage runs.
        /// </summary>
        private const int MaxLogMessages = 500;

        /// <summary>
        /// Files queued for conversion. Collection changes do not raise CanConvert, so every method
        /// that adds, removes or clears files notifies it explicitly.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SelectedFile> _selectedFiles = new();

        /// <summary>
        /// Default output folder. LoadConfig overwrites it with the saved path, and the first
        /// AddFiles into an empty list replaces it with an "output" folder next to the first file.
        /// </summary>
        [ObservableProperty]
        private string _outputPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "DocumentToImage");

        /// <summary>
        /// Passed unchanged to ConversionOptions.Dpi. Any change is saved immediately once loading
        /// has finished.
        /// </summary>
        [ObservableProperty]
        private int _selectedDpi = 150;

        /// <summary>
        /// Format key passed as ConversionOptions.Format. Saved on change in the same way as the
        /// DPI.
        /// </summary>
        [ObservableProperty]
        private string _selectedFormat = "png";

        /// <summary>
        /// Zero means all pages. It is normally derived from MaxPagesText through
        /// OnMaxPagesTextChanged, so the two stay in step.
        /// </summary>
        [ObservableProperty]
        private int _maxPages;

        /// <summary>
        /// The page choice shown in the UI. Its digits are parsed by ParseMaxPages; for example,
        /// "10 pages" gives MaxPages 10, and the localized "all pages" text gives 0.
        /// </summary>
        [ObservableProperty]
        private string _maxPagesText = "全部页面";

        [ObservableProperty]
        private bool _showProgress;

        /// <summary>
        /// A value from 0 to 100. It is written by the loop after each file and also by the
        /// service's ProgressChanged events during a file.
        /// </summary>
        [ObservableProperty]
        private int _progress;

        [ObservableProperty]
        private string _statusText = "就绪";

        [ObservableProperty]
        private string _progressPercent = "0%";

        /// <summary>
        /// Cleared at the start of each run. An empty list after the run is how ConvertAsync
        /// decides to add the AllSuccess message.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _logMessages = new();

        /// <summary>转换运行时不拦截 UI：暂停在下一个文件开始前生效。</summary>
        [ObservableProperty]
        private bool _isPaused;

        /// <summary>
        /// Fixed choices for the font picker. WatermarkFontName itself accepts any string.
        /// </summary>
        public string[] WatermarkFontChoices { get; } = new[]
        {
            "Microsoft YaHei",
            "Microsoft YaHei UI",
            "SimHei",
            "SimSun",
            "KaiTi",
            "Arial",
            "Tahoma",
            "Segoe UI"
        };

        /// <summary>
        /// Summary of the current watermark image from WatermarkImageValidator. It is set by
        /// RefreshWatermarkImageInfo and PickWatermarkImage, and falls back to the "none" text.
        /// </summary>
        [ObservableProperty]
        private string _watermarkImageInfo = string.Empty;

        /// <summary>
        /// Validator warning for the accepted image, or empty when there is none or no image.
        /// </summary>
        [ObservableProperty]
        private string _watermarkImageWarning = string.Empty;

        /// <summary>
        /// The order matters: the service and event hookups come first, then the timers, then
        /// LoadConfig, and the loading flag is cleared last, so nothing assigned during loading
        /// triggers saves or registry writes.
        /// </summary>
        public MainViewModel()
        {
            _conversionService = new ConversionService();
            _conversionService.ProgressChanged += OnProgressChanged;
            _conversionService.LogMessage += OnLogMessage;
            LanguageService.Instance.LanguageChanged += OnLanguageChanged;

            // 120ms 防抖：拖动滑块时静止 120ms 后才真正渲染预览
            _previewTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            // The timer is stopped inside its own Tick, so one burst of edits yields one render
            // rather than a render every 120 ms.
            _previewTimer.Tick += (_, _) =>
            {
                _previewTimer.Stop();
                RefreshWatermarkPreview();
            };

            // 500ms 落盘防抖
            _watermarkSaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            // SaveConfig writes the whole Config object, and the watermark settings live in it, so
            // this single save persists all debounced watermark edits.
            _watermarkSaveTimer.Tick += (_, _) =>
            {
                _watermarkSaveTimer.Stop();
                SaveConfig();
            };

            // Runs while _isLoadingConfig is still true, which is what keeps the property
            // assignments in LoadConfig from writing back.
            LoadConfig();

            _isLoadingConfig = false;
        }

        /// <summary>
        /// Copies persisted values into the bindable properties, then derives the localized texts,
        /// refreshes the watermark image info and preview, and applies the trial limits. Because
        /// MaxPagesText is rebuilt from MaxPages and then re-parsed, a stored MaxPages of 1500
        /// becomes the text "1500 …", which parses and clamps to 999.
        /// </summary>
        private void LoadConfig()
        {
            var cfg = ConfigService.Instance.Config;
            SelectedDpi = cfg.SelectedDpi;
            SelectedFormat = cfg.SelectedFormat;
            // Negative stored values become 0, which means all pages.
            MaxPages = Math.Max(0, cfg.MaxPages);
            // An empty saved path falls back to the same Pictures\DocumentToImage default as the
            // field initialiser.
            OutputPath = string.IsNullOrEmpty(cfg.OutputPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "DocumentToImage")
                : cfg.OutputPath;
            // Start-with-Windows counts as on if either the registry entry or the config flag says
            // so. The change handler is suppressed during loading, so a missing registry entry is
            // written here when it is on, in case it was removed outside the app.
            var registered = ConfigService.Instance.IsStartWithWindowsEnabled();
            StartWithWindows = registered || cfg.StartWithWindows == 1;
            if (StartWithWindows && !registered) ConfigService.Instance.SetStartWithWindows(true);
            // Assigned while loading, so OnMinimizeToTrayChanged returns without saving.
            MinimizeToTray = cfg.MinimizeToTray;
            // 直接写字段不触发 OnSelectedLanguageChanged，避免反复 SaveConfig
            _selectedLanguage = cfg.Language;
            // Writing the backing field bypasses the generated setter, so the change notification
            // for the combo box must be raised by hand.
            OnPropertyChanged(nameof(SelectedLanguage));
            // Sets the service language before UpdateLocalizedTexts reads the localized strings,
            // so they come out in the saved language.
            LanguageService.Instance.CurrentLanguage = cfg.Language;

            // Besides StatusText, this rewrites MaxPagesText from MaxPages, so the page picker
            // shows the loaded limit.
            UpdateLocalizedTexts();
            RefreshWatermarkImageInfo();
            RefreshWatermarkPreview();
            ClampStitchLayoutForTrial();
            ClampWatermarkKindForTrial();
        }

        /// <summary>
        /// If the license disallows image watermarks and the saved kind is Image, the kind is
        /// forced to Text and persisted. Wm.Kind is written directly because SetWatermarkKind
        /// returns before notifying or saving while loading is still in progress.
        /// </summary>
        private void ClampWatermarkKindForTrial()
        {
            if (LicenseGate.AllowImageWatermark)
            {
                return;
            }
            if (Wm.Kind != WatermarkKind.Image)
            {
                return;
            }
            Wm.Kind = WatermarkKind.Text;
            // Saved immediately so the downgraded kind persists even if the user changes nothing
            // else.
            SaveConfig();
            NotifyWatermarkChanged();
            RefreshWatermarkPreview();
        }

        private void ClampStitchLayoutForTrial()
        {
            if (LicenseGate.IsLicensed)
            {
                return;
            }
        }

        /// <summary>
        /// Copies the plain settings into the shared config and saves it. Stitch and watermark
        /// options are edited in place on the same config, so they are persisted by this call too.
        /// StartWithWindows and MinimizeToTray are saved by their own handlers instead.
        /// </summary>
        private void SaveConfig()
        {
            var cfg = ConfigService.Instance.Config;
            // The language is read from LanguageService, which OnSelectedLanguageChanged and
            // LoadConfig keep in step with SelectedLanguage.
            cfg.Language = LanguageService.Instance.CurrentLanguage;
            cfg.SelectedDpi = SelectedDpi;
            cfg.SelectedFormat = SelectedFormat;
            cfg.MaxPages = MaxPages;
            cfg.OutputPath = OutputPath;
            ConfigService.Instance.Save();
        }

        /// <summary>
        /// Rebuilds the derived texts and then raises a change for every property, so each L*
        /// label, StitchLayoutNames and the other computed texts are re-read in the new language.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            UpdateLocalizedTexts();
            RefreshBindings();
            RefreshWatermarkImageInfo();
            RefreshWatermarkPreview();
        }

        /// <summary>通知所有绑定属性刷新 (供语言切换时调用)</summary>
        public void RefreshBindings()
        {
            // In WPF, an empty property name tells bindings that every property of this object has
            // changed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Builds the page-limit text from MaxPages. For example, 0 gives AllPages, 1 gives "1 "
        /// followed by the singular unit, and 20 gives "20 " followed by the plural unit. Setting
        /// MaxPagesText runs OnMaxPagesTextChanged, which parses the leading digits back to the
        /// same MaxPages.
        /// </summary>
        private void UpdateLocalizedTexts()
        {
            var lang = LanguageService.Instance;
            StatusText = lang.Ready;
            MaxPagesText = MaxPages == 0
                ? lang.AllPages
                : $"{MaxPages} {(MaxPages == 1 ? lang.PageUnitSingular : lang.PageUnitPlural)}";
        }

        // ===== 转换运行时不拦截 UI：暂停在下一个文件开始前生效 =====
        public string PauseButtonText => IsPaused ? LanguageService.Instance.LResume : LanguageService.Instance.LPause;
        /// <summary>
        /// Both are computed from a plain field, so ConvertAsync, TogglePause and StopConversion
        /// raise their notifications explicitly.
        /// </summary>
        public bool CanPause => _isConverting;
        public bool CanStop => _isConverting;

        // ===== 分镜拼图配置（绑定全局 Config.Stitch）=====
        private static StitchOptions St => ConfigService.Instance.Config.Stitch;
        /// <summary>
        /// A new dictionary is built on each read, so after RefreshBindings the layout names come
        /// from the current language.
        /// </summary>
        public System.Collections.Generic.Dictionary<StitchLayout, string> StitchLayoutNames => new()
        {
            [StitchLayout.Vertical] = LanguageService.Instance.StitchLayoutVertical,
            [StitchLayout.Horizontal] = LanguageService.Instance.StitchLayoutHorizontal,
            [StitchLayout.Grid2x2] = LanguageService.Instance.StitchLayoutGrid2x2,
            [StitchLayout.Grid2x3] = LanguageService.Instance.StitchLayoutGrid2x3,
            [StitchLayout.Grid3x3] = LanguageService.Instance.StitchLayoutGrid3x3,
            [StitchLayout.Grid3x4] = LanguageService.Instance.StitchLayoutGrid3x4,
            [StitchLayout.Grid4x4] = LanguageService.Instance.StitchLayoutGrid4x4,
            [StitchLayout.Custom] = LanguageService.Instance.StitchLayoutCustom,
        };
        /// <summary>
        /// Turning stitching off clears the custom-size error so CanConvert can become true again.
        /// The change is saved at once, with no debounce.
        /// </summary>
        public bool StitchEnabled { get => St.Enabled; set { St.Enabled = value; if (!value) { HasStitchCustomInputError = false; } OnPropertyChanged(); OnPropertyChanged(nameof(CanConvert)); SaveConfig(); } }

        /// <summary>
        /// Set by the StitchRows and StitchCols parsing. It is cleared when stitching is turned off
        /// or the layout leaves Custom, and CanConvert is false while it is set.
        /// </summary>
        private bool _hasStitchCustomInputError;
        public bool HasStitchCustomInputError { get => _hasStitchCustomInputError; set { _hasStitchCustomInputError = value; OnPropertyChanged(); } }

        /// <summary>
        /// Leaving the Custom layout clears the input error and hides the custom rows and columns
        /// fields through StitchCustomVisible.
        /// </summary>
        public StitchLayout StitchLayoutValue { get => St.Layout; set { St.Layout = value; if (value != StitchLayout.Custom) { HasStitchCustomInputError = false; } OnPropertyChanged(); OnPropertyChanged(nameof(StitchCustomVisible)); OnPropertyChanged(nameof(CanConvert)); SaveConfig(); } }

        // TextBox 绑定的文本：输入非数字或为空时设错误态并禁用转换；有效时落盘
        private string _stitchRowsText = St.Rows.ToString();
        /// <summary>
        /// Initialised from the saved config at construction. St is static, so it can be used in a
        /// field initialiser.
        /// </summary>
        private string _stitchColsText = St.Cols.ToString();
        /// <summary>
        /// Handles three cases. A blank value is kept as typed, the stored Rows stays unchanged,
        /// and the error is set. A number is clamped to the range 1 to 50, so "0" gives 1 and "80"
        /// gives 50, and the text is rewritten to that value. Any other text, such as "3a", reverts
        /// to the stored value but still flags the error. The config is saved in every case, and it
        /// only ever holds the last valid number.
        /// </summary>
        public string StitchRows
        {
            get => _stitchRowsText;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _stitchRowsText = value;
                    HasStitchCustomInputError = true;
                }
                else if (int.TryParse(value, out var v))
                {
                    St.Rows = Math.Clamp(v, 1, 50);
                    _stitchRowsText = St.Rows.ToString();
                    // A valid row count clears the error only if the columns text is not blank at
                    // the moment.
                    HasStitchCustomInputError = string.IsNullOrWhiteSpace(_stitchColsText);
                }
                else
                {
                    _stitchRowsText = St.Rows.ToString();
                    HasStitchCustomInputError = true;
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanConvert));
                SaveConfig();
            }
        }

        /// <summary>
        /// Mirrors StitchRows for the column count, with the same clamp of 1 to 50 and the same
        /// rules for blank and non-numeric input.
        /// </summary>
        public string StitchCols
        {
            get => _stitchColsText;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _stitchColsText = value;
                    HasStitchCustomInputError = true;
                }
                else if (int.TryParse(value, out var v))
                {
                    St.Cols = Math.Clamp(v, 1, 50);
                    _stitchColsText = St.Cols.ToString();
                    // A valid column count clears the error only if the rows text is not blank.
                    HasStitchCustomInputError = string.IsNullOrWhiteSpace(_stitchRowsText);
                }
                else
                {
                    _stitchColsText = St.Cols.ToString();
                    HasStitchCustomInputError = true;
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanConvert));
                SaveConfig();
            }
        }
        /// <summary>
        /// A null value is stored as empty. The range is saved but is stripped from the copy passed
        /// to conversion by CreateStitchOptions.
        /// </summary>
        public string StitchPageRange { get => St.PageRange; set { St.PageRange = value ?? string.Empty; OnPropertyChanged(); SaveConfig(); } }
        /// <summary>
        /// Clamped to the range 0 to 200, so entering 250 stores 200 and the binding then shows
        /// 200.
        /// </summary>
        public int StitchGap { get => St.Gap; set { St.Gap = Math.Clamp(value, 0, 200); OnPropertyChanged(); SaveConfig(); } }
        public bool StitchShowPageNumber { get => St.ShowPageNumber; set { St.ShowPageNumber = value; OnPropertyChanged(); SaveConfig(); } }
        public bool StitchDrawBorder { get => St.DrawBorder; set { St.DrawBorder = value; OnPropertyChanged(); SaveConfig(); } }

        public bool StitchCustomVisible => St.Layout == StitchLayout.Custom;

        public string LStitchTrialNotice => LanguageService.Instance.StitchTrialNotice;
        public string LStitchEnable => LanguageService.Instance.StitchEnableLabel;
        public string LStitchEnableTooltip => LanguageService.Instance.StitchEnableTooltip;
        public string LStitchLayoutTooltip => LanguageService.Instance.StitchLayoutTooltip;
        public string LStitchGap => LanguageService.Instance.StitchGapLabel;
        public string LStitchGapTooltip => LanguageService.Instance.StitchGapTooltip;
        public string LStitchShowPageNumber => LanguageService.Instance.StitchShowPageNumberLabel;
        public string LStitchShowPageNumberTooltip => LanguageService.Instance.StitchShowPageNumberTooltip;
        public string LStitchDrawBorder => LanguageService.Instance.StitchDrawBorderLabel;
        public string LStitchDrawBorderTooltip => LanguageService.Instance.StitchDrawBorderTooltip;
        public string LStitchRowsTooltip => LanguageService.Instance.StitchRowsTooltip;
        public string LStitchColsTooltip => LanguageService.Instance.StitchColsTooltip;

        /// <summary>
        /// Shown whenever the license gate reports an unlicensed state.
        /// </summary>
        public bool StitchTrialNoticeVisible => !LicenseGate.IsLicensed;

        public string LWatermarkImageTrialNotice => LanguageService.Instance.WatermarkImageTrialNotice;
        public string ButtonOk => LanguageService.Instance.ButtonOk;
        public bool WatermarkImageTrialNoticeVisible => false;

        /// <summary>
        /// Disables the image choice for licenses without image watermarks.
        /// ClampWatermarkKindForTrial handles an Image kind that was already saved.
        /// </summary>
        public bool WatermarkImageChoiceEnabled => LicenseGate.AllowImageWatermark;

        /// <summary>页码区间不参与拼图：用清空页码区间的克隆喂给拼图</summary>
        private static StitchOptions CreateStitchOptions()
        {
            // The clone is modified so that the saved PageRange in the live config remains intact.
            var clone = ConfigService.Instance.Config.Stitch.Clone();
            clone.PageRange = string.Empty;
            return clone;
        }

        // ===== 水印配置（绑定全局 Config.Watermark）=====
        private static WatermarkOptions Wm => ConfigService.Instance.Config.Watermark;

        /// <summary>
        /// Uses SetWatermark, so the change is saved through the debounce timer and triggers a
        /// preview refresh.
        /// </summary>
        public bool WatermarkEnabled
        {
            get => Wm.Enabled;
            set => SetWatermark(o => o.Enabled = value, nameof(WatermarkEnabled));
        }

        /// <summary>
        /// Bound as one of a pair of radio buttons. Only a true value acts, because the false value
        /// from the deselected button is ignored, so one click switches the kind exactly once.
        /// </summary>
        public bool WatermarkIsTextChoice
        {
            get => Wm.Kind == WatermarkKind.Text;
            set { if (value) SetWatermarkKind(WatermarkKind.Text); }
        }

        public bool WatermarkIsImageChoice
        {
            get => Wm.Kind == WatermarkKind.Image;
            set { if (value) SetWatermarkKind(WatermarkKind.Image); }
        }

        /// <summary>
        /// Text edits go through SetWatermark, so typing restarts the preview and save timers on
        /// each keystroke.
        /// </summary>
        public string WatermarkText
        {
            get => Wm.Text;
            set => SetWatermark(o => o.Text = value, nameof(WatermarkText));
        }

        public string WatermarkFontName
        {
            get => Wm.FontName;
            set => SetWatermark(o => o.FontName = value, nameof(WatermarkFontName));
        }

        public string WatermarkColorHex
        {
            get => Wm.ColorHex;
            set => SetWatermark(o => o.ColorHex = value, nameof(WatermarkColorHex));
        }

        /// <summary>
        /// Checks the disk on each read. Only PickWatermarkImage and RemoveWatermarkImage raise its
        /// notification.
        /// </summary>
        public bool WatermarkHasImage =>
            !string.IsNullOrEmpty(Wm.ImagePath) && File.Exists(Wm.ImagePath);

        public bool WatermarkRemoveWhiteBackground
        {
            get => Wm.ImageSettings.RemoveWhiteBackground;
            set => SetWatermark(o => o.ImageSettings.RemoveWhiteBackground = value,
                nameof(WatermarkRemoveWhiteBackground));
        }

        /// <summary>
        /// Read through Wm.Active on every get. After a kind switch, NotifyWatermarkChanged makes
        /// bindings re-read whatever Active now returns.
        /// </summary>
        public WatermarkAnchor WatermarkAnchor
        {
            get => Wm.Active.Anchor;
            set => SetWatermark(o => o.Active.Anchor = value, nameof(WatermarkAnchor));
        }

        public bool WatermarkTiled
        {
            get => Wm.Active.Tiled;
            set => SetWatermark(o => o.Active.Tiled = value, nameof(WatermarkTiled));
        }

        /// <summary>图片水印比例滑块 5–60（%）；文字水印保持 1–10%。</summary>
        public double WatermarkScalePercent
        {
            // Not clamped here. The slider range comes from WatermarkScaleMin and
            // WatermarkScaleMax.
            get => Wm.Active.ScalePercent;
            set => SetWatermark(o => o.Active.ScalePercent = value, nameof(WatermarkScalePercent));
        }

        /// <summary>
        /// For example, the Image kind gives a range of 5 to 60 and the Text kind gives 1 to 10.
        /// Both values are re-notified on every watermark change.
        /// </summary>
        public double WatermarkScaleMin => Wm.Kind == WatermarkKind.Image ? 5d : 1d;
        public double WatermarkScaleMax => Wm.Kind == WatermarkKind.Image ? 60d : 10d;

        /// <summary>
        /// Uses the "0.#" format, so 12.34 shows as "12.3%" and 12.0 shows as "12%".
        /// </summary>
        public string WatermarkScaleText => $"{Wm.Active.ScalePercent:0.#}%";

        public double WatermarkOpacity
        {
            get => Wm.Active.Opacity;
            set => SetWatermark(o => o.Active.Opacity = value, nameof(WatermarkOpacity));
        }

        /// <summary>
        /// Opacity is a fraction. For example, 0.5 shows as "50%", and 0.125 gives 12.5, which
        /// Math.Round rounds to even as 12, so it shows "12%".
        /// </summary>
        public string WatermarkOpacityText => $"{Math.Round(Wm.Active.Opacity * 100)}%";

        public double WatermarkImageEdgeFeatherPercent
        {
            get => Wm.ImageSettings.ImageEdgeFeatherPercent;
            set => SetWatermark(o => o.ImageSettings.ImageEdgeFeatherPercent = value,
                nameof(WatermarkImageEdgeFeatherPercent));
        }

        public string WatermarkImageEdgeFeatherText => $"{Wm.ImageSettings.ImageEdgeFeatherPercent:0.#}%";

        public int WatermarkRotationDeg
        {
            get => Wm.Active.RotationDeg;
            set => SetWatermark(o => o.Active.RotationDeg = value, nameof(WatermarkRotationDeg));
        }

        /// <summary>
        /// Shows whole degrees, so -45 displays as "-45°".
        /// </summary>
        public string WatermarkRotationText => $"{Wm.Active.RotationDeg}°";

        public Visibility WatermarkTextVisibility =>
            Wm.Kind == WatermarkKind.Text ? Visibility.Visible : Visibility.Collapsed;

        public Visibility WatermarkImageVisibility =>
            Wm.Kind == WatermarkKind.Image ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>九键定位只对「非平铺」生效：平铺模式下它被平铺逻辑覆盖，
        /// 因此平铺模式下隐藏九键，避免误导用户以为改了位置实际却无效。</summary>
        public Visibility WatermarkAnchorVisibility =>
            Wm.Active.Tiled ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>平铺间距/旋转只在「平铺模式」下有意义。</summary>
        public Visibility WatermarkTiledOptionsVisibility =>
            Wm.Active.Tiled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Does nothing if the kind is unchanged. While loading, it only stores the kind. Otherwise
        /// it notifies the dependent properties, renders the preview at once and saves at once,
        /// skipping both debounce timers.
        /// </summary>
        private void SetWatermarkKind(WatermarkKind kind)
        {
            if (Wm.Kind == kind)
            {
                return;
            }
            // The flag is raised before the kind changes and stays up while notifications fire. A
            // setter reached in that window, such as one from a bound control reacting to the new
            // range properties, only re-raises its notification.
            _suppressWatermarkMutations = true;
            try
            {
                Wm.Kind = kind;
                if (_isLoadingConfig)
                {
                    // This return still passes through finally, so the suppression flag cannot
                    // stay set after a change made during loading.
                    return;
                }
                NotifyWatermarkChanged();
                RefreshWatermarkPreview();
                SaveConfig();
            }
            finally
            {
                _suppressWatermarkMutations = false;
            }
        }

        /// <summary>
        /// Shared path for every watermark setting. It mutates the live options, notifies this
        /// property and all its dependents, then restarts both timers. For example, thirty slider
        /// moves within a second cause one render 120 ms after the last move and one save 500 ms
        /// after it.
        /// </summary>
        private void SetWatermark(Action<WatermarkOptions> mutate, string propertyName)
        {
            // During a kind switch the mutation is dropped, but the notification still makes the
            // binding re-read the current value.
            if (_suppressWatermarkMutations)
            {
                OnPropertyChanged(propertyName);
                return;
            }
            mutate(Wm);
            if (_isLoadingConfig)
            {
                return; // 构造/载入期间只改对象不通知、不保存
            }
            OnPropertyChanged(propertyName);
            NotifyWatermarkChanged();
            SchedulePreviewRefresh();
            ScheduleWatermarkSave();
        }

        /// <summary>属性语义切换时需要连同可见性与 ScalePercent 范围一起刷新。</summary>
        private void NotifyWatermarkChanged()
        {
            // Raises every kind- and Active-dependent property, because a kind switch or an edit
            // can change what each getter returns. Text, font, colour, Enabled and HasImage are
            // not included; their own setters or callers notify them.
            OnPropertyChanged(nameof(WatermarkIsTextChoice));
            OnPropertyChanged(nameof(WatermarkIsImageChoice));
            OnPropertyChanged(nameof(WatermarkTextVisibility));
            OnPropertyChanged(nameof(WatermarkImageVisibility));
            OnPropertyChanged(nameof(WatermarkAnchorVisibility));
            OnPropertyChanged(nameof(WatermarkTiledOptionsVisibility));

            // 各项数值及其显示文本一并通知
            OnPropertyChanged(nameof(WatermarkAnchor));
            OnPropertyChanged(nameof(WatermarkTiled));
            OnPropertyChanged(nameof(WatermarkScalePercent));
            OnPropertyChanged(nameof(WatermarkScaleMin));
            OnPropertyChanged(nameof(WatermarkScaleMax));
            OnPropertyChanged(nameof(WatermarkOpacity));
            OnPropertyChanged(nameof(WatermarkRotationDeg));
            OnPropertyChanged(nameof(WatermarkRemoveWhiteBackground));
            OnPropertyChanged(nameof(WatermarkImageEdgeFeatherPercent));

            OnPropertyChanged(nameof(WatermarkScaleText));
            OnPropertyChanged(nameof(WatermarkOpacityText));
            OnPropertyChanged(nameof(WatermarkImageEdgeFeatherText));
            OnPropertyChanged(nameof(WatermarkRotationText));
        }

        /// <summary>
        /// Stop followed by Start resets the countdown, which is what turns a stream of edits into
        /// one Tick.
        /// </summary>
        private void SchedulePreviewRefresh()
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        private void ScheduleWatermarkSave()
        {
            _watermarkSaveTimer.Stop();
            _watermarkSaveTimer.Start();
        }

        /// <summary>
        /// Renders synchronously on the UI thread from the live options. The result reaches the
        /// view through the observable WatermarkPreview property.
        /// </summary>
        private void RefreshWatermarkPreview()
        {
            WatermarkPreview = WatermarkPreviewService.Render(Wm);
        }

        /// <summary>
        /// Shows image details only when a path is set, the file exists and the validator accepts
        /// it. Otherwise it shows the "none" text with no warning, even if a rejected path is still
        /// stored.
        /// </summary>
        private void RefreshWatermarkImageInfo()
        {
            var lang = LanguageService.Instance;
            if (WatermarkHasImage)
            {
                // The non-null assertion holds because WatermarkHasImage has already checked that
                // the path is not empty.
                var info = WatermarkImageValidator.Validate(Wm.ImagePath!);
                if (info.Accepted)
                {
                    WatermarkImageInfo = lang.WatermarkImageInfo(
                        info.Width, info.Height,
                        WatermarkImageValidator.FormatName(info.Format),
                        info.HasAlpha);
                    WatermarkImageWarning = info.WarningMessage ?? string.Empty;
                    return;
                }
            }
            WatermarkImageInfo = lang.WatermarkImageNone;
            WatermarkImageWarning = string.Empty;
        }

        /// <summary>选择图片水印——RelayCommand 触发同步，ShowDialog 阻塞调用方线程</summary>
        [RelayCommand]
        private void PickWatermarkImage()
        {
            // The picked file is validated before import, so a rejected file leaves the current
            // image and path unchanged.
            var lang = LanguageService.Instance;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = WatermarkImageValidator.DialogFilter,
                Title = lang.WatermarkPickDialogTitle,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, and anything other than true, such as cancelling
            // or closing, aborts the pick.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var result = WatermarkImageValidator.Validate(dialog.FileName);
            if (!result.Accepted)
            {
                System.Windows.MessageBox.Show(result.ErrorMessage, lang.TrialTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Import returns the path to store, or null on failure. That returned path, not the
            // file the user picked, is what ImagePath keeps.
            var imported = WatermarkImageStore.Import(dialog.FileName);
            if (imported == null)
            {
                System.Windows.MessageBox.Show(lang.WatermarkErrImageNotFound, lang.TrialTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Assigning the path directly skips SetWatermark, so the notifications, preview and
            // save below run explicitly and immediately instead of through the timers.
            Wm.ImagePath = imported;
            WatermarkImageInfo = lang.WatermarkImageInfo(
                result.Width, result.Height,
                WatermarkImageValidator.FormatName(result.Format),
                result.HasAlpha);
            WatermarkImageWarning = result.WarningMessage ?? string.Empty;
            NotifyWatermarkChanged();
            OnPropertyChanged(nameof(WatermarkHasImage));
            RefreshWatermarkPreview();
            SaveConfig();
        }

        [RelayCommand]
        private void RemoveWatermarkImage()
        {
            // Clears the stored path and the image store but leaves the kind as it was, so an
            // Image kind with no image then shows the "none" info.
            Wm.ImagePath = null;
            WatermarkImageStore.Clear();
            RefreshWatermarkImageInfo();
            NotifyWatermarkChanged();
            OnPropertyChanged(nameof(WatermarkHasImage));
            RefreshWatermarkPreview();
            SaveConfig();
        }

        /// <summary>打开水印设置弹窗——弹窗与主窗口同一 ViewModel 实例，所见即所得</summary>
        [RelayCommand]
        private void OpenWatermarkSettings()
        {
            // The dialog gets this same instance, so its controls edit the live options through
            // the same properties and the main window reflects the changes. ShowDialog blocks
            // until the dialog closes.
            var window = new WatermarkSettingsWindow(this)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Queried fresh on each read. It updates in the UI only when something raises its
        /// notification, such as RefreshBindings.
        /// </summary>
        public bool IsRegistered => Services.ConfigService.Instance.IsRegistered();

        public string LActivateMenu => IsRegistered
            ? Services.LanguageService.Instance.ActivateMenuActivated
            : Services.LanguageService.Instance.ActivateMenu;
        public bool IsTrial => LicenseGate.IsTrial;
        public Visibility TrialNoticeVisibility => LicenseGate.IsTrial ? Visibility.Visible : Visibility.Collapsed;
        public string LTrialNotice => LanguageService.Instance.TrialNotice;
        public string LActivateNow => LanguageService.Instance.ActivateNow;
        public string LHelpGuide => LanguageService.Instance.HelpGuide;
        public string LOpenFolder => LanguageService.Instance.OpenFolder;
        public string LOpenFolderTip => LanguageService.Instance.OpenFolderTip;
        public string LTipActivateNow => LanguageService.Instance.TipActivateNow;
        public string LTipBrowseFiles => LanguageService.Instance.TipBrowseFiles;
        public string LTipAddDirectory => LanguageService.Instance.TipAddDirectory;
        public string LTipClear => LanguageService.Instance.TipClear;
        public string LTipRemoveFile => LanguageService.Instance.TipRemoveFile;
        public string LTipBrowseOutput => LanguageService.Instance.TipBrowseOutput;
        public string LTipWatermarkSettings => LanguageService.Instance.TipWatermarkSettings;
        public string LTipStartConvert => LanguageService.Instance.TipStartConvert;

        /// <summary>打开激活的 ViewModel 事件，由 MainWindow 监听</summary>
        public event EventHandler? ActivateRequested;

        /// <summary>
        /// Raised only from AddFromDirectory, when a user blocked from directory import presses OK
        /// in the notice.
        /// </summary>
        private void RequestActivate()
        {
            ActivateRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True only when at least one file is queued, no run is active and no custom stitch input
        /// error is set. For example, three files, an idle view model and valid rows and columns
        /// give true.
        /// </summary>
        public bool CanConvert => SelectedFiles.Count > 0 && !_isConverting && !HasStitchCustomInputError;

        public string LAppTitle => LanguageService.Instance.AppTitle;
        public string LAppName => LanguageService.Instance.LAppName;
        public string LSubTitle => LanguageService.Instance.LSubTitle;
        public string LSubTitleWithShortName => LanguageService.Instance.LSubTitle + " (Page2Image)";
        public string LDragDropHint => LanguageService.Instance.DragDropHint;
        public string LBrowseFiles => LanguageService.Instance.BrowseFiles;
        public string LAddByDirectory => LanguageService.Instance.AddByDirectory;
        public string LSelectedFiles => LanguageService.Instance.SelectedFiles;
        public string LFileCount => LanguageService.Instance.FileCount;
        public string LClear => LanguageService.Instance.Clear;
        public string LOutputDirectory => LanguageService.Instance.OutputDirectory;
        public string LResolution => LanguageService.Instance.Resolution;
        public string LOutputFormat => LanguageService.Instance.OutputFormat;
        public string LLanguage => LanguageService.Instance.Language;
        public string LPageCount => LanguageService.Instance.PageCount;
        public string LAllPages => LanguageService.Instance.AllPages;
        public string LStartConvert => LanguageService.Instance.StartConvert;
        public string LAbout => LanguageService.Instance.About;
        public string LStop => LanguageService.Instance.LStop;
        public string LTipPause => LanguageService.Instance.LTipPause;
        public string LTipStop => LanguageService.Instance.LTipStop;

        public string LWatermarkSection => LanguageService.Instance.WatermarkSection;
        public string LWatermarkEnable => LanguageService.Instance.WatermarkEnable;
        public string LWatermarkSettings => LanguageService.Instance.WatermarkSettings;
        public string LWatermarkSettingsTitle => LanguageService.Instance.WatermarkSettingsTitle;
        public string LWatermarkKind => LanguageService.Instance.WatermarkKindLabel;
        public string LWatermarkKindText => LanguageService.Instance.WatermarkKindText;
        public string LWatermarkKindImage => LanguageService.Instance.WatermarkKindImage;
        public string LWatermarkContent => LanguageService.Instance.WatermarkContent;
        public string LWatermarkTextHint => LanguageService.Instance.WatermarkTextHint;
        public string LWatermarkVariablesHint => LanguageService.Instance.WatermarkVariablesHint;
        public string LWatermarkColor => LanguageService.Instance.WatermarkColor;
        public string LWatermarkFont => LanguageService.Instance.WatermarkFont;
        public string LWatermarkImage => LanguageService.Instance.WatermarkImageLabel;
        public string LWatermarkPickImage => LanguageService.Instance.WatermarkPickImage;
        public string LWatermarkRemoveImage => LanguageService.Instance.WatermarkRemoveImage;
        public string LWatermarkRemoveWhiteBg => LanguageService.Instance.WatermarkRemoveWhiteBg;
        public string LWatermarkImageSpecHint => LanguageService.Instance.WatermarkImageSpecHint;
        public string LWatermarkPosition => LanguageService.Instance.WatermarkPosition;
        public string LWatermarkTiled => LanguageService.Instance.WatermarkTiled;
        public string LWatermarkRotation => LanguageService.Instance.WatermarkRotation;
        public string LWatermarkSize => LanguageService.Instance.WatermarkSize;
        public string LWatermarkOpacity => LanguageService.Instance.WatermarkOpacity;
        public string LWatermarkEdgeFeather => LanguageService.Instance.WatermarkEdgeFeather;
        public string LWatermarkPreview => LanguageService.Instance.WatermarkPreviewTitle;
        public string LColorGray => LanguageService.Instance.ColorGray;
        public string LColorBlack => LanguageService.Instance.ColorBlack;
        public string LColorWhite => LanguageService.Instance.ColorWhite;
        public string LColorRed => LanguageService.Instance.ColorRed;
        public string LColorBlue => LanguageService.Instance.ColorBlue;
        public string LColorGreen => LanguageService.Instance.ColorGreen;
        public string LDpi72 => LanguageService.Instance.Dpi72;
        public string LDpi150 => LanguageService.Instance.Dpi150;
        public string LDpi200 => LanguageService.Instance.Dpi200;
        public string LDpi300 => LanguageService.Instance.Dpi300;
        public string LFormatPng => LanguageService.Instance.FormatPng;
        public string LFormatJpeg => LanguageService.Instance.FormatJpeg;
        public string LFormatBmp => LanguageService.Instance.FormatBmp;
        public string LPage1 => LanguageService.Instance.Page1;
        public string LPage2 => LanguageService.Instance.Page2;
        public string LPage5 => LanguageService.Instance.Page5;
        public string LPage10 => LanguageService.Instance.Page10;
        public string LPage20 => LanguageService.Instance.Page20;
        public string LPage50 => LanguageService.Instance.Page50;
        public string LPage100 => LanguageService.Instance.Page100;
        public string LLanguageChinese => LanguageService.Instance.LanguageChinese;
        public string LLanguageEnglish => LanguageService.Instance.LanguageEnglish;
        public string LFile => LanguageService.Instance.MenuFile;
        public string LHelp => LanguageService.Instance.MenuHelp;
        public string LExit => LanguageService.Instance.MenuExit;
        public string LCheckUpdate => LanguageService.Instance.CheckUpdate;
        public string LSettings => LanguageService.Instance.Settings;
        public string LStartWithWindows => LanguageService.Instance.StartWithWindows;
        public string LMinimizeToTray => LanguageService.Instance.MinimizeToTray;
        public string ShowWindow => LanguageService.Instance.ShowWindow;

        [RelayCommand]
        private void Browse()
        {
            // Files of other types chosen through "All Files" are dropped silently by the type
            // check in AddFiles.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Office Documents|*.doc;*.docx;*.ppt;*.pptx;*.pdf|Word|*.doc;*.docx|PowerPoint|*.ppt;*.pptx|PDF|*.pdf|All Files|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                AddFiles(dialog.FileNames);
            }
        }

        [RelayCommand]
        private void BatchAdd()
        {
            // Shares the file dialog with Browse, so both commands add files in the same way.
            Browse();
        }

        [RelayCommand]
        private void AddFromDirectory()
        {
            var lang = LanguageService.Instance;

            // When directory import is not allowed, a notice is shown instead, and OK forwards to
            // the activation window through ActivateRequested.
            if (!LicenseGate.IsDirectoryImportAllowed)
            {
                var r = System.Windows.MessageBox.Show(
                    lang.TrialDirectoryImportBlocked,
                    lang.TrialTitle,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information);
                if (r == MessageBoxResult.OK)
                {
                    RequestActivate();
                }
                return;
            }
            // The WinForms dialog holds native resources, so using disposes it when the method
            // returns.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = lang.IsChinese ? "选择包含文档的文件夹" : "Select folder containing documents",
                ShowNewFolderButton = false
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = dialog.SelectedPath;
                var extensions = new[] { ".doc", ".docx", ".ppt", ".pptx", ".pdf" };
                // The whole folder tree is searched, skipping subfolders that cannot be read.
                // Extensions are compared in lower case, so ".PDF" also matches.
                var files = Directory.EnumerateFiles(path, "*.*",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .ToArray();

                // An empty result shows a notice and adds nothing, so the output path and file
                // list stay as they were.
                if (files.Length > 0)
                {
                    AddFiles(files);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        lang.NoDocumentInFolder,
                        lang.IsChinese ? "提示" : "Notice",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Adds documents up to LicenseGate.MaxFilesPerBatch, skipping unknown types and
        /// duplicates. The limit is checked against the list size before each file. For example,
        /// with a limit of 5, four queued files and three new documents, the first is added and the
        /// second sets truncated and ends the loop.
        /// </summary>
        public void AddFiles(string[] files)
        {
            var lang = LanguageService.Instance;
            var limit = LicenseGate.MaxFilesPerBatch;
            var truncated = false;
            var wasEmpty = SelectedFiles.Count == 0;
            foreach (var file in files)
            {
                if (SelectedFiles.Count >= limit)
                {
                    truncated = true;
                    break;
                }
                var docType = SelectedFile.GetDocumentType(file);
                if (docType == DocumentType.Unknown)
                {
                    continue;
                }
                // Duplicates are found by exact string comparison, so the same file written with
                // different letter case is added twice.
                if (!SelectedFiles.Any(f => f.FilePath == file))
                {
                    SelectedFiles.Add(new SelectedFile { FilePath = file, DocumentType = docType });
                }
            }

            // 首次添加文件: 按本批第一个文件所在目录设置默认输出目录
            if (wasEmpty && files.Length > 0 && !string.IsNullOrEmpty(files[0]))
            {
                // Uses files[0] even if that file was skipped as an unknown type. For example, a
                // first file C:\Docs\a.pdf sets the output to C:\Docs\output, replacing any saved
                // output path.
                var dir = Path.GetDirectoryName(files[0]);
                if (!string.IsNullOrEmpty(dir))
                {
                    OutputPath = Path.Combine(dir, "output");
                    SaveConfig();
                }
            }

            // Reports the limit in both the status bar and a message box, so the user knows some
            // files were not queued.
            if (truncated)
            {
                StatusText = lang.TrialFileLimitReached;
                System.Windows.MessageBox.Show(
                    lang.TrialFileLimitReached,
                    lang.TrialTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            OnPropertyChanged(nameof(CanConvert));
        }

        [RelayCommand]
        private void RemoveFile(SelectedFile? file)
        {
            // A null parameter from the binding is ignored, and CanConvert is notified only after
            // an actual removal.
            if (file != null)
            {
                SelectedFiles.Remove(file);
                OnPropertyChanged(nameof(CanConvert));
            }
        }

        [RelayCommand]
        private async Task CheckUpdate()
        {
            // The current version string is passed to the checker and also inserted into the
            // message bodies as the installed version.
            var lang = Services.LanguageService.Instance;
            var result = await Services.UpdateChecker.CheckAsync("v2.4.0");
            // The update dialog appears only when the status is UpdateAvailable and Info is
            // present. Any other combination falls through to the message at the end.
            if (result.Status == UpdateStatus.UpdateAvailable && result.Info != null)
            {
                var info = result.Info;
                var latestTag = "v" + info.LatestVersion;
                var body = string.IsNullOrWhiteSpace(info.Notes)
                    ? string.Format(lang.UpdateAvailableBody, latestTag, "v2.4.0")
                    : string.Format(lang.UpdateAvailableBodyWithNotes, latestTag, "v2.4.0", info.Notes);

                // A mandatory update shows an OK-only warning and then opens the download page. An
                // optional one opens the page only if the user answers Yes.
                if (info.Mandatory)
                {
                    System.Windows.MessageBox.Show(body, lang.CheckUpdate,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    OpenDownloadPage(info.DownloadUrl);
                }
                else if (System.Windows.MessageBox.Show(body, lang.CheckUpdate, MessageBoxButton.YesNo, MessageBoxImage.Information)
                    == MessageBoxResult.Yes)
                {
                    OpenDownloadPage(info.DownloadUrl);
                }
                return;
            }

            // Failed shows the failure text. Every other outcome, including UpdateAvailable with
            // null Info, shows the up-to-date text.
            System.Windows.MessageBox.Show(result.Status == UpdateStatus.Failed ? lang.UpdateCheckFailed : lang.UpdateUpToDate,
                lang.CheckUpdate, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shell-executes the URL so the system default handler opens it. Blank values are ignored,
        /// and any exception is only written to the debug log.
        /// </summary>
        private static void OpenDownloadPage(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DebugLog.Write("打开下载页失败: " + ex.Message);
            }
        }

        [RelayCommand]
        private void OpenOutput()
        {
            try
            {
                var path = OutputPath;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
                // Creating the folder first lets the shell open it even before any conversion has
                // produced output.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DebugLog.Write("打开输出目录失败: " + ex.Message);
            }
        }

        [RelayCommand]
        private void BrowseOutput()
        {
            var lang = LanguageService.Instance;
            // The dialog opens at the current OutputPath, and the choice is saved only when
            // confirmed with OK.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = lang.IsChinese ? "选择输出目录" : "Select output directory",
                SelectedPath = OutputPath,
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OutputPath = dialog.SelectedPath;
                SaveConfig();
            }
        }

        [RelayCommand]
        private void Clear()
        {
            // Clearing also removes the pending files from CanConvert's count, which disables the
            // convert command.
            SelectedFiles.Clear();
            OnPropertyChanged(nameof(CanConvert));
        }

        [RelayCommand]
        private async Task ConvertAsync()
        {
            // A guard for direct invocation. The button is already disabled through CanConvert
            // when the list is empty.
            if (SelectedFiles.Count == 0)
            {
                return;
            }

            var lang = LanguageService.Instance;
            // The conversion is refused while the custom rows or columns text is invalid, so the
            // config's last valid values are never silently used.
            if (StitchEnabled && St.Layout == StitchLayout.Custom && HasStitchCustomInputError)
            {
                StatusText = lang.StitchCustomInputInvalid;
                System.Windows.MessageBox.Show(lang.StitchCustomInputInvalid, lang.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The page limit is parsed again from the text and passed through the license clamp.
            // When ClampPages changes the requested value, a notice is logged before the run
            // starts.
            var requestedMaxPages = ParseMaxPages(MaxPagesText);
            var effectiveMaxPages = LicenseGate.ClampPages(requestedMaxPages);
            var pageLimitClamped = effectiveMaxPages != requestedMaxPages;
            // The run state is reset before the loop. A pause or stop left over from an earlier
            // run cannot affect this one, because the gate is nulled and a new token source is
            // created.
            _isConverting = true;
            _stoppedByUser = false;
            _convertCts = new CancellationTokenSource();
            _pauseGate = null;
            IsPaused = false;
            OnPropertyChanged(nameof(CanConvert));
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(CanStop));
            OnPropertyChanged(nameof(PauseButtonText));
            ShowProgress = true;
            Progress = 0;
            // Clearing here means the final AllSuccess check sees only messages from this run.
            LogMessages.Clear();
            if (pageLimitClamped)
            {
                LogMessages.Add(lang.TrialPageLimitApplied);
            }

            var conversionFailure = false;
            try
            {
            // The options are built once per run. Watermark and stitch settings come from Clone
            // calls rather than from the live config objects the settings window edits.
            var options = new ConversionOptions
            {
                OutputPath = OutputPath,
                Dpi = SelectedDpi,
                Format = SelectedFormat,
                MaxPages = effectiveMaxPages,
                AddWatermark = ConfigService.Instance.ShouldAddWatermark(),
                Watermark = ConfigService.Instance.Config.Watermark.Clone(),
                Stitch = CreateStitchOptions()
            };

            DebugLog.Write("=== 转换配置 ===");
            DebugLog.Write($"IsRegistered: {ConfigService.Instance.IsRegistered()}");
            DebugLog.Write("=================");

                // The batch size is capped again at run time. If SelectedFiles holds more than
                // MaxFilesPerBatch files, only the first ones run and a notice is logged.
                var filesToConvert = SelectedFiles.Take(LicenseGate.MaxFilesPerBatch).ToList();
                if (filesToConvert.Count < SelectedFiles.Count)
                {
                    LogMessages.Add(lang.TrialFileLimitReached);
                }
                var total = filesToConvert.Count;
                var done = 0;
                // Each file passes through the pause gate first, then the cancellation check, then
                // conversion, and finally the progress update.
                foreach (var file in filesToConvert)
                {
                    // 文件之间可以暂停；处理当前文件时仍不拦截（IsPaused 属性上的说明）
                    if (_pauseGate != null)
                    {
                        StatusText = lang.PausedStatus;
                        // The loop waits here until TogglePause or StopConversion completes the
                        // gate. Because the continuation resumes on the UI context, the code that
                        // follows can touch bound collections.
                        await _pauseGate.Task;
                    }

                    // 停止后不再开始新文件
                    if (_convertCts?.IsCancellationRequested == true)
                    {
                        // Files already converted stay on disk. The flag only changes the final
                        // status text.
                        _stoppedByUser = true;
                        LogMessages.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}->{lang.LogStopped}");
                        break;
                    }

                    // The counter increments before conversion, so the status shows a 1-based
                    // position; for example, the second of five files shows "(2/5)".
                    done++;
                    StatusText = $"{lang.LogConvertingStatus}{file.FileName} ({done}/{total})";

                    try
                    {
                        // Failures and exceptions for each file are caught here, so one bad file
                        // is logged and the loop moves on to the next.
                        var result = await _conversionService.ConvertAsync(file.FilePath, options);

                        if (result.Success)
                        {
                            StatusText = lang.LogSuccess + file.FileName;
                        }
                        else
                        {
                            StatusText = lang.LogFailed + file.FileName;
                            if (!string.IsNullOrEmpty(result.ErrorMessage))
                                LogMessages.Add(lang.LogFailed + result.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        StatusText = lang.LogException + file.FileName;
                        LogMessages.Add(lang.LogException + ex.Message);
                    }

                    // For example, with done 2 and total 3 the ratio is 66.67, and the int cast
                    // truncates it to 66. The last file always gives 100.
                    Progress = (int)(done / (double)total * 100);
                    ProgressPercent = $"{Progress}%";
                }
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-file try, such as building the options.
                // It marks the run failed so that the completion text below is skipped.
                conversionFailure = true;
                StatusText = lang.LogException ?? "";
                LogMessages.Add(lang.LogException + ex.Message);
                DebugLog.Write($"ConvertAsync 未预期异常: {ex}");
            }
            finally
            {
                // 无论正常结束/报错/停止，统一解除暂停门闩，保证句柄不泄漏、状态复位
                _pauseGate?.TrySetResult();
                // Clearing the gate and disposing the token source lets the next run start from a
                // clean state.
                _pauseGate = null;
                _convertCts?.Dispose();
                _convertCts = null;
                _isConverting = false;
                IsPaused = false;
                OnPropertyChanged(nameof(CanConvert));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(PauseButtonText));
            }

            // AllSuccess is added only when nothing at all was logged. Trial notices, pause or
            // stop entries, or service log messages all suppress it.
            if (!conversionFailure)
            {
                StatusText = _stoppedByUser ? lang.StoppedStatus : lang.Completed;
                if (LogMessages.Count == 0)
                    LogMessages.Add(lang.AllSuccess);
            }
        }

        [RelayCommand]
        private void TogglePause()
        {
            // Outside a run there is nothing to pause, so the command does nothing.
            if (!_isConverting)
            {
                return;
            }
            var lang = LanguageService.Instance;
            if (IsPaused)
            {
                // The field is nulled before completing the gate. If the loop has not reached its
                // check yet, it sees null and does not wait.
                var gate = _pauseGate;
                _pauseGate = null;
                gate?.TrySetResult();
                IsPaused = false;
                StatusText = lang.ResumeRequested;
                LogMessages.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}->{lang.LogResumed}");
            }
            else
            {
                // RunContinuationsAsynchronously keeps a later TrySetResult from running the
                // waiting loop inline inside the resume or stop handler. A pause requested while a
                // file converts takes effect before the next file.
                _pauseGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                IsPaused = true;
                StatusText = lang.PauseRequested;
                LogMessages.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}->{lang.LogPaused}");
            }
            OnPropertyChanged(nameof(PauseButtonText));
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(CanStop));
        }

        [RelayCommand]
        private void StopConversion()
        {
            if (!_isConverting)
            {
                return;
            }
            var lang = LanguageService.Instance;
            // Cancels first and then releases any pause. The loop wakes and sees the cancellation
            // at its next check, while a file already converting runs to completion.
            _convertCts?.Cancel();
            // 若处于暂停态，解除门闩让循环走到取消分支退出
            var gate = _pauseGate;
            _pauseGate = null;
            gate?.TrySetResult();
            IsPaused = false;
            StatusText = lang.StopRequested;
            LogMessages.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}->{lang.LogStopRequested}");
            OnPropertyChanged(nameof(PauseButtonText));
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(CanStop));
        }

        private void OnProgressChanged(object? sender, int progress)
        {
            // The service may raise progress from a worker thread. BeginInvoke queues the update
            // on the UI thread without waiting for it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Progress = progress;
                ProgressPercent = $"{progress}%";
            });
        }

        private void OnLogMessage(object? sender, string message)
        {
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // Messages that arrive after the dispatcher has shut down are dropped instead of being
            // queued.
            if (dispatcher.HasShutdownFinished)
            {
                return;
            }
            dispatcher.BeginInvoke(() =>
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                LogMessages.Add(timestamp + "->" + message);
                // Trims from the front, so with 501 entries the oldest is removed and the newest
                // 500 remain.
                while (LogMessages.Count > MaxLogMessages)
                {
                    LogMessages.RemoveAt(0);
                }
            });
        }

        /// <summary>
        /// Blank text and the "all pages" texts give 0. Otherwise the first run of digits is
        /// clamped to the range 0 to 999: "20 pages" gives 20 and "1500" gives 999. Digits too
        /// large for an int fail TryParse and give 0, as does text without digits.
        /// </summary>
        public int ParseMaxPages(string text)
        {
            var lang = LanguageService.Instance;
            if (string.IsNullOrWhiteSpace(text) ||
                text == lang.AllPages ||
                text == "全部" ||
                text == "All")
            {
                return 0;
            }

            var match = System.Text.RegularExpressions.Regex.Match(text, @"\d+");
            if (match.Success && int.TryParse(match.Value, out var pages))
            {
                return Math.Clamp(pages, 0, 999);
            }

            return 0;
        }

        partial void OnMaxPagesTextChanged(string value)
        {
            // Setting MaxPages runs OnMaxPagesChanged, which saves the config once loading is
            // over. The hint visibility depends on MaxPages, so it is notified here.
            MaxPages = ParseMaxPages(value);
            OnPropertyChanged(nameof(PageLimitHintVisibility));
        }

        [ObservableProperty]
        private string _selectedLanguage = "zh-CN";

        [ObservableProperty]
        private bool _startWithWindows;

        [ObservableProperty]
        private bool _minimizeToTray = true;

        partial void OnSelectedLanguageChanged(string value)
        {
            // 加载配置阶段不写回 config.json
            if (_isLoadingConfig)
            {
                return;
            }

            // Setting the service language may lead to OnLanguageChanged, which refreshes the
            // texts. The save then records the language read back from LanguageService.
            LanguageService.Instance.CurrentLanguage = value;
            SaveConfig();
        }

        partial void OnStartWithWindowsChanged(bool value)
        {
            // 加载配置阶段已由 LoadConfig() 主动对账，避免构造期触发注册表写入
            if (_isLoadingConfig)
            {
                return;
            }

            // The flag is stored in the config, applied through SetStartWithWindows and then
            // saved. LoadConfig treats either the stored flag or the existing system setting as
            // on.
            ConfigService.Instance.Config.StartWithWindows = value ? 1 : 0;
            ConfigService.Instance.SetStartWithWindows(value);
            ConfigService.Instance.Save();
        }

        partial void OnMinimizeToTrayChanged(bool value)
        {
            if (_isLoadingConfig)
            {
                return;
            }

            // Saved directly rather than through SaveConfig, which does not copy this setting.
            ConfigService.Instance.Config.MinimizeToTray = value;
            ConfigService.Instance.Save();
        }

        // DPI、格式、页数改动即落盘（与其它设置一致；载入阶段不写回）
        partial void OnSelectedDpiChanged(int value) { if (!_isLoadingConfig) SaveConfig(); }
        /// <summary>
        /// Saves the new format on each change, as with the DPI.
        /// </summary>
        partial void OnSelectedFormatChanged(string value) { if (!_isLoadingConfig) SaveConfig(); }
        /// <summary>
        /// Runs after every MaxPagesText change once loading has finished, because
        /// OnMaxPagesTextChanged assigns MaxPages.
        /// </summary>
        partial void OnMaxPagesChanged(int value) { if (!_isLoadingConfig) SaveConfig(); }

        /// <summary>
        /// Set by RefreshWatermarkPreview from WatermarkPreviewService.Render, and null until the
        /// first render.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _watermarkPreview;

        /// <summary>
        /// Hidden for non-trial users or when the limit is between 1 and MaxPagesPerFile. For
        /// example, with a trial limit of 5, a MaxPages of 0 (all pages) or 10 shows the hint,
        /// while 3 hides it.
        /// </summary>
        public Visibility PageLimitHintVisibility =>
            !LicenseGate.IsTrial || (MaxPages > 0 && MaxPages <= LicenseGate.MaxPagesPerFile) ? Visibility.Collapsed : Visibility.Visible;

        public string PageLimitHintText => LanguageService.Instance.TrialPageHint;
    }
}
