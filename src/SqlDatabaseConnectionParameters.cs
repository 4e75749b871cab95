using System.Management.Automation;
using System.Data.SqlClient;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// Encapsulates MsSql-specific database connection parameters.
    /// </summary>
    public class SqlDatabaseConnectionParameters : DatabaseConnectionParameters
    {
        #region Public Properties

        /// <summary>
        /// MsSql server name.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "MsSql server name.")]
        public string Server { get; set; }

        /// <summary>
        /// CM database name.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "CM database name.")]
        public string DatabaseName { get; set; }
        #endregion

        /// <summary>
        /// Gets a connection string to use when connecting to MsSql database instance.
        /// </summary>
        /// <returns>A connection string to use when connecting to MsSql database instance.</returns>
        public override string GetConnectionString()
        {
            // The builder escapes the values; no authentication mode is set, so SQL Server login
            // with User and Password is used.
            var connectionString = new SqlConnectionStringBuilder
            {
                DataSource = Server,
                InitialCatalog = DatabaseName,
                UserID = User,
                Password = Password
            };

            // The returned string holds the password in plain text.
            return connectionString.ToString();
        }
    }
}
