/*
 * Checks how successive entity loads version rows, read through EntityRows as code, price, start
 * date and start id, plus end date and end id when an entity_end row exists. Input ids are
 * expected to count up from 1 per fresh schema. The cases cover a load after the last one, a table
 * name that needs quoting, and a load dated between two earlier loads.
 */
using Xunit;


namespace PrilaNex.AppModel.Sql.Tests
{
    public class EntityTableTests : DatabaseTest
    {
        public EntityTableTests() : base("test_entity") { }

        [Fact]
        public void LoadAfterTheLastOneClosesChangedAndMissingRows()
        {
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1), ("B", "north", 2), ("C", "north", 3)));
            // A is unchanged and stays open; B's new price ends version 1 and starts another; C is
            // absent and ends; N is new. Every end carries the second load's date and id 2.
            var inputId = ReplaceEntities(Date(2), EntityReader(("A", "north", 1), ("B", "north", 20), ("N", "north", 7)));

            Assert.Equal(2, inputId);
            Assert.Equal(new[]
            {
                "A 1 2026-01-01 1",
                "B 2 2026-01-01 1 2026-02-01 2",
                "B 20 2026-02-01 2",
                "C 3 2026-01-01 1 2026-02-01 2",
                "N 7 2026-02-01 2",
            }, EntityRows());
        }

        [Fact]
        public void ATableNameThatNeedsQuotingIsReplaced()
        {
            // "like ... including all" copies entity's columns, defaults, constraints and indexes;
            // without quotes the names would fold to lowercase entity.
            Execute(@"create table ""Entity"" (like entity including all); create table ""Entity_end"" (like entity_end including all);");
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1), ("B", "north", 2)), table: "Entity");
            ReplaceEntities(Date(2), EntityReader(("A", "north", 10)), table: "Entity");

            // B is absent from the second load, so it ends with A's old version.
            Assert.Equal(new[] { "A 1 2026-01-01 1 2026-02-01 2", "A 10 2026-02-01 2", "B 2 2026-01-01 1 2026-02-01 2" }, EntityRows("Entity"));
        }

        [Fact]
        public void RetrospectiveLoadEndsItsVersionsAtTheLaterLoad()
        {
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1), ("B", "north", 2), ("C", "north", 3), ("E", "north", 5)));
            ReplaceEntities(Date(3), EntityReader(("A", "north", 1), ("B", "north", 2), ("C", "north", 3), ("E", "north", 50)));
            // This load, with id 3, is dated month 2 but arrives after the month-3 load with id 2.
            // B's price of 20 is expected to run from month 2 to month 3 before price 2 reopens, C
            // ends at month 2 and reopens at month 3, and N ends at month 3. E's first version is
            // expected to end at month 2 while keeping end id 2.
            ReplaceEntities(Date(2), EntityReader(("A", "north", 1), ("B", "north", 20), ("E", "north", 6), ("N", "north", 7)));

            Assert.Equal(new[]
            {
                "A 1 2026-01-01 1",
                "B 2 2026-01-01 1 2026-02-01 3",
                "B 20 2026-02-01 3 2026-03-01 3",
                "B 2 2026-03-01 3",
                "C 3 2026-01-01 1 2026-02-01 3",
                "C 3 2026-03-01 3",
                "E 5 2026-01-01 1 2026-02-01 2",
                "E 6 2026-02-01 3 2026-03-01 3",
                "E 50 2026-03-01 2",
                "N 7 2026-02-01 3 2026-03-01 3",
            }, EntityRows());
        }
    }
}
