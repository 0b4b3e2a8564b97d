/*
 * Edits the time-clock source linked to one SyncCodes row. Window_Loaded reads the code and its
 * single linked source into the controls through ShowFields, and cmbSource_SelectionChanged
 * switches between the Access panels and the shared server panel. BtnSave_Click checks the
 * required fields with Missing, then writes the source row and relinks the code, so that only the
 * chosen kind keeps a positive id. Each handler opens its own AppDbContext. Exceptions are shown
 * using the text that ApiHelper.HandleExceptionAsync returns.
 */
using VelsaNor.Classes;
using VelsaNor.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winSettings.xaml: links one sync code to the time-clock source its
    /// punches are read from.
    /// </summary>
    public partial class winSettings : Window
    {
        /// <summary>
        /// SyncCodes key of the code being edited; the combo box index is 0 for Access, 1 for SQL
        /// Server and 2 for PostgreSQL.
        /// </summary>
        private readonly int codeId;

        /// <summary>
        /// The id is only stored here; the database is first read in Window_Loaded, so an unknown
        /// id shows its error after the window has opened.
        /// </summary>
        public winSettings(int id)
        {
            InitializeComponent();
            codeId = id;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var db = new AppDbContext())
                {
                    var code = db.SyncCodes.Find(codeId);
                    if (code == null) { MessageBox.Show("Unable to edit selected code. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); Close(); return; }
                    lblTitle.Content = "Source Settings: " + code.Code;
                    // Access is set first, so a code with no source, or whose linked row is gone,
                    // opens on the Access fields with empty boxes; ShowFields replaces the index
                    // once a source is found.
                    cmbSource.SelectedIndex = 0;
                    // The same precedence as SyncHelper.DoSync: the first positive id is the source
                    // in use.
                    if (code.AccessSourceId > 0)
                    {
                        var source = db.AccessSources.Find(code.AccessSourceId);
                        // A linked Access row that no longer exists leaves every box empty;
                        // returning here still disposes the context.
                        if (source == null) return;
                        txtMdbPath.Text = source.MdbPath;
                        txtMdwPath.Text = source.MdwPath;
                        txtDateTimeColumnTimeIn.Text = source.DateTimeColumnTimeIn;
                        txtDateTimeColumnTimeOut.Text = source.DateTimeColumnTimeOut;
                        chkIs32Bit.IsChecked = source.Is32Bit;
                        // Access has no server or database, so the nulls clear those two boxes;
                        // its own path, time and 32-bit fields are filled above.
                        ShowFields(0, null, null, source.Username, source.Password, source.Table, source.UserIdColumn, source.DateTimeColumn);
                    }
                    else if (code.SqlSourceId > 0)
                    {
                        var source = db.SqlSources.Find(code.SqlSourceId);
                        if (source != null) ShowFields(1, source.Server, source.Database, source.Username, source.Password, source.Table, source.UserIdColumn, source.DateTimeColumn);
                    }
                    else if (code.PostgreSourceId > 0)
                    {
                        var source = db.PostgreSources.Find(code.PostgreSourceId);
                        if (source != null) ShowFields(2, source.Server, source.Database, source.Username, source.Password, source.Table, source.UserIdColumn, source.DateTimeColumn);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winSettings.xaml.cs.Window_Loaded()"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Username, password, table, user id column and date time column are shared by all three
        /// kinds, so only the index decides which source they belong to; when the index changes,
        /// cmbSource_SelectionChanged shows the matching panels.
        /// </summary>
        private void ShowFields(int kind, string server, string database, string username, string password, string table, string userIdColumn, string dateTimeColumn)
        {
            cmbSource.SelectedIndex = kind;
            txtServer.Text = server;
            txtDatabase.Text = database;
            txtUsername.Text = username;
            txtPassword.Password = password;
            txtTable.Text = table;
            txtUserIdColumn.Text = userIdColumn;
            txtDateTimeColumn.Text = dateTimeColumn;
        }

        /// <summary>
        /// Index 0 shows both Access panels and hides the server panel; indexes 1 and 2 show the
        /// server panel instead.
        /// </summary>
        private void cmbSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var access = cmbSource.SelectedIndex == 0;
            pnlAccess.Visibility = access ? Visibility.Visible : Visibility.Collapsed;
            pnlAccessTimes.Visibility = access ? Visibility.Visible : Visibility.Collapsed;
            pnlServer.Visibility = access ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so this label is the drag handle.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Shows a message and returns true when a field whose column is NOT NULL is left empty.
        /// </summary>
        private bool Missing(string value, string name)
        {
            // Whitespace counts as empty, so "  " shows "Please enter Table" and returns true,
            // just as an empty field does.
            if (!string.IsNullOrWhiteSpace(value)) return false;
            MessageBox.Show("Please enter " + name, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return true;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and || stops at the first gap, so only one message appears.
            // For example, PostgreSQL with an empty Server reports Server and never reaches
            // Username.
            int kind = cmbSource.SelectedIndex;
            if (kind == 0 && Missing(txtMdbPath.Text, "MDB Path")) return;
            if (kind != 0 && (Missing(txtServer.Text, "Server") || Missing(txtDatabase.Text, "Database"))) return;
            // Only PostgreSQL requires credentials; Access and SQL Server accept empty ones.
            if (kind == 2 && (Missing(txtUsername.Text, "Username") || Missing(txtPassword.Password, "Password"))) return;
            if (Missing(txtTable.Text, "Table") || Missing(txtUserIdColumn.Text, "User Id Column")) return;
            // Access may leave Date Time Column empty; the server kinds must fill it.
            if (kind != 0 && Missing(txtDateTimeColumn.Text, "Date Time Column")) return;

            try
            {
                using (var db = new AppDbContext())
                {
                    var code = db.SyncCodes.Find(codeId);
                    // The code is looked up again in this new context. If it is gone, nothing is
                    // written and the window stays open.
                    if (code == null) { MessageBox.Show("Unable to edit selected code. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    // The row already linked is updated; otherwise a new one is added.
                    if (kind == 0)
                    {
                        // When Find gives null for the linked id, a new row is added. For example,
                        // a code linked only to SQL source 5 that switches to Access has
                        // AccessSourceId 0, and it gets a new Access row unless a row with Id 0
                        // exists.
                        var source = db.AccessSources.Find(code.AccessSourceId) ?? db.AccessSources.Add(new AccessSource());
                        source.MdbPath = txtMdbPath.Text.Trim();
                        source.MdwPath = txtMdwPath.Text.Trim();
                        source.Username = txtUsername.Text.Trim();
                        // The password is stored untrimmed, so leading and trailing spaces are
                        // kept, unlike every other field.
                        source.Password = txtPassword.Password;
                        source.Table = txtTable.Text.Trim();
                        source.UserIdColumn = txtUserIdColumn.Text.Trim();
                        source.DateTimeColumn = txtDateTimeColumn.Text.Trim();
                        source.DateTimeColumnTimeIn = txtDateTimeColumnTimeIn.Text.Trim();
                        source.DateTimeColumnTimeOut = txtDateTimeColumnTimeOut.Text.Trim();
                        source.Is32Bit = chkIs32Bit.IsChecked == true;
                        // Saving here makes the database fill in a new row's Id; without it the
                        // code below would be linked to 0.
                        db.SaveChanges();
                        // This link and the resets below are written by the second SaveChanges.
                        code.AccessSourceId = source.Id;
                    }
                    else if (kind == 1)
                    {
                        var source = db.SqlSources.Find(code.SqlSourceId) ?? db.SqlSources.Add(new SqlSource());
                        source.Server = txtServer.Text.Trim();
                        source.Database = txtDatabase.Text.Trim();
                        source.Username = txtUsername.Text.Trim();
                        source.Password = txtPassword.Password;
                        source.Table = txtTable.Text.Trim();
                        source.UserIdColumn = txtUserIdColumn.Text.Trim();
                        source.DateTimeColumn = txtDateTimeColumn.Text.Trim();
                        db.SaveChanges();
                        code.SqlSourceId = source.Id;
                    }
                    else
                    {
                        var source = db.PostgreSources.Find(code.PostgreSourceId) ?? db.PostgreSources.Add(new PostgreSource());
                        source.Server = txtServer.Text.Trim();
                        source.Database = txtDatabase.Text.Trim();
                        source.Username = txtUsername.Text.Trim();
                        source.Password = txtPassword.Password;
                        source.Table = txtTable.Text.Trim();
                        source.UserIdColumn = txtUserIdColumn.Text.Trim();
                        source.DateTimeColumn = txtDateTimeColumn.Text.Trim();
                        db.SaveChanges();
                        code.PostgreSourceId = source.Id;
                    }
                    // DoSync takes the first positive id, so the other kinds are unlinked.
                    if (kind != 0) code.AccessSourceId = 0;
                    // Source rows of the other kinds are only unlinked, not deleted. For example,
                    // switching from SQL Server to PostgreSQL leaves the SqlSources row and sets
                    // SqlSourceId to 0.
                    if (kind != 1) code.SqlSourceId = 0;
                    if (kind != 2) code.PostgreSourceId = 0;
                    // If this save throws, the source row from the first save is already stored
                    // but the code is not relinked.
                    db.SaveChanges();
                }
                MessageBox.Show("Settings successfully saved", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // The window closes only on success; after an exception it stays open with the
                // entered values.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ApiHelper.HandleExceptionAsync(ex, "winSettings.xaml.cs.BtnSave_Click()"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
