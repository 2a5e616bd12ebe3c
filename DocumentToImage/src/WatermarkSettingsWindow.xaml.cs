/*
 * Dialog for watermark settings that uses the main view model as its binding source.
 */
using System.Windows;
using DocumentToImage.ViewModels;
using DocumentToImage.Services;

namespace DocumentToImage
{
    public partial class WatermarkSettingsWindow : Window
    {
        public WatermarkSettingsWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            Services.WindowSizing.ClampToWorkArea(this);
            DataContext = viewModel;
        }

        /// <summary>
        /// OK only closes the window; nothing is copied or applied here.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
