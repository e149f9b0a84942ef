namespace VALLABEX.Framework.Data.Dbf
{
    using System.Data;
    using System.Data.Odbc;

    public class Dbf2DataTableLoader
    {
        /// <summary>
        /// Converts the specified DBF file.
        /// </summary>
        /// <param name="dbq">The DBF directory.</param>
        /// <param name="dbfFullPath">The DBF path.</param>
        /// <returns></returns>
        public DataTable Convert(string dbq, string dbfFullPath)
        {
            // The dBase ODBC driver treats the DBQ directory as the database and each .dbf file in
            // it as a table.
            string connectionString = string.Format("Driver={{Microsoft dBase Driver (*.dbf)}};DBQ={0}", dbq);
            var connection = new OdbcConnection(connectionString);
            try
            {
                connection.Open();

                OdbcCommand command = connection.CreateCommand();
                using (var commandBuilder = new OdbcCommandBuilder())
                {
                    // QuoteIdentifier wraps the path in the driver's quote characters so spaces or
                    // dots don't split the name.
                    command.CommandText = "SELECT * FROM " + commandBuilder.QuoteIdentifier(dbfFullPath, connection);
                }

                var dataTable = new DataTable();
                // Load reads every row before the finally below closes the connection, which it also
                // does when a step fails.
                dataTable.Load(command.ExecuteReader());
                return dataTable;
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
