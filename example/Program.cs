/*
 * Writes three customers through the generic service manager and prints what reads return: every
 * row, the Oslo matches and the total count. It then copies a query on the main database into a
 * table in a local SQLite file and prints that copy. The writes run first because both the reads
 * and the copy read back what was saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALLABEX.Framework.Data.SqLite;

namespace VALLABEX.Framework.Data.Example
{
    public class Customer
    {
        /// <summary>
        /// Members are virtual so NHibernate can build proxy subclasses of the entity; Id is left
        /// unset here and is filled in by saving.
        /// </summary>
        public virtual int Id { get; set; }

        public virtual string Name { get; set; }

        public virtual string City { get; set; }
    }

    /// <summary>
    /// Saves a few customers through NHibernate, reads them back, and copies them into a local
    /// SQLite file beside the program.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var customers = new AbstractNHibernateServiceManager<Customer>();
            customers.SaveOrUpdate(new List<Customer>
            {
                new Customer { Name = "Ann", City = "Oslo" },
                new Customer { Name = "Bo", City = "Lima" },
                new Customer { Name = "Cy", City = "Oslo" },
            });

            foreach (Customer customer in customers.FindAll())
            {
                Console.WriteLine("saved: {0} {1} {2}", customer.Id, customer.Name, customer.City);
            }

            // Matches the City property exactly; on an empty table with just these three rows this
            // prints 2.
            Console.WriteLine("in Oslo: {0}", customers.FindAllByPropertyValue("City", "Oslo").Count);
            Console.WriteLine("count: {0}", customers.Count());

            // The SELECT runs against the NHibernate database, and its rows go into a new
            // LocalCustomer table in the named SQLite file, which sits beside the entry assembly.
            new Oracle2SQLiteImport("example-local.db").CreateTableAndImportData("SELECT Id, Name, City FROM Customer", "LocalCustomer");
            // A second helper on the same file name reads the copy back.
            DataTable copied = new SQLiteHelper("example-local.db").ProcessQuery("SELECT Id, Name, City FROM LocalCustomer ORDER BY Id");
            foreach (DataRow row in copied.Rows)
            {
                Console.WriteLine("copied: {0} {1} {2}", row["Id"], row["Name"], row["City"]);
            }
        }
    }
}
