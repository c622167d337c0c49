/*
 * Checks the staging tables a replace builds, named after the table and input id with __t and __f
 * suffixes. A dry run is expected to use up the next id and keep both tables queryable while
 * entity stays unchanged. With UseTemporaryTables off, the tables are expected to be unlogged
 * tables in the test schema.
 */
using Xunit;


namespace PrilaNex.AppModel.Sql.Tests
{
    public class StagingTests : DatabaseTest
    {
        public StagingTests() : base("test_staging") { }

        [Fact]
        public void DryRunKeepsTheStagedRowsAndLeavesTheTables()
        {
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1)));
            var before = EntityRows();

            // Even a dry run is expected to take input id 2.
            var inputId = ReplaceEntities(Date(2), EntityReader(("A", "north", 10), ("B", "north", 2)), dryRun: true);

            Assert.Equal(2, inputId);
            Assert.Equal(before, EntityRows());
            Assert.Equal(new[] { "A 10 2026-02-01 2", "B 2 2026-02-01 2" },
                Rows($"select code, price, start_date, start_input_id from entity__t{inputId} order by code"));
            Assert.Equal(new[] { "A 1 2026-01-01 1" },
                Rows($"select code, price, start_date, start_input_id from entity__f{inputId}"));
        }

        [Fact]
        public void WithoutTemporaryTablesTheReplaceStagesInUnloggedTables()
        {
            // The flag is static and shared by all tests, which run one at a time under the
            // assembly attribute; the finally block restores it even when an assertion fails.
            ReplaceEntitiesOrRecords.UseTemporaryTables = false;
            try
            {
                ReplaceEntities(Date(1), EntityReader(("A", "north", 1)));
                var inputId = ReplaceEntities(Date(2), EntityReader(("A", "north", 10)));

                Assert.Equal(new[] { "A 1 2026-01-01 1 2026-02-01 2", "A 10 2026-02-01 2" }, EntityRows());
                // relpersistence 'u' in pg_class marks an unlogged table; the namespace filter
                // expects the tables in the test schema.
                Assert.Equal(new[] { "u", "u" }, Rows($@"select relpersistence from pg_class
where relnamespace = '{Schema}'::regnamespace and relname in ('entity__t{inputId}', 'entity__f{inputId}')"));
            }
            finally
            {
                ReplaceEntitiesOrRecords.UseTemporaryTables = true;
            }
        }
    }
}
