/*
 * Holds one SQLite column's definition: its name, one of three value types, and its key,
 * auto-increment, not-null and default settings.
 */
using System;

namespace MelreTec.Repositories
{
    public enum ColType
    {
        Text,
        DateTime,
        Integer
    }

    public class SQLiteColumn
    {
        public string ColumnName = "";
        public bool PrimaryKey = false;
        public ColType ColDataType;
        public bool AutoIncrement = false;
        public bool NotNull = false;
        public string DefaultValue = "";

        /// <summary>
        /// Only the name and type are set here; the other settings keep their field defaults.
        /// </summary>
        public SQLiteColumn(string colName, ColType colDataType)
        {
            ColumnName = colName;
            PrimaryKey = false;
            ColDataType = colDataType;
            AutoIncrement = false;
        }
    }
}
