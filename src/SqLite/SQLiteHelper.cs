/*
 * Copies a DataTable into a table of a SQLite database file in the entry assembly's folder, and
 * runs queries and views against it. ReCreateTableAndImportData builds CREATE and DROP scripts
 * from the table's name and columns, drops the old table while ignoring errors and creates the new
 * one. It then inserts every row through one parameterized INSERT inside a single transaction.
 * Each operation opens and disposes its own connection from the same connection string.
 * Identifiers are wrapped in double quotes with inner quotes doubled, and INSERT parameters are
 * named @ plus the column ordinal, a scheme that GenerateParameterizedInsertScript and ImportData
 * must keep in step.
 */
namespace VALLABEX.Framework.Data.SqLite
{
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Runtime.ExceptionServices;
    using System.Data.SQLite;
    using System.Text;

    /// <summary>
    /// the helper class for dealing with SQLite operation
    /// </summary>
    public class SQLiteHelper
    {
        /// <summary>
        /// File name only; each connection string joins it to the entry assembly's folder, and the
        /// constructor always replaces this initial value.
        /// </summary>
        private readonly string sqliteDbName = "work.db";

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sqliteDbName">the SQLite data repository name</param>
        public SQLiteHelper(string sqliteDbName)
        {
            this.sqliteDbName = sqliteDbName;
        }

        /// <summary>
        /// recreate sqlite table (if it has been created, then drop original and create a new one) and import data
        /// </summary>
        /// <param name="dataTable">the original datatable</param>
        public void ReCreateTableAndImportData(DataTable dataTable)
        {
            // Both scripts are built before anything runs, and the table must exist before
            // ImportData inserts into it under the same name.
            string script = CenerateCreateScript(dataTable);
            string dropScript = GenerateDropScript(dataTable);
            this.DropAndCreateTable(script, dropScript);
            this.ImportData(dataTable);
        }

        /// <summary>
        /// process ansi sql query and retrieve data from SQLite repository
        /// </summary>
        /// <param name="query">the ANSI SQL query script</param>
        /// <returns>the data table retrieved from SQLite data repository</returns>
        public DataTable ProcessQuery(string query)
        {
            // New=False opens the existing file, and only DropAndCreateTable switches to New=True
            // when the file is missing, so queries and views expect the database to exist already.
            using (var sqliteConnection = new SQLiteConnection("Data Source="
                + GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName
                + ";New=False;Version=3;UTF8Encoding=True;"))
            {
                sqliteConnection.Open();
                using (var sqliteCommand = sqliteConnection.CreateCommand())
                {
                    // The query text runs exactly as given, so it must be valid SQLite SQL over
                    // the tables and views created here.
                    sqliteCommand.CommandText = query;
                    using (var da = new SQLiteDataAdapter())
                    {
                        da.SelectCommand = sqliteCommand;
                        var dt = new DataTable();
                        // Fill reads all rows into the table before the connection is disposed.
                        da.Fill(dt);

                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// import data into SQLite data repository
        /// </summary>
        /// <param name="dataTable">the original datatable from .net</param>
        public void ImportData(DataTable dataTable)
        {
            // The script's @0, @1 and so on match the parameters built below, one per column in
            // ordinal order.
            string insertionScript = GenerateParameterizedInsertScript(dataTable);
            var parameters = new string[dataTable.Columns.Count];
            var dataTypes = new Hashtable();

            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                DataColumn column = dataTable.Columns[i];
                // Ordinal equals i in this loop, so parameters[i] and dataTypes[i] further down
                // both refer to column i.
                parameters[column.Ordinal] = "@" + column.Ordinal;
                // Keyed by the boxed ordinal; the later lookup with an int still finds it, because
                // Hashtable compares keys by value.
                dataTypes[column.Ordinal] = column.DataType;
            }

            using (var sqliteConnection = new SQLiteConnection("Data Source="
                + GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName
                + ";New=False;Version=3;UTF8Encoding=True;"))
            {
                sqliteConnection.Open();

                using (SQLiteTransaction mytransaction = sqliteConnection.BeginTransaction())
                {
                    try
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // Each row gets a new command with its own parameter set, and all of
                            // them run on the one transaction.
                            using (SQLiteCommand mycommand = sqliteConnection.CreateCommand())
                            {
                                for (int i = 0; i < parameters.Length; i++)
                                {
                                    SQLiteParameter para = mycommand.CreateParameter();
                                    para.ParameterName = parameters[i];

                                    var type = (Type)dataTypes[i];
                                    object value = dataRow[i];

                                    // Float, double and decimal values are sent as text with any
                                    // comma turned into a dot, so 3,5 formatted under a
                                    // comma-decimal culture goes in as 3.5. Null and DBNull pass
                                    // through unchanged.
                                    if (type.Name == "Single" || type.Name == "Double" || type.Name == "Decimal")
                                    {
                                        para.Value = value != null && value != DBNull.Value ? value.ToString().Replace(",", ".") : value;
                                    }
                                    else
                                    {
                                        // Values of other types are bound as their .NET value.
                                        para.Value = value;
                                    }

                                    mycommand.Parameters.Add(para);
                                }

                                mycommand.CommandText = insertionScript;

                                mycommand.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failing row rolls back every row of this import, and the error goes on
                        // to the caller.
                        mytransaction.Rollback();
                        throw;
                    }

                    // Reached only when every row has been inserted, so the import is all or
                    // nothing.
                    mytransaction.Commit();
                }
            }
        }

        /// <summary>
        /// drop previous created view if it exists and create a new one.
        /// </summary>
        /// <param name="query">the sqlite vie script</param>
        /// <param name="viewName">the view name</param>
        public void CreateSqliteView(string query, string viewName)
        {
            var viewBuilder = new StringBuilder();
            string quotedViewName = QuoteIdentifier(viewName);
            // query is appended verbatim as the body of the view; only the view name is quoted.
            viewBuilder.Append("CREATE VIEW ").Append(quotedViewName).Append(" AS ").Append(query);

            using (var sqliteConnection = new SQLiteConnection("Data Source="
                + GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName
                + ";New=False;Version=3;UTF8Encoding=True;"))
            {
                sqliteConnection.Open();
                using (var dropViewCommand = sqliteConnection.CreateCommand())
                {
                    // The drop fails when no such view exists yet, as on the first call, and that
                    // error is ignored.
                    dropViewCommand.CommandText = "DROP VIEW " + quotedViewName;
                    try
                    {
                        dropViewCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                        // do nothing
                    }
                }

                using (var createViewCommand = sqliteConnection.CreateCommand())
                {
                    createViewCommand.CommandText = viewBuilder.ToString();

                    try
                    {
                        createViewCommand.ExecuteNonQuery();
                    }
                    catch (Exception createError)
                    {
                        // After a failed create, the same text is retried as ALTER VIEW.
                        createViewCommand.CommandText = createViewCommand.CommandText.Replace(
                  "CREATE VIEW", "ALTER VIEW");
                        try
                        {
                            createViewCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                            // SQLite has no ALTER VIEW, so the caller gets the CREATE VIEW error.
                            ExceptionDispatchInfo.Capture(createError).Throw();
                        }
                    }
                }
            }
        }

        private static string QuoteIdentifier(string identifier)
        {
            // For example, my"view becomes "my""view", so the whole name stays a single
            // identifier.
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        private static string GetAppPathWithDirectorySeparatorChar()
        {
            // The database lives beside the entry assembly rather than in the working directory,
            // and the trailing separator lets callers append the file name directly.
            return string.Concat(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location),
                Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Gets the type of the appropriate SQLite column.
        /// </summary>
        /// <param name="columnType">Type of the column.</param>
        /// <returns></returns>
        public static string GetAppropriateSqliteColumnType(Type columnType)
        {
            // Whole-number types, bool and TimeSpan all map to INTEGER.
            if (columnType == typeof(ushort) || columnType == typeof(uint) || columnType == typeof(ulong) ||
                columnType == typeof(short) || columnType == typeof(int) || columnType == typeof(long) ||
                columnType == typeof(SByte) || columnType == typeof(byte) || columnType == typeof(bool) ||
                columnType == typeof(TimeSpan))
            {
                return "INTEGER";
            }

            // decimal is stored as REAL, so it takes on SQLite's floating-point precision.
            if (columnType == typeof(decimal) || columnType == typeof(double) || columnType == typeof(float))
            {
                return "REAL";
            }

            // DateTime and char values are stored as TEXT.
            if (columnType == typeof(DateTime) || columnType == typeof(string) || columnType == typeof(char))
            {
                return "TEXT";
            }
            else
            {
                // Any other type, such as byte[] or Guid, gets the declared type NONE, which under
                // SQLite's affinity rules gives the column NUMERIC affinity.
                return "NONE";
            }
        }

        /// <summary>
        /// Cenerates the create script.
        /// </summary>
        /// <param name="dataTable">The data table.</param>
        /// <returns></returns>
        public static string CenerateCreateScript(DataTable dataTable)
        {
            var builder = new StringBuilder();
            // For table t with columns id (int) and name (string), the result is " CREATE TABLE
            // "t" (", then a newline, then ""id" INTEGER,"name" TEXT);" and a final newline.
            builder.Append(" CREATE TABLE \"")
                .Append(dataTable.TableName.Replace("\"", "\"\""))
                .Append("\"")
                .Append(" (");
            builder.Append(Environment.NewLine);

            foreach (DataColumn col in dataTable.Columns)
            {
                builder.Append("\"")
                    .Append(col.ColumnName.Replace("\"", "\"\""))
                    .Append("\" ")
                    .Append(GetAppropriateSqliteColumnType(col.DataType))
                    .Append(",");
            }

            // Removes the comma after the last column; the method assumes at least one column,
            // because this removes whatever character was appended last.
            builder.Remove(builder.Length - 1, 1);
            builder.Append(");");
            builder.Append(Environment.NewLine);
            return builder.ToString();
        }

        /// <summary>
        /// Generates the drop script.
        /// </summary>
        /// <param name="dataTable">The data table.</param>
        /// <returns></returns>
        public static string GenerateDropScript(DataTable dataTable)
        {
            var builder = new StringBuilder();
            // There is no IF EXISTS, so a missing table makes this script fail, and
            // DropAndCreateTable ignores that error.
            builder.Append(" DROP TABLE \"")
                .Append(dataTable.TableName.Replace("\"", "\"\""))
                .Append("\"");
            return builder.ToString();
        }

        /// <summary>
        /// Generates the parameterized insert script.
        /// </summary>
        /// <param name="dataTable">The data table.</param>
        /// <returns></returns>
        public static string GenerateParameterizedInsertScript(DataTable dataTable)
        {
            var builder = new StringBuilder();
            builder.Append(" INSERT INTO \"")
                .Append(dataTable.TableName.Replace("\"", "\"\""))
                .Append("\"").Append(Environment.NewLine);

            builder.Append("(");
            foreach (DataColumn col in dataTable.Columns)
            {
                builder.Append("\"").
                    Append(col.ColumnName.Replace("\"", "\"\"")).Append("\"").Append(",");
            }

            builder.Remove(builder.Length - 1, 1);
            // For columns id and name the text so far is " INSERT INTO "t"", a newline and
            // "("id","name")", and this line adds the VALUES list that follows.
            builder.Append(") VALUES (");
            foreach (DataColumn col in dataTable.Columns)
            {
                builder.Append("@").Append(col.Ordinal).Append(" ,");
            }

            // Removes only the final comma, so the result ends "(@0 ,@1 );"; the leftover space is
            // harmless to SQLite.
            builder.Remove(builder.Length - 1, 1);
            builder.Append(");");

            return builder.ToString();
        }

        private void DropAndCreateTable(string script, string dropScript)
        {
            using (var sqliteConnection = new SQLiteConnection("Data Source=" + GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName
                + ";New=False;Version=3;UTF8Encoding=True;"))
            {
                // New=True is used only when the file is absent, so the first import creates the
                // database file and later imports open it.
                if (!File.Exists(GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName))
                {
                    sqliteConnection.ConnectionString = "Data Source=" + GetAppPathWithDirectorySeparatorChar() + this.sqliteDbName
                        + ";New=True;Version=3;UTF8Encoding=True;";
                }

                sqliteConnection.Open();
                using (SQLiteCommand dropCommand = sqliteConnection.CreateCommand())
                {
                    dropCommand.CommandText = dropScript;
                    try
                    {
                        // An error here, such as the table not existing yet, is ignored so that
                        // creation still runs.
                        dropCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }

                // The CREATE runs in its own transaction after the drop. If it throws, the
                // transaction is disposed without a commit and the error reaches the caller.
                using (SQLiteTransaction mytransaction = sqliteConnection.BeginTransaction())
                {
                    using (SQLiteCommand mycommand = sqliteConnection.CreateCommand())
                    {
                        mycommand.CommandText = script;
                        mycommand.ExecuteNonQuery();
                    }

                    mytransaction.Commit();
                }
            }
        }
    }
}
