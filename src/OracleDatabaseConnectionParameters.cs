using System.Management.Automation;
using Oracle.DataAccess.Client;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// Encapsulates Oracle-specific database connection parameters.
    /// </summary>
    public class OracleDatabaseConnectionParameters : DatabaseConnectionParameters
    {
        #region Public Properties

        /// <summary>
        /// Oracle net service name.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Oracle net service name.")]
        public string NetServiceName { get; set; }

        /// <summary>
        /// Name of the Oracle schema that Content Manager database is associated with.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Schema of CM database.")]
        public string SchemaName { get; set; }

        /// <summary>
        /// Flag indicating if DBA privilege should be included in the connection string.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Indicates that connection string will have SYSDBA privilege.")]
        public SwitchParameter AsSysDba { get; set; }
        #endregion

        /// <summary>
        /// Gets a connection string to use when connecting to Oracle database instance.
        /// </summary>
        /// <returns>A connection string to use when connecting to Oracle database instance.</returns>
        public override string GetConnectionString()
        {
            // The builder escapes each value, so a password containing ';' or '=' cannot add extra
            // keywords to the connection string.
            var connectionString = new OracleConnectionStringBuilder
            {
                DataSource = NetServiceName,
                UserID = User,
                Password = Password
            };

            // DBAPrivilege is only set when the switch is present; otherwise the connection opens
            // with the user's normal privileges.
            if (AsSysDba)
                connectionString.DBAPrivilege = "SYSDBA";

            // The password stays in the returned string, so the result should not be written to
            // output or logs.
            return connectionString.ToString();
        }
    }
}
