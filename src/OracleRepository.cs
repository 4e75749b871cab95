/*
 * Supplies the Oracle SQL text and driver objects that the base Repository runs for each
 * publish-state operation. Every query is written against a [USER_SCHEMA] placeholder that the
 * constructor replaces once with the validated schema name, and the overriding properties hand the
 * resolved text back to Repository. Repository calls GetConnection and CreateCommand for each
 * query. The connection is created on first use and kept in the shared Connection field until
 * Dispose. Commands are switched to bind parameters by name so the dictionary keys Repository
 * builds line up with the :NAME placeholders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

using Oracle.DataAccess.Client;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// Repository concrete implementation for Oracle.
    /// </summary>
    internal class OracleRepository : Repository
    {
        #region Initialize Queries with Schema

        /// <summary>
        /// Placeholder substituted in each query below; the query fields are readonly, so they can
        /// only be rewritten in the constructor, which happens once per instance.
        /// </summary>
        private const string _userSchemaToken = "[USER_SCHEMA]";
        /// <summary>
        /// Returns a single COUNT row; Repository treats a count of exactly 1 as "exists".
        /// </summary>
        private readonly string _isPublicationTargetExistQry = "SELECT COUNT(1) FROM [USER_SCHEMA].PUBLICATION_TARGETS WHERE ID = :ID";

        /// <summary>
        /// Counts only Target Types that have a BUSINESS_PROCESS_TYPE_ID, so a Target Type without
        /// one is reported as missing.
        /// </summary>
        private readonly string _isTargetTypeExistQry = @"SELECT COUNT(1) FROM [USER_SCHEMA].TARGET_TYPES WHERE ID = :ID AND BUSINESS_PROCESS_TYPE_ID IS NOT NULL";

        /// <summary>
        /// The ":PUBLICATION_ID IS NULL" branch makes the Publication filter optional. Repository
        /// passes null as DBNull, so for null every row of the Publication Target matches, while
        /// for 5 only rows with PUBLICATION_ID 5 do. Rows with no TARGET_TYPE_ID are skipped, and
        /// DISTINCT gives one row per Target Type for the cmdlet's more-than-one check.
        /// </summary>
        private readonly string _getTargetTypesIdsQry = @"SELECT DISTINCT TARGET_TYPE_ID 
                                                          FROM [USER_SCHEMA].PUBLISH_STATES 
                                                          WHERE 
                                                          PUBLICATION_TARGET_ID = :PUBLICATION_TARGET_ID
                                                          AND TARGET_TYPE_ID IS NOT NULL
                                                          AND (PUBLICATION_ID = :PUBLICATION_ID OR :PUBLICATION_ID IS NULL)";

        private readonly string _isPublicationExistQry = @"SELECT COUNT(1) FROM [USER_SCHEMA].PUBLICATIONS WHERE ID=:ID";
        /// <summary>
        /// Used when no Publication is given; Repository binds only PUBLICATION_TARGET_ID for this
        /// query.
        /// </summary>
        private readonly string _getAllAffectedPublicationIdsQry = @"SELECT DISTINCT PUBLICATION_ID
                                                                  FROM [USER_SCHEMA].PUBLISH_STATES
                                                                  WHERE
                                                                  PUBLICATION_TARGET_ID = :PUBLICATION_TARGET_ID";

        /// <summary>
        /// Used when a Publication is given, so the result is either that one Publication or empty.
        /// </summary>
        private readonly string _getScopedAffectedPublicationIdsQry = @"SELECT DISTINCT PUBLICATION_ID
                                                                  FROM [USER_SCHEMA].PUBLISH_STATES
                                                                  WHERE
                                                                  PUBLICATION_TARGET_ID = :PUBLICATION_TARGET_ID
                                                                  AND PUBLICATION_ID = :PUBLICATION_ID";

        /// <summary>
        /// The join keeps only associations whose Target Type has a business process type.
        /// Repository reads just the first row, so if several Publication Targets are associated,
        /// the one returned depends on the row order Oracle produces.
        /// </summary>
        private readonly string _getEmulatedPublicationTargetIdQry = @"SELECT PTA.PUBLICATION_TARGET_ID
                                                              FROM [USER_SCHEMA].PUB_TARGET_ASSOCIATIONS PTA
                                                              INNER JOIN [USER_SCHEMA].TARGET_TYPES TT
                                                              ON TT.Id = PTA.TARGET_TYPE_ID
                                                              AND TT.BUSINESS_PROCESS_TYPE_ID IS NOT NULL
                                                              WHERE PTA.TARGET_TYPE_ID = :TARGET_TYPE_ID";

        /// <summary>
        /// Any transaction of the Publication Target whose STATE is outside the listed values is
        /// counted, and Repository reports true when the count is above zero. The Publication
        /// filter is optional in the same way as in the Target Type lookup.
        /// </summary>
        private readonly string _hasUnfinishedPublishTransactionsQry = @"SELECT COUNT(1)
                                                                         FROM [USER_SCHEMA].PUBLISH_TRANSACTIONS
                                                                         WHERE
                                                                         PUBLICATION_TARGET_ID = :PUBLICATION_TARGET_ID
                                                                         AND (PUBLICATION_ID = :PUBLICATION_ID OR :PUBLICATION_ID IS NULL)
                                                                         AND STATE NOT IN (5, 6, 7, 19, 20)";

        /// <summary>
        /// Moves every matching publish state from the source Publication Target to the destination
        /// Publication Target and Target Type in one statement; the returned row count is what the
        /// cmdlet reports. It runs after the duplicate removal below, inside the cmdlet's
        /// transaction.
        /// </summary>
        private readonly string _updatePublishStatesQry = @"UPDATE [USER_SCHEMA].PUBLISH_STATES
                                                            SET
                                                            TARGET_TYPE_ID = :TO_TARGET_TYPE_ID,
                                                            PUBLICATION_TARGET_ID = :TO_PUBLICATION_TARGET_ID
                                                            WHERE
                                                            PUBLICATION_TARGET_ID = :FROM_PUBLICATION_TARGET_ID
                                                            AND (PUBLICATION_ID = :PUBLICATION_ID OR :PUBLICATION_ID IS NULL)";

        /// <summary>
        /// Deletes destination rows that would collide with a source row once the update moves it:
        /// same REFERENCE_ID, ITEM_TYPE and PUBLICATION_ID, and equal TEMPLATE_REFERENCE_ID. The
        /// explicit IS NULL pair is needed because NULL = NULL is not true in SQL. Without it, a
        /// row with no template on both sides would survive as a duplicate.
        /// </summary>
        private readonly string _removeDuplicatePublishStatesQry = @"DELETE
	                                                                    FROM [USER_SCHEMA].PUBLISH_STATES PS
                                                                    WHERE 
	                                                                    PUBLICATION_TARGET_ID = :TO_PUBLICATION_TARGET_ID 
	                                                                    AND TARGET_TYPE_ID = :TO_TARGET_TYPE_ID
	                                                                    AND (PUBLICATION_ID = :PUBLICATION_ID OR :PUBLICATION_ID IS NULL)
	                                                                    AND EXISTS -- Duplicate AK exists
		                                                                    (SELECT 1 FROM [USER_SCHEMA].PUBLISH_STATES PS2
		                                                                    WHERE
		                                                                    PS2.REFERENCE_ID = PS.REFERENCE_ID
		                                                                    AND PS2.ITEM_TYPE = PS.ITEM_TYPE
		                                                                    AND PS2.PUBLICATION_ID = PS.PUBLICATION_ID
		                                                                    AND PS2.PUBLICATION_TARGET_ID = :FROM_PUBLICATION_TARGET_ID
		                                                                    AND (PS2.TEMPLATE_REFERENCE_ID = PS.TEMPLATE_REFERENCE_ID
                                                                                 OR PS2.TEMPLATE_REFERENCE_ID IS NULL AND PS.TEMPLATE_REFERENCE_ID IS NULL))";

        /// <summary>
        /// Same collision rule as the query above, but destination rows are selected only by Target
        /// Type, and source rows are matched by FROM_TARGET_TYPE_ID rather than by Publication
        /// Target.
        /// </summary>
        private readonly string _removeDuplicateTargetTypePublishStatesQry = @"DELETE
	                                                                    FROM [USER_SCHEMA].PUBLISH_STATES PS
                                                                    WHERE 
	                                                                    TARGET_TYPE_ID = :TO_TARGET_TYPE_ID 
	                                                                    AND (PUBLICATION_ID = :PUBLICATION_ID OR :PUBLICATION_ID IS NULL)
	                                                                    AND EXISTS -- Duplicate AK exists
		                                                                    (SELECT 1 FROM [USER_SCHEMA].PUBLISH_STATES PS2
		                                                                    WHERE
		                                                                    PS2.REFERENCE_ID = PS.REFERENCE_ID
		                                                                    AND PS2.ITEM_TYPE = PS.ITEM_TYPE
		                                                                    AND PS2.PUBLICATION_ID = PS.PUBLICATION_ID
		                                                                    AND PS2.TARGET_TYPE_ID = :FROM_TARGET_TYPE_ID
		                                                                    AND (PS2.TEMPLATE_REFERENCE_ID = PS.TEMPLATE_REFERENCE_ID
                                                                                 OR PS2.TEMPLATE_REFERENCE_ID IS NULL AND PS.TEMPLATE_REFERENCE_ID IS NULL))";
        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="OracleRepository"/> class.
        /// </summary>
        /// <param name="connectionString">Connection string used to instantiate native database driver.</param>
        /// <param name="schemaName">Schema name of the Oracle database.</param>
        public OracleRepository(string connectionString, string schemaName) : base(connectionString)
        {
            // Rejects null, empty or whitespace names before the pattern check.
            CommonUtilities.AssertArgumentNotNullOrEmpty(schemaName, "schemaName");

            // The schema name is pasted into the SQL text, since an identifier cannot be bound as
            // a parameter. Only a letter followed by letters, digits, underscore, dollar or hash
            // is accepted: "TCM_DB" passes, while "1TCM" or "TCM.X" throws.
            if (!Regex.IsMatch(schemaName, @"^[A-Za-z][A-Za-z0-9_$#]*$"))
                throw new ArgumentException("Schema name contains invalid characters.", "schemaName");

            // Each query field is rewritten once here; a new query added above needs its own
            // Replace line, or it will still contain the literal placeholder.
            _isPublicationTargetExistQry = _isPublicationTargetExistQry.Replace(_userSchemaToken, schemaName);
            _isTargetTypeExistQry = _isTargetTypeExistQry.Replace(_userSchemaToken, schemaName);
            _isPublicationExistQry = _isPublicationExistQry.Replace(_userSchemaToken, schemaName);
            _getAllAffectedPublicationIdsQry = _getAllAffectedPublicationIdsQry.Replace(_userSchemaToken, schemaName);
            _getScopedAffectedPublicationIdsQry = _getScopedAffectedPublicationIdsQry.Replace(_userSchemaToken, schemaName);
            _getTargetTypesIdsQry = _getTargetTypesIdsQry.Replace(_userSchemaToken, schemaName);
            _getEmulatedPublicationTargetIdQry = _getEmulatedPublicationTargetIdQry.Replace(_userSchemaToken, schemaName);
            _hasUnfinishedPublishTransactionsQry = _hasUnfinishedPublishTransactionsQry.Replace(_userSchemaToken, schemaName);
            _updatePublishStatesQry = _updatePublishStatesQry.Replace(_userSchemaToken, schemaName);
            _removeDuplicatePublishStatesQry = _removeDuplicatePublishStatesQry.Replace(_userSchemaToken, schemaName);
            _removeDuplicateTargetTypePublishStatesQry = _removeDuplicateTargetTypePublishStatesQry.Replace(_userSchemaToken, schemaName);
        }
        #region Repository implementation

        /// <summary>
        /// Each override returns the schema-resolved text prepared in the constructor, which
        /// Repository passes to CreateCommand.
        /// </summary>
        protected override string IsPublicationTargetExistQry
        {
            get { return _isPublicationTargetExistQry; }
        }

        protected override string IsTargetTypeExistQry
        {
            get { return _isTargetTypeExistQry; }
        }

        protected override string IsPublicationExistQry
        {
            get { return _isPublicationExistQry; }
        }

        protected override string GetAllAffectedPublicationIdsQry
        {
            get { return _getAllAffectedPublicationIdsQry; }
        }
        protected override string GetScopedAffectedPublicationIdsQry
        {
            get { return _getScopedAffectedPublicationIdsQry; }
        }

        protected override string GetTargetTypesIdsQry
        {
            get { return _getTargetTypesIdsQry; }
        }

        protected override string GetEmulatedPublicationTargetIdQry
        {
            get { return _getEmulatedPublicationTargetIdQry; }
        }

        protected override string HasUnfinishedPublishTransactionsQry
        {
            get { return _hasUnfinishedPublishTransactionsQry; }
        }

        protected override string UpdatePublishStatesQry
        {
            get { return _updatePublishStatesQry; }
        }

        protected override string RemoveDuplicatePublishStatesQry
        {
            get { return _removeDuplicatePublishStatesQry; }
        }

        protected override string RemoveDuplicateTargetTypePublishStatesQry
        {
            get { return _removeDuplicateTargetTypePublishStatesQry; }
        }

        #endregion

        /// <summary>
        /// Gets an instance of <see cref="IDbConnection"/> interface from Oracle native database driver.
        /// </summary>
        /// <returns>An instance of <see cref="IDbConnection"/> interface</returns>
        protected override IDbConnection GetConnection()
        {
            // The connection is created lazily and stored in the base Connection field, so every
            // query of this instance reuses one connection that Repository.Dispose releases.
            if (Connection == null)
                Connection = new OracleConnection(ConnectionString);

            return Connection;
        }

        /// <summary>
        /// Gets an instance of <see cref="IDbCommand"/> interface from Oracle native database driver.
        /// </summary>
        /// <param name="query">An SQL query to be executed using this instance of command.</param>
        /// <param name="parameters">Parameters for the SQL query.</param>
        /// <returns>An instance of <see cref="IDbCommand"/> implementation.</returns>
        protected override IDbCommand CreateCommand(string query, Dictionary<string, object> parameters)
        {
            // The base builds the command, opens the connection if needed and adds the parameters;
            // the cast holds because the connection here is an OracleConnection.
            var command = (OracleCommand)base.CreateCommand(query, parameters);

            // The Oracle driver binds parameters by position by default. The update query uses
            // :PUBLICATION_ID twice and lists its placeholders in a different order than
            // Repository's dictionary, so name binding is needed for each parameter to reach every
            // placeholder of the same name.
            command.BindByName = true;

            return command;
        }
    }
}
