/*
 * Runs the Convert-TcmPublishStates cmdlet in an in-process PowerShell runspace against a
 * PostgreSQL database, then reads PUBLISH_STATES back directly to see what changed. The
 * constructor reseeds the tables and builds a runspace with the module imported. Each test adds
 * its own rows with Sql, invokes the cmdlet through ConvertWithMsSql or Convert, and checks the
 * output, error or warning streams and the sorted row list. Sql, PublishStates and Open open a
 * fresh connection on each call, so no connection is shared with the cmdlet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Npgsql;
using Xunit;

namespace PublishingConfigurationHelper.Tests
{
    /// <summary>
    /// Runs Convert-TcmPublishStates as PowerShell binds it, with the built module imported, against the
    /// stand-in CM database that stubs/start-database.sh starts. Each test begins with empty tables and
    /// this data: Publications 1 and 2; Publication Targets 11 and 12, associated with Target Types 21
    /// and 22; one publish state of each Publication under 11 and 21.
    /// </summary>
    public class ConvertPublishStatesCommandTests : IDisposable
    {
        /// <summary>
        /// These environment values, with their fallbacks, feed both Open's direct connection and
        /// the cmdlet's server, database and login parameters, so both sides reach the same
        /// database.
        /// </summary>
        private static readonly string Port = Environment.GetEnvironmentVariable("CM_DB_PORT") ?? "5433";
        private static readonly string Database = Environment.GetEnvironmentVariable("CM_DB_NAME") ?? "cm";
        private static readonly string User = Environment.GetEnvironmentVariable("CM_DB_USER") ?? "cmuser";
        private static readonly string Password = Environment.GetEnvironmentVariable("CM_DB_PASSWORD") ?? "cmpassword";

        /// <summary>
        /// xUnit builds a new instance for each test, so the streams a test checks hold only what
        /// its own Invoke wrote.
        /// </summary>
        private readonly PowerShell _powerShell;

        public ConvertPublishStatesCommandTests()
        {
            // Emptying all six tables first means each test starts from the same rows, whatever an
            // earlier test's conversion changed. PublishStates reads the two seeded states back as
            // "100/1/11/21/" and "200/2/11/21/300".
            Sql(@"TRUNCATE PUBLICATIONS, PUBLICATION_TARGETS, TARGET_TYPES, PUB_TARGET_ASSOCIATIONS, PUBLISH_STATES, PUBLISH_TRANSACTIONS;
                  INSERT INTO PUBLICATIONS VALUES (1), (2);
                  INSERT INTO PUBLICATION_TARGETS VALUES (11), (12);
                  INSERT INTO TARGET_TYPES VALUES (21, 1), (22, 1);
                  INSERT INTO PUB_TARGET_ASSOCIATIONS VALUES (11, 21), (12, 22);
                  INSERT INTO PUBLISH_STATES VALUES (100, 16, 1, 11, 21, NULL), (200, 64, 2, 11, 21, 300);");

            // The built assembly is loaded from the test output folder, so the cmdlet resolves by
            // name as in an ordinary session.
            var initialSessionState = InitialSessionState.CreateDefault2();
            initialSessionState.ImportPSModule(Path.Combine(AppContext.BaseDirectory, "PublishingConfigurationHelper.dll"));
            _powerShell = PowerShell.Create(initialSessionState);
        }

        public void Dispose()
        {
            _powerShell.Dispose();
        }

        #region Jobs

        [Fact]
        public void PublicationTargetMovesAllPublicationsAndRemovesDuplicates()
        {
            // A duplicate of Publication 1's row under the destination, and a row there that differs
            // only in its template; a finished Publish Transaction does not block.
            Sql(@"INSERT INTO PUBLISH_STATES VALUES (100, 16, 1, 12, 22, NULL), (100, 16, 1, 12, 22, 400);
                  INSERT INTO PUBLISH_TRANSACTIONS VALUES (1, 11, 5)");

            // Before the run the rows are 100/1/11/21/, 200/2/11/21/300, 100/1/12/22/ and
            // 100/1/12/22/400. Target 12 is the one associated with type 22, so the rows under 11
            // move there. The moved 100 row collides with 100/1/12/22/ and only one copy is kept,
            // which leaves three rows and a count of 2.
            var output = ConvertWithMsSql(11, "PublicationTarget", 22);

            // The alternation accepts both orders of the two affected Publications, because the
            // assertion does not fix their order.
            Assert.Matches(@"^Repurposing finished successfully\.\r?\nAffected Publications: tcm:0-(1-1, tcm:0-2|2-1, tcm:0-1)-1\.\r?\nTotal number of Publish States updated: 2\.$", Assert.Single(output));
            Assert.Equal(new[] { "100/1/12/22/", "100/1/12/22/400", "200/2/12/22/300" }, PublishStates());
        }

        [Fact]
        public void TargetTypeMovesItsRowsAndRemovesDuplicatesUnderDestinationTargetType()
        {
            // The duplicate is found by its Target Type, whatever its Publication Target.
            Sql("INSERT INTO PUBLISH_STATES VALUES (200, 64, 2, 11, 22, 300)");

            // Both rows under type 21 move to 12/22. The extra 200/2/11/22/300 row matches the
            // moved 200 row by Target Type, although its Publication Target is 11, so it is the
            // one removed.
            var output = ConvertWithMsSql(21, "TargetType", 22);

            Assert.EndsWith("Total number of Publish States updated: 2.", Assert.Single(output));
            Assert.Equal(new[] { "100/1/12/22/", "200/2/12/22/300" }, PublishStates());
        }

        [Fact]
        public void PublicationIdLimitsTheConversionToThatPublication()
        {
            // Another Target Type used by Publication 2 alone does not make the mapping ambiguous.
            Sql(@"INSERT INTO TARGET_TYPES VALUES (23, 1);
                  INSERT INTO PUBLISH_STATES VALUES (201, 64, 2, 11, 23, NULL)");

            // Only row 100 moves. Row 201 under type 23 belongs to Publication 2 and stays as it
            // is, along with row 200.
            var output = ConvertWithMsSql(11, "PublicationTarget", 22, "PublicationId", 1);

            Assert.Contains("Affected Publications: tcm:0-1-1.", Assert.Single(output));
            Assert.Equal(new[] { "100/1/12/22/", "200/2/11/21/300", "201/2/11/23/" }, PublishStates());
        }

        [Fact]
        public void OracleConvertsInTheNamedSchema()
        {
            var output = Convert("Oracle", "NetServiceName", $"127.0.0.1:{Port}/{Database}", "SchemaName", User.ToUpperInvariant(),
                "SourceId", 11, "SourceType", "PublicationTarget", "DestinationTargetTypeId", 22);

            Assert.StartsWith("Repurposing finished successfully.", Assert.Single(output));
            Assert.Equal(new[] { "100/1/12/22/", "200/2/12/22/300" }, PublishStates());
        }

        #endregion

        #region Rules

        /// <summary>
        /// Each case supplies setup SQL, source id, source type, destination type, optional
        /// Publication and the expected error pattern. Ids show as tcm:0-id-code: Publication
        /// Target 11 gives tcm:0-11-65537, Target Type 23 gives tcm:0-23-65538 and Publication 3
        /// gives tcm:0-3-1.
        /// </summary>
        [Theory]
        [InlineData("INSERT INTO PUBLISH_TRANSACTIONS VALUES (2, 11, 1)", 11, "PublicationTarget", 22, null, @"^Unfinished Publish Transactions were detected for tcm:0-11-65537\.")]
        [InlineData("INSERT INTO TARGET_TYPES VALUES (23, 1); INSERT INTO PUBLISH_STATES VALUES (101, 16, 1, 11, 23, NULL)", 11, "PublicationTarget", 22, null, @"^Multiple target types .* Multiple Target Type ids are: tcm:0-(21-65538,tcm:0-23|23-65538,tcm:0-21)-65538\.$")]
        [InlineData("", 13, "PublicationTarget", 22, null, @"^An item tcm:0-13-65537 either does not exist")]
        [InlineData("", 23, "TargetType", 22, null, @"^An item tcm:0-23-65538 either does not exist")]
        [InlineData("INSERT INTO TARGET_TYPES VALUES (23, NULL)", 11, "PublicationTarget", 23, null, @"^An item tcm:0-23-65538 either does not exist or Target Type does not have associated Business Process Type\.$")]
        [InlineData("", 11, "PublicationTarget", 22, 3, @"^Publication tcm:0-3-1 does not exist\.$")]
        [InlineData("", 21, "TargetType", 21, null, @"^Source and destination Target Types cannot be the same\.$")]
        public void RefusesWithAnErrorAndChangesNothing(string setup, int sourceId, string sourceType, int destinationTargetTypeId, int? publicationId, string error)
        {
            // An empty setup string skips the database call.
            if (setup.Length > 0)
                Sql(setup);
            // The snapshot lets the last assertion show that a refusal leaves every row as it was.
            var before = PublishStates();
            // PublicationId is added as a name/value pair only when the case has one.
            var publicationParameter = publicationId.HasValue ? new object[] { "PublicationId", publicationId.Value } : new object[0];

            var output = ConvertWithMsSql(sourceId, sourceType, destinationTargetTypeId, publicationParameter);

            Assert.Empty(output);
            // These refusals reach the error stream instead of throwing, which is why Invoke
            // returns and the output is empty.
            Assert.Matches(error, Assert.Single(_powerShell.Streams.Error).Exception.Message);
            Assert.Equal(before, PublishStates());
        }

        [Fact]
        public void WarnsAndChangesNothingWhenNothingWasPublishedFromTheSource()
        {
            // The seed data has no publish states under Target 12, so the cmdlet writes a warning,
            // not an error.
            var output = ConvertWithMsSql(12, "PublicationTarget", 21);

            Assert.Empty(output);
            Assert.Empty(_powerShell.Streams.Error);
            Assert.Equal("There are no items published to Publication Target tcm:0-12-65537", Assert.Single(_powerShell.Streams.Warning).Message);
            Assert.Equal(new[] { "100/1/11/21/", "200/2/11/21/300" }, PublishStates());
        }

        [Fact]
        public void RefusesSchemaNameWithCharactersOutsideLettersDigitsAndUnderscoreDollarHash()
        {
            // Unlike the refusals above, this one throws out of Invoke as a
            // CmdletInvocationException.
            var exception = Assert.Throws<CmdletInvocationException>(() => Convert("Oracle",
                "NetServiceName", $"127.0.0.1:{Port}/{Database}", "SchemaName", User + ";DROP",
                "SourceId", 11, "SourceType", "PublicationTarget", "DestinationTargetTypeId", 22));

            Assert.Contains("Schema name contains invalid characters.", exception.Message);
            Assert.Equal(new[] { "100/1/11/21/", "200/2/11/21/300" }, PublishStates());
        }

        #endregion

        private List<string> ConvertWithMsSql(int sourceId, string sourceType, int destinationTargetTypeId, params object[] more)
        {
            var parameters = new object[] { "Server", $"127.0.0.1,{Port}", "DatabaseName", Database,
                "SourceId", sourceId, "SourceType", sourceType, "DestinationTargetTypeId", destinationTargetTypeId };
            return Convert("MsSql", parameters.Concat(more).ToArray());
        }

        /// <summary>
        /// Runs the cmdlet with -DatabaseType, the login and the given name/value pairs, and returns its output.
        /// </summary>
        private List<string> Convert(string databaseType, params object[] parameters)
        {
            _powerShell.AddCommand("Convert-TcmPublishStates")
                .AddParameter("DatabaseType", databaseType)
                .AddParameter("User", User)
                .AddParameter("Password", Password);
            // Even positions hold parameter names and the following position holds each value.
            for (var i = 0; i < parameters.Length; i += 2)
                _powerShell.AddParameter((string)parameters[i], parameters[i + 1]);

            // Each result object is turned into text with ToString so that tests can compare plain
            // strings.
            return _powerShell.Invoke().Select(result => result.ToString()).ToList();
        }

        /// <summary>
        /// Publish states as "REFERENCE_ID/PUBLICATION_ID/PUBLICATION_TARGET_ID/TARGET_TYPE_ID/TEMPLATE_REFERENCE_ID", sorted.
        /// </summary>
        private static List<string> PublishStates()
        {
            var rows = new List<string>();
            using (var connection = Open())
            using (var command = new NpgsqlCommand("SELECT REFERENCE_ID, PUBLICATION_ID, PUBLICATION_TARGET_ID, TARGET_TYPE_ID, TEMPLATE_REFERENCE_ID FROM PUBLISH_STATES", connection))
            using (var reader = command.ExecuteReader())
            {
                // A NULL template prints as empty, which is why rows such as "100/1/11/21/" end
                // with a slash.
                while (reader.Read())
                    rows.Add($"{reader[0]}/{reader[1]}/{reader[2]}/{reader[3]}/{reader[4]}");
            }
            // An ordinal sort makes the list independent of the order in which the database
            // returns rows.
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }

        private static void Sql(string statements)
        {
            using (var connection = Open())
            using (var command = new NpgsqlCommand(statements, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection($"Host=127.0.0.1;Port={Port};Database={Database};Username={User};Password={Password}");
            connection.Open();
            return connection;
        }
    }
}
