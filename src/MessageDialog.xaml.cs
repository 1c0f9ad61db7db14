using System.Windows;

namespace TeenupSet
{
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// A null yesText leaves only the close button. The close button is the cancel button, so
        /// it, Esc and closing the window all give false.
        /// </summary>
        private MessageDialog(Window owner, string title, string message, string yesText, string noText)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            TitleText.Text = title;
            MessageText.Text = AppInfo.KeepWords(message);
            if (yesText == null) BtnYes.Visibility = Visibility.Collapsed;
            else BtnYes.Content = yesText;
            BtnNo.Content = noText;
            // Same as ManualDialog: a quick click must not crash the borderless window.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        public static void Show(Window owner, string title, string message)
        {
            new MessageDialog(owner, title, message, null, "닫기").ShowDialog();
        }

        public static bool Ask(Window owner, string title, string message, string yesText, string noText)
        {
            return new MessageDialog(owner, title, message, yesText, noText).ShowDialog() == true;
        }

        private void OnYes(object sender, RoutedEventArgs e) { DialogResult = true; }
    }
}
