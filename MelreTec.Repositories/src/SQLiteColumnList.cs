using System.Collections.Generic;

namespace MelreTec.Repositories
{
    /// <summary>
    /// The columns of a SQLiteTable, in the order they are created.
    /// </summary>
    public class SQLiteColumnList : List<SQLiteColumn>
    {
    }
}
