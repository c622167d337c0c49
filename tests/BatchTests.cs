/*
 * Checks the batch argument of ReplaceEntities, a list of columns with allowed values. The tests
 * expect it to limit which existing rows a load may end, and they expect reader rows outside the
 * batch to throw InvalidOperationException naming the column and row. A batch column that the
 * table lacks is expected to throw ArgumentException.
 */
using System;
using Xunit;


namespace PrilaNex.AppModel.Sql.Tests
{
    public class BatchTests : DatabaseTest
    {
        public BatchTests() : base("test_batch") { }

        [Fact]
        public void BatchRestrictsTheReplaceToItsValues()
        {
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1), ("B", "north", 2), ("C", "south", 3)));
            // This load covers only region north: A, which is absent, is expected to end, and B
            // gets a new version, while C in the south stays open.
            var inputId = ReplaceEntities(Date(2), EntityReader(("B", "north", 20)), new[] { ("region", new object[] { "north" }) });

            Assert.Equal(new[]
            {
                "A 1 2026-01-01 1 2026-02-01 2",
                "B 2 2026-01-01 1 2026-02-01 2",
                "B 20 2026-02-01 2",
                "C 3 2026-01-01 1",
            }, EntityRows());
            // The audit row is expected to store the batch as a condition with a quoted column and
            // a literal value.
            Assert.Equal("(\"region\" = 'north')", Scalar($"select batch from audit where input_id = {inputId}"));
        }

        [Fact]
        public void DataReaderBaseRejectsARowOutsideTheBatch()
        {
            // Every batch admits A but not C, the second row, whose region is south; name 'n'
            // matches both rows, and the third batch allows a list of regions.
            var batches = new[]
            {
                new[] { ("region", new object[] { "north" }) },
                new[] { ("region", new object[] { "north" }), ("name", new object[] { "n" }) },
                new[] { ("region", new object[] { "north", "east" }) },
            };

            foreach (var batch in batches)
            {
                var exception = Assert.Throws<InvalidOperationException>(
                    () => ReplaceEntities(Date(1), EntityReader(("A", "north", 1), ("C", "south", 3)), batch));
                Assert.Contains("region in row 1", exception.Message);
            }
        }

        [Fact]
        public void BatchOnAColumnTheTableLacksThrows()
        {
            // colour is not a column of entity.
            Assert.Throws<ArgumentException>(
                () => ReplaceEntities(Date(1), EntityReader(("A", "north", 1)), new[] { ("colour", new object[] { "red" }) }));
        }
    }
}
