using System.Management.Automation;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// Encapsulates common database connection parameters.
    /// </summary>
    public abstract class DatabaseConnectionParameters
    {
        #region Public Properties

        /// <summary>
        /// Administrative user name used to connect to Content Manager database.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Admin user name of CM database")]
        public string User { get; set; }

        /// <summary>
        /// Administrative user password used to connect to Content Manager database.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Admin user password of CM database")]
        public string Password { get; set; }
        #endregion

        /// <summary>
        /// Gets a connection string (representing either .Net or Native connection) to use when connecting to a database instance.
        /// </summary>
        /// <returns>A connection string to use when connecting to a database instance.</returns>
        public abstract string GetConnectionString();
    }
}
