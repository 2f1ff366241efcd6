/*
 * Shows log entries in a list that keeps the newest 500, follows new entries unless autoscroll is
 * switched off, and lets the user change the shared Logger's level. The window's system menu is
 * removed once it has a native handle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Interop;

namespace DallaVel.Views
{
    /// <summary>
    /// Interaction logic for LoggerWindow.xaml
    /// </summary>
    public partial class LoggerWindow : Window
    {
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public LoggerWindow()
        {
            InitializeComponent();

            // The logs field initializer runs before this constructor body, so the list already
            // exists when it is bound.
            logView.ItemsSource = logs;

            // The combo's item order must match the LogLevel values, since the index is cast
            // straight from the enum here and mapped back in LogLvlCombo_SelectionChanged.
            LogLvlCombo.SelectedIndex = (int)Logger.Instance().getLogLevel();

            Loaded += window_Loaded;
        }

        void window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hnd = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU takes away the system menu and its title-bar buttons; it runs on
            // Loaded because the window has no handle earlier.
            SetWindowLong(hnd, GWL_STYLE, GetWindowLong(hnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        bool scrolling = true;

        public void addLog(LogEntry le)
        {
            logs.Add(le);
            // Adding the 501st entry drops the oldest, so the list never holds more than
            // maxCapacity entries.
            if (logs.Count > maxCapacity)
            {
                logs.RemoveAt(0);
            }

            if (scrolling)
            {
                logView.ScrollIntoView(logView.Items.GetItemAt(logView.Items.Count - 1));
            }
        }

        BindingList<LogEntry> logs = new BindingList<LogEntry>();
        int maxCapacity = 500;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            scrolling = !scrolling;
            if (scrolling)
            {
                // The label names what the next click will do, not the current state.
                ScrollBtn.Content = "Autoscroll off";
            }
            else
            {
                ScrollBtn.Content = "Autoscroll on";
            }
        }

        private void LogLvlCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (LogLvlCombo.SelectedIndex)
            {
                case 0:
                    Logger.Instance().setLogLevel(Logger.LogLevel.All);
                    break;
                case 1:
                    Logger.Instance().setLogLevel(Logger.LogLevel.Debug);
                    break;
                case 2:
                    Logger.Instance().setLogLevel(Logger.LogLevel.Info);
                    break;
                case 3:
                    Logger.Instance().setLogLevel(Logger.LogLevel.Error);
                    break;
                case 4:

                    Logger.Instance().setLogLevel(Logger.LogLevel.Fatal);
                    break;
            }


        }
    }
}
