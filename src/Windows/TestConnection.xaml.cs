using System;
using System.ComponentModel;
using System.Windows;
using IxtaTia.ViewModels;

namespace IxtaTia.Windows
{
    /// <summary>
    /// Runs the connection test once it is shown and reports its message.
    /// </summary>
    public partial class TestConnection : Window
    {
        private readonly TestConnectionViewModel _viewModel;
        private bool _closedByButton;

        public TestConnection(TestConnectionViewModel viewModel)
        {
            this.InitializeComponent();
            this._viewModel = viewModel;
            this.DataContext = viewModel;
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            this._viewModel.StartTest();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this._closedByButton = true;
            this.Close();
        }

        // Closing with the window's own close box counts as closed by the user.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            this._viewModel.ClosedByUser = !this._closedByButton;
        }
    }
}
