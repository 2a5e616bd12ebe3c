namespace DocumentToImage {
    public partial class AboutWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged {

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string AppName => "综合文档转图片工具";

        public string ShortName => "Page2Image";

        public string SubTitle => "支持 Word、PPT、PDF 转换为图片";

        public string Version => "v2.4.0";

        public string Vendor => "示例软件工作室";

        public string Description => "一款简洁高效的文档转图片工具，支持批量转换多种文档格式。";

        public string Website => "https://www.docimage.example";

        public string Email => "contact@docimage.example";

        public string CopyrightNo => DocumentToImage.Services.LanguageService.Instance.IsChinese ? "软著登字第 17682669 号" : "Registration No. 17682669";

        public string CopyrightLine => $"© {System.DateTime.Now.Year} {"示例软件工作室（个体工商户）"}";

        public System.Windows.Visibility WebsiteVisibility => string.IsNullOrEmpty(Website) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        public System.Windows.Visibility EmailVisibility => string.IsNullOrEmpty(Email) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        public string LAboutTitle => DocumentToImage.Services.LanguageService.Instance.AboutTitle;

        public string LAppName => DocumentToImage.Services.LanguageService.Instance.LAppName;

        public string LSubTitle => DocumentToImage.Services.LanguageService.Instance.LSubTitle;

        public string LDescription1 => DocumentToImage.Services.LanguageService.Instance.LDescription1;

        public string LDescription2 => DocumentToImage.Services.LanguageService.Instance.LDescription2;

        public string LDeveloper => DocumentToImage.Services.LanguageService.Instance.Developer;

        public string LContactEmail => DocumentToImage.Services.LanguageService.Instance.ContactEmail;

        public string LWebsite => DocumentToImage.Services.LanguageService.Instance.WebsiteLabel;

        public string LSoftwareCopyright => DocumentToImage.Services.LanguageService.Instance.SoftwareCopyright;

        public string LShareware => DocumentToImage.Services.LanguageService.Instance.Shareware;

        public string LClose => DocumentToImage.Services.LanguageService.Instance.Close;

        public string LEula => DocumentToImage.Services.LanguageService.Instance.EulaTitle;

        public string LPrivacy => DocumentToImage.Services.LanguageService.Instance.Privacy;

        public string LNotices => DocumentToImage.Services.LanguageService.Instance.OpenSourceNotices;

        public string PrivacyUrl => Website + "/privacy";

        public AboutWindow() {
            InitializeComponent();
            DocumentToImage.Services.WindowSizing.ClampToWorkArea(this);
            DataContext = this;
            DocumentToImage.Services.LanguageService.Instance.LanguageChanged += OnLanguageChanged;
            Closed += (_, _) => DocumentToImage.Services.LanguageService.Instance.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object? sender, System.EventArgs e)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        private void Eula_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new EulaWindow(requireAccept: false) { Owner = this };
            dlg.ShowDialog();
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Website_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenUrl(Website);
        }

        private void Email_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(Email))
                OpenUrl("mailto:" + Email);
        }

        private void Privacy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenUrl(PrivacyUrl);
        }

        private void Notices_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            new NoticesWindow { Owner = this }.ShowDialog();
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}

namespace DocumentToImage {
    public partial class App : System.Windows.Application {

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            System.AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var ex = args.ExceptionObject as System.Exception;
                var msg = $"未处理的异常: {ex?.Message}\n{ex?.StackTrace}";
                DocumentToImage.Services.DebugLog.Write("[全局异常] AppDomain.UnhandledException: " + msg);
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(msg, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error));
                }
            };

            this.DispatcherUnhandledException += (sender, args) =>
            {
                DocumentToImage.Services.DebugLog.Write("[全局异常] UI线程异常: " + args.Exception.Message + "\n" + args.Exception.StackTrace);
                System.Windows.MessageBox.Show($"UI线程异常: {args.Exception.Message}\n{args.Exception.StackTrace}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                args.Handled = true;
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                foreach (var ex in args.Exception.Flatten().InnerExceptions)
                {
                    DocumentToImage.Services.DebugLog.Write("[全局异常] UnobservedTaskException: " + ex.Message + "\n" + ex.StackTrace);
                }
                args.SetObserved();
            };

            if (!DocumentToImage.Services.SingleInstance.TryAcquire())
            {
                Shutdown();
                return;
            }

            DocumentToImage.Services.TempFileCleaner.SweepWordTemp();

            var appDir = System.AppDomain.CurrentDomain.BaseDirectory;
            var x64Dir = System.IO.Path.Combine(appDir, "x64");
            var x86Dir = System.IO.Path.Combine(appDir, "x86");
            
            if (System.IO.Directory.Exists(x64Dir))
            {
                SetDllDirectory(x64Dir);
            }
            
            if (System.IO.Directory.Exists(x86Dir))
            {
                var path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
                if (!path.Contains(x86Dir))
                {
                    System.Environment.SetEnvironmentVariable("PATH", x86Dir + ";" + path);
                }
            }

            DetectAndSetSystemLanguage();

            var main = new DocumentToImage.MainWindow();
            MainWindow = main;
            SetAppIcon(main);
            base.OnStartup(e);

            // 最终用户许可：尚未接受时先展示协议并要求确认，拒绝则直接退出。
            if (!DocumentToImage.Models.EulaService.IsAccepted)
            {
                var eulaDlg = new DocumentToImage.EulaWindow(requireAccept: true);
                eulaDlg.ShowDialog();
                if (!eulaDlg.Accepted)
                {
                    Shutdown();
                    return;
                }
            }

            main.Show();

            // 错峰：将规范校验的工作全部扔进后台线程，不阻塞 UI 主渲染链路
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await DocumentToImage.Services.LicenseService.Instance.RefreshAsync();
                }
                catch (System.Exception ex)
                {
                    DocumentToImage.Services.DebugLog.Write("[授权] 启动后台同步失败: " + ex.Message);
                }
                finally
                {
                    // 回到 UI 线程刷新界面文案
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (MainWindow?.DataContext is DocumentToImage.ViewModels.MainViewModel vm)
                        {
                            vm.RefreshBindings();
                        }
                    }));
                }
            });
        }

        private static void SetAppIcon(System.Windows.Window window)
        {
            try
            {
                var iconPath = "pack://application:,,,/icon.ico";
                var iconUri = new System.Uri(iconPath, System.UriKind.Absolute);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage(iconUri);
                window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(bitmap);
            }
            catch
            {
            }
        }

        private void DetectAndSetSystemLanguage()
        {
            var currentCulture = System.Globalization.CultureInfo.CurrentUICulture;
            var isChinese = currentCulture.Name.ToLowerInvariant().StartsWith("zh");
            
            var config = DocumentToImage.Services.ConfigService.Instance.Config;
            if (string.IsNullOrEmpty(config.Language))
            {
                // 未保存过语言：根据系统语言设置
                DocumentToImage.Services.LanguageService.Instance.CurrentLanguage = isChinese ? "zh-CN" : "en-US";
            }
            else
            {
                // 使用用户保存的语言
                DocumentToImage.Services.LanguageService.Instance.CurrentLanguage = config.Language;
            }
        }
    }
}

namespace DocumentToImage {
    public partial class EulaWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged {

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public bool RequireAccept { get; init; }

        public bool Accepted { get; private set; }

        public string LTitle => DocumentToImage.Services.LanguageService.Instance.EulaTitle;

        public string LAccept => DocumentToImage.Services.LanguageService.Instance.EulaAccept;

        public string LVersionLine => DocumentToImage.Services.LanguageService.Instance.EulaVersionLine;

        public string LBody => DocumentToImage.Services.EulaText.Get(DocumentToImage.Services.LanguageService.Instance.CurrentLanguage);

        public string LSecondary => RequireAccept
            ? DocumentToImage.Services.LanguageService.Instance.EulaDecline
            : DocumentToImage.Services.LanguageService.Instance.EulaClose;

        public System.Windows.Visibility AcceptVisibility => RequireAccept
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        public EulaWindow(bool requireAccept) {
            RequireAccept = requireAccept;
            InitializeComponent();
            DocumentToImage.Services.WindowSizing.ClampToWorkArea(this);
            DataContext = this;
            System.EventHandler onLanguageChanged = (_, _) =>
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
            };
            DocumentToImage.Services.LanguageService.Instance.LanguageChanged += onLanguageChanged;
            Closed += (_, _) => DocumentToImage.Services.LanguageService.Instance.LanguageChanged -= onLanguageChanged;
        }

        private void Accept_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DocumentToImage.Models.EulaService.MarkAccepted();
            Accepted = true;
            Close();
        }

        private void Secondary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }
    }
}
