// Stand-in for the Oracle driver (Oracle.DataAccess.Client), not the real one: no registry serves it
// and no Oracle server can be had here, so the connection is handed on to a local PostgreSQL server
// through Npgsql. Data Source is the easy-connect form "host:port/service", the service being the
// PostgreSQL database; an Oracle schema is a PostgreSQL schema. DBA Privilege is kept in the
// connection string but not handed on: PostgreSQL has no SYSDBA.
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using DatabaseDriverStandIns;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// An Oracle connection that hands on to PostgreSQL.
    /// </summary>
    public class OracleConnection : PostgreSqlConnection
    {
        private static readonly Regex EasyConnect = new Regex(@"^(?<host>[^:/]+)(:(?<port>\d+))?/(?<service>[^/]+)$");

        public OracleConnection(string connectionString) : base(connectionString, ToNpgsqlConnectionString(connectionString))
        {
        }

        private static string ToNpgsqlConnectionString(string connectionString)
        {
            var oracleConnectionString = new OracleConnectionStringBuilder { ConnectionString = connectionString };
            var match = EasyConnect.Match(oracleConnectionString.DataSource ?? string.Empty);
            if (!match.Success)
                throw new ArgumentException("The stand-in takes the net service name as host:port/service.", nameof(connectionString));

            var npgsqlConnectionString = new NpgsqlConnectionStringBuilder
            {
                Host = match.Groups["host"].Value,
                Database = match.Groups["service"].Value,
                Username = oracleConnectionString.UserID,
                Password = oracleConnectionString.Password
            };
            if (match.Groups["port"].Success)
                npgsqlConnectionString.Port = int.Parse(match.Groups["port"].Value);

            return npgsqlConnectionString.ToString();
        }

        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = Inner };
    }

    /// <summary>
    /// An Oracle command. Npgsql always binds parameters by name, whatever <see cref="BindByName"/> holds.
    /// </summary>
    public class OracleCommand : NpgsqlCommand
    {
        public bool BindByName { get; set; }
    }

    /// <summary>
    /// Builds and reads an Oracle connection string.
    /// </summary>
    public class OracleConnectionStringBuilder : StandInConnectionStringBuilder
    {
        public string DataSource { get { return GetString("Data Source"); } set { this["Data Source"] = value; } }

        public string UserID { get { return GetString("User Id"); } set { this["User Id"] = value; } }

        public string Password { get { return GetString("Password"); } set { this["Password"] = value; } }

        public string DBAPrivilege { get { return GetString("DBA Privilege"); } set { this["DBA Privilege"] = value; } }
    }
}
