/*
 * Runs SyncHelper.DoSync end to end. Punches go into a month table, either in PostgreSQL or in a
 * SQLite file that TdsServer serves. A SyncCode links a code to that source, and an HrmsServer on
 * a free port records the batches it receives. Each test starts on a new database and compares the
 * punches it expects with what the server got, sorted by time. Other tests cover the messages for
 * no codes, a code without a source, a refused code and an unreadable table, and the timer that
 * StartSync runs.
 */
using HrmsApi;
using Npgsql;
using SqlServer;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelsaNor.Classes;
using VelsaNor.Models;
using Xunit;

namespace VelsaNor.Tests
{
    /// <summary>
    /// DoSync from each source the tests can reach, with the HRMS stand-in in-process. PostgreSQL
    /// is the server that .ci/run starts, on the port in VELSANOR_PG_PORT.
    /// </summary>
    public class SyncHelperTests
    {
        /// <summary>
        /// If the variable is unset, PostgreSQL's default port is used.
        /// </summary>
        private static readonly string PgPort = Environment.GetEnvironmentVariable("VELSANOR_PG_PORT") ?? "5432";
        private static readonly string PgConnectionString = "Host=127.0.0.1;Port=" + PgPort + ";Database=postgres;Username=postgres;Password=unused";
        // The window of a manual sync of March 2026: from midnight to 23:59:59 of the last day.
        private static readonly DateTime From = new DateTime(2026, 3, 1), To = new DateTime(2026, 3, 31, 23, 59, 59);
        /// <summary>
        /// Three punches that must not be uploaded: one second before the window, one at its exact
        /// end and one eight hours past it. Because the tests expect none of them back, the end
        /// bound counts as outside.
        /// </summary>
        private static readonly DateTime[] Outside = { From.AddSeconds(-1), To, To.AddHours(8) };

        /// <summary>
        /// Spreads the punches over four users, one per day, each 7 minutes later than the one
        /// before. For 25 punches the last one falls 24 days and 168 minutes after the start, still
        /// inside the month.
        /// </summary>
        private static List<(string, DateTime)> Punches(int count)
        {
            return Enumerable.Range(0, count).Select(i => ("E" + (i % 4), From.AddDays(i).AddMinutes(7 * i))).ToList();
        }

        /// <summary>
        /// Flattens all batches into (userid, punchtime) pairs sorted by time. This matches the
        /// order Punches produces, since its times rise with i.
        /// </summary>
        private static List<(string, DateTime)> Received(HrmsServer hrms)
        {
            return hrms.Batches.SelectMany(b => b).Select(p => ((string)p["userid"], (DateTime)p["punchtime"])).OrderBy(p => p.Item2).ToList();
        }

        /// <summary>
        /// Creates the table punch_202603 and fills it with the punches and the ones outside the
        /// window, the time as text.
        /// </summary>
        private static void CreatePunchTable(DbConnection connection, List<(string, DateTime)> punches)
        {
            // Disposes the connection it is given, so callers pass a new one.
            using (connection)
            {
                connection.Open();
                var create = connection.CreateCommand();
                // The table name is what punch_%YYYY%MM must resolve to for the window's year and
                // month. The time column is text here, so the first reads take each time from a
                // string.
                create.CommandText = "DROP TABLE IF EXISTS punch_202603; CREATE TABLE punch_202603 (emp_id varchar(10), punch_time varchar(19))";
                create.ExecuteNonQuery();
                foreach (var (user, time) in punches.Concat(Outside.Select(t => ("X", t))))
                {
                    var insert = connection.CreateCommand();
                    insert.CommandText = "INSERT INTO punch_202603 VALUES (@user, @time)";
                    foreach (var (name, value) in new[] { ("@user", user), ("@time", time.ToString("yyyy-MM-dd HH:mm:ss")) })
                    {
                        var parameter = insert.CreateParameter();
                        parameter.ParameterName = name;
                        parameter.Value = value;
                        insert.Parameters.Add(parameter);
                    }
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A PostgreSource whose table name uses the tokens, for punch_202603 in PostgreSQL.
        /// </summary>
        private static int AddPostgreSource(List<(string, DateTime)> punches)
        {
            CreatePunchTable(new NpgsqlConnection(PgConnectionString), punches);
            using (var db = new AppDbContext())
            {
                // The port follows Server after a semicolon, so the connection string built from
                // it carries its own Port setting.
                var source = db.PostgreSources.Add(new PostgreSource { Server = "127.0.0.1;Port=" + PgPort, Database = "postgres", Username = "postgres", Password = "unused", Table = "punch_%YYYY%MM", UserIdColumn = "emp_id", DateTimeColumn = "punch_time" });
                db.SaveChanges();
                return source.Id;
            }
        }

        /// <summary>
        /// A source id of zero leaves that kind of source unlinked.
        /// </summary>
        private static void AddCode(string hostUrl, string code, int sqlSourceId = 0, int postgreSourceId = 0)
        {
            using (var db = new AppDbContext())
            {
                db.SyncCodes.Add(new SyncCode { HostUrl = hostUrl, Code = code, SqlSourceId = sqlSourceId, PostgreSourceId = postgreSourceId });
                db.SaveChanges();
            }
        }

        [Fact]
        public async Task DoSync_FromPostgreSql_UploadsThePunchesInsideTheWindowInBatchesOf20()
        {
            TestApp.InitializeNewDatabase();
            var punches = Punches(25);
            int port = TestApp.FreePort();
            AddCode("http://127.0.0.1:" + port, "PG-1", postgreSourceId: AddPostgreSource(punches));
            var sync = new SyncHelper();
            using (var hrms = new HrmsServer(port, new Dictionary<string, string> { ["PG-1"] = "Acme Ltd" }))
            {
                await sync.DoSync(From, To, true);

                Assert.True(sync.LastSyncSuccess, sync.LastSyncMessage);
                // With the manual flag set, the message ends in " (Manual)".
                Assert.Equal("25 entrie(s) processed successfully (Manual)", sync.LastSyncMessage);
                // The 25 punches go up as a full batch of 20 and a remainder of 5; the three
                // outside the window are never sent.
                Assert.Equal(new[] { 20, 5 }, hrms.Batches.Select(b => b.Count));
                Assert.Equal(punches, Received(hrms));

                // The same punches from a timestamp column.
                using (var connection = new NpgsqlConnection(PgConnectionString))
                {
                    connection.Open();
                    // Turns the text column into timestamp, so the second run reads the same
                    // punches from a real date-time column.
                    new NpgsqlCommand("ALTER TABLE punch_202603 ALTER COLUMN punch_time TYPE timestamp USING punch_time::timestamp", connection).ExecuteNonQuery();
                }
                // Clears the first run's batches so that Received sees only what the second run
                // sends.
                lock (hrms.Batches) hrms.Batches.Clear();
                await sync.DoSync(From, To, true);

                Assert.True(sync.LastSyncSuccess, sync.LastSyncMessage);
                Assert.Equal(punches, Received(hrms));
            }
        }

        [Fact]
        public async Task DoSync_ReportsNoCodesAnUnlinkedCodeARefusedBatchAndAnUnreadableSource()
        {
            TestApp.InitializeNewDatabase();
            var sync = new SyncHelper();
            // With no SyncCodes at all, the run fails.
            await sync.DoSync(From, To, true);
            Assert.False(sync.LastSyncSuccess);
            Assert.Equal("No codes found to sync", sync.LastSyncMessage);

            int port = TestApp.FreePort();
            AddCode("http://127.0.0.1:" + port, "BARE-1");
            // No HrmsServer is running here, yet the run succeeds, so a code with no source is
            // reported without reaching the service.
            await sync.DoSync(From, To, true);
            Assert.True(sync.LastSyncSuccess, sync.LastSyncMessage);
            Assert.Equal("No source configured for code: BARE-1", sync.LastSyncMessage);

            AddCode("http://127.0.0.1:" + port, "GONE-1", postgreSourceId: AddPostgreSource(Punches(3)));
            // This server knows only PG-1, so GONE-1 is refused, no batch is recorded and the
            // failure message names the code.
            using (var hrms = new HrmsServer(port, new Dictionary<string, string> { ["PG-1"] = "Acme Ltd" }))
            {
                await sync.DoSync(From, To, true);
                Assert.Empty(hrms.Batches);
            }
            Assert.False(sync.LastSyncSuccess);
            Assert.Equal("Last sync attempt failed. Unknown device code: GONE-1", sync.LastSyncMessage);

            using (var db = new AppDbContext())
            {
                // With the source pointing at a missing table, the run fails while reading, and no
                // server is running for it.
                db.PostgreSources.First().Table = "no_such_table";
                db.SaveChanges();
            }
            await sync.DoSync(From, To, true);
            Assert.False(sync.LastSyncSuccess);
            Assert.Equal("Last sync attempt failed. Could not read data for code: GONE-1", sync.LastSyncMessage);
        }

        [Fact]
        public async Task StartSync_RunsASyncWithinSecondsAndRecordsItsTime()
        {
            TestApp.InitializeNewDatabase();
            AddCode("http://127.0.0.1:" + TestApp.FreePort(), "BARE-2");
            // Toasts need WPF's dispatcher, which Mono lacks.
            EnVar.ShowNotification = false;
            // Set one second early, so that a LastSynced written right away still compares as
            // later.
            var started = DateTime.Now.AddSeconds(-1);
            var sync = new SyncHelper();
            sync.StartSync();
            try
            {
                // Polls every 100 ms for up to 50 rounds, about five seconds, until the background
                // sync has written a newer LastSynced.
                for (int i = 0; i < 50 && LastSynced() < started; i++) await Task.Delay(100);
            }
            finally
            {
                // StopSync runs in finally, so the timer stops even if the polling throws and does
                // not keep syncing while later tests run on the shared state.
                sync.StopSync();
            }

            Assert.True(LastSynced() >= started);
            Assert.Equal("No source configured for code: BARE-2", sync.LastSyncMessage);
        }

        private static DateTime LastSynced()
        {
            using (var db = new AppDbContext()) return db.Settings.First().LastSynced;
        }

        [Fact]
        public async Task DoSync_FromSqlServer_UploadsThePunchesInsideTheWindow()
        {
            TestApp.InitializeNewDatabase();
            // The SQL Server data lives in a SQLite file in the test's folder, which TdsServer
            // serves on its own port.
            var dataFile = Path.Combine(EnVar.AppWorkingPath, "timeclock.db");
            var punches = Punches(7);
            CreatePunchTable(new SQLiteConnection("Data Source=" + dataFile), punches);
            int sqlPort = TestApp.FreePort(), hrmsPort = TestApp.FreePort();
            using (var db = new AppDbContext())
            {
                // For SQL Server the port follows Server after a comma, unlike the PostgreSQL form
                // above.
                var source = db.SqlSources.Add(new SqlSource { Server = "127.0.0.1," + sqlPort, Database = "TimeClock", Username = "sync", Password = "secret", Table = "punch_%YYYY%MM", UserIdColumn = "emp_id", DateTimeColumn = "punch_time" });
                db.SaveChanges();
                db.SyncCodes.Add(new SyncCode { HostUrl = "http://127.0.0.1:" + hrmsPort, Code = "SQL-1", SqlSourceId = source.Id });
                db.SaveChanges();
            }
            var sync = new SyncHelper();
            using (new TdsServer(sqlPort, dataFile))
            using (var hrms = new HrmsServer(hrmsPort, new Dictionary<string, string> { ["SQL-1"] = "Acme Ltd" }))
            {
                // Without the manual flag the message has no " (Manual)" suffix.
                await sync.DoSync(From, To, false);

                Assert.True(sync.LastSyncSuccess, sync.LastSyncMessage);
                Assert.Equal("7 entrie(s) processed successfully", sync.LastSyncMessage);
                Assert.Equal(punches, Received(hrms));
            }
        }
    }
}
