/*
 * Window that lists stored sync codes and lets the user add, edit or delete them. LoadCodes reads
 * every SyncCodes row through a short-lived AppDbContext. It projects each row into a CodeDTO
 * whose text joins the code and its host URL, and that list becomes the list's ItemsSource. Adding
 * reloads the list after the add dialog closes, and deleting removes the row by id, saves and
 * reloads. Edit and Delete are enabled only while an item is selected, and both handlers recheck
 * the selection before acting.
 */
using VelsaNor.Classes;
using VelsaNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winCodes.xaml
    /// </summary>
    public partial class winCodes : Window
    {
        /// <summary>
        /// Backing list bound to listCodes; each load replaces it with a new list rather than
        /// clearing it.
        /// </summary>
        List<CodeDTO> codes = new List<CodeDTO>();


        public winCodes()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Display row: id keeps the database key used by edit and delete, and code holds the
        /// formatted text shown in the list.
        /// </summary>
        public class CodeDTO
        {
            public int id { get; set; }
            public string code { get; set; }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCodes();
        }
        private void LoadCodes()
        {
            // Detached first, so if the query throws, the list is left empty rather than showing
            // stale rows.
            listCodes.ItemsSource = null;
            codes = new List<CodeDTO>();
            try
            {
                using (var db = new AppDbContext())
                {
                    var _codes = db.SyncCodes.ToList();
                    foreach (var code in _codes)
                    {
                        // For example, Code "ABC" with HostUrl "host1" is shown as "ABC (host1)".
                        codes.Add(new CodeDTO() { id = code.Id, code = $"{code.Code} ({code.HostUrl})"});
                    }
                    listCodes.ItemsSource = codes;
                }
            }
            catch (Exception ex)
            {
                // The helper's return value becomes the dialog text, tagged with this method's
                // location.
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winCodes.xaml.cs.LoadCodes()"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the label act as a drag handle; DragMove is called only for the left button,
            // which it requires.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var window = new winAddCode();
            window.Owner = this;
            window.ShowDialog();
            // ShowDialog blocks until the add window closes, so this reload picks up any code
            // saved there.
            LoadCodes();
        }

        private void listCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(listCodes.SelectedItem == null)
            {
                btnDelete.IsEnabled = false;
                btnEdit.IsEnabled = false;
            }
            else
            {
                btnDelete.IsEnabled = true;
                btnEdit.IsEnabled = true;
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (listCodes.SelectedItem == null)
                return;
            var item = listCodes.SelectedItem as CodeDTO;
            if (item == null) { MessageBox.Show("Unable to edit selected code. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // Opens the settings window for the selected code's id; the list is not reloaded
            // afterwards.
            var window = new winSettings(item.id);
            window.Owner = this;
            window.ShowDialog();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (listCodes.SelectedItem == null)
                return;
            MessageBoxResult result = MessageBox.Show("Are you sure you want to delete this code? \nSyncing will stop immediately.", "Confirm Action", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only an explicit No aborts; Yes continues to the delete.
            if (result == MessageBoxResult.No) return;
            try
            {
                var item = listCodes.SelectedItem as CodeDTO;
                if (item == null) { MessageBox.Show("Unable to delete code. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                using (AppDbContext db = new AppDbContext())
                {
                    // Looks the row up by id in a fresh context; if it is already gone, nothing is
                    // removed and no message appears.
                    var _code = db.SyncCodes.Where(a => a.Id == item.id).FirstOrDefault();
                    if (_code != null)
                    {
                        db.SyncCodes.Remove(_code);
                        // The removal is committed before the success message is shown and the
                        // list reloads.
                        db.SaveChanges();

                        MessageBox.Show("Code successfully deleted", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadCodes();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winCodes.xaml.cs.BtnDelete_Click()"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
