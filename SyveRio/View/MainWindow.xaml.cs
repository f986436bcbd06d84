using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using SyveRio.ViewModel;
using WinForms = System.Windows.Forms;

namespace SyveRio.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        WinForms.NotifyIcon notifyIcon;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The tray icon is created before the window is shown and is disposed in Window_Closed.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            notifyIcon = new WinForms.NotifyIcon();
            // Reuses the icon associated with the running executable, so no separate icon resource
            // is needed.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(WinForms.Application.ExecutablePath);
            notifyIcon.Click += new EventHandler(notifyIcon_Click);
            notifyIcon.Visible = true;

            base.OnInitialized(e);
        }

        // When window state is changed, hide or show in taskbar.
        private void OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                // A minimized window leaves the taskbar and can then only be restored through the
                // tray icon.
                ShowInTaskbar = false;
            }
            else if (WindowState == WindowState.Normal)
            {
                ShowInTaskbar = true;
            }
        }

        // Open/collapse if taskbar icon is clicked
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            else if (WindowState == WindowState.Normal)
            {
                // States other than Minimized and Normal, such as Maximized, are left unchanged by
                // a click.
                WindowState = WindowState.Minimized;
            }
        }

        private MainViewModel ViewModel => (MainViewModel)DataContext;

        private bool _closing;

        // Reconnects to the saved device once the window is up.
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Cmd_Application_Loaded.Execute(null);
        }

        // The first close is held back while the view model cleans up; it then shuts the
        // application down, which closes this window for good.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_closing)
            {
                _closing = true;
                e.Cancel = true;
                ViewModel.Cmd_Application_Close.Execute(null);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Hiding the icon before disposing it removes it from the notification area right
            // away.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
