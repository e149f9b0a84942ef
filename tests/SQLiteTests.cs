/*
 * Runs SQLiteHelper against a file removed before and after each test. The tests cover importing a
 * DataTable into a recreated table, identifiers containing quotes, all-or-nothing ImportData, how
 * .NET types map to SQLite column types, and view replacement. They also check that
 * Oracle2SQLiteImport copies a query from the NHibernate database and closes its session.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using VALLABEX.Framework.Data.SqLite;
using Xunit;

namespace VALLABEX.Framework.Data.Tests
{
    /// <summary>
    /// SQLiteHelper and Oracle2SQLiteImport. The SQLite file sits beside the entry assembly (the test host here), so it
    /// gets a name of the tests' own and is deleted after each test.
    /// </summary>
    public class SQLiteTests : IDisposable
    {
        private const string DbName = "sqlite-helper-tests.db";

        private readonly SQLiteHelper helper = new SQLiteHelper(DbName);

        private static string DbPath
        {
            // Under a test runner the entry assembly is the test host, so the file lands in its
            // directory; the first import creates it there.
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), DbName); }
        }

        public SQLiteTests()
        {
            // File.Delete does nothing when the file is missing, so a clean first run works.
            File.Delete(DbPath);
        }

        public void Dispose()
        {
            File.Delete(DbPath);
            // Closes the session opened by the Item test below, which reads CurrentSession.
            NHibernateTemplate.CloseSession();
        }

        /// <summary>
        /// Rows are object arrays in column order, and the DataTable name becomes the SQLite table
        /// name.
        /// </summary>
        private static DataTable Table(string name, params object[][] rows)
        {
            var table = new DataTable(name);
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Price", typeof(double));
            table.Columns.Add("Name", typeof(string));
            foreach (var row in rows)
            {
                table.Rows.Add(row);
            }

            return table;
        }

        [Fact]
        public void ImportedRowsComeBackAndAReRunReplacesThem()
        {
            // The second row's null Name is stored as NULL and read back as DBNull.
            helper.ReCreateTableAndImportData(Table("Goods", new object[] { 1, 2.5, "pen" }, new object[] { 2, 0.25, null }, new object[] { 3, 10.0, "ink" }));
            DataTable result = helper.ProcessQuery("SELECT Id, Price, Name FROM Goods ORDER BY Id");
            Assert.True(File.Exists(DbPath));

            Assert.Equal(3, result.Rows.Count);
            // INTEGER columns come back as long, so 1 reads as 1L, and REAL columns as double.
            Assert.Equal(new object[] { 1L, 2.5, "pen" }, result.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2L, 0.25, DBNull.Value }, result.Rows[1].ItemArray);
            Assert.Equal(new object[] { 3L, 10.0, "ink" }, result.Rows[2].ItemArray);

            // Re-running with the same table name drops and recreates it, so only the new row
            // remains.
            helper.ReCreateTableAndImportData(Table("Goods", new object[] { 7, 1.5, "cup" }));
            Assert.Equal(new object[] { 7L, 1.5, "cup" }, helper.ProcessQuery("SELECT * FROM Goods").Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void QuotedTableAndColumnNamesWork()
        {
            var table = new DataTable("my \"goods\"");
            table.Columns.Add("the \"name\"", typeof(string));
            table.Rows.Add("a");
            // Importing twice shows that the drop also quotes these names, with embedded quotes
            // doubled as in the query below; one row remains.
            helper.ReCreateTableAndImportData(table);
            helper.ReCreateTableAndImportData(table);

            Assert.Equal("a", helper.ProcessQuery("SELECT \"the \"\"name\"\"\" FROM \"my \"\"goods\"\"\"").Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void AFailingRowRollsBackTheWholeImportAndThrows()
        {
            helper.ReCreateTableAndImportData(Table("Goods"));
            // ProcessQuery also runs statements that return no rows.
            helper.ProcessQuery("CREATE UNIQUE INDEX GoodsId ON Goods (Id)");
            // ImportData appends to the existing table. The third row repeats Id 1, and the whole
            // batch is rolled back, so rows 1 and 2 do not stay and a later import of Id 1
            // succeeds.
            Assert.Throws<SQLiteException>(() => helper.ImportData(Table("Goods", new object[] { 1, 1.0, "a" }, new object[] { 2, 2.0, "b" }, new object[] { 1, 3.0, "c" })));

            Assert.Empty(helper.ProcessQuery("SELECT * FROM Goods").Rows);
            helper.ImportData(Table("Goods", new object[] { 1, 1.0, "a" }));
            Assert.Single(helper.ProcessQuery("SELECT * FROM Goods").Rows);
        }

        [Fact]
        public void ColumnTypesFallIntoTheirGroups()
        {
            // Whole-number types, including bool and TimeSpan, map to INTEGER; float, double and
            // decimal map to REAL; string, char and DateTime map to TEXT; byte arrays and Guid
            // fall to NONE.
            Assert.All(new[] { typeof(int), typeof(long), typeof(byte), typeof(bool), typeof(TimeSpan) }, t => Assert.Equal("INTEGER", SQLiteHelper.GetAppropriateSqliteColumnType(t)));
            Assert.All(new[] { typeof(double), typeof(float), typeof(decimal) }, t => Assert.Equal("REAL", SQLiteHelper.GetAppropriateSqliteColumnType(t)));
            Assert.All(new[] { typeof(string), typeof(char), typeof(DateTime) }, t => Assert.Equal("TEXT", SQLiteHelper.GetAppropriateSqliteColumnType(t)));
            Assert.All(new[] { typeof(byte[]), typeof(Guid) }, t => Assert.Equal("NONE", SQLiteHelper.GetAppropriateSqliteColumnType(t)));
        }

        [Fact]
        public void ViewIsCreatedAndReplaced()
        {
            helper.ReCreateTableAndImportData(Table("Goods", new object[] { 1, 1.0, "a" }, new object[] { 2, 5.0, "b" }));
            helper.CreateSqliteView("SELECT Name FROM Goods WHERE Price > 2", "Dear");
            Assert.Equal("b", helper.ProcessQuery("SELECT Name FROM Dear").Rows.Cast<DataRow>().Single()[0]);

            // Creating a view under an existing name replaces the old view.
            helper.CreateSqliteView("SELECT Name FROM Goods WHERE Price < 2", "Dear");
            Assert.Equal("a", helper.ProcessQuery("SELECT Name FROM Dear").Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void MainDatabaseQueryIsCopiedAndTheSessionClosed()
        {
            // This class has no such constructor step, so it empties Item through the NHibernate
            // tests' helper.
            NHibernateTests.DeleteAllItems();
            new AbstractNHibernateServiceManager<Item>().SaveOrUpdate(new[] { new Item { Name = "pen", Amount = 2 }, new Item { Name = "ink", Amount = 5 } });
            // Reading CurrentSession opens a fresh session, and the import is expected to close
            // it.
            var session = NHibernateTemplate.CurrentSession;

            // The SELECT runs on the NHibernate database; its rows and column names go into a new
            // Copied table in the SQLite file.
            new Oracle2SQLiteImport(DbName).CreateTableAndImportData("SELECT Name, Amount FROM Item ORDER BY Amount", "Copied");

            Assert.False(session.IsOpen);
            var rows = helper.ProcessQuery("SELECT Name, Amount FROM Copied").Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]);
            // The copy keeps the query's ORDER BY Amount, so pen comes before ink.
            Assert.Equal(new[] { "pen=2", "ink=5" }, rows);
        }
    }
}
