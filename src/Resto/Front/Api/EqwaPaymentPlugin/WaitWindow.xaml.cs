/*
 * A modal window that shows a message. The plugin shows it during settlement and closes it from
 * the worker thread through the application dispatcher.
 */
namespace Resto.Front.Api.EqwaPaymentPlugin
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for wait.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        private readonly CommandBinding exitCommandBinding =
            new CommandBinding(WaitWindow.ExitCommand, (s, e) => { });

        public WaitWindow(string message)
        {
            this.InitializeComponent();
            this.txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // The close button takes the same dispatcher path the settlement worker uses to close
            // the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        public static readonly RoutedCommand ExitCommand =
            new RoutedCommand("Exit", typeof(Window));
    }
}
