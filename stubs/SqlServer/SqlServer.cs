// Stand-in for SQL Server: an ADO.NET provider that runs the T-SQL Foolog sends on a SQLite file,
// wrapping Mono.Data.Sqlite. It translates only what Foolog sends, and creates the tables from
// Foolog.sql, beside the database file, when the file is new.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() { return new SqlServerConnection(); }
        public override DbDataAdapter CreateDataAdapter() { return new SqlServerDataAdapter(); }
    }

    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }

    public sealed class SqlServerConnection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        static SqlServerConnection()
        {
            SqliteFunction.RegisterFunction(typeof(HashBytes));
            SqliteFunction.RegisterFunction(typeof(Convert));
            SqliteFunction.RegisterFunction(typeof(Concat));
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Close() { Inner.Close(); }

        /// <summary>
        /// Opens the SQLite file named by Data Source, with |DataDirectory| replaced, and runs
        /// Foolog.sql from the same folder when the file is new; SQL Server instead connects to a
        /// server and creates no tables.
        /// </summary>
        public override void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string file = builder["Data Source"].ToString().Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory") + "/");
            bool created = !File.Exists(file);
            Inner.ConnectionString = "Data Source=" + file;
            Inner.Open();
            if (created)
            {
                using (DbCommand command = CreateCommand())
                {
                    command.CommandText = File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), "Foolog.sql"));
                    command.ExecuteNonQuery();
                }
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlServerTransaction(this, Inner.BeginTransaction());
        }

        protected override DbCommand CreateDbCommand() { return new SqlServerCommand { Connection = this }; }
    }

    public sealed class SqlServerTransaction : DbTransaction
    {
        internal readonly SqliteTransaction Inner;
        private readonly SqlServerConnection connection;

        public SqlServerTransaction(SqlServerConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlServerConnection connection;
        private SqlServerTransaction transaction;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlServerConnection)value; inner.Connection = connection == null ? null : connection.Inner; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (SqlServerTransaction)value; inner.Transaction = transaction == null ? null : transaction.Inner; }
        }

        public override void Cancel() { inner.Cancel(); }
        /// <summary>
        /// Does nothing in this stub, whereas SqlCommand.Prepare prepares the command on the
        /// server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Translated().ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return Translated().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Translated().ExecuteScalar(); }

        /// <summary>
        /// Each execution rewrites CommandText for SQLite before running it; SQL Server runs the
        /// text as given.
        /// </summary>
        private SqliteCommand Translated()
        {
            inner.CommandText = Translate(CommandText);
            return inner;
        }

        // Rewrites, outside string literals, the T-SQL that SQLite does not take.
        private static string Translate(string sql)
        {
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                string part = Regex.Replace(parts[i], @"\bN$", "").Replace("+", "||");
                part = Regex.Replace(part, @"(?i)\bdelete\s+(?!from\b)", "delete from ");
                part = Regex.Replace(part, @"(?i)\b(insert\s+into\s+\w+\s+values\s*\()", "$1null, ");
                part = Regex.Replace(part, @"(?i)\bCONVERT\(VARCHAR\(\d+\),", "CONVERT(");
                part = Regex.Replace(part, @"(?i)\s*SELECT CONVERT\(Int,SCOPE_IDENTITY\(\)\)", ";SELECT last_insert_rowid()");
                parts[i] = Regex.Replace(part, @"(?i)\bint identity primary key\b", "integer primary key autoincrement");
            }
            return string.Concat(parts);
        }
    }

    // HashBytes(algorithm, text): the hash of the text's bytes.
    [SqliteFunction(Name = "HashBytes", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class HashBytes : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // Hashes the UTF-8 bytes of the text, whereas SQL Server's HASHBYTES hashes an
            // nvarchar value's UTF-16 bytes, so the results can differ.
            using (HashAlgorithm algorithm = HashAlgorithm.Create(args[0].ToString()))
            {
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(args[1].ToString()));
            }
        }
    }

    // CONVERT(VARCHAR(n), bytes, 2): the bytes in upper-case hex, without 0x.
    [SqliteFunction(Name = "CONVERT", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class Convert : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return BitConverter.ToString((byte[])args[0]).Replace("-", "");
        }
    }

    [SqliteFunction(Name = "concat", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class Concat : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return string.Concat(args);
        }
    }
}
