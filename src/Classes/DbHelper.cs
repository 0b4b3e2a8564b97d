/*
 * Prepares the local database at startup and checks its schema version. When app.db is missing
 * from the working folder, the tables are created with raw SQL and one Settings row is seeded;
 * afterwards the first Settings row's version is compared with the DbVersion constant. Outcomes
 * come back as a ServiceResult, and unexpected errors pass through ApiHelper.HandleExceptionAsync,
 * whose summary becomes the message.
 */
using Npgsql;
using VelsaNor.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace VelsaNor.Classes
{
	public class DbHelper
	{
		/// <summary>
		/// Schema version this build expects; written to new databases and compared against
		/// Settings.DbVersion.
		/// </summary>
		private static readonly int DbVersion = 1;
		public class ServiceResult { public bool Success; public string Message; }

		public static ServiceResult InitializeDatabase()
		{
			try
			{
				using (var db = new AppDbContext())
				{
					// An existing file skips creation and goes straight to the version check.
					if (!File.Exists(System.IO.Path.Combine(EnVar.AppWorkingPath, "app.db")))
					{
						// Tables are built only when CreateIfNotExists returns false, meaning it
						// reports that it did not create the database itself.
						if (!db.Database.CreateIfNotExists())
						{
							string sql = "";
							// Column names must match the entity property names, because EF reads
							// and writes these tables by those names.
							sql += "CREATE TABLE 'SyncCodes' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`HostUrl` TEXT NOT NULL, " +
									"`Code` TEXT NOT NULL, " +
									"`AccessSourceId` INTEGER NOT NULL DEFAULT 0, " +
									"`SqlSourceId` INTEGER NOT NULL DEFAULT 0, " +
									"`PostgreSourceId` INTEGER NOT NULL DEFAULT 0" +
									"); ";
							sql += "CREATE TABLE 'AccessSources' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`MdbPath` TEXT NOT NULL, " +
									"`MdwPath` TEXT NULL, " +
									"`Username` TEXT NULL, " +
									"`Password` TEXT NULL, " +
									"`Table` TEXT NOT NULL, " +
									"`UserIdColumn` TEXT NOT NULL, " +
									"`DateTimeColumn` TEXT NULL, " +
									"`DateTimeColumnTimeIn` TEXT NULL, " +
									"`DateTimeColumnTimeOut` TEXT NULL, " +
									"`Is32Bit` INTEGER NOT NULL DEFAULT 0" +
									"); ";
							sql += "CREATE TABLE 'SqlSources' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`Server` TEXT NOT NULL, " +
									"`Database` TEXT NOT NULL, " +
									"`Username` TEXT NULL, " +
									"`Password` TEXT NULL, " +
									"`Table` TEXT NOT NULL, " +
									"`UserIdColumn` TEXT NOT NULL, " +
									"`DateTimeColumn` TEXT NOT NULL" +
									"); ";
							sql += "CREATE TABLE 'PostgreSources' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`Server` TEXT NOT NULL, " +
									"`Database` TEXT NOT NULL, " +
									"`Username` TEXT NOT NULL, " +
									"`Password` TEXT NOT NULL, " +
									"`Table` TEXT NOT NULL, " +
									"`UserIdColumn` TEXT NOT NULL, " +
									"`DateTimeColumn` TEXT NOT NULL" +
									"); ";
							sql += "CREATE TABLE 'Settings' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`DbVersion` INTEGER NOT NULL, " +
									"`LastSynced` TEXT NOT NULL, " +
									"`ShowNotifications` INTEGER NOT NULL" +
									"); ";
							sql += "CREATE TABLE 'ErrorLogs' (" +
									"`Id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
									"`Message` TEXT NOT NULL, " +
									"`StackTrace` TEXT NULL, " +
									"`TimeStamp` TEXT NOT NULL" +
									"); ";
							// All statements run as one command, so the Settings insert below
							// happens only after every table exists.
							db.Database.ExecuteSqlCommand(sql);
							//Set Initial Data
							var dt = DateTime.Today;
							// LastSynced starts at midnight on day 1 of the current month; a first
							// run on day 17 gives day 1 of that month.
							db.Settings.Add(new Setting() { DbVersion = DbVersion, LastSynced = new DateTime(dt.Year, dt.Month, 1), ShowNotifications = true });
							db.SaveChanges();
						}
					}
					var set = db.Settings.FirstOrDefault();
					// A missing Settings row counts as a broken install rather than something to
					// repair here.
					if (set == null) return new ServiceResult() { Success = false, Message = "Database settings not found. Please reinstall the application." };
					// A stored version above the constant stops initialization with an update
					// message.
					if (set.DbVersion > DbVersion) return new ServiceResult() { Success = false, Message = "Application version is outdated for selected database. Please update application and try again." };
					// An older stored version is raised to DbVersion and saved.
					if (set.DbVersion < DbVersion)
					{
						if (DbVersion == 2) { }
						else if (DbVersion == 3) { }
						set.DbVersion = DbVersion;
						db.SaveChanges();
					}
				}
				return new ServiceResult() { Success = true, Message = "Database successfully initialized" };
			}
			catch (Exception ex)
			{
				return new ServiceResult() { Success = false, Message = Classes.ApiHelper.HandleExceptionAsync(ex, "DbHelper.InitializeDatabase") };
			}
		}
	}
}
