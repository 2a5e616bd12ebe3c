using System.ComponentModel;
using System.Windows;
using DocumentToImage.Services;

namespace DocumentToImage;

public partial class NoticesWindow : Window, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string LTitle => LanguageService.Instance.OpenSourceNotices;
    public string LClose => LanguageService.Instance.Close;
    public string LBody => OpenSourceNoticesText.Get(LanguageService.Instance.CurrentLanguage);
    /// <summary>
    /// Only a Chinese or non-Chinese flag is passed in, so the version line has just those two
    /// forms.
    /// </summary>
    public string LVersionLine => OpenSourceNoticesText.VersionLine(LanguageService.Instance.IsChinese);

    public NoticesWindow()
    {
        InitializeComponent();
        WindowSizing.ClampToWorkArea(this);
        DataContext = this;
        // An empty property name tells WPF that every property changed, so all the L* bindings
        // re-read their localised text. The handler is removed on close, since the singleton
        // outlives the window.
        EventHandler onLanguageChanged = (_, _) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        LanguageService.Instance.LanguageChanged += onLanguageChanged;
        Closed += (_, _) => LanguageService.Instance.LanguageChanged -= onLanguageChanged;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
