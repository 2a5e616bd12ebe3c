/*
 * Runs the main window: it wires view-model events, restores and clamps the saved window bounds on
 * load, and keeps a system tray icon so that minimizing or closing can hide the window instead of
 * ending the app when the view model's MinimizeToTray is set. The _isExiting flag tells a real
 * exit apart from a close that should only hide. ExitApplication sets it before Shutdown, so
 * Window_Closing lets the close through, saves the bounds and disposes the tray icon. Both exit
 * paths start a background thread that forces the process to end if shutdown has not finished
 * within three seconds. Menu, combo box and drag-drop handlers pass user choices to the view
 * model, LanguageService and ConfigService.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using System.IO;
using DocumentToImage.Services;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using DataObject = System.Windows.DataObject;
using System.Windows.Resources;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Icon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;

namespace DocumentToImage;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created once in the constructor and set back to null after disposal, which is why every use
    /// checks for null first.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    /// <summary>
    /// Set only by ExitApplication; while it is false, Window_Closing may cancel the close and send
    /// the window to the tray instead.
    /// </summary>
    private bool _isExiting = false;

    public MainWindow()
    {
        InitializeComponent();

        Title = LanguageService.Instance.AppTitle;

        LanguageService.Instance.LanguageChanged += OnLanguageChanged;
        if (DataContext is ViewModels.MainViewModel vm)
        {
            // The view model raises ActivateRequested to ask for the registration dialog, which
            // the window opens modally with itself as owner.
            vm.ActivateRequested += (_, _) => OpenActivateWindow();
        }
        Loaded += MainWindow_Loaded;

        // Registered with handledEventsToo set to true, so the paste check still runs when an
        // inner element has already marked the paste as handled.
        AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPageCountPaste), true);

        Loaded += (s, e) =>
        {
            if (DataContext is ViewModels.MainViewModel viewModel)
            {
                viewModel.LogMessages.CollectionChanged +=
                    (sender, args) =>
                    {
                        // Deferred at Background priority so layout takes in the new log entry
                        // before ScrollToEnd measures how far to scroll.
                        Dispatcher.BeginInvoke(() =>
                        {
                            LogScrollViewer.ScrollToEnd();
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    };
            }
        };
        InitializeNotifyIcon();
    }

    private void StitchLayoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void InitializeNotifyIcon()
    {
        // Hidden until the window goes to the tray; only its tooltip text is refreshed later, in
        // OnLanguageChanged.
        _notifyIcon = new NotifyIcon
        {
            Visible = false,
            Text = LanguageService.Instance.AppTitle
        };

        // The menu captions are read once here, so they keep the language that was active when the
        // window was built.
        ContextMenuStrip contextMenu = new ContextMenuStrip();
        
        ToolStripMenuItem showItem = new ToolStripMenuItem(LanguageService.Instance.ShowWindow);
        showItem.Click += (s, e) => ShowFromTray();
        contextMenu.Items.Add(showItem);
        
        contextMenu.Items.Add(new ToolStripSeparator());

        ToolStripMenuItem exitItem = new ToolStripMenuItem(LanguageService.Instance.MenuExit);
        exitItem.Click += (s, e) => ExitApplication();
        contextMenu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = contextMenu;
        _notifyIcon.DoubleClick += (s, e) => ShowFromTray();

        try
        {
            // A null result leaves the icon unset, while any exception while loading falls back to
            // the stock application icon.
            var iconStreamResource = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/icon.ico"));
            if (iconStreamResource != null)
            {
                _notifyIcon.Icon = new Icon(iconStreamResource.Stream);
            }
        }
        catch
        {
            _notifyIcon.Icon = SystemIcons.Application;
        }
    }

    private void ShowFromTray()
    {
        // Show comes first because a hidden window cannot be activated; setting Normal undoes the
        // Minimized state that sent it to the tray.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
        }
    }

    private void MinimizeToTrayIfEnabled()
    {
        if (DataContext is ViewModels.MainViewModel vm && vm.MinimizeToTray)
        {
            Hide();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
                // The 2000 is the balloon timeout in milliseconds.
                _notifyIcon.ShowBalloonTip(
                    2000,
                    LanguageService.Instance.AppTitle,
                    LanguageService.Instance.MinimizedToTray,
                    ToolTipIcon.Info
                );
            }
        }
    }

    private void ExitApplication()
    {
        // Must be set before Shutdown, because Shutdown closes the window and Window_Closing reads
        // this flag to decide whether to cancel the close.
        _isExiting = true;
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        // Started before Shutdown so the forced exit is already pending even if Shutdown blocks.
        StartExitWatchdog();
        System.Windows.Application.Current.Shutdown();
    }

    private void StartExitWatchdog()
    {
        // IsBackground keeps this thread from holding the process open when shutdown ends
        // normally; otherwise, after 3000 ms, Environment.Exit(0) ends the process. The log write
        // is wrapped so a logging failure cannot stop the exit.
        new Thread(() =>
        {
            Thread.Sleep(3000);
            try { DebugLog.Write("[退出看门狗] Shutdown 3 秒未完成，Environment.Exit 强制退出"); } catch { }
            Environment.Exit(0);
        }) { IsBackground = true, Name = "ExitWatchdog" }.Start();
    }

    private void RestoreFromTray()
    {
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
        }
        Show();
        Activate();
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var workArea = System.Windows.SystemParameters.WorkArea;
        WindowSizing.ClampToWorkArea(this);
        MaxHeight = workArea.Height;

        var savedPosition = ConfigService.Instance.GetWindowPosition();
        if (savedPosition != null)
        {
            var (left, top, width, height, maximized) = savedPosition.Value;
            // The saved bounds are used only when the whole rectangle lies inside the current work
            // area. For example, with a 1920-wide work area, left 1500 and width 600 give 2100 >
            // 1920, so the saved position is rejected.
            if (left >= workArea.Left && left + width <= workArea.Right &&
                top >= workArea.Top && top + height <= workArea.Bottom)
            {
                Left = left;
                Top = top;
                Width = width;
                // A stored height of zero or less keeps the height the window already has.
                if (height > 0) Height = height;
                if (maximized) WindowState = WindowState.Maximized;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // 根据菜单栏实际高度动态计算 MainGrid 的最大高度
        double menuHeight = MainMenu.ActualHeight;
        // Example: a work area 1040 high with a 20-high menu gives 1040 − 20 − 30 = 990 available,
        // so MainGrid gets 990 − 40 = 950; the 300 floor only applies on very small screens.
        double reservedButtonHeight = 30;
        double availableHeight = workArea.Height - menuHeight - reservedButtonHeight;
        double windowMargin = 40;
        MaxHeight = workArea.Height - 20;
        MainGrid.MaxHeight = Math.Max(300, availableHeight - windowMargin);

        // These checks use the size from the first layout pass and pull the window back inside the
        // work area with a 10-pixel gap. Example: bottom 1040, Top 600 and ActualHeight 700 give
        // Top = max(0, 1040 − 700 − 10) = 330.
        if (Top + ActualHeight > workArea.Bottom)
        {
            Top = Math.Max(workArea.Top, workArea.Bottom - ActualHeight - 10);
        }

        if (Left + ActualWidth > workArea.Right)
        {
            Left = Math.Max(workArea.Left, workArea.Right - ActualWidth - 10);
        }

        if (Top < workArea.Top)
        {
            Top = workArea.Top + 10;
        }
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTrayIfEnabled();
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_isExiting)
        {
            if (DataContext is ViewModels.MainViewModel vm && vm.MinimizeToTray)
            {
                // Cancelling keeps the app running in the tray; only a close begun by
                // ExitApplication, which sets _isExiting, gets past this point.
                e.Cancel = true;
                MinimizeToTrayIfEnabled();
                return;
            }
        }

        // When the window is maximized, RestoreBounds are saved with the maximized flag, so the
        // next start reopens at the normal size and then maximizes. A minimized window saves
        // nothing.
        if (WindowState == WindowState.Normal)
        {
            ConfigService.Instance.SaveWindowPosition(Left, Top, Width, Height);
        }
        else if (WindowState == WindowState.Maximized)
        {
            ConfigService.Instance.SaveWindowPosition(
                RestoreBounds.Left, RestoreBounds.Top,
                RestoreBounds.Width, RestoreBounds.Height,
                true);
        }

        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        // Started on every close that reaches this point, including closes not begun by
        // ExitApplication.
        StartExitWatchdog();
    }

    private void OnPageCountPaste(object sender, DataObjectPastingEventArgs e)
    {
        // The handler sits on the window, so sender is the window; once the event leaves the combo
        // box's template, its Source is the combo box.
        if (e.Source is ComboBox cb && cb.Name == "PageCountCombo")
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pasteText = (string)e.DataObject.GetData(typeof(string));
                // Any pasted text that starts with "0", such as "0" or "05", is dropped by
                // cancelling the paste command.
                if (pasteText.StartsWith("0"))
                {
                    e.CancelCommand();
                    e.Handled = true;
                }
            }
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Title = LanguageService.Instance.AppTitle;

        if (DataContext is ViewModels.MainViewModel viewModel)
        {
            viewModel.RefreshBindings();

            // Compared first so the setter runs only when the view model differs from the service.
            if (viewModel.SelectedLanguage != LanguageService.Instance.CurrentLanguage)
            {
                viewModel.SelectedLanguage = LanguageService.Instance.CurrentLanguage;
            }
        }

        if (_notifyIcon != null)
        {
            _notifyIcon.Text = LanguageService.Instance.AppTitle;
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy gives the copy cursor for file drops; any other data gets None, which shows the
        // no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            if (files != null && DataContext is ViewModels.MainViewModel viewModel)
            {
                viewModel.AddFiles(files);
            }
        }
    }

    private void PageCountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ViewModels.MainViewModel viewModel) return;
        if (sender is ComboBox cb)
        {
            LanguageService lang = LanguageService.Instance;
            if (cb.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                // Each item's Tag holds its page count as text, with 0 meaning all pages. For
                // example, Tag "1" gives "1" plus the singular unit, and "5" gives "5" plus the
                // plural unit.
                if (int.TryParse(tag, out int pages))
                {
                    viewModel.MaxPages = pages;
                    viewModel.MaxPagesText = pages == 0
                        ? lang.AllPages
                        : $"{pages} {(pages == 1 ? lang.PageUnitSingular : lang.PageUnitPlural)}";
                    cb.Text = viewModel.MaxPagesText;
                }
            }
        }
    }

    private void PageCountCombo_DropDownOpened(object sender, EventArgs e)
    {
        if (sender is not ComboBox cb) return;
        // A limit of zero or less enables every item. Otherwise only counts from 1 up to the limit
        // stay enabled, so the all-pages item (0) is disabled. Example: with a limit of 10, items
        // 5 and 10 are enabled, while 20 and 0 are not.
        int maxAllowed = DocumentToImage.Services.LicenseGate.MaxPagesPerFile;
        foreach (var item in cb.Items)
        {
            if (item is ComboBoxItem ci && ci.Tag is string tag && int.TryParse(tag, out int pages))
            {
                ci.IsEnabled = maxAllowed <= 0 || (pages > 0 && pages <= maxAllowed);
            }
        }
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ViewModels.MainViewModel viewModel) return;
        if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
        {
            if (item.Tag is string languageTag)
            {
                viewModel.SelectedLanguage = languageTag;
                // Notifies subscribers such as OnLanguageChanged after the view model has the new
                // tag.
                LanguageService.Instance.NotifyLanguageChanged();
            }
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        OpenActivateWindow();
    }

    /// <summary>打开激活窗口；关闭后刷新 UI。</summary>
    private void OpenActivateWindow()
    {
        var win = new RegisterWindow { Owner = this };
        // ShowDialog blocks until the dialog closes, so the refresh below sees any state the
        // dialog changed.
        win.ShowDialog();
        if (DataContext is ViewModels.MainViewModel vm)
            vm.RefreshBindings();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow
        {
            Owner = this
        };
        aboutWindow.ShowDialog();
    }

    private void HelpGuide_Click(object sender, RoutedEventArgs e)
    {
        var helpWindow = new HelpWindow
        {
            Owner = this
        };
        helpWindow.ShowDialog();
    }

    private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not string langCode) return;
        if (DataContext is not ViewModels.MainViewModel viewModel) return;
        // Unlike LanguageCombo_SelectionChanged, this handler does not call NotifyLanguageChanged
        // itself.
        viewModel.SelectedLanguage = langCode;
    }

    private void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.MainViewModel viewModel) return;
        // Passes the view model's current StartWithWindows value to ConfigService, then writes the
        // configuration.
        ConfigService.Instance.SetStartWithWindows(viewModel.StartWithWindows);
        ConfigService.Instance.Save();
    }

    private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        ConfigService.Instance.Save();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ExitApplication();
    }
}
