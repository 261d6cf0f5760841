/*
 * Provides a user control that shows a bindable message with confirm and cancel buttons. Each
 * button raises its own event to subscribers and then collapses the control, so the host must make
 * it visible again to show another notification.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WpfWebApp
{
    public partial class NotificationControl : UserControl
    {
        /// <summary>
        /// The default text applies until a host sets Message, so an unset control still shows
        /// something.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message), typeof(string), typeof(NotificationControl),
            new PropertyMetadata("Сообщение уведомления по умолчанию"));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public event Action Confirmed;
        public event Action Canceled;
        public NotificationControl()
        {
            InitializeComponent();
            DataContext = this; // Устанавливаем контекст данных для привязки
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers run before the control hides, so they still see it visible and can read
            // Message.
            Confirmed?.Invoke();

            Visibility = Visibility.Collapsed;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Canceled?.Invoke();

            Visibility = Visibility.Collapsed;
        }
    }
}
