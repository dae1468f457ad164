/*
 * Main window that starts the controller's asynchronous initialization after its content first
 * renders, so the window is already visible.
 */
using System;
using System.Windows;

namespace Ixveren.SmartTuner.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            await MainController.Instance.Initialize();
        }
    }
}
