/*
 * Runs SQL against a SQLite database through one command object that every method reuses. Each
 * call goes through Prepare, which replaces the command text and parameters, so a call's text and
 * values last only until the next call. Select fills a DataTable through an adapter; Execute,
 * ExecuteScalar and Insert run directly on the command. CreateTable builds its statement from the
 * table's column list, and the transaction methods are plain SQL statements on the same command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace MelreTec.Repositories
{
    /// <summary>
    /// Runs SQL through one SQLiteCommand whose connection the caller owns. Values always travel
    /// as parameters.
    /// </summary>
    public class SQLiteHelper
    {
        /// <summary>
        /// Shared by every method, so calls on one helper must run one after another.
        /// </summary>
        private readonly SQLiteCommand _command;

        public SQLiteHelper(SQLiteCommand command)
        {
            _command = command;
        }

        public DataTable Select(string sql)
        {
            return Select(sql, new Dictionary<string, object>());
        }

        /// <summary>
        /// The adapter opens a closed connection for the query and closes it again.
        /// </summary>
        public DataTable Select(string sql, Dictionary<string, object> parameters)
        {
            Prepare(sql, parameters);
            var table = new DataTable();
            using (var adapter = new SQLiteDataAdapter(_command))
            {
                adapter.Fill(table);
            }
            return table;
        }

        public void Execute(string sql)
        {
            // ExecuteNonQuery runs on the connection as it is, so it must already be open, unlike
            // in Select.
            Prepare(sql, new Dictionary<string, object>());
            _command.ExecuteNonQuery();
        }

        public object ExecuteScalar(string sql, Dictionary<string, object> parameters)
        {
            Prepare(sql, parameters);
            return _command.ExecuteScalar();
        }

        /// <summary>
        /// Inserts one row; each key is a column name and its value goes in as a parameter.
        /// </summary>
        public void Insert(string tableName, Dictionary<string, object> fields)
        {
            var columns = fields.Keys.ToList();
            var parameters = new Dictionary<string, object>();
            for (int i = 0; i < columns.Count; i++)
            {
                // Names follow the column order: @v0 for the first key, @v1 for the next.
                parameters.Add("@v" + i, fields[columns[i]]);
            }
            // For fields {Name, Age} this gives INSERT INTO [T] ([Name], [Age]) VALUES (@v0, @v1).
            // Table and column names can't be parameters, so they are bracket-quoted into the
            // text.
            string sql = "INSERT INTO [" + tableName + "] (" + string.Join(", ", columns.Select(c => "[" + c + "]"))
                + ") VALUES (" + string.Join(", ", parameters.Keys) + ")";
            Prepare(sql, parameters);
            _command.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates the table unless it already exists, so opening an existing database keeps its
        /// rows.
        /// </summary>
        public void CreateTable(SQLiteTable table)
        {
            // For an Id column of type Integer that is a primary key and auto-increments: CREATE
            // TABLE IF NOT EXISTS [Runs] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT).
            var sql = new StringBuilder("CREATE TABLE IF NOT EXISTS [" + table.TableName + "] (");
            sql.Append(string.Join(", ", table.Columns.Select(ColumnDefinition)));
            sql.Append(")");
            Execute(sql.ToString());
        }

        public void BeginTransaction()
        {
            // The transaction lives on the command's connection, so that connection must stay open
            // until COMMIT or ROLLBACK.
            Execute("BEGIN TRANSACTION");
        }

        public void Commit()
        {
            Execute("COMMIT");
        }

        public void Rollback()
        {
            Execute("ROLLBACK");
        }

        private static string ColumnDefinition(SQLiteColumn column)
        {
            string type;
            // Every ColType other than Integer and DateTime is stored as TEXT.
            switch (column.ColDataType)
            {
                case ColType.Integer: type = "INTEGER"; break;
                case ColType.DateTime: type = "DATETIME"; break;
                default: type = "TEXT"; break;
            }
            var definition = new StringBuilder("[" + column.ColumnName + "] " + type);
            if (column.PrimaryKey)
            {
                definition.Append(" PRIMARY KEY");
                // SQLite allows AUTOINCREMENT only on an INTEGER PRIMARY KEY.
                if (column.AutoIncrement)
                {
                    definition.Append(" AUTOINCREMENT");
                }
            }
            if (column.NotNull)
            {
                definition.Append(" NOT NULL");
            }
            if (!string.IsNullOrEmpty(column.DefaultValue))
            {
                // The default is always a quoted text literal; quotes are doubled, so O'Brien
                // becomes 'O''Brien'.
                definition.Append(" DEFAULT '" + column.DefaultValue.Replace("'", "''") + "'");
            }
            return definition.ToString();
        }

        private void Prepare(string sql, Dictionary<string, object> parameters)
        {
            _command.CommandText = sql;
            // Clears the previous call's values so none of them reach this statement.
            _command.Parameters.Clear();
            foreach (var parameter in parameters)
            {
                // A null value is bound as DBNull, which SQLite stores as NULL.
                _command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
        }
    }
}
