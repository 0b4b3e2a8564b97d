/*
 * Pulls user-id and timestamp rows from configured Access, SQL Server or PostgreSQL tables and
 * uploads them in batches through ApiHelper.SyncDataAsync. StartSync arms a timer whose callback,
 * Sync, picks a lookback window from the clock and calls DoSync; on success it stamps
 * Settings.LastSynced, and when EnVar.ShowNotification is set a toast reports each outcome. DoSync
 * walks every SyncCode, picks one reader by which source id is positive, and reports through
 * LastSyncMessage and LastSyncSuccess instead of throwing. SyncInProgress keeps runs from
 * overlapping, and StopSync sets StopRequested, which halts uploads between batches until the next
 * StartSync.
 */
using Npgsql;
using NpgsqlTypes;
using VelsaNor.Models;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ToastNotifications.Messages;

namespace VelsaNor.Classes
{
    public class SyncHelper
    {
        /// <summary>
        /// Static, so one timer is shared by every SyncHelper instance; StartSync or StopSync on
        /// any instance replaces or stops it.
        /// </summary>
        static System.Threading.Timer timer;
        public string LastSyncMessage = "Not synced yet";
        /// <summary>
        /// Set at the start of DoSync and cleared on every return path, including the catch; a
        /// missed reset would block all later syncs with "Another sync is already in progress".
        /// </summary>
        bool SyncInProgress = false;
        /// <summary>
        /// Written together with LastSyncMessage on every exit of DoSync and read by Sync right
        /// after awaiting it.
        /// </summary>
        public bool LastSyncSuccess;
        /// <summary>
        /// Checked only between upload batches, never during a source read; StartSync clears it.
        /// </summary>
        bool StopRequested = false;

        /// <summary>
        /// Disposing the old timer first keeps a second call from leaving two timers firing; the
        /// first tick comes after 1000 ms and then one every 60000 ms.
        /// </summary>
        public void StartSync()
        {
            if (timer != null) timer.Dispose();
            StopRequested = false;
            timer = new System.Threading.Timer(Sync, null, 1000, 60000);
        }

        /// <summary>
        /// Timer callbacks return void, hence async void. The catch matters because an exception
        /// escaping an async void method on the thread pool ends the process. Ticks do not wait for
        /// each other, so a tick that arrives while an earlier DoSync is still uploading hits the
        /// SyncInProgress guard.
        /// </summary>
        private async void Sync(object state)
        {
            try
            {
                var timeNow = DateTime.Now;
                var lastSyncTime = timeNow.AddMinutes(-2);
                // Later checks override earlier ones, so the widest matching window wins. At 14:30
                // the minute matches %5, %10 and %30, giving 35 minutes back; at 14:20 the window
                // is 12 minutes; at 14:07 it is the default 2 minutes, which overlaps the previous
                // tick's window, so rows can be uploaded more than once.
                if (timeNow.Minute % 5 == 0) lastSyncTime = timeNow.AddMinutes(-6);
                if (timeNow.Minute % 10 == 0) lastSyncTime = timeNow.AddMinutes(-12);
                if (timeNow.Minute % 30 == 0) lastSyncTime = timeNow.AddMinutes(-35);
                // Minute 0 also matches all three modulo checks before this line sets a one-hour
                // window.
                if (timeNow.Minute == 0) lastSyncTime = timeNow.AddMinutes(-60); //every hour
                // Checked last, so every tick in that hour uses a 25-hour window whatever the
                // minute.
                if (timeNow.Hour == 20) lastSyncTime = timeNow.AddHours(-25); //during the 8pm hour
                // The upper bound is a fresh DateTime.Now rather than timeNow, so it is slightly
                // later than the instant the window was computed from.
                await DoSync(lastSyncTime, DateTime.Now, false);
                if (LastSyncSuccess)
                {
                    using (AppDbContext db = new AppDbContext())
                    {
                        // With no Settings row, setting is null and the assignment throws into the
                        // catch, so no success toast appears.
                        var setting = db.Settings.FirstOrDefault();
                        setting.LastSynced = DateTime.Now;
                        db.SaveChanges();
                    }
                    if (EnVar.ShowNotification) EnVar.toastNotifier.ShowSuccess(LastSyncMessage);
                }
                else
                {
                    // Failure here also covers an overlapping run and an empty SyncCodes table,
                    // and both show as error toasts.
                    if (EnVar.ShowNotification) EnVar.toastNotifier.ShowError(LastSyncMessage);
                }
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Hour == 10 && DateTime.Now.Minute < 10) //sent only between 10:00 and 10:10
                    ApiHelper.HandleExceptionAsync(ex, "SyncHelper.Sync()");
            }
        }

        /// <summary>
        /// Reads each code's source between dateTimeFrom (inclusive) and dateTimeTo (exclusive) and
        /// uploads in batches of 20. The first failed read or batch stops the whole run, so later codes
        /// are skipped.
        /// </summary>
        public async Task DoSync(DateTime dateTimeFrom, DateTime dateTimeTo, bool IsManual)
        {
            // A tick that lands during a manual run, or the reverse, overwrites both result fields
            // here; the running sync overwrites them again when it finishes.
            if (SyncInProgress) { LastSyncMessage = "Another sync is already in progress"; LastSyncSuccess = false; return; }
            else { LastSyncMessage = ""; LastSyncSuccess = false; }
            SyncInProgress = true;
            try
            {
                List<SyncCode> codes = new List<SyncCode>();
                using (AppDbContext db = new AppDbContext())
                {
                    // An empty table ends the run as a failure before any source is read.
                    codes = db.SyncCodes.ToList();
                    if (codes == null || codes.Count == 0) { LastSyncSuccess = false; LastSyncMessage = "No codes found to sync"; SyncInProgress = false; return; }

                    // totalCount sums uploaded rows over all codes, and warnings are appended with
                    // no separator between codes.
                    var totalCount = 0;
                    var warnings = "";
                    foreach (var code in codes)
                    {
                        //---grabbing data---
                        List<ApiHelper.SyncDataDTO> allLines = new List<ApiHelper.SyncDataDTO>();
                        // Each code uses one source, tried in the order Access, SQL Server,
                        // PostgreSQL; a code whose referenced source row is missing is skipped
                        // without a warning.
                        if (code.AccessSourceId > 0)
                        {
                            var source = db.AccessSources.Where(a => a.Id == code.AccessSourceId).FirstOrDefault();
                            if (source == null)
                            {
                                continue;
                            }
                            allLines = GetDataFromAccess(source, dateTimeFrom, dateTimeTo);
                        }
                        else if (code.SqlSourceId > 0)
                        {
                            var source = db.SqlSources.Where(a => a.Id == code.SqlSourceId).FirstOrDefault();
                            if (source == null)
                            {
                                continue;
                            }
                            allLines = GetDataFromSql(source, dateTimeFrom, dateTimeTo);
                        }
                        else if (code.PostgreSourceId > 0)
                        {
                            var source = db.PostgreSources.Where(a => a.Id == code.PostgreSourceId).FirstOrDefault();
                            if (source == null)
                            {
                                continue;
                            }
                            allLines = GetDataFromPostgre(source, dateTimeFrom, dateTimeTo);
                        }
                        else warnings = warnings + "No source configured for code: " + code.Code;
                        // Null means the reader failed and logged; like a refused batch, it ends the
                        // run as a failure.
                        if (allLines == null) { LastSyncSuccess = false; LastSyncMessage = "Last sync attempt failed. Could not read data for code: " + code.Code; SyncInProgress = false; return; }
                        // Also reached when no source is configured, since allLines then stays
                        // empty.
                        if (allLines.Count == 0) continue;

                        //--uploading data---
                        for (int i = 0; i < allLines.Count; i += 20)
                        {
                            // This break leaves only the current code's batch loop. Each remaining
                            // code still has its source read before its first batch breaks, and
                            // the run then ends reported as a success with a partial count.
                            if (StopRequested) break;
                            // With 45 rows, i takes the values 0, 20 and 40, giving batches of 20,
                            // 20 and 5.
                            var syncLines = allLines.Skip(i).Take(20).ToList();
                            ApiHelper.ApiResult SyncResult = await ApiHelper.SyncDataAsync(code.HostUrl, code.Code, syncLines);
                            // Batches already sent for this and earlier codes stay uploaded, and
                            // their count does not appear in the failure message.
                            if (!SyncResult.success) { LastSyncSuccess = false; LastSyncMessage = "Last sync attempt failed. " + SyncResult.message; SyncInProgress = false; return; }
                            totalCount += syncLines.Count;
                        }
                    }
                    LastSyncSuccess = true;
                    SyncInProgress = false;
                    // When anything was uploaded, accumulated warnings are dropped from the
                    // message.
                    if (totalCount > 0) LastSyncMessage = totalCount + " entrie(s) processed successfully" + (IsManual ? " (Manual)" : "");
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(warnings)) LastSyncMessage = warnings;
                        else LastSyncMessage = "No new entries were found to sync " + (IsManual ? " (Manual)" : "");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Hour == 10 && DateTime.Now.Minute < 10) //sent only between 10:00 and 10:10
                    ApiHelper.HandleExceptionAsync(ex, "SyncHelper.DoSync()");
                // Clearing the flag here lets the next timer tick run.
                LastSyncSuccess = false;
                LastSyncMessage = "An error occurred. " + ex.Message;
                SyncInProgress = false;
                return;
            }
        }

        /// <summary>
        /// Brackets an identifier for Access and SQL Server and doubles any closing bracket so it
        /// stays part of the name: "a]b" becomes "[a]]b]". A null name becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// The PostgreSQL form of the same rule doubles each double quote, so my"col becomes
        /// "my""col".
        /// </summary>
        private static string QuotePgName(string name)
        {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Returns null for a null source, an empty connection string or any exception, and DoSync
        /// treats that as ending the whole run; an empty list means no rows matched.
        /// </summary>
        private List<ApiHelper.SyncDataDTO> GetDataFromAccess(AccessSource source, DateTime dateTimeFrom, DateTime dateTimeTo)
        {
            if (source == null) return null;
            try
            {
                // Create connection
                using (OleDbConnection connection = new OleDbConnection())
                {
                    List<ApiHelper.SyncDataDTO> lines = new List<ApiHelper.SyncDataDTO>();
                    connection.ConnectionString = ConnectionStringHelper.AccessConnectionString(source.Is32Bit, source.MdbPath, source.MdwPath, source.Username, source.Password);
                    if (string.IsNullOrWhiteSpace(connection.ConnectionString)) return null;
                    connection.Open();
                    string TableName = source.Table;
                    // Table name placeholders take the month and year of dateTimeFrom. Longer
                    // tokens are replaced first, because replacing %M before %MM would turn %MM in
                    // March into 3M. A window that crosses a month boundary still reads only the
                    // first month's table.
                    TableName = TableName.Replace("%MM", dateTimeFrom.ToString("MM"));
                    TableName = TableName.Replace("%M", dateTimeFrom.Month.ToString());
                    TableName = TableName.Replace("%YYYY", dateTimeFrom.ToString("yyyy"));
                    TableName = TableName.Replace("%YY", dateTimeFrom.ToString("yy"));
                    // Optional time-in and time-out columns are appended in that order, so time-out
                    // is read at ordinal 3 after a time-in column and at ordinal 2 without one.
                    string query = "SELECT " + QuoteName(source.UserIdColumn) + ", " + QuoteName(source.DateTimeColumn) + " " + (!string.IsNullOrWhiteSpace(source.DateTimeColumnTimeIn) ? ", " + QuoteName(source.DateTimeColumnTimeIn) + " " : "") + (!string.IsNullOrWhiteSpace(source.DateTimeColumnTimeOut) ? ", " + QuoteName(source.DateTimeColumnTimeOut) + " " : "") +
                    "FROM " + QuoteName(TableName) + " WHERE " + QuoteName(source.DateTimeColumn) + " >= @DateFrom " +
                    "AND " + QuoteName(source.DateTimeColumn) + " < @DateTo ";
                    // OLE DB binds parameters by position, not by name, so DateFrom must be added
                    // before DateTo to match their order in the query.
                    OleDbCommand selectDataCommand = new OleDbCommand(query, connection);
                    selectDataCommand.Parameters.Clear();
                    // Both bounds are sent as invariant-culture text, so the value does not depend
                    // on the machine's date settings.
                    selectDataCommand.Parameters.AddWithValue("@DateFrom", dateTimeFrom.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    selectDataCommand.Parameters.AddWithValue("@DateTo", dateTimeTo.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    selectDataCommand.CommandText = query;
                    OleDbDataReader selectDataComReader = selectDataCommand.ExecuteReader();
                    while (selectDataComReader.Read())
                    {
                        string UserId = selectDataComReader[0].ToString();
                        string DateIn = selectDataComReader[1].ToString();
                        DateTime ConvertedDate;
                        // A row whose main date cannot be parsed with the current culture is
                        // skipped together with its time-out.
                        if (!DateTime.TryParse(DateIn, out ConvertedDate)) continue;
                        if (!string.IsNullOrWhiteSpace(source.DateTimeColumnTimeIn))
                        {
                            string TimeIn = selectDataComReader[2].ToString();
                            if (!string.IsNullOrWhiteSpace(TimeIn))
                            {
                                // Times stored like "08.30" become "08:30"; the time of day, from
                                // that text or from a date/time field, is put on the row's date.
                                TimeIn = TimeIn.Replace(".", ":");
                                // If the time-in text is not a valid time, Convert.ToDateTime
                                // throws and the whole read returns null.
                                ConvertedDate = ConvertedDate.Date + (selectDataComReader[2] is DateTime time ? time : Convert.ToDateTime(TimeIn)).TimeOfDay;
                            }
                        }

                        // The in-punch row is added before any time-out row, so one source row can
                        // yield two entries for the same user.
                        lines.Add(new ApiHelper.SyncDataDTO { userid = UserId, punchtime = ConvertedDate });
                        if (!string.IsNullOrWhiteSpace(source.DateTimeColumnTimeOut))
                        {
                            var TimeOutValue = selectDataComReader[string.IsNullOrWhiteSpace(source.DateTimeColumnTimeIn) ? 2 : 3];
                            string TimeOut = TimeOutValue.ToString();
                            if (!string.IsNullOrWhiteSpace(TimeOut))
                            {
                                TimeOut = TimeOut.Replace(".", ":");
                                // The time-out keeps the row's date, and an empty time-out value
                                // adds no second row.
                                ConvertedDate = ConvertedDate.Date + (TimeOutValue is DateTime time ? time : Convert.ToDateTime(TimeOut)).TimeOfDay;
                                lines.Add(new ApiHelper.SyncDataDTO { userid = UserId, punchtime = ConvertedDate });
                            }
                        }
                    }
                    selectDataComReader.Close();
                    connection.Close();
                    return lines;
                }
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Hour == 10 && DateTime.Now.Minute < 10) //sent only between 10:00 and 10:10
                    ApiHelper.HandleExceptionAsync(ex, "SyncHelper.GetDataFromAccess");
                return null;
            }
        }

        /// <summary>
        /// Reads only the user id and one date column; there is no time-in or time-out handling
        /// here.
        /// </summary>
        private List<ApiHelper.SyncDataDTO> GetDataFromSql(SqlSource source, DateTime dateTimeFrom, DateTime dateTimeTo)
        {
            try
            {

                using (SqlConnection connection = new SqlConnection())
                {
                    List<ApiHelper.SyncDataDTO> lines = new List<ApiHelper.SyncDataDTO>();
                    // A blank username or a blank password switches to Windows integrated
                    // authentication.
                    if (string.IsNullOrWhiteSpace(source.Username) || string.IsNullOrWhiteSpace(source.Password))
                        connection.ConnectionString = @"Data Source=" + source.Server + ";Database=" + source.Database + ";Trusted_Connection=True;";
                    else connection.ConnectionString = @"Data Source=" + source.Server + ";Database=" + source.Database + ";User Id=" + source.Username + ";Password=" + source.Password + ";";
                    connection.Open();
                    string TableName = source.Table;
                    // Uses the same placeholder substitution and ordering as the Access reader.
                    TableName = TableName.Replace("%MM", dateTimeFrom.ToString("MM"));
                    TableName = TableName.Replace("%M", dateTimeFrom.Month.ToString());
                    TableName = TableName.Replace("%YYYY", dateTimeFrom.ToString("yyyy"));
                    TableName = TableName.Replace("%YY", dateTimeFrom.ToString("yy"));
                    string query = $"SELECT {QuoteName(source.UserIdColumn)}, {QuoteName(source.DateTimeColumn)} FROM {QuoteName(TableName)} WHERE {QuoteName(source.DateTimeColumn)} >= @DateFrom AND {QuoteName(source.DateTimeColumn)} < @DateTo ";
                    SqlCommand selectDataCommand = new SqlCommand(query, connection);
                    selectDataCommand.CommandText = query;
                    selectDataCommand.Parameters.Clear();
                    selectDataCommand.Parameters.AddWithValue("@DateFrom", dateTimeFrom.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    selectDataCommand.Parameters.AddWithValue("@DateTo", dateTimeTo.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    SqlDataReader selectDataComReader = selectDataCommand.ExecuteReader();
                    while (selectDataComReader.Read())
                    {
                        string UserId = selectDataComReader[0].ToString();
                        DateTime ConvertedDate;
                        // Unlike the Access reader, a date that fails to parse is not skipped:
                        // ConvertedDate stays DateTime.MinValue and the row is still added.
                        DateTime.TryParse(selectDataComReader[1].ToString(), out ConvertedDate);
                        lines.Add(new ApiHelper.SyncDataDTO { userid = UserId, punchtime = ConvertedDate });
                    }
                    selectDataComReader.Close();
                    connection.Close();
                    return lines;
                }
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Hour == 10 && DateTime.Now.Minute < 10) //sent only between 10:00 and 10:10
                    ApiHelper.HandleExceptionAsync(ex, "SyncHelper.GetDataFromSql");
                return null;
            }
        }

        /// <summary>
        /// Always connects with a username and password; otherwise it mirrors the SQL Server
        /// reader, including returning null on failure.
        /// </summary>
        private List<ApiHelper.SyncDataDTO> GetDataFromPostgre(PostgreSource source, DateTime dateTimeFrom, DateTime dateTimeTo)
        {
            try
            {

                using (NpgsqlConnection connection = new NpgsqlConnection())
                {
                    List<ApiHelper.SyncDataDTO> lines = new List<ApiHelper.SyncDataDTO>();
                    connection.ConnectionString = @"Host=" + source.Server + ";Database=" + source.Database + ";Username=" + source.Username + ";Password=" + source.Password + ";";
                    connection.Open();
                    string TableName = source.Table;
                    TableName = TableName.Replace("%MM", dateTimeFrom.ToString("MM"));
                    TableName = TableName.Replace("%M", dateTimeFrom.Month.ToString());
                    TableName = TableName.Replace("%YYYY", dateTimeFrom.ToString("yyyy"));
                    TableName = TableName.Replace("%YY", dateTimeFrom.ToString("yy"));
                    string query = $"SELECT {QuotePgName(source.UserIdColumn)}, {QuotePgName(source.DateTimeColumn)} FROM {QuotePgName(TableName)} WHERE {QuotePgName(source.DateTimeColumn)} >= @DateFrom AND {QuotePgName(source.DateTimeColumn)} < @DateTo ";
                    NpgsqlCommand selectDataCommand = new NpgsqlCommand(query, connection);
                    selectDataCommand.CommandText = query;
                    selectDataCommand.Parameters.Clear();
                    // Sent untyped, so PostgreSQL reads the text as the column's own type: a
                    // timestamp column compares as a timestamp, a text column as text.
                    selectDataCommand.Parameters.AddWithValue("@DateFrom", NpgsqlDbType.Unknown, dateTimeFrom.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    selectDataCommand.Parameters.AddWithValue("@DateTo", NpgsqlDbType.Unknown, dateTimeTo.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    NpgsqlDataReader selectDataComReader = selectDataCommand.ExecuteReader();
                    while (selectDataComReader.Read())
                    {
                        string UserId = selectDataComReader[0].ToString();
                        DateTime ConvertedDate;
                        // As in the SQL Server reader, an unparsable date still yields a row
                        // holding DateTime.MinValue.
                        DateTime.TryParse(selectDataComReader[1].ToString(), out ConvertedDate);
                        lines.Add(new ApiHelper.SyncDataDTO { userid = UserId, punchtime = ConvertedDate });
                    }
                    selectDataComReader.Close();
                    connection.Close();
                    return lines;
                }
            }
            catch (Exception ex)
            {
                if (DateTime.Now.Hour == 10 && DateTime.Now.Minute < 10) //sent only between 10:00 and 10:10
                    ApiHelper.HandleExceptionAsync(ex, "SyncHelper.GetDataFromPostgre");
                return null;
            }
        }

        /// <summary>
        /// Stops future ticks and makes any running DoSync leave its upload loops. A manual DoSync
        /// called afterwards also uploads nothing until StartSync clears the flag.
        /// </summary>
        public void StopSync()
        {
            StopRequested = true;
            if (timer != null) timer.Dispose();
        }
    }
}
