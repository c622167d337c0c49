/*
 * Checks pieces of ReplaceEntitiesOrRecords on a fresh schema: GetInputId's audit rows and
 * numbering, the types MapToNpgsqlDbType accepts, column matching between the reader and the table
 * in both directions, and the debug messages a replace sends to its log delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NpgsqlTypes;
using Xunit;


namespace PrilaNex.AppModel.Sql.Tests
{
    public class ReplaceTests : DatabaseTest
    {
        public ReplaceTests() : base("test_replace") { }

        [Fact]
        public void GetInputIdWritesTheAuditRow()
        {
            // The asserted row shows the date arguments going to input_date and actual_date, the
            // number to user_id and the string to batch; ids count up from 1.
            var first = ReplaceEntitiesOrRecords.GetInputId(Connection, Schema, "audit", 7, Date(1), Date(2), "(\"region\" = 'north')", 0);
            var second = ReplaceEntitiesOrRecords.GetInputId(Connection, Schema, "audit", 8, Date(3), Date(4), "", 0);

            // The empty batch prints as nothing after trimming, whether it is stored as an empty
            // string or as null.
            Assert.Equal(new[] { "1 2026-01-01 7 2026-02-01 (\"region\" = 'north')", "2 2026-03-01 8 2026-04-01" },
                Rows("select input_id, input_date, user_id, actual_date, batch from audit order by input_id"));
            Assert.Equal((1, 2), (first, second));
        }

        [Fact]
        public void MapToNpgsqlDbTypeMapsTheSupportedTypes()
        {
            Assert.Equal(NpgsqlDbType.Citext, ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(string)));
            Assert.Equal(NpgsqlDbType.Timestamp, ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(DateTime)));
            Assert.Equal(NpgsqlDbType.Double, ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(double)));
            Assert.Equal(NpgsqlDbType.Boolean, ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(bool)));
            Assert.Equal(NpgsqlDbType.Bigint, ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(long)));
            // int has no mapping, so an Int32 reader column is expected to be rejected rather than
            // widened to Bigint.
            Assert.Throws<InvalidOperationException>(() => ReplaceEntitiesOrRecords.MapToNpgsqlDbType(typeof(int)));
        }

        [Fact]
        public void AReaderColumnTheTableLacksThrows()
        {
            var table = new DataTable();
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("colour", typeof(string));
            table.Rows.Add("A", "red");

            // colour has no matching column in entity.
            Assert.Throws<InvalidOperationException>(() => ReplaceEntities(Date(1), table.CreateDataReader()));
        }

        [Fact]
        public void ATableColumnTheReaderLacksThrows()
        {
            var table = new DataTable();
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("price", typeof(double));
            table.Rows.Add("A", 1.0);

            // The reader has code and price but lacks entity's region, name and active columns.
            Assert.Throws<InvalidOperationException>(() => ReplaceEntities(Date(1), table.CreateDataReader()));
        }

        [Fact]
        public void TheLogReceivesTheDebugMessagesOfAReplace()
        {
            var messages = new List<string>();
            // Every message is expected to carry Debug severity; the exception argument is
            // ignored.
            ReplaceEntities(Date(1), EntityReader(("A", "north", 1)), log: (severity, exception, message) =>
            {
                Assert.Equal(LogSeverity.Debug, severity);
                messages.Add(message);
            });

            // Assert.Contains on a list needs exact string equality, so these messages must match
            // word for word.
            Assert.Contains("Starting replace for entity", messages);
            Assert.Contains("Step 4 complete", messages);
            Assert.Contains("Replace complete table:entity", messages);
        }
    }
}
