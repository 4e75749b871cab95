/*
 * Supplies the SQL Server text for each query that the Repository base class declares, plus a
 * lazily created SqlConnection. The statements check that items exist, and read and rewrite
 * PUBLISH_STATES rows that move from one publication target or target type to another. Most accept
 * a NULL @PUBLICATION_ID to cover every publication, or an id to limit the work to one. The
 * duplicate-removal deletes only find clashes while the source rows still sit on the source, so
 * they must run before UpdatePublishStatesQry moves those rows.
 */
using System.Data;
using System.Data.SqlClient;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    internal class SqlRepository : Repository
    {
        public SqlRepository(string connectionString) : base(connectionString) { }

        protected override string IsPublicationTargetExistQry
        {
            get { return "SELECT COUNT(1) FROM PUBLICATION_TARGETS WHERE ID = @ID "; }
        }

        protected override string IsTargetTypeExistQry
        {
            // A target type whose BUSINESS_PROCESS_TYPE_ID is NULL yields a count of 0, so it
            // reads as missing even if its row exists.
            get { return "SELECT COUNT(1) FROM TARGET_TYPES WHERE ID = @ID AND BUSINESS_PROCESS_TYPE_ID IS NOT NULL"; }
        }

        protected override string IsPublicationExistQry
        {
            get { return "SELECT COUNT(1) FROM PUBLICATIONS WHERE ID = @ID"; }
        }
        protected override string GetAllAffectedPublicationIdsQry
        {
            get {
                return @"SELECT DISTINCT PUBLICATION_ID
                         FROM PUBLISH_STATES
                         WHERE
                         PUBLICATION_TARGET_ID = @PUBLICATION_TARGET_ID";
            }
        }

        /// <summary>
        /// Returns the given publication id at most once, and only if that publication has states
        /// on the target; otherwise it returns no rows.
        /// </summary>
        protected override string GetScopedAffectedPublicationIdsQry
        {
            get {
                return @"SELECT DISTINCT PUBLICATION_ID
                         FROM PUBLISH_STATES
                         WHERE
                         PUBLICATION_TARGET_ID = @PUBLICATION_TARGET_ID
                         AND PUBLICATION_ID = @PUBLICATION_ID"; 
            }
        }

        protected override string GetTargetTypesIdsQry
        {
             get {
                 return @"SELECT DISTINCT TARGET_TYPE_ID
                           FROM PUBLISH_STATES
                           WHERE
                           PUBLICATION_TARGET_ID = @PUBLICATION_TARGET_ID 
                           AND TARGET_TYPE_ID IS NOT NULL
                           AND (PUBLICATION_ID = @PUBLICATION_ID OR @PUBLICATION_ID IS NULL)";
             }
        }

        /// <summary>
        /// Only associations whose target type has a business process type count, and the query can
        /// return several publication target ids or none.
        /// </summary>
        protected override string GetEmulatedPublicationTargetIdQry
        {
            get {
                return @"SELECT PTA.PUBLICATION_TARGET_ID
                           FROM PUB_TARGET_ASSOCIATIONS PTA
                           INNER JOIN TARGET_TYPES TT
                           ON TT.Id = PTA.TARGET_TYPE_ID
                           AND TT.BUSINESS_PROCESS_TYPE_ID IS NOT NULL
                           WHERE PTA.TARGET_TYPE_ID = @TARGET_TYPE_ID";
            }
        }

        /// <summary>
        /// A nonzero count means at least one transaction on the target has a STATE outside the
        /// listed values.
        /// </summary>
        protected override string HasUnfinishedPublishTransactionsQry
        {
            get { 
              return @"SELECT COUNT(1)
                           FROM PUBLISH_TRANSACTIONS
                           WHERE
                           PUBLICATION_TARGET_ID = @PUBLICATION_TARGET_ID
                           AND (PUBLICATION_ID = @PUBLICATION_ID OR @PUBLICATION_ID IS NULL)
                           AND STATE NOT IN (5, 6, 7, 19, 20)";
            }
        }

        /// <summary>
        /// Both columns change in the same statement, so moved rows never hold the new target with
        /// the old target type; a NULL publication moves every row on the source target.
        /// </summary>
        protected override string UpdatePublishStatesQry
        {
            get
            {
                return @"UPDATE PUBLISH_STATES
                           SET
                           TARGET_TYPE_ID = @TO_TARGET_TYPE_ID,
                           PUBLICATION_TARGET_ID = @TO_PUBLICATION_TARGET_ID
                           WHERE
                           PUBLICATION_TARGET_ID = @FROM_PUBLICATION_TARGET_ID
                           AND (PUBLICATION_ID = @PUBLICATION_ID OR @PUBLICATION_ID IS NULL)";
            }
        }

        /// <summary>
        /// Deletes destination rows whose REFERENCE_ID, ITEM_TYPE, PUBLICATION_ID and template
        /// reference match a row still on the source target. The explicit IS NULL pair is needed
        /// because two NULL template references never compare equal with =.
        /// </summary>
        protected override string RemoveDuplicatePublishStatesQry
        {
            get
            {
                return @"DELETE PS
	                        FROM PUBLISH_STATES PS
                        WHERE 
	                        PUBLICATION_TARGET_ID = @TO_PUBLICATION_TARGET_ID 
	                        AND TARGET_TYPE_ID = @TO_TARGET_TYPE_ID
	                        AND (PUBLICATION_ID = @PUBLICATION_ID OR @PUBLICATION_ID IS NULL)
	                        AND EXISTS -- Duplicate AK exists
		                        (SELECT 1 FROM PUBLISH_STATES PS2
		                        WHERE
		                        PS2.REFERENCE_ID = PS.REFERENCE_ID
		                        AND PS2.ITEM_TYPE = PS.ITEM_TYPE
		                        AND PS2.PUBLICATION_ID = PS.PUBLICATION_ID
		                        AND PS2.PUBLICATION_TARGET_ID = @FROM_PUBLICATION_TARGET_ID
		                        AND (PS2.TEMPLATE_REFERENCE_ID = PS.TEMPLATE_REFERENCE_ID
                                     OR PS2.TEMPLATE_REFERENCE_ID IS NULL AND PS.TEMPLATE_REFERENCE_ID IS NULL))";
            }
        }

        /// <summary>
        /// Matches the source by target type rather than by publication target, and the destination
        /// by target type alone, whatever publication target it is on.
        /// </summary>
        protected override string RemoveDuplicateTargetTypePublishStatesQry
        {
            get
            {
                return @"DELETE PS
	                        FROM PUBLISH_STATES PS
                        WHERE 
	                        TARGET_TYPE_ID = @TO_TARGET_TYPE_ID 
	                        AND (PUBLICATION_ID = @PUBLICATION_ID OR @PUBLICATION_ID IS NULL)
	                        AND EXISTS -- Duplicate AK exists
		                        (SELECT 1 FROM PUBLISH_STATES PS2
		                        WHERE
		                        PS2.REFERENCE_ID = PS.REFERENCE_ID
		                        AND PS2.ITEM_TYPE = PS.ITEM_TYPE
		                        AND PS2.PUBLICATION_ID = PS.PUBLICATION_ID
		                        AND PS2.TARGET_TYPE_ID = @FROM_TARGET_TYPE_ID
		                        AND (PS2.TEMPLATE_REFERENCE_ID = PS.TEMPLATE_REFERENCE_ID
                                     OR PS2.TEMPLATE_REFERENCE_ID IS NULL AND PS.TEMPLATE_REFERENCE_ID IS NULL))";
            }
        }

        /// <summary>
        /// Builds the connection once and stores it in Connection, so later calls return that same
        /// instance; constructing a SqlConnection does not open it.
        /// </summary>
        protected override IDbConnection GetConnection()
        {
            if (Connection == null)
                Connection = new SqlConnection(ConnectionString);

            return Connection;
        }
    }
}
