namespace DocumentToImage {
    public partial class App : System.Windows.Application {

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Order matters. The exception handlers come first so that faults in later steps are
        /// logged. The single-instance check runs before any cleanup or window. The language is set
        /// before MainWindow is constructed, because its constructor reads AppTitle. The EULA is
        /// shown before the main window.
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // This event can be raised on a worker thread and cannot stop the process from ending.
            // The message box is marshalled to the UI thread with Invoke so it appears before
            // termination.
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
                // Marking the exception handled keeps the application running after a UI-thread
                // exception has been shown.
                args.Handled = true;
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                // Flatten unwraps nested AggregateExceptions, so each real inner exception gets
                // its own log line.
                foreach (var ex in args.Exception.Flatten().InnerExceptions)
                {
                    DocumentToImage.Services.DebugLog.Write("[全局异常] UnobservedTaskException: " + ex.Message + "\n" + ex.StackTrace);
                }
                // Once observed, the exception is not escalated by the task scheduler.
                args.SetObserved();
            };

            // A second instance stops here, before it touches temp files, DLL paths or settings.
            if (!DocumentToImage.Services.SingleInstance.TryAcquire())
            {
                Shutdown();
                return;
            }

            // Runs only in the instance that acquired the lock.
            DocumentToImage.Services.TempFileCleaner.SweepWordTemp();

            var appDir = System.AppDomain.CurrentDomain.BaseDirectory;
            var x64Dir = System.IO.Path.Combine(appDir, "x64");
            var x86Dir = System.IO.Path.Combine(appDir, "x86");
            
            if (System.IO.Directory.Exists(x64Dir))
            {
                // Adds the x64 folder to the native DLL search path for this process.
                SetDllDirectory(x64Dir);
            }
            
            if (System.IO.Directory.Exists(x86Dir))
            {
                var path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
                // Only this process's PATH is changed, with the x86 folder prepended. The Contains
                // check is a substring test that prevents adding it twice.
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
                // Shown modally before main.Show, so a decline shuts down without the main window
                // ever appearing.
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
                        // MainWindow or its view model may already be gone if the application is
                        // shutting down.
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
                // If the icon resource fails to load, the window keeps its default icon.
                var iconUri = new System.Uri("pack://application:,,,/icon.ico", System.UriKind.Absolute);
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
            // Any culture starting with "zh" counts as Chinese, for example "zh-CN", "zh-TW" or
            // "zh-Hans".
            var isChinese = currentCulture.Name.ToLowerInvariant().StartsWith("zh");
            
            var config = DocumentToImage.Services.ConfigService.Instance.Config;
            // A saved language always wins over the system culture.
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
