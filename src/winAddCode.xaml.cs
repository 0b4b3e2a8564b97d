/*
 * Checks a host URL and activation code typed into a dialog, then registers the code through
 * ApiHelper.AddCodeAsync. Both fields must be non-blank, and the host is lowercased, trimmed,
 * rejected if it has spaces, and stripped of one trailing slash. The local SyncCodes table is read
 * first to reject a code already present or a table already holding more than ten entries. While
 * the call is awaited the code box and buttons are disabled. A failure message goes to the label
 * and the window stays open, while success shows a message box and closes the window.
 */
using VelsaNor.Classes;
using VelsaNor.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winAddCode.xaml
    /// </summary>
    public partial class winAddCode : Window
    {
        public winAddCode()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtHost.Focus();
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtHost.Text))
            {
                MessageBox.Show("Please enter Host URL", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtCode.Text))
            {
                MessageBox.Show("Please enter Activation Code", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Trim runs after the blank checks, so both values keep at least one character; the
            // host is lowercased but the code keeps its case.
            var hostUrl = txtHost.Text.ToLower().Trim();
            var code = txtCode.Text.Trim();

            if (hostUrl.Contains(" "))
            {
                MessageBox.Show("Host URL cannot contain spaces. Please try again.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (hostUrl.Substring(hostUrl.Length - 1, 1) == "/")
                hostUrl = hostUrl.Substring(0, hostUrl.Length - 1);

            using (var db = new AppDbContext())
            {
                if (db.SyncCodes.Where(a => a.Code == code).Count() > 0)
                {
                    MessageBox.Show("This code is already added", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (db.SyncCodes.Count() > 10)
                {
                    MessageBox.Show("Maximum device codes are in use. Delete existing codes to add new.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // txtHost stays enabled during the await; the other controls are disabled so Save and
            // Cancel cannot be pressed again before the result returns.
            txtCode.IsEnabled = false;
            btnSave.IsEnabled = false;
            btnCancel.IsEnabled = false;
            lblMessage.Content = "Please wait...";

            var result = await ApiHelper.AddCodeAsync(hostUrl, code);
            if (!result.success)
            {
                txtCode.IsEnabled = true;
                btnSave.IsEnabled = true;
                btnCancel.IsEnabled = true;
                lblMessage.Content = result.message;
                return;
            }

            txtCode.IsEnabled = true;
            btnSave.IsEnabled = true;
            btnCancel.IsEnabled = true;
            MessageBox.Show(result.message, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
