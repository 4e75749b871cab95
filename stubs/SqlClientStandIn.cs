// Stand-in for the SQL Server driver (System.Data.SqlClient), not the real one: SQL Server cannot be
// had here, so the connection is handed on to a local PostgreSQL server through Npgsql.
// Data Source is "host" or "host,port"; Initial Catalog is the PostgreSQL database; User ID and
// Password are the login.
using System.Data.Common;
using System.Text.RegularExpressions;
using DatabaseDriverStandIns;
using Npgsql;

namespace System.Data.SqlClient
{
    /// <summary>
    /// A SQL Server connection that hands on to PostgreSQL.
    /// </summary>
    public class SqlConnection : PostgreSqlConnection
    {
        public SqlConnection(string connectionString) : base(connectionString, ToNpgsqlConnectionString(connectionString))
        {
        }

        private static string ToNpgsqlConnectionString(string connectionString)
        {
            var sqlConnectionString = new SqlConnectionStringBuilder { ConnectionString = connectionString };
            var dataSource = sqlConnectionString.DataSource.Split(',');
            var npgsqlConnectionString = new NpgsqlConnectionStringBuilder
            {
                Host = dataSource[0].Trim(),
                Database = sqlConnectionString.InitialCatalog,
                Username = sqlConnectionString.UserID,
                Password = sqlConnectionString.Password
            };
            if (dataSource.Length > 1)
                npgsqlConnectionString.Port = int.Parse(dataSource[1].Trim());

            return npgsqlConnectionString.ToString();
        }

        protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = Inner };
    }

    /// <summary>
    /// A command that runs T-SQL's "DELETE alias FROM table alias" as PostgreSQL's
    /// "DELETE FROM table alias"; all other text is run as it is.
    /// </summary>
    public class SqlCommand : NpgsqlCommand
    {
        private static readonly Regex DeleteByAlias = new Regex(@"^(\s*DELETE)\s+(\w+)\s+FROM\s+(\w+)\s+\2\b", RegexOptions.IgnoreCase);

        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = value == null ? null : DeleteByAlias.Replace(value, "$1 FROM $3 $2"); }
        }
    }

    /// <summary>
    /// Builds and reads a SQL Server connection string.
    /// </summary>
    public class SqlConnectionStringBuilder : StandInConnectionStringBuilder
    {
        public string DataSource { get { return GetString("Data Source"); } set { this["Data Source"] = value; } }

        public string InitialCatalog { get { return GetString("Initial Catalog"); } set { this["Initial Catalog"] = value; } }

        public string UserID { get { return GetString("User ID"); } set { this["User ID"] = value; } }

        public string Password { get { return GetString("Password"); } set { this["Password"] = value; } }
    }
}
