namespace MelreTec.Repositories
{
    /// <summary>
    /// Simple, class used to define a SQLite Table
    /// </summary>
    public class SQLiteTable
    {
        public string TableName = "";
        /// <summary>
        /// Starts empty, so a table built from its name alone has no columns.
        /// </summary>
        public SQLiteColumnList Columns = new SQLiteColumnList();

        public SQLiteTable(string name)
        {
            TableName = name;
        }
    }
}
