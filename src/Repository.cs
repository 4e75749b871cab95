using System;
using System.Collections.Generic;
using System.Data;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// A basic implementation of Repository pattern, which serves as a data gateway for Publish related operations in Content Manager.
    /// From data access standpoint it is based on native database drivers provided by respective vendors. 
    /// </summary>
    internal abstract class Repository : IDisposable
    {
        #region Fields

        /// <summary>
        /// Connection string used to initialize native database driver.
        /// </summary>
        protected readonly string ConnectionString;

        /// <summary>
        /// A handle to the database connection.
        /// </summary>
        protected IDbConnection Connection;
        #endregion

        /// <summary>
        /// Abstract method to retrieves a database connection.
        /// </summary>
        /// <returns>An instance of <see cref="IDbConnection"/> interface.</returns>
        protected abstract IDbConnection GetConnection();

        #region Queries

        /// <summary>
        /// Query checking that a publication target exists.
        /// </summary>
        protected abstract string IsPublicationTargetExistQry { get; }

        /// <summary>
        /// Query checking that a target type with associated business process type exists.
        /// </summary>
        protected abstract string IsTargetTypeExistQry { get; }

        /// <summary>
        /// Query checking that a publication exists.
        /// </summary>
        protected abstract string IsPublicationExistQry { get; }

        /// <summary>
        /// Query retrieving all publications published to a publication target.
        /// </summary>
        protected abstract string GetAllAffectedPublicationIdsQry { get; }

        /// <summary>
        /// Query retrieving publications published to a publication target, limited to a single publication.
        /// </summary>
        protected abstract string GetScopedAffectedPublicationIdsQry { get; }

        /// <summary>
        /// Query retrieving target types used in publish states of a publication target.
        /// </summary>
        protected abstract string GetTargetTypesIdsQry { get; }

        /// <summary>
        /// Query retrieving the publication target associated with a target type.
        /// </summary>
        protected abstract string GetEmulatedPublicationTargetIdQry { get; }

        /// <summary>
        /// Query counting unfinished publish transactions.
        /// </summary>
        protected abstract string HasUnfinishedPublishTransactionsQry { get; }

        /// <summary>
        /// Query updating publish states.
        /// </summary>
        protected abstract string UpdatePublishStatesQry { get; }

        /// <summary>
        /// Query removing publish states of the destination publication target that duplicate those of the source publication target.
        /// </summary>
        protected abstract string RemoveDuplicatePublishStatesQry { get; }

        /// <summary>
        /// Query removing publish states of the destination target type that duplicate those of the source target type.
        /// </summary>
        protected abstract string RemoveDuplicateTargetTypePublishStatesQry { get; }

        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="Repository"/> class.
        /// </summary>
        /// <param name="connectionString">Connection string used to instantiate native database driver.</param>
        internal Repository(string connectionString)
        {
            // Only null or blank strings are rejected here; whether the connection string actually
            // connects is not known until the first command opens the connection.
            CommonUtilities.AssertArgumentNotNullOrEmpty(connectionString, "connectionString");
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Checks if a specified publication target or target type exists.
        /// </summary>
        /// <param name="id">Identifier of an item to be queried for.</param>
        /// <param name="itemType">Type of the item to be queried for.</param>
        /// <returns><see langword="true"/> if a specified item exists.</returns>
        internal bool IsItemExist(int id, ItemType itemType)
        {
            // Any item type other than PublicationTarget is checked against target types, so only
            // a target type with a business process type counts as existing.
            var queryStatement = itemType == ItemType.PublicationTarget ? IsPublicationTargetExistQry : IsTargetTypeExistQry;

            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "ID",  id},
            };

            using (var reader = ExecuteReader(queryStatement, parameters))
            {
                // COUNT always returns exactly one row, so Read is not checked; the result is 1
                // only when exactly one matching row exists.
                reader.Read();
                return reader.GetInt32(0) == 1;
            }
        }

        internal bool IsPublicationExist(int publicationId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "ID",  publicationId},
            };

            using (var reader = ExecuteReader(IsPublicationExistQry, parameters))
            {
                reader.Read();
                return reader.GetInt32(0) == 1;
            }
        }

        /// <summary>
        /// Gets identifiers of the Publications that have items published to a given Publication Target.
        /// </summary>
        /// <param name="fromPublicationTargetId">Identitifer of the Publication Target.</param>
        /// <param name="publicationId">Identifier of the Publication. Specify null to get all affected Publications.</param>
        /// <returns>An enumerable collection of <see name="int"/> values representing Publication identifiers.</returns>
        internal IEnumerable<int> GetAffectedPublicationIds(int fromPublicationTargetId, int? publicationId)
        {
            var parameters = new Dictionary<string, object>();
            string query;
            // Both branches bind PUBLICATION_TARGET_ID; only the scoped query binds
            // PUBLICATION_ID, because the unscoped query has no such placeholder.
            if (publicationId.HasValue)
            {
                parameters.Add("PUBLICATION_TARGET_ID", fromPublicationTargetId);
                parameters.Add("PUBLICATION_ID", publicationId.Value);
                query = GetScopedAffectedPublicationIdsQry;
            }
            else
            {
                parameters.Add("PUBLICATION_TARGET_ID", fromPublicationTargetId);
                query = GetAllAffectedPublicationIdsQry;
            }

            using (var reader = ExecuteReader(query, parameters))
            {
                var publicationIds = new List<int>();
                while (reader.Read())
                    publicationIds.Add(reader.GetInt32(0));

                // An empty list means nothing from this source was published, and the caller stops
                // on that before any change.
                return publicationIds;
            }
        }

        /// <summary>
        /// Gets identifier of the Target Type associated with a given Publication Target.
        /// </summary>
        /// <param name="publicationTargetId">Identitifer of the Publication Target.</param>
        /// <param name="publicationId">Identifier of the Publication. Specify null to get all Target Types in repository.</param>
        /// <returns>An enumerable collection of <see name="int"/> values representing Target Type identifiers.</returns>
        internal IEnumerable<int> GetTargetTypeIds(int publicationTargetId, int? publicationId)
        {
            // A null publicationId is bound as DBNull, which makes the "OR :PUBLICATION_ID IS
            // NULL" clause match every publication.
            var parameters = new Dictionary<string, object>
            {
                { "PUBLICATION_TARGET_ID", publicationTargetId },
                { "PUBLICATION_ID", publicationId }
            };

            using (IDataReader reader = ExecuteReader(GetTargetTypesIdsQry, parameters))
            {
                var targetTypeIds = new List<int>();
                while (reader.Read())
                    targetTypeIds.Add(reader.GetInt32(0));

                return targetTypeIds;
            }
        }
        /// <summary>
        /// Gets identifier of the Publication Target that can be used to "emulate" legacy way of publishing (based on fake Publication Targets created for Target Types that do not have one).
        /// If there are several of fake publication targets available, the Repository just gets the first one. 
        /// </summary>
        /// <param name="targetTypeId">Identifier of a target type. Must refer to a target type with associated process type.</param>
        /// <returns>Identifier of the emulated publication target.</returns>
        internal int GetEmulatedPublicationTargetId(int targetTypeId)
        {
            var parameters = new Dictionary<string, object>
            {
                { "TARGET_TYPE_ID", targetTypeId },
            };

            using (var reader = ExecuteReader(GetEmulatedPublicationTargetIdQry, parameters))
            {
                // Read is not checked; if no association exists, GetInt32 throws rather than
                // returning a default. With several rows, only the first row read is used.
                reader.Read();
                return reader.GetInt32(0);
            }
        }

        /// <summary>
        /// Checks if there same Publish Transactions that are in progress for a given Publication Target and corresponding Publication (optional).
        /// </summary>
        /// <param name="publicationTargetId">Identifier of Publication Target to query data for.</param>
        /// <param name="publicationId">Optional. An identifier of a Publication to query data for.</param>
        /// <returns><see langword="true"/> if there are any incomplete Publish Transactions being executed right now.</returns>
        internal bool HasUnfinishedPublishTransactions(int publicationTargetId, int? publicationId)
        {
            var parameters = new Dictionary<string, object>
            {
                { "PUBLICATION_TARGET_ID", publicationTargetId},
                { "PUBLICATION_ID", publicationId }
            };

            using (var reader = ExecuteReader(HasUnfinishedPublishTransactionsQry, parameters))
            {
                reader.Read();
                // Any unfinished transaction, even one, makes this true.
                return reader.GetInt32(0) > 0;
            }
        }

        /// <summary>
        /// Updates PUBLISH_STATES table in Content Manager database replacing source Publication Target and target type with specified destination.
        /// </summary>
        /// <param name="toPublicationTargetId">Identifier of the destination Publication Target.</param>
        /// <param name="toTargetTypeId">Identifier of the destination Target Type.</param>
        /// <param name="publicationId">Optional. Identifier of the Publication to apply changes to.</param>
        /// <returns>A number of affected rows.</returns>
        internal int UpdatePublishStates(int toTargetTypeId, int fromPublicationTargetId, int toPublicationTargetId, int? publicationId)
        {
            // The argument order differs from the parameter names here; callers pass the target
            // type first, then the source and destination publication targets.
            var parameters = new Dictionary<string, object>
            {
                { "TO_TARGET_TYPE_ID", toTargetTypeId },
                { "TO_PUBLICATION_TARGET_ID", toPublicationTargetId },
                { "FROM_PUBLICATION_TARGET_ID", fromPublicationTargetId},
                { "PUBLICATION_ID", publicationId }
            };

            // Rows from every publication are moved when publicationId is null.
            return ExecuteNonQuery(UpdatePublishStatesQry, parameters);
        }

        /// <summary>
        /// Removes publish states of the destination Publication Target and Target Type that duplicate publish states of the source Publication Target.
        /// </summary>
        internal void RemoveDuplicateAkPublishStates(int fromPublicationTargetId, int toPublicationTargetId, int toTargetTypeId, int? publicationId)
        {
            var parameters = new Dictionary<string, object>
            {
                {"FROM_PUBLICATION_TARGET_ID", fromPublicationTargetId},
                {"TO_PUBLICATION_TARGET_ID", toPublicationTargetId},
                {"TO_TARGET_TYPE_ID", toTargetTypeId},
                {"PUBLICATION_ID", publicationId }
            };

            // This must run before UpdatePublishStates; otherwise moved rows would collide with
            // existing destination rows that share the same reference, item type, publication and
            // template.
            ExecuteNonQuery(RemoveDuplicatePublishStatesQry, parameters);
        }

        public void RemoveDuplicateTargetTypePublishStates(int fromTargetTypeId, int toTargetTypeId, int? publicationId)
        {
            var parameters = new Dictionary<string, object>
            {
                {"FROM_TARGET_TYPE_ID", fromTargetTypeId },
                {"TO_TARGET_TYPE_ID", toTargetTypeId },
                {"PUBLICATION_ID", publicationId }
            };

            // Deletes destination target type rows that already exist for the source target type,
            // so the later update does not create duplicates.
            ExecuteNonQuery(RemoveDuplicateTargetTypePublishStatesQry, parameters);
        }

        /// <summary>
        /// Wrapper method to create an instance of <see cref="IDbCommand"/> class.
        /// </summary>
        /// <param name="query">SQL query to be executed by <see cref="IDbCommand"/> class instance.</param>
        /// <param name="parameters">Parameters that will be used with SQL query.</param>
        /// <returns>An instance of <see cref="IDbCommand"/> class.</returns>
        protected virtual IDbCommand CreateCommand(string query, Dictionary<string, object> parameters)
        {
            // The connection is shared and opened once, so every command in one run uses the same
            // session and enlists in the same ambient transaction.
            var connection = GetConnection();

            if (connection.State != ConnectionState.Open)
                connection.Open();

            var command = connection.CreateCommand();

            command.CommandText = query;
            command.CommandType = CommandType.Text;

            foreach (var parameter in parameters)
            {
                var sqlParameter = command.CreateParameter();

                sqlParameter.ParameterName = parameter.Key;
                sqlParameter.Direction = ParameterDirection.Input;

                // Only int values are passed, so each non-null value is typed as Int32; null
                // becomes DBNull and keeps its default type.
                if (parameter.Value != null)
                {
                    sqlParameter.Value = parameter.Value;
                    sqlParameter.DbType = DbType.Int32;
                }
                else
                    sqlParameter.Value = DBNull.Value;

                command.Parameters.Add(sqlParameter);
            }

            return command;
        }

        /// <summary>
        /// Executes a query that returns rows.
        /// </summary>
        /// <param name="query">SQL query to be executed.</param>
        /// <param name="parameters">Parameters to be used along with SQL query.</param>
        /// <returns>A reader over the returned rows.</returns>
        private IDataReader ExecuteReader(string query, Dictionary<string, object> parameters)
        {
            // Disposing the command leaves the reader open; the caller must dispose the reader
            // before issuing the next command on the same connection.
            using (var command = CreateCommand(query, parameters))
            {
                return command.ExecuteReader();
            }
        }

        /// <summary>
        /// Executes a query that does not return any rows.
        /// </summary>
        /// <param name="query">SQL query to be executed.</param>
        /// <param name="parameters">Parameters to be used along with SQL query.</param>
        /// <returns>A number of affected rows.</returns>
        private int ExecuteNonQuery(string query, Dictionary<string, object> parameters)
        {
            using (var command = CreateCommand(query, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the shared connection is disposed; readers and commands are disposed where they are
        /// created.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }
}
