namespace DocumentToImage {
    public partial class EulaWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged {

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public bool RequireAccept { get; init; }

        public bool Accepted { get; private set; }

        public string LTitle => DocumentToImage.Services.LanguageService.Instance.EulaTitle;

        public string LAccept => DocumentToImage.Services.LanguageService.Instance.EulaAccept;

        public string LVersionLine => DocumentToImage.Services.LanguageService.Instance.EulaVersionLine;

        /// <summary>
        /// The body is looked up again on every read, so the language-change notification swaps the
        /// agreement text too.
        /// </summary>
        public string LBody => DocumentToImage.Services.EulaText.Get(DocumentToImage.Services.LanguageService.Instance.CurrentLanguage);

        /// <summary>
        /// The second button reads Decline when acceptance is required and Close otherwise. Both
        /// leave Accepted false.
        /// </summary>
        public string LSecondary => RequireAccept
            ? DocumentToImage.Services.LanguageService.Instance.EulaDecline
            : DocumentToImage.Services.LanguageService.Instance.EulaClose;

        public System.Windows.Visibility AcceptVisibility => RequireAccept
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        public EulaWindow(bool requireAccept) {
            // Set before DataContext is assigned, so the first binding pass already sees the right
            // button texts and visibility.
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
            // Acceptance is stored before Close, so the caller sees Accepted true and the next
            // start skips the dialog.
            DocumentToImage.Models.EulaService.MarkAccepted();
            Accepted = true;
            Close();
        }

        private void Secondary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closing from the title bar also leaves Accepted false, so App treats it the same as
            // Decline.
            Accepted = false;
            Close();
        }
    }
}
