/*
 * Maps the contact table for LINQ to SQL; each context opens through Sql.Connection with the
 * configured connection string.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Foolog.Models
{
    public class DataClasses1DataContext : DataContext
    {
        public Table<contact> contacts;

        public DataClasses1DataContext() : base(Sql.Connection())
        {
        }
    }

    [Table(Name = "contact")]
    public class contact
    {
        /// <summary>
        /// The database generates id on insert, and LINQ to SQL reads it back.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int id { get; set; }
        [Column]
        public string name { get; set; }
        [Column]
        public string email { get; set; }
        [Column]
        public string message { get; set; }
    }
}
