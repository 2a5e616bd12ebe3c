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

        public string CopyrightLine => $"© {System.DateTime.Now.Year} 示例软件工作室（个体工商户）";

        /// <summary>
        /// The row collapses when Website is empty, so clearing the constant hides the link instead
        /// of showing an empty one. EmailVisibility follows the same rule.
        /// </summary>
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

        /// <summary>
        /// Built from Website, so it follows any change to that constant.
        /// </summary>
        public string PrivacyUrl => Website + "/privacy";

        public AboutWindow() {
            InitializeComponent();
            DocumentToImage.Services.WindowSizing.ClampToWorkArea(this);
            DataContext = this;
            // The singleton service holds this handler, so it is removed again on Closed.
            // Otherwise each opened dialog would stay referenced and keep receiving language
            // changes after it closes.
            DocumentToImage.Services.LanguageService.Instance.LanguageChanged += OnLanguageChanged;
            Closed += (_, _) => DocumentToImage.Services.LanguageService.Instance.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object? sender, System.EventArgs e)
        {
            // An empty property name tells WPF that every property may have changed, so all bound
            // labels are re-read in the new language.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        private void Eula_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Read-only view: the Accept button is hidden and Accepted is not checked afterwards.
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
            // The mailto: prefix is added only for a non-blank address, so the shell gets a mail
            // link rather than a bare string.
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

        /// <summary>
        /// UseShellExecute must be true for a URL or mailto: link to open in the default handler;
        /// .NET Core and later default it to false. Any failure, such as no registered handler, is
        /// dropped so the dialog stays open.
        /// </summary>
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
