/*
 * Sets up a PostgreSQL connection from the REPLACE_CONNECTION environment variable, or a local
 * default, and rebuilds the example schema from postgresql.sql next to the binary. It then runs
 * two loads of the entity table through ReplaceEntitiesOrRecords.Replace on one ScopedDbConnection
 * and prints the joined entity and entity_end rows after each load. Setup runs on its own
 * connection, which is disposed before the load connection opens. The second load keeps A, changes
 * B's price, leaves out C and adds D, so the two printouts can be compared.
 */
using System;
using System.Data;
using System.IO;
using Npgsql;
using PrilaNex.AppModel.Sql;


namespace PrilaNex.AppModel.Sql.Example
{
    /// <summary>
    /// Loads the entity table twice through ReplaceEntitiesOrRecords.Replace and prints its rows.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var builder = new NpgsqlConnectionStringBuilder(
                Environment.GetEnvironmentVariable("REPLACE_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres;Database=postgres");
            // Putting example first lets the unqualified entity and entity_end names in Load's
            // query resolve to this schema, while public stays reachable after it.
            builder.SearchPath = "example,public";

            // Apply the schema in a schema of the example's own
            using (var setup = new NpgsqlConnection(builder.ConnectionString))
            {
                setup.Open();
                // The cascade drop clears tables left by an earlier run, so every run starts from
                // an empty schema.
                Execute(setup, "drop schema if exists example cascade; create schema example;");
                // The script is read from the output directory, so it must be copied there; a
                // missing file throws before any load runs.
                Execute(setup, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "postgresql.sql")));
                // Have Npgsql see the citext type in case the schema has just created it
                setup.ReloadTypes();
            }

            // Both loads and their queries use this single connection; because no transaction is
            // passed, ScopedDbConnection sets a null transaction on each command.
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            var scoped = new ScopedDbConnection(connection, new PostgreSqlDialect());

            Load(scoped, new DateTime(2026, 1, 1), ("A", 10.0), ("B", 20.0), ("C", 30.0));
            // This load is one month later: A is unchanged, B's price goes from 20 to 25, C is
            // absent and D is new.
            Load(scoped, new DateTime(2026, 2, 1), ("A", 10.0), ("B", 25.0), ("D", 40.0));
        }

        static void Load(ScopedDbConnection connection, DateTime inputDate, params (string Code, double Price)[] rows)
        {
            var table = new DataTable();
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("region", typeof(string));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("price", typeof(double));
            table.Columns.Add("active", typeof(bool));
            foreach (var row in rows)
                table.Rows.Add(row.Code, "north", "Item " + row.Code, row.Price, true);

            // The reader is wrapped in a DataReaderBase with no RowValidator, so the rows pass
            // through as read; the returned value is printed as the load's id.
            var inputId = ReplaceEntitiesOrRecords.Replace(
                connection, true, "example", "entity", "audit", 1, inputDate, DateTime.Now, null,
                new DataReaderBase(table.CreateDataReader()));

            Console.WriteLine($"After load {inputId} on {inputDate:yyyy-MM-dd}:");
            Console.WriteLine("code  price  start       start_input_id  end         end_input_id");
            // The left join keeps entity rows that have no entity_end match, and their end columns
            // read as DBNull.
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"select e.code, e.price, e.start_date, e.start_input_id, et.end_date, et.end_input_id
from entity e left join entity_end et on e.id = et.id
order by e.code, e.start_date";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Column 4 is checked for DBNull because GetDateTime throws on null; columns 3 and
                // 5 go through the indexer, and a DBNull there prints as an empty string.
                Console.WriteLine($"{reader[0],-5} {reader[1],-6} {reader.GetDateTime(2):yyyy-MM-dd}  {reader[3],-14}  {(reader.IsDBNull(4) ? "" : reader.GetDateTime(4).ToString("yyyy-MM-dd")),-10}  {reader[5]}");
            }
            Console.WriteLine();
        }

        static void Execute(NpgsqlConnection connection, string sql)
        {
            using var cmd = new NpgsqlCommand(sql, connection);
            cmd.ExecuteNonQuery();
        }
    }
}
