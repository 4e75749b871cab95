// Stand-in, not a real driver: the base of the SQL Server and Oracle driver stand-ins in this folder.
// Neither database server can be had here, so each stand-in hands its connection on to a local
// PostgreSQL server through Npgsql.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace DatabaseDriverStandIns
{
    /// <summary>
    /// A connection that hands every call on to an Npgsql connection. Npgsql enlists it in the ambient
    /// transaction when it is opened.
    /// </summary>
    public abstract class PostgreSqlConnection : DbConnection
    {
        private readonly string _connectionString;

        /// <summary>
        /// The PostgreSQL connection that does the work.
        /// </summary>
        protected readonly NpgsqlConnection Inner;

        /// <summary>
        /// Initializes a new instance of <see cref="PostgreSqlConnection"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string in the replaced driver's own form.</param>
        /// <param name="npgsqlConnectionString">The same connection in Npgsql's form.</param>
        protected PostgreSqlConnection(string connectionString, string npgsqlConnectionString)
        {
            _connectionString = connectionString;
            Inner = new NpgsqlConnection(npgsqlConnectionString);
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { throw new NotSupportedException("The stand-in takes its connection string in the constructor only."); }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A connection string builder whose keywords read back as strings.
    /// </summary>
    public abstract class StandInConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Gets the value of a keyword, or <see langword="null"/> when the string does not hold it.
        /// </summary>
        protected string GetString(string keyword)
        {
            return TryGetValue(keyword, out var value) ? Convert.ToString(value) : null;
        }
    }
}
