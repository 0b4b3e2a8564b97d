/*
 * Sets the app's version and working path, prepares the database off the UI thread, and reads the
 * notification setting. It then replaces itself with winApplication as the main window. A failed
 * database setup shuts the app down; a failed settings read only warns, and EnVar.ShowNotification
 * keeps its value.
 */
using VelsaNor.Classes;
using VelsaNor.Models;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winSplash.xaml
    /// </summary>
    public partial class winSplash : Window
    {
        public winSplash()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            EnVar.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // app.db sits beside the program, where ConStr's |DataDirectory| points.
            EnVar.AppWorkingPath = AppDomain.CurrentDomain.BaseDirectory;

            // The await resumes on the UI thread, so the message boxes and windows below can be
            // used safely.
            var result = await Task.Run(() => DbHelper.InitializeDatabase());
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }

            try
            {
                using (var db = new AppDbContext())
                {
                    var setting = db.Settings.FirstOrDefault();
                    if (setting != null) EnVar.ShowNotification = setting.ShowNotifications;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winSplash.xaml.cs.Window_Loaded()"), "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // winApplication becomes the main window and is shown before the splash closes, so a
            // window stays open when Close runs.
            var main = new winApplication();
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
    }
}
