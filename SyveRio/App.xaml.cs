/*
 * Allows only one running copy of the WPF application, using two global named mutexes, and lets a
 * later launch bring the running copy's window to the front. Main creates both mutexes and starts
 * the main window only when this process created the app mutex and either created the installer
 * mutex or was given the fixed argument. Once the window has loaded, a background worker waits on
 * a named auto-reset event. A later launch sets that event, and the worker restores and focuses
 * the main window. When Run returns, Finish wakes the worker so its loop ends.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using log4net;
using ValviTra;
using SyveRio.View;

namespace SyveRio
{
    /// <summary>
    /// Main Application 
    /// </summary>
    public partial class App : Application
    {
        // Logger
        private static ILog log = LogManager.GetLogger(typeof(App));

        // String to identify the event handle
        const string EventWaitHandleName = "Garvanor.SyveRio.Started";

        // Imports User32.DLL function to display window
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        // Imports User32.DLL function to set focus to specified window
        [DllImport("User32.dll")]
        static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        // Imports User32.DLL function = FindWindow
        [DllImport("user32.dll")]
        static extern Int32 FindWindow(String sClass, String sWindow);

        // ProcessAwaiterThreadWorker
        private static ProcessAwaiterThreadWorker _processAwaiterThreadWorker;

        // ProcessAwaiterThread
        private static Thread _processAwaiterThread;

        public static EventWaitHandle GetWaitHandle()
        {
            // Every call opens or creates the same named event, so separate processes share one
            // kernel event; auto-reset means each Set releases one waiting WaitOne.
            return new EventWaitHandle(false, EventResetMode.AutoReset, EventWaitHandleName);
        }

        /// <summary>
        /// App constructor
        /// </summary>
        public App()
        {
            InitializeComponent();

            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Main entry function for app
        /// </summary>
        [STAThread]
        private static void Main(params string[] args)
        {
            // A launch that carries this exact argument may start even when the installer mutex
            // was not newly created here.
            bool firstPassAppMutex = args.Contains("2648c6a6-f9d4-42b2-b2a4-e68bfecf613f");
            MutexSecurity mutexSecurity = new MutexSecurity();
            // Grants the world SID full control so the global app mutex can be opened by processes
            // running under other accounts.
            mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));

            bool mutexInstaller = false;
            using (Mutex installerMutex = new Mutex(false, @"Global\SyveRioInstallerMutex", out mutexInstaller))
            {
                bool mutexApp = false;
                using (Mutex appMutex = new Mutex(false, @"Global\SyveRioMutex", out mutexApp, mutexSecurity))
                {
                    // The out flags report whether this call created each mutex. They are not
                    // owned, only held open, and they last until the using blocks end after Run
                    // returns.
                    if ((mutexInstaller || firstPassAppMutex) && mutexApp)
                    {
                        //first instance
                        App app = new App();
                        MainWindow mainWindow = new MainWindow();
                        mainWindow.Loaded += Window_Loaded;
                        app.Run(mainWindow);

                        // Stays null if the window never loaded; Finish wakes the worker so its
                        // thread can end.
                        _processAwaiterThreadWorker?.Finish();
                    }
                    else
                    {
                        //another instance is running
                        if (!mutexApp)
                        {
                            // Signals only when the app mutex already existed, so the running copy
                            // comes forward; other refusals exit silently.
                            GetWaitHandle().Set();
                        }
                    }
                }
            }
        }

        private static void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Created only after loading, so MainWindow has a window handle by the time a signal
            // arrives.
            _processAwaiterThreadWorker = new ProcessAwaiterThreadWorker(Current);
            _processAwaiterThread = new Thread(_processAwaiterThreadWorker.WaitForAnotherProcess);
            _processAwaiterThread.Start();
        }

        public class ProcessAwaiterThreadWorker
        {
            private readonly EventWaitHandle _eventWaitHandle;
            private readonly Application _currentApp;
            private bool _finished = false;

            public ProcessAwaiterThreadWorker(Application currentApp)
            {
                _eventWaitHandle = GetWaitHandle();
                _currentApp = currentApp;
            }

            public void WaitForAnotherProcess()
            {
                log.Info("ProcessAwaitThread started.");
                while (!_finished)
                {
                    // Blocks until another launch or Finish sets the event.
                    _eventWaitHandle.WaitOne();
                    log.Info($"{EventWaitHandleName} signaled");
                    // Finish sets the flag before Set, so the shutdown wake-up skips the restore
                    // and ends the loop.
                    if (!_finished)
                    {
                        _currentApp.Dispatcher.Invoke(() =>
                        {
                            // Runs on the UI thread through the dispatcher, since the window must
                            // be accessed there.
                            IntPtr hWnd = new WindowInteropHelper(_currentApp.MainWindow).Handle;
                            // 9 is the Win32 restore command, which un-minimizes the window before
                            // it is focused.
                            ShowWindowAsync(hWnd, 9);
                            SetForegroundWindow(hWnd);
                        });
                    }
                }
                log.Info("ProcessAwaitThread ended.");
            }

            internal void Finish()
            {
                _finished = true;
                _eventWaitHandle.Set();
            }
        }
    }
}
