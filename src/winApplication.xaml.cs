/*
 * Runs a background sync when the window loads and shows the last sync time, read from the first
 * Settings row, in labels. That display refreshes once a minute from a threading timer, whenever
 * the window gets focus, and from a refresh button. A manual sync checks a date range and runs a
 * separate SyncHelper while the controls are disabled. Two checkboxes save the notification
 * preference and create or delete a shortcut in the user's Startup folder. The window hides to a
 * tray icon, and exit stops the shared sync before shutting down.
 */
using IWshRuntimeLibrary;
using VelsaNor.Classes;
using VelsaNor.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winApplication.xaml
    /// </summary>
    public partial class winApplication : Window
    {
        /// <summary>
        /// The callback runs on a thread-pool thread, not the UI thread, which is why
        /// RefreshLastSyncStatus goes through Dispatcher.Invoke. This field keeps the timer
        /// referenced for the window's lifetime.
        /// </summary>
        static Timer timer;

        System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Shared background sync instance: Window_Loaded starts it, RefreshLastSyncStatus reads
        /// its LastSyncMessage, and btnExit_Click stops it.
        /// </summary>
        SyncHelper syncHelper = new SyncHelper();

        public winApplication()
        {
            InitializeComponent();

            // Tray icon //
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            // Relative path, resolved against the process's current directory.
            notifyIcon.Icon = new System.Drawing.Icon("Resources\\velsanor.ico");
            notifyIcon.Visible = true;
            // Restores the window after btnMinimize_Click has hidden it; setting Normal also
            // undoes a minimized state.
            notifyIcon.DoubleClick += (sender, args) =>
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            };
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                chkNotification.IsChecked = EnVar.ShowNotification;
                // Shows whether the shortcut file exists, not a stored setting.
                chkStartup.IsChecked = StartupRegistered();

                syncHelper.StartSync();

                // The first refresh comes 5000 ms after load, then one every 60 * 1000 = 60000 ms;
                // the callback receives a null state.
                timer = new Timer(RefreshLastSyncStatus, null, 5000, (60 * 1000));
            }
            catch (Exception ex)
            {
                // If StartSync throws, the timer is never created, so only focus and the refresh
                // button update the labels.
                ApiHelper.HandleExceptionAsync(ex, "winApplication.xaml.cs.Window_Loaded()");
                MessageBox.Show("An error occurred. \n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_GotFocus(object sender, RoutedEventArgs e)
        {
            // Placeholder text that the refresh call below replaces, or replaces with "Error" on
            // failure.
            lblLastRun.Content = "Updating...";
            RefreshLastSyncStatus(null);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshLastSyncStatus(null);
        }

        /// <summary>
        /// Called from both the timer thread and the UI thread. Each call opens its own
        /// AppDbContext, so no context is shared between threads. With no Settings row it shows
        /// "Never", and the background helper's message is shown in every branch.
        /// </summary>
        private void RefreshLastSyncStatus(object state)
        {
            try
            {
                using (var dbContext = new AppDbContext())
                {
                    var lastSync = dbContext.Settings.FirstOrDefault();
                    if (lastSync != null)
                    {
                        this.Dispatcher.Invoke(() => {
                            // Uses a 12-hour clock with an AM/PM designator, so 14:05:09 shows as
                            // 02:05:09 PM. The invariant culture keeps the pattern and designator
                            // the same on any machine culture.
                            lblLastRun.Content = lastSync.LastSynced.ToString("dd/MM/yyyy hh:mm:ss tt", DateTimeFormatInfo.InvariantInfo);
                            lblLastSyncMessage.Content = syncHelper.LastSyncMessage;
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => {
                            lblLastRun.Content = "Never";
                            lblLastSyncMessage.Content = syncHelper.LastSyncMessage;
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Database or query failures end up here and show the exception text in place of
                // the sync message.
                this.Dispatcher.Invoke(() => {
                    lblLastRun.Content = "Error";
                    lblLastSyncMessage.Content = ex.Message;
                });
            }
        }

        private async void btnSync_Click(object sender, RoutedEventArgs e)
        {
            if (txtSyncDateFrom.SelectedDate == null)
            {
                MessageBox.Show("Please select Date to sync data from.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                txtSyncDateFrom.Focus();
                return;
            }
            if (txtSyncDateTo.SelectedDate == null)
            {
                MessageBox.Show("Please select Date to sync data to.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                txtSyncDateTo.Focus();
                return;
            }
            DateTime SyncDateFrom = txtSyncDateFrom.SelectedDate.Value;
            DateTime SyncDateTo = txtSyncDateTo.SelectedDate.Value;

            if (SyncDateFrom > SyncDateTo)
            {
                MessageBox.Show("Please select valid Date range.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                txtSyncDateTo.Focus();
                return;
            }
            // With both dates at midnight, a span of 31 days passes and 32 is rejected.
            if ((SyncDateTo - SyncDateFrom).TotalDays > 31)
            {
                MessageBox.Show("Maximum date range can be 31 days.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                txtSyncDateTo.Focus();
                return;
            }

            // Disables input, exit and the dialogs so nothing else starts while the await below is
            // pending.
            txtSyncDateFrom.IsEnabled = false;
            txtSyncDateTo.IsEnabled = false;
            btnExit.IsEnabled = false;
            btnAbout.IsEnabled = false;
            btnSync.IsEnabled = false;
            btnViewCodes.IsEnabled = false;
            lblMessage.Text = "Syncing for selected date...";
            // A separate instance, so the manual result does not overwrite the background helper's
            // LastSyncMessage.
            SyncHelper manualSyncHelper = new SyncHelper();
            // The start bound is truncated to midnight. The end bound is To plus 24 hours minus
            // one second, which is 23:59:59 on the To day when To is at midnight, so the whole
            // last day is included.
            await manualSyncHelper.DoSync(SyncDateFrom.Date, SyncDateTo.AddHours(24).AddSeconds(-1), true);
            // Once the await finishes, execution is back on the UI thread, so the controls can be
            // touched directly.
            lblMessage.Text = manualSyncHelper.LastSyncMessage;
            txtSyncDateFrom.IsEnabled = true;
            txtSyncDateTo.IsEnabled = true;
            btnExit.IsEnabled = true;
            btnAbout.IsEnabled = true;
            btnSync.IsEnabled = true;
            btnViewCodes.IsEnabled = true;
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            winAbout winAbout = new winAbout { Owner = this };
            winAbout.ShowDialog();
        }

        private void btnViewCodes_Click(object sender, RoutedEventArgs e)
        {
            winCodes winCodes = new winCodes { Owner = this };
            winCodes.ShowDialog();
        }

        private void chkNotifications_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The in-memory value changes first. With no Settings row, only this session's
                // value changes and nothing is saved.
                EnVar.ShowNotification = chkNotification.IsChecked.Value;
                using (var dbContext = new AppDbContext())
                {
                    var setting = dbContext.Settings.FirstOrDefault();
                    if (setting != null)
                    {
                        setting.ShowNotifications = EnVar.ShowNotification;
                        dbContext.SaveChanges();
                    }
                }
            } catch(Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winApplication.xaml.cs.chkNotifications_Click()"), "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void chkStartup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The shortcut target is built from the current working directory plus
                // velsanor.exe.
                string exeLocation = Environment.CurrentDirectory;
                string fullPathStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
                string fullPathShortcut = fullPathStartup + "\\VelsaNor.lnk";

                // If the Startup folder does not exist, nothing is written or deleted, but the
                // checkbox keeps its new state.
                if (Directory.Exists(fullPathStartup))
                {
                    if (chkStartup.IsChecked == true)
                    {
                        // Uses the Windows Script Host COM object to write a .lnk file, which
                        // Windows launches at logon from this folder.
                        WshShell wshShell = new WshShell();
                        IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(fullPathShortcut);
                        shortcut.Description = "New shortcut for VelsaNor";
                        shortcut.TargetPath = exeLocation + "\\velsanor.exe";
                        shortcut.WorkingDirectory = exeLocation;
                        shortcut.Save();
                    }
                    else
                    {
                        // Deletes only when the file exists, so unchecking twice does no harm.
                        if (System.IO.File.Exists(fullPathShortcut))
                            System.IO.File.Delete(fullPathShortcut);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winApplication.xaml.cs.chkStartup_Click()"), "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Builds the same shortcut path as chkStartup_Click, so the two must match. Any exception
        /// is reported and treated as not registered.
        /// </summary>
        private bool StartupRegistered()
        {
            try
            {
                string fullPathAppdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string fullPathStartup = Path.Combine(fullPathAppdata, "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
                string fullPathShortcut = fullPathStartup + "\\VelsaNor.lnk";
                return System.IO.File.Exists(fullPathShortcut);
            }
            catch (Exception ex)
            {
                ApiHelper.HandleExceptionAsync(ex, "winApplication.xaml.cs.StartupRegistered()");
                return false;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            // Hide also removes the window from the taskbar; the tray icon's double-click handler
            // brings it back.
            this.Hide();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            var exitConfirm = MessageBox.Show("This will quit the application and data will stop syncing. \n\nAre you sure you want to exit?", "Confirm Action", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (exitConfirm == MessageBoxResult.No) return;

            // Disposes the tray icon so it does not stay in the notification area. Background sync
            // is then stopped before the window closes and the application shuts down.
            if (notifyIcon != null) notifyIcon.Dispose();
            syncHelper.StopSync();
            this.Close();
            Application.Current.Shutdown();
        }
    }
}
