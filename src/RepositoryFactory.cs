/*
 * Picks the Repository implementation for the chosen database type and builds it from the
 * connection parameters' own connection string; an unknown type throws NotSupportedException.
 */
using System;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    internal class RepositoryFactory
    {
        internal static Repository CreateRepository(DatabaseConnectionParameters connectionParameters, DatabaseType databaseType)
        {
            CommonUtilities.AssertArgumentNotNull(connectionParameters, "connectionParameters");

            switch (databaseType)
            {
                case DatabaseType.MsSql:
                    return new SqlRepository(connectionParameters.GetConnectionString());
                case DatabaseType.Oracle:
                    // For Oracle, the schema name is read from the Oracle-specific parameters,
                    // since OracleRepository splices it into its queries.
                    return new OracleRepository(connectionParameters.GetConnectionString(),
                        (connectionParameters as OracleDatabaseConnectionParameters).SchemaName);
                default:
                    throw new NotSupportedException(
                        $"Unexpected database type '{databaseType}'. Only '{DatabaseType.MsSql}' or '{DatabaseType.Oracle}' database type is allowed.");
            }
        }
    }
}
