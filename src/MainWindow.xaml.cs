/*
 * Offers an update once the window loads: a version returned by CheckUpdate is shown in the
 * Notification prompt, and confirming it calls Update only if DownloadUpdate reports success.
 */
using System.Windows;

namespace WpfWebApp
{
    public partial class MainWindow : Window
    {
        private readonly UpdateManager _updateManager = new UpdateManager();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Notification.Confirmed += Notification_Confirmed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string version = await _updateManager.CheckUpdate();
            // Null or empty means there is no newer release or the check failed, so the prompt
            // stays hidden.
            if (string.IsNullOrEmpty(version))
                return;

            Notification.Message = $"Доступна новая версия {version}. Установить?";
            Notification.Visibility = Visibility.Visible;
        }

        private async void Notification_Confirmed()
        {
            if (await _updateManager.DownloadUpdate())
                _updateManager.Update();
        }
    }
}
