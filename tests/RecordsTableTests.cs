/*
 * Loads the records table twice through Replace with the flag set to false and the same date both
 * times. Versions are expected to be told apart only by input id, shown as code, amount, start id
 * and, when a records_end row exists, end id.
 */
using System;
using System.Data;
using Xunit;


namespace PrilaNex.AppModel.Sql.Tests
{
    public class RecordsTableTests : DatabaseTest
    {
        public RecordsTableTests() : base("test_records") { }

        long ReplaceRecords(params (string Code, double Amount)[] rows)
        {
            var table = new DataTable();
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("amount", typeof(double));
            foreach (var row in rows)
                table.Rows.Add(row.Code, row.Amount);
            // Passes a bare DataTableReader and the same date for both date arguments on every
            // call, so the loads differ only in their input ids.
            return ReplaceEntitiesOrRecords.Replace(Connection, false, Schema, "records", "audit", 7, Date(1), Date(1), null, table.CreateDataReader());
        }

        [Fact]
        public void ReplaceClosesChangedAndMissingRecords()
        {
            ReplaceRecords(("A", 1), ("B", 2), ("C", 3));
            // A is unchanged and stays open; B, changed, and C, absent, are expected to end with
            // id 2, and N starts at 2.
            ReplaceRecords(("A", 1), ("B", 20), ("N", 7));

            Assert.Equal(new[]
            {
                "A 1 1",
                "B 2 1 2",
                "B 20 2",
                "C 3 1 2",
                "N 7 2",
            }, Rows(@"select r.code, r.amount, r.start_input_id, re.end_input_id
from records r left join records_end re on r.id = re.id order by r.code, r.start_input_id"));
        }
    }
}
