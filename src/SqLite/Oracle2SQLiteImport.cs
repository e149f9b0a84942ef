#region using

using System.Data;

#endregion

namespace VALLABEX.Framework.Data.SqLite
{
    /// <summary>
    /// Copies the result of a query on the main database into a table of the local SQLite database
    /// named at construction.
    /// </summary>
    public class Oracle2SQLiteImport
    {
        private readonly string sqliteDbName;

        public Oracle2SQLiteImport(string sqliteDbName)
        {
            this.sqliteDbName = sqliteDbName;
        }

        public void CreateTableAndImportData(string selectClause, string tableName)
        {
            try
            {
                IDbCommand selectCommand = NHibernateTemplate.CurrentSession.Connection.CreateCommand();
                selectCommand.CommandText = selectClause;
                var table = new DataTable {TableName = tableName};
                table.Load(selectCommand.ExecuteReader());

                // The loaded table keeps the name given by the caller, so that name becomes the SQLite
                // table name.
                var helper = new SQLiteHelper(sqliteDbName);
                helper.ReCreateTableAndImportData(table);
            }
            finally
            {
                // Closes the thread's session once the copy is done or has failed, so a caller's
                // open session, and any transaction on it, does not outlive this call.
                NHibernateTemplate.CloseSession();
            }
        }
    }
}
