using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Transactions;

namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// Core implementation of the command. Encapsulates actions to search for affected Publications and then to update them.
    /// Conversion is performed in transactional manner, hence any occurred errors will result into recovery. 
    /// </summary>
    [Cmdlet(VerbsData.Convert, "TcmPublishStates", DefaultParameterSetName = _parameterSetName)]
    public class ConvertPublishStatesCommand : Cmdlet, IDynamicParameters
    {
        private const string _parameterSetName = "InputParameters";

        private DatabaseConnectionParameters _connectParams;

        /// <summary>
        /// Type of the CM database (<see cref="DatabaseType.MsSql"/> or <see cref="DatabaseType.Oracle"/>).
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = _parameterSetName,
            HelpMessage = "The type of CM database (MsSql or Oracle)")]
        public DatabaseType DatabaseType { get; set; }

        /// <summary>
        /// Identifier of the "source" item in conversation. This item should be either publication target or target type.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = _parameterSetName, ValueFromPipeline = false,
            HelpMessage =
                "Identifier of the Publication Target or Target Type to convert publish states from"),
         ValidateRange(1, int.MaxValue)]
        public int SourceId { get; set; }

        /// <summary>
        /// Type of an "source" item in conversion. Item type could either be <see cref="ItemType.PublicationTarget"/> or <see cref="ItemType.TargetType" />.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = _parameterSetName, ValueFromPipeline = false,
            HelpMessage = "Type of the source item (either Publication Target or Target Type)")]
        public ItemType SourceType { get; set; }

        /// <summary>
        /// An identifier of the target type that publish states should be converted to.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = _parameterSetName, ValueFromPipeline = false,
            HelpMessage = "Identifier of the Target Type to convert publish states to"),
         ValidateRange(1, int.MaxValue)]
        public int DestinationTargetTypeId { get; set; }

        /// <summary>
        /// Optional. A Publication identifier to limit conversion scope to a single Publication. 
        /// </summary>
        [Parameter(Mandatory = false, ParameterSetName = _parameterSetName, ValueFromPipeline = false,
            HelpMessage =
                "Identifier of a Publication to limit scope of the conversion to that Publication only (optional, defaults to all Publications)"
            ), ValidateRange(1, int.MaxValue)]
        public int? PublicationId { get; set; }

        /// <summary>
        /// Main logic of conversion.
        /// </summary>
        protected override void ProcessRecord()
        {
            // _connectParams is created only in GetDynamicParameters once DatabaseType is bound;
            // without it there is no user, password or server.
            if (_connectParams == null)
                throw new ArgumentException("Database connection parameters are missing. Please make sure to specify DatabaseType parameter on the same line with cmdlet invocation: e.g. Set-TcmPublishStates -DatabaseType MsSql.");

            if (!IsValidSourceTypeId())
                return;

            // The connection is opened later, inside the transaction scope, so its commands enlist
            // in that transaction.
            using (var repository = RepositoryFactory.CreateRepository(_connectParams, DatabaseType))
            {
                PublishTargetWorkset publishInfoWorkset = new PublishTargetWorkset();

                TransactionOptions transactionOptions = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted
                };

                // Every early return leaves the scope without calling Complete, so any deletes
                // already made are rolled back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions))
                {
                    if (SourceType == ItemType.PublicationTarget)
                    {
                        if (!IsItemExist(repository, SourceId, ItemType.PublicationTarget))
                            return;

                        //Lookup for Target Type that should have been Published.
                        //This type is not associated with FPT so we need to get multiple target types (created from fake pub targets) and 
                        //match which ones have Output Items belonging to the specific Publication.
                        //If there are more than one, an error would be reported.
                        var targetTypeIds = repository.GetTargetTypeIds(SourceId, PublicationId).ToList();
                        // An empty list passes; only more than one target type stops the
                        // conversion.
                        if (targetTypeIds.Count > 1)
                        {
                            ReportError($"Multiple target types were found for specified publication target. Only 1 to 1 mapping is allowed. Multiple Target Type ids are: {string.Join(",", targetTypeIds.Select(targetTypeId => $"tcm:0-{targetTypeId}-{ItemType.TargetType.ToString("D")}"))}.");
                            return;
                        }

                        publishInfoWorkset.FromPublicationTarget = SourceId;
                    }
                    else
                    {
                        if (SourceId == DestinationTargetTypeId)
                        {
                            ReportError("Source and destination Target Types cannot be the same.");
                            return;
                        }
                        if (!IsItemExist(repository, SourceId, ItemType.TargetType))
                            return;

                        // The source target type is resolved to its emulated publication target,
                        // so the rest of the flow works on publication targets only.
                        publishInfoWorkset.FromPublicationTarget = repository.GetEmulatedPublicationTargetId(SourceId);
                    }

                    if (!IsItemExist(repository, DestinationTargetTypeId, ItemType.TargetType))
                        return;

                    if (PublicationId.HasValue && !repository.IsPublicationExist(PublicationId.Value))
                    {
                        ReportError($"Publication tcm:0-{PublicationId.Value}-1 does not exist.");
                        return;
                    }
                    publishInfoWorkset.ToTargetType = DestinationTargetTypeId;

                    //If there are Publish Transactions in progress, the conversion cannot be performed.
                    //In this case there is a risk of race condition when Publish Transaction will try to updated already updated records.
                    //This is something that a user needs to consciously decide in this case.
                    if (repository.HasUnfinishedPublishTransactions(publishInfoWorkset.FromPublicationTarget, PublicationId))
                    {
                        ReportError($"Unfinished Publish Transactions were detected for tcm:0-{SourceId}-{SourceType.ToString("D")}. Please wait until all items are published and try again.");
                        return;
                    }

                    publishInfoWorkset.ToPublicationTarget = repository.GetEmulatedPublicationTargetId(DestinationTargetTypeId);

                    var affectedPublications = GetAffectedPublications(repository, publishInfoWorkset);

                    // Returns with a warning, and nothing has been changed yet.
                    if (!affectedPublications.Any())
                    {
                        WriteWarning(GetNoPublishedItemsErrMessage());
                        return;
                    }

                    // Duplicate removal depends on the source kind: publication target rows match
                    // by target, and target type rows match by type.
                    if (SourceType == ItemType.PublicationTarget)
                    {
                        repository.RemoveDuplicateAkPublishStates(publishInfoWorkset.FromPublicationTarget,
                            publishInfoWorkset.ToPublicationTarget, publishInfoWorkset.ToTargetType,
                            PublicationId);
                    }
                    if (SourceType == ItemType.TargetType)
                    {
                        repository.RemoveDuplicateTargetTypePublishStates(SourceId, publishInfoWorkset.ToTargetType,
                            PublicationId);
                    }

                    var affectedRowsCount = repository.UpdatePublishStates(
                        publishInfoWorkset.ToTargetType,
                        publishInfoWorkset.FromPublicationTarget,
                        publishInfoWorkset.ToPublicationTarget, PublicationId);

                    // A zero count still reaches Complete, so any deletes made above are
                    // committed.
                    if (affectedRowsCount > 0)
                        WriteObject($"Repurposing finished successfully.{Environment.NewLine}{GetAffectedPublicationsMessage(affectedPublications)}{Environment.NewLine}Total number of Publish States updated: {affectedRowsCount}.");
                    else
                        WriteWarning($"No Publish States for tcm:0-{SourceId}-{SourceType.ToString("D")} were updated.");

                    // Reached only after every step succeeds; a thrown exception rolls back the
                    // whole conversion.
                    scope.Complete();
                }
            }
        }

        private string GetNoPublishedItemsErrMessage()
        {
            var publicationMessage = string.Empty;
            if (PublicationId.HasValue)
                publicationMessage = $" from Publication tcm:0-{PublicationId}-1";

            var errMessage = $"There are no items published{publicationMessage}";

            if (SourceType == ItemType.PublicationTarget)
                return $"{errMessage} to Publication Target tcm:0-{SourceId}-{SourceType.ToString("D")}";
            else
                return $"{errMessage} to Target Type tcm:0-{SourceId}-{SourceType.ToString("D")}";
        }

        /// <summary>
        /// Gets a list of Publications that will be affected by the conversion based on specified parameters.
        /// </summary>
        /// <param name="repository">A handle to an instance of <see cref="Repository"/> class.</param>
        /// <param name="publishInfoWorkset">A <see cref="PublishTargetWorkset"/> value converted by the user.</param>
        /// <returns>An enumerable collection of publication identifiers.</returns>
        private List<int> GetAffectedPublications(Repository repository, PublishTargetWorkset publishInfoWorkset)
        {
            return repository
                    .GetAffectedPublicationIds(publishInfoWorkset.FromPublicationTarget, PublicationId).ToList();
        }

        /// <summary>
        /// Checks that <see cref="SourceType"/> value is one of the expected ones. 
        /// </summary>
        /// <returns><see langword="true"/> if source type is one of: <see cref="ItemType.PublicationTarget"/> or <see cref="ItemType.TargetType"/>.</returns>
        private bool IsValidSourceTypeId()
        {
            if (SourceType == ItemType.PublicationTarget || SourceType == ItemType.TargetType)
                return true;

            ReportError($"Unexpected SourceType {SourceType}. Only {ItemType.PublicationTarget} or {ItemType.TargetType} item type is allowed.");
            return false;
        }

        /// <summary>
        /// Checks that a given item exists in the database.
        /// </summary>
        /// <param name="repository">A handle to an instance of <see cref="Repository"/> class.</param>
        /// <param name="id">An identifier of an item to validate for.</param>
        /// <param name="itemType">Type of an item to check.</param>
        /// <returns><see langword="true"/> if the item exists.</returns>
        private bool IsItemExist(Repository repository, int id, ItemType itemType)
        {
            if (repository.IsItemExist(id, itemType))
                return true;

            ReportError($"An item tcm:0-{id}-{itemType.ToString("D")} either does not exist or Target Type does not have associated Business Process Type.");
            return false;
        }

        /// <summary>
        /// Main method to build cmdlet output.
        /// </summary>
        /// <param name="publicationIds">Identifiers of the publications that will be affected by the conversion (optionally scoped by a specific publication <see cref="PublicationId"/>).</param>
        /// <returns>An instance of string representing output.</returns>
        private string GetAffectedPublicationsMessage(IEnumerable<int> publicationIds)
        {
            return
                $"Affected Publications: {string.Join(", ", publicationIds.Select(pubId => $"tcm:0-{pubId}-1"))}.";
        }

        #region Error handling

        /// <summary>
        /// Write non-terminating error.
        /// </summary>
        /// <param name="errorMessage">Error message to be used with <see cref="Cmdlet.WriteError(System.Management.Automation.ErrorRecord)"/>.</param>
        /// <param name="innerException">An occurred exception instance (if any).</param>
        private void ReportError(string errorMessage, Exception innerException = null)
        {
            WriteError(new ErrorRecord(new Exception(errorMessage, innerException), null, ErrorCategory.NotSpecified, this));
        }

        #endregion

        /// <summary>
        /// PowerShell calls this after binding static parameters, so DatabaseType decides which
        /// connection parameter set is offered.
        /// </summary>
        public object GetDynamicParameters()
        {
            switch (DatabaseType)
            {
                case DatabaseType.MsSql:
                    _connectParams = new SqlDatabaseConnectionParameters();
                        break;
                case DatabaseType.Oracle:
                    _connectParams = new OracleDatabaseConnectionParameters();
                    break;
                default:
                    // Other values add no dynamic parameters and leave _connectParams null, which
                    // ProcessRecord rejects.
                    return null;
            }

            return _connectParams;
        }
    }
}
