/*
 * Checks DbHelper.InitializeDatabase in a new folder. The first call creates app.db with its
 * tables and a single Settings row, and a second call opens that file. A stored DbVersion higher
 * than the app's own makes the call fail.
 */
using System;
using System.IO;
using System.Linq;
using VelsaNor.Classes;
using VelsaNor.Models;
using Xunit;

namespace VelsaNor.Tests
{
    public class DbHelperTests
    {
        [Fact]
        public void InitializeDatabase_CreatesTheSchemaAndOneSettingsRow_ThenOpensIt()
        {
            var folder = TestApp.UseNewFolder();

            var created = DbHelper.InitializeDatabase();
            // The second call finds the file already there and must succeed without adding a
            // second Settings row, which Assert.Single below checks.
            var reopened = DbHelper.InitializeDatabase();

            Assert.True(created.Success, created.Message);
            Assert.True(reopened.Success, reopened.Message);
            Assert.True(File.Exists(Path.Combine(folder, "app.db")));
            using (var db = new AppDbContext())
            {
                // sqlite_sequence is left out because SQLite creates it by itself for
                // AUTOINCREMENT keys.
                var tables = db.Database.SqlQuery<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence' ORDER BY name").ToList();
                Assert.Equal(new[] { "AccessSources", "ErrorLogs", "PostgreSources", "Settings", "SqlSources", "SyncCodes" }, tables);
                // Every model maps onto its hand-made table.
                Assert.Empty(db.SyncCodes.ToList());
                Assert.Empty(db.AccessSources.ToList());
                Assert.Empty(db.SqlSources.ToList());
                Assert.Empty(db.PostgreSources.ToList());
                Assert.Empty(db.ErrorLogs.ToList());
                var setting = Assert.Single(db.Settings.ToList());
                Assert.Equal(1, setting.DbVersion);
                // A new database starts LastSynced at midnight on the first day of the current
                // month.
                Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), setting.LastSynced);
                Assert.True(setting.ShowNotifications);
            }
        }

        [Fact]
        public void InitializeDatabase_RefusesADatabaseOfANewerVersion()
        {
            TestApp.InitializeNewDatabase();
            using (var db = new AppDbContext())
            {
                // Raising the stored version to 2 makes the file look as if a newer app wrote it.
                db.Settings.First().DbVersion = 2;
                db.SaveChanges();
            }

            var result = DbHelper.InitializeDatabase();

            Assert.False(result.Success);
            Assert.StartsWith("Application version is outdated", result.Message);
        }
    }
}
