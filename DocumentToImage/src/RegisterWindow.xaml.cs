/*
 * A licence registration dialog that binds to its own properties. Most getters read the shared
 * LicenseService and LanguageService instances on each call. Handlers change private fields and
 * then call RaiseAll, which makes every binding re-read. On open, the window takes the stored key,
 * shows a status summary if already licensed, subscribes to language changes until it closes, and
 * starts a background refresh. Activation goes from Activate_Click to RunActivationAsync to
 * BuildActivateMessage. BuildActivateMessage returns the message text and also sets or clears the
 * optional message link.
 */
using System;
using System.Windows;
using System.ComponentModel;
using DocumentToImage.Services;
using DocumentToImage.Models;

namespace DocumentToImage
{
    public partial class RegisterWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backs the key text box. It is seeded from the service's stored key, replaced with the
        /// service's key after a successful activation, and cleared on deactivation.
        /// </summary>
        private string _licenseKey = string.Empty;
        /// <summary>
        /// Only BuildActivateMessage sets this. That method resets it to null first, so a link
        /// never outlives the message it belonged to.
        /// </summary>
        private string? _messageUrl;
        /// <summary>
        /// Chooses between the error brush and the success brush for MessageBrush.
        /// </summary>
        private bool _messageIsError;
        private string _message = string.Empty;
        /// <summary>
        /// True while an activation request is running. ActivateButtonEnabled reads it to disable
        /// the button.
        /// </summary>
        private bool _isBusy;

        public event PropertyChangedEventHandler? PropertyChanged;

        public RegisterWindow()
        {
            InitializeComponent();
            Services.WindowSizing.ClampToWorkArea(this);
            // With the window as its own DataContext, bindings resolve against the properties
            // below.
            DataContext = this;

            // Fields are seeded directly here, not through the notifying setter.
            _licenseKey = LicenseService.Instance.CurrentLicenseKey;
            if (LicenseService.Instance.IsLicensed)
            {
                // If not licensed, _message stays empty, so MessageVisibility collapses the
                // message area on open.
                _message = BuildActivateMessage(LicenseService.Instance.Status);
            }

            // The handler is removed in OnClosed so the shared service does not keep raising
            // events on, or holding, a closed window.
            LanguageService.Instance.LanguageChanged += OnLanguageChanged;
            Closed += OnClosed;

            // 窗口打开时后台刷新一次票据并更新显示。
            // fire-and-forget，不阻塞 UI；失败不影响现有显示。
            _ = RefreshTicketInBackgroundAsync();
        }

        /// <summary>
        /// Refreshes the licence, then rebuilds the status message. Any failure leaves the existing
        /// display as it was.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshTicketInBackgroundAsync()
        {
            try
            {
                // ConfigureAwait(false) may resume off the UI thread. That is why the field writes
                // below go through Dispatcher.InvokeAsync.
                await LicenseService.Instance.RefreshAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[授权] 窗口打开时刷新票据失败: {ex.Message}");
                // Returns without touching the message, so the text built in the constructor
                // stays.
                return;
            }

            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _message = BuildActivateMessage(LicenseService.Instance.Status);
                    // Success or error colouring follows the refreshed licensed state, not the
                    // status value.
                    _messageIsError = !LicenseService.Instance.IsLicensed;
                    RaiseAll();
                });
            }
            catch (Exception)
            {
                // 窗口已关闭等情况保持静默。
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            LanguageService.Instance.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            RaiseAll();
        }

        /// <summary>
        /// An empty property name tells WPF that all properties changed. Every computed getter then
        /// re-reads the services, so no per-property dependency tracking is needed.
        /// </summary>
        private void RaiseAll()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private static LanguageService Lang => LanguageService.Instance;

        public string LTitle => Lang.RegisterTitle;
        public string LSubtitle => Lang.RegisterSubtitle;
        public string LLicensedTo => Lang.RegisterLicensedTo;
        public string LLicenseKey => Lang.RegisterLicenseKey;
        public string LLicenseKeyHint => Lang.RegisterLicenseKeyHint;
        public string LActivate => Lang.RegisterActivate;
        public string LDeactivate => Lang.RegisterDeactivate;
        public string LPurchaseHint => Lang.RegisterPurchaseHint;
        public string LClose => Lang.Close;

        /// <summary>
        /// The wording is chosen inline by language, not looked up in LanguageService.
        /// </summary>
        public string PurchaseText => Lang.IsChinese ? "获取激活码" : "Get a license key";
        public string LStatusPrefix => Lang.RegisterStatusPrefix;
        public string LSelfService => Lang.RegisterSelfService;
        public string LRenew => Lang.RegisterRenew;
        public string LPrivacy => Lang.RegisterPrivacy;

        /// <summary>
        /// Fallback order is the synced email, then the payload's customer name, then the "unknown"
        /// label. Null or empty values skip to the next choice.
        /// </summary>
        public string LicensedTo =>
            LicenseService.Instance.SyncedEmail is { Length: > 0 } email
                ? email
                : (LicenseService.Instance.CurrentPayload?.Customer is { Length: > 0 } c
                    ? c
                    : Lang.RegisterLicensedToUnknown);

        public Visibility LicensedToVisibility =>
            LicenseService.Instance.IsLicensed ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The setter notifies only LicenseKey. Other properties refresh on the next RaiseAll.
        /// </summary>
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (_licenseKey == value)
                {
                    return;
                }

                _licenseKey = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseKey)));
            }
        }

        public string Message => _message;

        public Visibility MessageVisibility =>
            string.IsNullOrEmpty(_message) ? Visibility.Collapsed : Visibility.Visible;

        public string? MessageUrl => _messageUrl;

        public Visibility MessageUrlVisibility =>
            string.IsNullOrEmpty(_messageUrl) ? Visibility.Collapsed : Visibility.Visible;

        public System.Windows.Media.Brush MessageBrush =>
            _messageIsError ? ResourceBrush("ErrorBrush", System.Windows.Media.Brushes.Red)
                            : ResourceBrush("SuccessBrush", System.Windows.Media.Brushes.Green);

        public string StatusText
        {
            get
            {
                // Arms are tested in order, so the Revoked-with-Unbound guard must come before
                // plain Revoked. Any status not listed, such as NotActivated, shows the trial
                // text.
                return LicenseService.Instance.Status switch
                {
                    LicenseStatus.Activated => Lang.RegisterStatusActivated,
                    LicenseStatus.Grace => Lang.RegisterStatusGrace,
                    // 已解绑时单列一条文案，便于引导用户重新激活
                    LicenseStatus.Revoked when LicenseService.Instance.LastSyncOutcome == SyncOutcome.Unbound => Lang.RegisterStatusUnbound,
                    LicenseStatus.Revoked => Lang.RegisterStatusRevoked,
                    LicenseStatus.Invalid => Lang.RegisterStatusInvalid,
                    LicenseStatus.MachineMismatch => Lang.RegisterStatusMachineMismatch,
                    LicenseStatus.Expired => Lang.RegisterStatusExpired,
                    LicenseStatus.NotConfigured => Lang.RegisterStatusNotConfigured,
                    _ => Lang.RegisterStatusTrial,
                };
            }
        }

        public System.Windows.Media.Brush StatusBrush
        {
            get
            {
                // This has fewer arms than StatusText. Invalid, MachineMismatch, Expired and any
                // other unlisted status fall to the error brush.
                return LicenseService.Instance.Status switch
                {
                    LicenseStatus.Activated => ResourceBrush("SuccessBrush", System.Windows.Media.Brushes.Green),
                    LicenseStatus.Grace => ResourceBrush("WarningBrush", System.Windows.Media.Brushes.Orange),
                    LicenseStatus.Revoked => ResourceBrush("ErrorBrush", System.Windows.Media.Brushes.Red),
                    LicenseStatus.NotConfigured => ResourceBrush("WarningBrush", System.Windows.Media.Brushes.Orange),
                    LicenseStatus.NotActivated => ResourceBrush("SecondaryTextBrush", System.Windows.Media.Brushes.Gray),
                    _ => ResourceBrush("ErrorBrush", System.Windows.Media.Brushes.Red),
                };
            }
        }

        public string DeviceUsageText =>
            Lang.IsChinese
                ? $"已用 {LicenseService.Instance.DeviceCount} / {LicenseService.Instance.MaxDevices} 台设备"
                : $"{LicenseService.Instance.DeviceCount} of {LicenseService.Instance.MaxDevices} devices used";

        /// <summary>
        /// Shown only when both counts are positive. For example, 0 of 3 devices hides the line.
        /// </summary>
        public Visibility DeviceUsageVisibility =>
            LicenseService.Instance.MaxDevices > 0 && LicenseService.Instance.DeviceCount > 0
                ? Visibility.Visible : Visibility.Collapsed;

        // 不再展示自助解绑功能
        public Visibility DeactivateVisibility => Visibility.Collapsed;

        // 已激活且为续费订阅（非永久）时提供「续费订阅」外链
        public Visibility RenewVisibility =>
            LicenseService.Instance.IsLicensed &&
            LicenseService.Instance.CurrentPayload is { IsPerpetual: false } ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// This and the next two properties flip together: when unlicensed, key entry, Activate and
        /// Purchase are all visible; when licensed, all three are collapsed.
        /// </summary>
        public Visibility LicenseKeyAreaVisibility =>
            LicenseService.Instance.IsLicensed ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ActivateVisibility =>
            LicenseService.Instance.IsLicensed ? Visibility.Collapsed : Visibility.Visible;

        public Visibility PurchaseVisibility =>
            LicenseService.Instance.IsLicensed ? Visibility.Collapsed : Visibility.Visible;

        public bool ActivateButtonEnabled => !_isBusy;

        private System.Windows.Media.Brush ResourceBrush(string key, System.Windows.Media.Brush fallback)
        {
            // TryFindResource searches the resource tree upward. A missing key, or a resource that
            // is not a Brush, gives the fixed fallback colour.
            return TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
        }

        /// <summary>
        /// This async void handler catches its own exceptions, so none escape to the dispatcher.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes a whitespace-only entry such as "   " count as empty. The empty-key
            // message then shows without calling the service.
            var key = (_licenseKey ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(key))
            {
                _message = Lang.RegisterEmptyKey;
                _messageIsError = true;
                RaiseAll();
                return;
            }

            // Busy state and the "activating" text are raised before the await, so the button
            // disables and the progress text appears at once.
            _isBusy = true;
            _message = Lang.RegisterActivating;
            _messageIsError = false;
            RaiseAll();

            try
            {
                // ConfigureAwait(true) resumes on the UI thread. This keeps the field writes and
                // RaiseAll in RunActivationAsync and in finally on the dispatcher.
                await RunActivationAsync(key).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[授权] 激活过程异常: {ex.Message}");
                // Any exception is shown as the generic invalid-status text; its details go only
                // to the debug log.
                _message = Lang.RegisterStatusInvalid;
                _messageIsError = true;
            }
            finally
            {
                // The button is re-enabled on every path. On success this RaiseAll repeats the one
                // inside RunActivationAsync, after _isBusy is cleared.
                _isBusy = false;
                RaiseAll();
            }
        }

        /// <summary>
        /// Returns the licensed state; Activate_Click ignores the return value.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RunActivationAsync(string key)
        {
            var status = await LicenseService.Instance.ActivateAsync(key).ConfigureAwait(true);
            // The message is built first, because building it also sets or clears _messageUrl
            // before RaiseAll publishes both.
            _message = BuildActivateMessage(status);
            _messageIsError = !LicenseService.Instance.IsLicensed;
            if (LicenseService.Instance.IsLicensed)
            {
                // After success, the box shows the key as the service now holds it, not the text
                // the user typed.
                _licenseKey = LicenseService.Instance.CurrentLicenseKey;
            }
            RaiseAll();
            return LicenseService.Instance.IsLicensed;
        }

        private void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            // Any result other than OK, including closing the box, returns with nothing changed.
            if (MessageBox.Show(
                    Lang.RegisterDeactivateConfirm,
                    Lang.RegisterTitle,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            // Key and message are cleared after deactivation. RaiseAll then brings back the
            // unlicensed layout of key box, Activate and Purchase.
            LicenseService.Instance.Deactivate();
            _licenseKey = string.Empty;
            _message = string.Empty;
            _messageIsError = false;
            RaiseAll();
        }

        private void Purchase_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AppInfo.PurchaseUrl);
        }

        private void SelfService_Click(object sender, RoutedEventArgs e)
        {
            // Trimming trailing slashes makes a base ending in '/' produce exactly one slash
            // before "recover". An empty base gives null, which OpenUrl ignores.
            var baseUrl = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            OpenUrl(string.IsNullOrEmpty(baseUrl) ? null : $"{baseUrl}/recover");
        }

        private void Privacy_Click(object sender, RoutedEventArgs e)
        {
            var baseUrl = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            OpenUrl(string.IsNullOrEmpty(baseUrl) ? null : $"{baseUrl}/privacy");
        }

        private void Renew_Click(object sender, RoutedEventArgs e)
        {
            var baseUrl = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            OpenUrl(string.IsNullOrEmpty(baseUrl) ? null : $"{baseUrl}/renew");
        }

        /// <summary>
        /// Null or blank URLs do nothing. UseShellExecute lets the shell open the URL with its
        /// default handler.
        /// </summary>
        private void OpenUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[授权] 打开链接失败（{url}）: {ex.Message}");
                // On failure the raw URL becomes the error message, so it is still visible to the
                // user.
                _message = url;
                _messageIsError = true;
                RaiseAll();
            }
        }

        private void MessageUrl_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.ToString());
            // Marking the event handled stops the hyperlink's own navigation from running as well.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maps a status to user text. As a side effect it always resets _messageUrl and sets it
        /// only in the InviteNotLicense case.
        /// </summary>
        private string BuildActivateMessage(LicenseStatus status)
        {
            _messageUrl = null;
            switch (status)
            {
                case LicenseStatus.Activated:
                    var payload = LicenseService.Instance.CurrentPayload;
                    // Activated without a payload shows only the plain confirmation.
                    if (payload is null)
                    {
                        return Lang.RegisterConfirmedActivated;
                    }

                    string message;
                    if (payload.IsPerpetual)
                    {
                        var perpetual = Lang.RegisterPerpetual;
                        // 真实确认 / 离线回退 文案含义不同 — 确认时不出现「离线」字样。
                        message = LicenseService.Instance.IsConfirmed
                            ? $"{Lang.RegisterConfirmedActivated}（{perpetual}）"
                            : $"{Lang.RegisterOfflineActivated}（{perpetual}）";
                    }
                    else
                    {
                        // DateTime.MinValue means there is no end date, and it is labelled as
                        // perpetual. A real date is shown as a local date in yyyy-MM-dd form.
                        var until = LicenseService.Instance.CredentialValidUntil;
                        var dateLabel = until > DateTime.MinValue
                            ? $"{Lang.RegisterExpiresAt} {until.ToLocalTime():yyyy-MM-dd}"
                            : Lang.RegisterPerpetual;
                        message = $"{Lang.RegisterSubscriptionActivated}（{dateLabel}）";
                    }

                    // The device-limit notice is added to whichever activation text was built
                    // above.
                    if (LicenseService.Instance.LastSyncOutcome == SyncOutcome.DeviceLimit)
                    {
                        message += Lang.RegisterDeviceLimitNotice;
                    }
                    return message;
                case LicenseStatus.Grace:
                    return Lang.RegisterStatusGrace;
                case LicenseStatus.Revoked:
                    if (LicenseService.Instance.LastSyncOutcome == SyncOutcome.Unbound)
                    {
                        return Lang.RegisterDeviceUnboundNotice;
                    }
                    return Lang.RegisterRevokedMessage;
                case LicenseStatus.Invalid:
                    switch (LicenseService.Instance.LastSyncOutcome)
                    {
                        case SyncOutcome.InviteNotLicense:
                            var redeemBase = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');
                            // The redeem link is offered only when a server base URL is
                            // configured. Otherwise only the text is shown.
                            if (!string.IsNullOrEmpty(redeemBase))
                            {
                                _messageUrl = $"{redeemBase}/redeem";
                            }
                            return Lang.RegisterInviteNotLicenseMessage;
                        case SyncOutcome.Unsold:
                            return Lang.RegisterUnsoldMessage;
                        default:
                            return Lang.RegisterInvalidMessage;
                    }
                case LicenseStatus.MachineMismatch:
                    return Lang.RegisterStatusMachineMismatch;
                case LicenseStatus.Expired:
                    return Lang.RegisterStatusExpired;
                case LicenseStatus.NotConfigured:
                    return Lang.RegisterStatusNotConfigured;
                case LicenseStatus.NotActivated:
                    // NotActivated reuses the empty-key prompt to ask for a key.
                    return Lang.RegisterEmptyKey;
                default:
                    return Lang.RegisterStatusInvalid;
            }
        }
    }
}
