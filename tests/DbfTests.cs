/*
 * Builds a small dBase III file byte by byte in a per-instance temp folder and loads it with
 * Dbf2DataTableLoader into typed rows. It then maps those rows onto Good objects, first by column
 * name and then by position, and checks that strings are re-encoded only when both encodings are
 * set. xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
 * deletes with its contents.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using VALLABEX.Framework.Data.Dbf;
using Xunit;

namespace VALLABEX.Framework.Data.Tests
{
    /// <summary>
    /// Dbf2DataTableLoader and Dbf2EntityLoader: a dBase III file written here is read through ODBC's
    /// "Microsoft dBase Driver (*.dbf)" (on this machine the stand-in in stubs/dbase-odbc).
    /// </summary>
    public class DbfTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so parallel instances never share a
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dbf-tests-" + Guid.NewGuid().ToString("N"));

        public DbfTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a dBase III file with a C, an N and a D field; a record starting with '*' is deleted.
        /// </summary>
        private string WriteDbf(string fileName, params string[][] records)
        {
            // The widths add to 10 + 5 + 8 = 23, so each record is 24 bytes once the leading
            // deletion flag byte is counted.
            var fields = new[] { new { Name = "NAME", Type = 'C', Length = 10 }, new { Name = "QTY", Type = 'N', Length = 5 }, new { Name = "BORN", Type = 'D', Length = 8 } };
            string path = Path.Combine(folder, fileName);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Version byte 3 comes first, then three last-update date bytes.
                writer.Write(new byte[] { 3, 124, 1, 1 });
                // BinaryWriter writes little-endian, matching dBase; the count includes deleted
                // records, so Load's file declares 4 records.
                writer.Write(records.Length);
                // Header length: 32 fixed bytes, 32 per field descriptor and the 0x0D terminator,
                // here 32 + 96 + 1 = 129.
                writer.Write((short)(32 + 32 * fields.Length + 1));
                writer.Write((short)(1 + fields.Sum(f => f.Length)));
                // These zeros finish the 32-byte header: 4 + 4 + 2 + 2 + 20.
                writer.Write(new byte[20]);
                foreach (var field in fields)
                {
                    // Each descriptor is 11 name bytes, the type, 4 reserved, length and zero
                    // decimals, then 14 reserved, totalling 32.
                    writer.Write(Encoding.ASCII.GetBytes(field.Name.PadRight(11, '\0')));
                    writer.Write((byte)field.Type);
                    writer.Write(new byte[4]);
                    writer.Write(new byte[] { (byte)field.Length, 0 });
                    writer.Write(new byte[14]);
                }

                writer.Write((byte)0x0D);
                foreach (var record in records)
                {
                    // record[0] is the flag (' ' live, '*' deleted); text is left-aligned, numbers
                    // right-aligned and dates written as yyyyMMdd. Padding never truncates, so
                    // values must fit their widths. ISO-8859-1 keeps "é" at one byte, so the
                    // record stays 24 bytes.
                    writer.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(record[0].PadRight(1) + record[1].PadRight(10) + record[2].PadLeft(5) + record[3].PadRight(8)));
                }

                // 0x1A marks end of file after the last record.
                writer.Write((byte)0x1A);
            }

            return path;
        }

        private DataTable Load()
        {
            // The file name contains a space. The second record is flagged deleted, and the third
            // has blank number and date fields.
            string path = WriteDbf("goods file.dbf", new[] { " ", "pen", "3", "20240131" }, new[] { "*", "gone", "1", "20200101" }, new[] { " ", "caf\u00e9", "", "" }, new[] { " ", "ink", "12", "19991231" });
            return new Dbf2DataTableLoader().Convert(folder, path);
        }

        [Fact]
        public void DbfRowsComeBackWithoutTheDeletedOne()
        {
            DataTable table = Load();

            Assert.Equal(new[] { "NAME", "QTY", "BORN" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(new object[] { "pen", 3, new DateTime(2024, 1, 31) }, table.Rows[0].ItemArray);
            // Blank N and D fields come back as DBNull, not as zero or a default date.
            Assert.Equal(new object[] { "caf\u00e9", DBNull.Value, DBNull.Value }, table.Rows[1].ItemArray);
            Assert.Equal(new object[] { "ink", 12, new DateTime(1999, 12, 31) }, table.Rows[2].ItemArray);
        }

        public class Good
        {
            public string Name { get; set; }

            public int Qty { get; set; }

            public DateTime Born { get; set; }
        }

        [Fact]
        public void DbfRowsBecomeEntitiesByNameAndByPosition()
        {
            DataTable table = Load();
            var byName = new Dbf2EntityLoader<Good>();
            byName.AddBinding("BORN", "Born");
            byName.AddBinding("QTY", "Qty");
            byName.AddBinding("NAME", "Name");
            // By-name binding ignores the order bindings were added in. DBNull leaves property
            // defaults: Qty 0 and Born as DateTime.MinValue.
            var goods = byName.CreateEntityList(table);

            Assert.Equal(new[] { "pen 3 2024-01-31", "caf\u00e9 0 0001-01-01", "ink 12 1999-12-31" }, goods.Select(g => g.Name + " " + g.Qty + " " + g.Born.ToString("yyyy-MM-dd")));

            // With MapEntityColumnsByIndex, a binding's position picks the column and its name is
            // ignored: the first binding takes NAME and the third takes BORN. The second targets
            // no property, so QTY is skipped without error and Qty stays 0.
            var byPosition = new Dbf2EntityLoader<Good> { MapEntityColumnsByIndex = true };
            byPosition.AddBinding("first", "Name");
            byPosition.AddBinding("second", "NoSuchProperty");
            byPosition.AddBinding("third", "Born");
            Good pen = byPosition.CreateEntity(table.Rows[0]);

            Assert.Equal("pen", pen.Name);
            Assert.Equal(0, pen.Qty);
            Assert.Equal(new DateTime(2024, 1, 31), pen.Born);
        }

        [Fact]
        public void StringsAreReEncodedOnlyWhenBothEncodingsAreSet()
        {
            var table = new DataTable();
            table.Columns.Add("NAME", typeof(string));
            // Reading "café"'s UTF-8 bytes as ISO-8859-1 gives "cafÃ©". With only EncodingFrom set
            // the value passes through unchanged; once EncodingTo is UTF-8, it is turned back into
            // "café".
            table.Rows.Add(Encoding.GetEncoding("ISO-8859-1").GetString(Encoding.UTF8.GetBytes("caf\u00e9")));
            var loader = new Dbf2EntityLoader<Good> { EncodingFrom = Encoding.GetEncoding("ISO-8859-1") };
            loader.AddBinding("NAME", "Name");

            Assert.Equal("caf\u00c3\u00a9", loader.CreateEntity(table.Rows[0]).Name);
            loader.EncodingTo = Encoding.UTF8;
            Assert.Equal("caf\u00e9", loader.CreateEntity(table.Rows[0]).Name);
        }
    }
}
