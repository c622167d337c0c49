/*
 * Gives each test class a fresh schema: the constructor opens a connection whose search path
 * starts with that schema, drops and recreates the schema, runs postgresql.sql into it and wraps
 * the connection in a ScopedDbConnection with the PostgreSQL dialect and no transaction. Helpers
 * run SQL on the same connection, turn query rows into space-joined strings to compare with
 * expected lists, build entity readers and call Replace with fixed audit table and actual-date
 * arguments. Dispose closes the connection, and the schema stays until the next run drops it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Npgsql;
using PrilaNex.AppModel.Sql;
using Xunit;

// The tests share the static UseTemporaryTables flag and the server's citext extension
[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace PrilaNex.AppModel.Sql.Tests
{
    /// <summary>
    /// Gives each test the shipped table layout, fresh, in the test class's own schema.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected readonly string Schema;
        protected readonly NpgsqlConnection Npgsql;
        protected readonly ScopedDbConnection Connection;

        protected DatabaseTest(string schema)
        {
            Schema = schema;
            var builder = new NpgsqlConnectionStringBuilder(
                Environment.GetEnvironmentVariable("REPLACE_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres;Database=postgres");
            // Unqualified table names in the helpers resolve to the test schema first.
            builder.SearchPath = schema + ",public";

            Npgsql = new NpgsqlConnection(builder.ConnectionString);
            Npgsql.Open();
            // The schema name is spliced into the SQL text; the subclasses pass fixed literal
            // names.
            Execute($"drop schema if exists {schema} cascade; create schema {schema};");
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "postgresql.sql")));
            // Reloads types after the script so that Npgsql knows types the script may create,
            // such as citext, which string parameters map to.
            Npgsql.ReloadTypes();
            Connection = new ScopedDbConnection(Npgsql, new PostgreSqlDialect());
        }

        public void Dispose() => Npgsql.Dispose();

        protected void Execute(string sql)
        {
            using var cmd = new NpgsqlCommand(sql, Npgsql);
            cmd.ExecuteNonQuery();
        }

        protected object Scalar(string sql)
        {
            using var cmd = new NpgsqlCommand(sql, Npgsql);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns each row of the query as its values joined by spaces, dates as yyyy-MM-dd.
        /// </summary>
        protected List<string> Rows(string sql)
        {
            using var cmd = new NpgsqlCommand(sql, Npgsql);
            using var reader = cmd.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount)
                    .Select(i => reader.GetValue(i) is DateTime d ? d.ToString("yyyy-MM-dd") : reader.GetValue(i).ToString())).TrimEnd());
            }
            return rows;
        }

        /// <summary>
        /// The table name is double-quoted, so mixed-case names like Entity work; start_input_id
        /// breaks ties between versions with the same start date.
        /// </summary>
        protected List<string> EntityRows(string table = "entity") => Rows($@"select e.code, e.price, e.start_date, e.start_input_id, et.end_date, et.end_input_id
from ""{table}"" e left join ""{table}_end"" et on e.id = et.id order by e.code, e.start_date, e.start_input_id");

        /// <summary>
        /// A reader over rows of code, region, name 'n', price and active true, in the entity table's columns.
        /// </summary>
        protected static IDataReader EntityReader(params (string Code, string Region, double Price)[] rows)
        {
            var table = new DataTable();
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("region", typeof(string));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("price", typeof(double));
            table.Columns.Add("active", typeof(bool));
            foreach (var row in rows)
                table.Rows.Add(row.Code, row.Region, "n", row.Price, true);
            // Returns a DataReaderBase rather than the bare DataTableReader; BatchTests expects
            // rows outside a batch to throw while they are read from it.
            return new DataReaderBase(table.CreateDataReader());
        }

        protected long ReplaceEntities(DateTime inputDate, IDataReader reader, (string Col, object[] Values)[] batch = null, LogExceptionDelegate log = null, bool dryRun = false, string table = "entity")
        {
            // Arguments are positional: audit table, a fixed user value and actual date, then the
            // batch, the reader, 0, the log and the dry-run flag.
            return ReplaceEntitiesOrRecords.Replace(Connection, true, Schema, table, "audit", 7, inputDate, new DateTime(2026, 12, 24), batch, reader, 0, log, dryRun);
        }

        /// <summary>
        /// Gives the first day of that month of a fixed year; a month outside 1 to 12 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected static DateTime Date(int month) => new DateTime(2026, month, 1);
    }
}
