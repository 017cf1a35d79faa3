using System.Windows;
using System.Windows.Controls;
using IxtaTia.ViewModels;

namespace IxtaTia.Views
{
    /// <summary>
    /// The wizard's window: the current page, its title and its Next button.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }

        // A PasswordBox's password cannot be bound, so it is handed on here.
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            ((DatabaseViewModel)passwordBox.DataContext).Password = passwordBox.Password;
        }

        private void OnTestConnection(object sender, RoutedEventArgs e)
        {
            ((DatabaseViewModel)((FrameworkElement)sender).DataContext).TestConnection();
        }
    }
}
