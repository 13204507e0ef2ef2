/*
 * Keeps an audit trail in a SQLite database stored in a fixed subfolder of the machine-wide
 * application data folder. Every method reaches the database through a single shared connection,
 * command and helper, always under the _sync lock. The constructor opens the connection and
 * creates the AuditEvents table and its index. CloseConnection sets the helper to null, and from
 * then on inserts are skipped with a trace message, reads return an empty table or zero, and
 * nothing throws. For stable paging, a caller can pass the value from GetLatestAuditEventId as
 * maxId to the select and count methods so that rows inserted later are left out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;

namespace MelreTec.Repositories
{
    public class AuditRepository : IAuditRepository
    {
        private static readonly string AUDIT_DB_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelreTec Clariti", "audit");
        /// <summary>
        /// This line can use AUDIT_DB_FILENAME, which is declared below it, only because that field
        /// is a const and has no runtime initialization order; if it became static readonly, it
        /// would still be null when this line runs.
        /// </summary>
        private static readonly string AUDIT_DB_PATH = Path.Combine(AUDIT_DB_DIRECTORY, AUDIT_DB_FILENAME);
        private const string AUDIT_DB_FILENAME = "audit.db";

        /// <summary>
        /// The connection, command and helper are created and dropped together, and all three are
        /// only touched under _sync; a null _helper is the marker for a closed database.
        /// </summary>
        private SQLiteConnection _connection = null;
        private SQLiteCommand _command = null;
        private SQLiteHelper _helper = null;
        private readonly object _sync = new object();

        public AuditRepository()
        {
            EnsureDatabaseExists();
        }

        /// <summary>
        /// Ensures the audit database exists and the connection is open. Called by the
        /// constructor; also safe to call again after CloseConnection() to reopen the
        /// database.
        /// </summary>
        public void EnsureDatabaseExists()
        {
            lock (_sync)
            {
                // An open connection is reused as it is, so repeated calls only open the database
                // once.
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    return;
                }

                // This disposes a connection that exists but is not open before a new one replaces
                // it; lock is reentrant, so calling CloseConnection while holding _sync does not
                // deadlock.
                CloseConnection();

                if (!Directory.Exists(AUDIT_DB_DIRECTORY))
                {
                    Directory.CreateDirectory(AUDIT_DB_DIRECTORY);
                }

                _connection = new SQLiteConnection("Data Source=" + AUDIT_DB_PATH + ";Version=3;Journal Mode=WAL;Synchronous=Normal;Pooling=True");
                _connection.Open();

                _command = new SQLiteCommand(_connection);
                _helper = new SQLiteHelper(_command);

                InitializeDatabase();
                // The index matches the ORDER BY in GetAuditEvents, so sorted and paged reads can
                // walk the index instead of sorting the table.
                _helper.Execute("CREATE INDEX IF NOT EXISTS IX_AuditEvents_Timestamp_Id ON AuditEvents(Timestamp DESC, Id DESC)");
            }
        }

        /// <summary>
        /// Runs on every open, not only when the file is first created.
        /// </summary>
        private void InitializeDatabase()
        {
            var table = new SQLiteTable("AuditEvents");
            table.Columns.Add(new SQLiteColumn("Id", ColType.Integer) { PrimaryKey = true, AutoIncrement = true });
            table.Columns.Add(new SQLiteColumn("Timestamp", ColType.DateTime) { NotNull = true });
            table.Columns.Add(new SQLiteColumn("EventType", ColType.Text) { NotNull = true });
            table.Columns.Add(new SQLiteColumn("UserName", ColType.Text) { NotNull = false });
            table.Columns.Add(new SQLiteColumn("Description", ColType.Text) { NotNull = false });
            table.Columns.Add(new SQLiteColumn("AdditionalInfo", ColType.Text) { NotNull = false });
            _helper.CreateTable(table);
        }

        public void CloseConnection()
        {
            lock (_sync)
            {
                if (_connection == null)
                {
                    return;
                }

                // The command is disposed before its connection, and all three fields are then set
                // to null so that other methods see the database as closed.
                _command?.Dispose();
                // Ensure the connection is fully released from the pool before returning.
                SQLiteConnection.ClearPool(_connection);
                _connection.Dispose();

                _command = null;
                _helper = null;
                _connection = null;
            }
        }

        public void AddAuditEvent(string eventType, string userName, string description, string additionalInfo = null)
        {
            // An empty or null user name or extra-info string is stored as SQL NULL, but
            // Description is passed through as given; the timestamp is local time.
            var fields = new Dictionary<string, object>
            {
                { "Timestamp", DateTime.Now },
                { "EventType", eventType },
                { "UserName", !string.IsNullOrEmpty(userName) ? (object)userName : DBNull.Value },
                { "Description", description },
                { "AdditionalInfo", !string.IsNullOrEmpty(additionalInfo) ? (object)additionalInfo : DBNull.Value }
            };

            // Audit log must never crash the application — if the database is closed
            // or any SQLite error occurs, log the failure to the trace listener and continue.
            try
            {
                lock (_sync)
                {
                    // A null helper means CloseConnection has already run, so the event is dropped
                    // with a warning rather than reopening the database.
                    if (_helper == null)
                    {
                        Trace.TraceWarning("Audit insert skipped ({0}): database already closed", eventType);
                        return;
                    }
                    _helper.Insert("AuditEvents", fields);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Audit insert failed ({0}): {1}", eventType, ex);
            }
        }

        /// <summary>
        /// Inserts multiple audit events inside a single SQLite transaction.
        /// </summary>
        public void AddAuditEvents(IEnumerable<(string EventType, string Description)> events, string userName)
        {
            if (events == null) return;
            IList<(string EventType, string Description)> eventList =
                events as IList<(string EventType, string Description)> ?? events.ToList();
            if (eventList.Count == 0) return;

            // A single event goes through AddAuditEvent, which gives the same row, because
            // AdditionalInfo is NULL in both paths.
            if (eventList.Count == 1)
            {
                AddAuditEvent(eventList[0].EventType, userName, eventList[0].Description);
                return;
            }

            object userValue = !string.IsNullOrEmpty(userName) ? (object)userName : DBNull.Value;
            try
            {
                lock (_sync)
                {
                    if (_helper == null)
                    {
                        Trace.TraceWarning("Audit batch insert skipped ({0} rows): database already closed", eventList.Count);
                        return;
                    }
                    // Either all rows in the batch are stored or none are; if any insert fails,
                    // the transaction is rolled back and the exception is rethrown to the outer
                    // catch, which only traces it.
                    _helper.BeginTransaction();
                    try
                    {
                        foreach (var e in eventList)
                        {
                            var fields = new Dictionary<string, object>
                            {
                                { "Timestamp", DateTime.Now },
                                { "EventType", e.EventType },
                                { "UserName", userValue },
                                { "Description", e.Description },
                                { "AdditionalInfo", DBNull.Value }
                            };
                            _helper.Insert("AuditEvents", fields);
                        }
                        _helper.Commit();
                    }
                    catch
                    {
                        _helper.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Audit batch insert failed ({0} events): {1}", eventList.Count, ex);
            }
        }

        public DataTable GetAuditEvents(DateTime startDate, DateTime endDate, string eventType = null, int limit = 0, int offset = 0, int maxId = 0)
        {
            var selectSql = new StringBuilder("SELECT Id, Timestamp, EventType, UserName, Description, AdditionalInfo FROM AuditEvents");
            Dictionary<string, object> parameters = AppendFilter(selectSql, startDate, endDate, eventType, maxId);
            selectSql.Append(" ORDER BY Timestamp DESC, Id DESC");
            // In SQLite, LIMIT -1 means no limit. For example, limit 0 and offset 20 become LIMIT
            // -1 OFFSET 20, which returns every row after the first 20. A negative offset is
            // clamped to 0.
            if (limit > 0 || offset > 0)
            {
                selectSql.Append(" LIMIT @Limit OFFSET @Offset");
                parameters.Add("@Limit", limit > 0 ? limit : -1);
                parameters.Add("@Offset", Math.Max(0, offset));
            }

            lock (_sync)
            {
                if (_helper == null)
                {
                    // A closed database gives an empty table with no columns, not an exception.
                    return new DataTable();
                }
                return _helper.Select(selectSql.ToString(), parameters);
            }
        }

        public int GetAuditEventCount(DateTime startDate, DateTime endDate, string eventType = null, int maxId = 0)
        {
            var countSql = new StringBuilder("SELECT COUNT(*) FROM AuditEvents");
            Dictionary<string, object> parameters = AppendFilter(countSql, startDate, endDate, eventType, maxId);

            lock (_sync)
            {
                if (_helper == null)
                {
                    return 0;
                }
                // COUNT(*) comes back as a 64-bit integer and is narrowed to int here.
                return Convert.ToInt32(_helper.ExecuteScalar(countSql.ToString(), parameters));
            }
        }

        public int GetLatestAuditEventId()
        {
            lock (_sync)
            {
                if (_helper == null)
                {
                    return 0;
                }

                object result = _helper.ExecuteScalar("SELECT MAX(Id) FROM AuditEvents", new Dictionary<string, object>());
                // MAX on an empty table yields NULL, which arrives as DBNull and is reported as 0;
                // that same 0 passed as maxId turns the Id filter off.
                return (result == null || result == DBNull.Value) ? 0 : Convert.ToInt32(result);
            }
        }

        // Shared WHERE-clause builder for SELECT and COUNT. EndDate is treated as
        // inclusive by converting it to a half-open [StartDate, EndDate + 1 day)
        // Timestamp range.
        private static Dictionary<string, object> AppendFilter(StringBuilder sql, DateTime startDate, DateTime endDate, string eventType, int maxId)
        {
            // Time-of-day parts are dropped from both dates. For example, a start at 10:45 on some
            // day becomes midnight of that day, and an end at 15:30 on a later day becomes
            // midnight of the following day, so every event on the end day is included.
            DateTime rangeStart = startDate.Date;
            DateTime rangeEndExclusive = endDate.Date.AddDays(1);

            sql.Append(" WHERE Timestamp >= @StartDate AND Timestamp < @EndDate");
            var parameters = new Dictionary<string, object>
            {
                { "@StartDate", rangeStart },
                { "@EndDate", rangeEndExclusive }
            };

            // Zero or a negative value means no Id ceiling.
            if (maxId > 0)
            {
                sql.Append(" AND Id <= @MaxId");
                parameters.Add("@MaxId", maxId);
            }

            if (!string.IsNullOrEmpty(eventType))
            {
                // The event type is matched as a substring, so a % or _ inside it also acts as a
                // LIKE wildcard.
                sql.Append(" AND EventType LIKE @EventType");
                parameters.Add("@EventType", "%" + eventType + "%");
            }

            return parameters;
        }
    }
}
