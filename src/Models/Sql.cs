/*
 * Builds connections from the FoologConnectionString entry, through the provider factory that its
 * provider name selects, and runs a query text into a DataTable. Both static fields load once,
 * when the class is first used; if the entry is missing, that first use throws.
 */
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Foolog.Models
{
    public static class Sql
    {
        private static ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["FoologConnectionString"];
        private static DbProviderFactory factory = DbProviderFactories.GetFactory(settings.ProviderName);

        public static DbConnection Connection()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            return connection;
        }

        public static DataTable Execute(string query)
        {
            using (DbConnection connection = Connection())
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = query;
                DataTable table = new DataTable();
                // Fill opens the still-closed connection itself and closes it again after reading.
                adapter.Fill(table);
                return table;
            }
        }
    }
}
