using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace VPNTray
{
    /// <summary>
    /// The status window: one row per check, in config order.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(List<BaseCheckController> controllers)
        {
            InitializeComponent();
            CheckList.ItemsSource = controllers;
        }

        /// <summary>
        /// Closing only hides the window; the tray menu's Beenden ends the program.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
