/*
 * Replaces the current contents of a versioned table, or of a batch slice of it, with the rows of
 * a data reader, on PostgreSQL or SQL Server. Replace first writes an audit row to obtain an input
 * id. It then bulk-loads the reader into a working table whose start_input_id and start_date come
 * from the input, and copies the rows currently in effect into a snapshot table indexed on the
 * match columns. The two tables are compared by key: new or changed rows are inserted into the
 * main table, and superseded or vanished rows are closed by writing end_input_id, plus end_date
 * for entity tables, into the companion "_end" table keyed by id. Entity uploads dated before an
 * existing later start date take a retrospective path that splits affected rows at that later
 * date. The steps must run in this order, because each reads the working, snapshot and inserted-id
 * tables that earlier steps create, all named after the input id.
 */
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Npgsql;


namespace PrilaNex.AppModel.Sql
{
    public static class ReplaceEntitiesOrRecords
    {
        /// <summary>
        /// Process-wide switch read once per Replace call. When it is false, or during a dry run,
        /// the working tables are ordinary tables (unlogged on PostgreSQL, no # prefix on SQL
        /// Server) rather than session temporary tables. It is volatile so that a change made on
        /// another thread is seen by the next call.
        /// </summary>
        public static volatile bool UseTemporaryTables = true;

        /// <summary>
        /// Maps a reader field type to the type written into the PostgreSQL binary COPY stream,
        /// sending strings as citext rather than text. Only string, DateTime, double, bool and long
        /// are accepted; any other type, such as int or decimal, throws InvalidOperationException.
        /// SaveDataFromDataReaderToTempTable calls this while preparing its columns, so an
        /// unsupported column fails before any row is copied.
        /// </summary>
        public static NpgsqlDbType MapToNpgsqlDbType(Type type)
        {
            if (type == typeof(string))
                return NpgsqlDbType.Citext;
            else if (type == typeof(DateTime))
                return NpgsqlDbType.Timestamp;
            else if (type == typeof(double))
                return NpgsqlDbType.Double;
            else if (type == typeof(bool))
                return NpgsqlDbType.Boolean;
            else if (type == typeof(long))
                return NpgsqlDbType.Bigint;
            else
                throw new InvalidOperationException($"Unsupported type: {type}");
        }

        /// <summary>
        /// Returns the schema of the table including the primary key information,
        /// together with the data adapter used to read it.
        /// </summary>
        /// <param name="schemaName">The name of the schema in the database tables.</param>
        /// <param name="tableName">The name of the table to return the schema for.</param>
        /// <param name="connection">The connection to use.</param>
        /// <param name="commandTimeout">The command timeout to set on the command.</param>
        static (DataTable, DbDataAdapter) GetTableSchema(
            string schemaName,
            string tableName,
            ScopedDbConnection connection,
            DbProviderFactory factory,
            ISqlDialect dialect,
            int commandTimeout)
        {
            // Local helper that quotes each identifier by the dialect's rule; the same Q helper,
            // and P for parameter placeholders, recurs in every method below.
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);

            var adapter = factory.CreateDataAdapter();

            // The base DbDataAdapter setter rejects batch sizes other than 1 with
            // NotSupportedException, so the empty catch lets providers without batching keep their
            // default. Replace discards the adapter, so this setting has no effect there.
            try
            {
                adapter.UpdateBatchSize = 250;
            }
            catch
            {

            }

            adapter.SelectCommand = connection.CreateCommand();
            adapter.SelectCommand.CommandText = $"select * from {Q(schemaName)}.{Q(tableName)}";
            adapter.SelectCommand.CommandTimeout = commandTimeout;
            adapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
            adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;

            var table = new DataTable();
            // FillSchema runs the select with schema-only behaviour, so no rows are fetched.
            // Because MissingSchemaAction is AddWithKey, the returned table's PrimaryKey is
            // populated, and Replace relies on it to pick the match columns. A missing table makes
            // this throw before anything is written.
            adapter.FillSchema(table, SchemaType.Source);

            return (table, adapter);
        }

        private static string CreateTempTable(
            string schemaName,
            string tableName,
            List<string> columnNames,
            ScopedDbConnection connection,
            long inputId,
            List<string> keyColumns,
            bool useTemporaryTables)
        {
            // Creates an empty working table that will receive the uploaded rows, with exactly the
            // given columns and with types taken from the main table left-joined to its "_end"
            // table. The name is the table name plus "__t" plus the input id: for example,
            // "orders" with input 42 gives "orders__t42", or "#orders__t42" as a SQL Server
            // session temp table.
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);

            var endTableName = tableName + "_end";

            string columns = string.Join(", ", columnNames.Select(t => Q(t)));

            var cmd = connection.CreateCommand();
            var sqlServerTemp = useTemporaryTables && dialect is SqlServerDialect ? "#" : "";
            string tempTable = $"{sqlServerTemp}{tableName}__t{inputId:0}";
            
            // Dropping first lets the create below succeed even when a table of that name remains
            // in the database or session.
            cmd.CommandText = $"drop table if exists {Q(tempTable)}";
            cmd.ExecuteNonQuery();



            // PostgreSQL builds the table from a select with limit 0, so only column definitions
            // are copied. A "temp" table disappears with the session, while an "unlogged" one,
            // which a dry run gets, is an ordinary table and outlives the call.
            if (dialect is PostgreSqlDialect)
            {
                // PostgreSQL
                var temp = useTemporaryTables ? "temp" : "unlogged";
                cmd.CommandText = @$"create {temp} table {Q(tempTable)} as 
select {columns} 
from {Q(schemaName)}.{Q(tableName)} as mt
left join {Q(schemaName)}.{Q(endTableName)} et
on mt.{Q("id")} = et.{Q("id")}
limit 0
";
                cmd.ExecuteNonQuery();
            }
            else if (dialect is SqlServerDialect)
            {

                // select into with a predicate that is never true gives an empty table with the
                // source column types, since SQL Server has no create-table-as form.
                cmd.CommandText = @$"select {columns} into {Q(tempTable)}
from {Q(schemaName)}.{Q(tableName)} as mt
left join {Q(schemaName)}.{Q(endTableName)} as et
on mt.{Q("id")} = et.{Q("id")}
where 1 = 0
";
                cmd.ExecuteNonQuery();
            }

            return tempTable;
        }

        private static string CreateTempInsertedTableForSQLServer(
           string schemaName,
           string tableName,
           List<string> columnNames,
           ScopedDbConnection connection,
           long inputId,
           bool useTemporaryTables)
        {
            // The table is only created on SQL Server, where it receives the ids and key columns
            // of rows inserted into the main table through OUTPUT ... INTO, in place of the
            // returning CTEs used on PostgreSQL. For other dialects, only the name is computed and
            // returned.
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);

            var sqlServerTemp = useTemporaryTables && dialect is SqlServerDialect ? "#" : "";
            string tempTableInserted = $"{sqlServerTemp}{tableName}__i{inputId:0}";

            if (dialect is SqlServerDialect)
            {
                string columns = string.Join(", ", columnNames.Select(t => Q(t)));
                var cmd = connection.CreateCommand();
                cmd.CommandText = $"drop table if exists {Q(tempTableInserted)}";
                cmd.ExecuteNonQuery();
                // id is cast to bigint and placed first. Replace prepends "id" to the column list
                // it uses for OUTPUT INTO, which fills this table by position, so the two orders
                // must stay in step.
                cmd.CommandText = $@"select cast(id as bigint) as id, {columns} into {Q(tempTableInserted)}
from {Q(schemaName)}.{Q(tableName)} as mt
where 1 = 0
";
                cmd.ExecuteNonQuery();

            }

            return tempTableInserted;
        }



        /// <summary>
        /// Returns a dictionary mapping the data column names to their indices
        /// in the data reader.
        /// </summary>
        /// <param name="schemaName">The name of the schema in the database tables.</param>
        /// <param name="tableName">The name of the table to return the schema for.</param>
        /// <param name="columns">The list of columns in the table.</param>
        /// <param name="dataReader">The data reader to map from.</param>
        static Dictionary<string, int> GetColumnMapsDictionary(
            string schemaName,
            string tableName,
            List<string> columns,
            IDataReader dataReader,
            bool isEntityTable)
        {
            int fieldCount = dataReader.FieldCount;

            // Maps each data column the reader supplies to its reader ordinal. Bookkeeping columns
            // are skipped because their values come from the input rather than the reader. A
            // reader column the table lacks throws, and a name repeated in the reader makes
            // Dictionary.Add throw ArgumentException; a table column that the reader omits is not
            // detected here.
            var dict = new Dictionary<string, int>();
            // The table's column names, built once so each reader column is checked in constant
            // time; ToDictionary throws if the list repeats a name.
            Dictionary<string, int> colIndices = columns
                .Select((c, i) => (c, i))
                .ToDictionary(p => p.c, p => p.i);

            for (int i = 0; i < fieldCount; ++i)
            {
                var colName = dataReader.GetName(i);

                if (isEntityTable && (colName == "start_date" || colName == "end_date"))
                {
                    // This column is excluded when loading so should be skipped.
                    continue;
                }

                // skipping start_input_id, end_input_id, id, uid
                if (colName == "start_input_id" ||
                    colName == "end_input_id" ||
                    colName == "id" ||
                    colName == "uid")
                {
                    continue;
                }
                else // parsing data columns
                {
                    if (!colIndices.TryGetValue(colName, out _))
                        throw new InvalidOperationException($"The column {colName} does not exist in the table {schemaName}.{tableName}");
                    // Add rather than an indexer, so a duplicate reader column name fails instead
                    // of silently overwriting the first ordinal.
                    dict.Add(colName, i);
                }
            }

            return dict;
        }



        public static long GetInputId(
            ScopedDbConnection connection,
            string schemaName,
            string auditTableName,
            long userId,
            DateTime inputDate,
            DateTime actualDate,
            string batch,
            int commandTimeout)
        {
            // Inserts one audit row and returns its generated input_id, which tags every row this
            // upload writes and names the working tables. SQL Server returns the key through
            // output inserted, and other dialects through returning. The batch argument receives
            // the SQL filter text built by Replace, or an empty string when there is no batch.
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);
            string P(string identifier) => dialect.PlaceHolder(identifier);

            var cmd = connection.CreateCommand();

            // Build command via parameters
            var output = dialect is SqlServerDialect ? " output inserted.input_id" : "";
            var returning = dialect is SqlServerDialect ? "" : " returning input_id";
            cmd.CommandText = $"insert into {Q(schemaName)}.{Q(auditTableName)} (input_date, user_id, actual_date, batch){output} values ({P("input_date")}, {P("user_id")}, {P("actual_date")}, {P("batch")}){returning}";
            cmd.AddParameter("input_date", inputDate);
            cmd.AddParameter("user_id", userId);
            cmd.AddParameter("actual_date", actualDate);
            cmd.AddParameter("batch", batch);
            cmd.CommandTimeout = commandTimeout;

            // ExecuteScalar returns the boxed key, and the unboxing cast needs a 64-bit value, so
            // a 32-bit input_id column would throw InvalidCastException.
            return (long)cmd.ExecuteScalar();
        }



        private static void ValidateBatchConditions(
            (string Col, object[] Values)[] batch, 
            IDataReader dataReader, 
            Dictionary<string, int> colMapsDict,
            ISqlDialect dialect)
        {
            // Installs a per-row check on readers derived from DataReaderBase, so every uploaded
            // row must carry the batch values; other reader types get no check. With no batch,
            // there is no restriction and no validator. Each batch column is looked up in
            // colMapsDict, so a batch column the reader does not supply throws
            // KeyNotFoundException here, before any row is read.
            if (batch == null || batch.Length == 0)
                return;

            if (dataReader is DataReaderBase dataReaderBase)
            {
                // Captured by the validator closure and incremented on each call, so messages
                // report a zero-based row number: the first row checked is row 0.
                long rowIndex = -1;

                // Fast path for the common single-column, single-value batch; the ordinal and
                // value are resolved once, outside the closure.
                if (batch.Length == 1 && batch[0].Values.Length == 1)
                {
                    var colIndex = colMapsDict[batch[0].Col];
                    // A null batch value becomes DBNull.Value so that it matches database nulls
                    // from the reader. Equals is object equality, so the types must agree too: a
                    // batch value boxed as int never equals a reader long holding the same number.
                    var value = batch[0].Values[0] ?? DBNull.Value;
                    

                    dataReaderBase.RowValidator = (record) =>
                    {
                        rowIndex++;
                        if (!value.Equals(record.GetValue(colIndex)))
                            throw new InvalidOperationException($"Value of {batch[0].Col} in row {rowIndex} does not match the batch value {value}");
                    };
                }
                else if (batch.Length == 2 && batch[0].Values.Length == 1 && batch[1].Values.Length == 1)
                {
                    // The same check unrolled for exactly two single-valued columns; the first
                    // mismatching column in a row raises the exception.
                    var colIndex1 = colMapsDict[batch[0].Col];
                    var colIndex2 = colMapsDict[batch[1].Col];
                    var value1 = batch[0].Values[0] ?? DBNull.Value;
                    var value2 = batch[1].Values[0] ?? DBNull.Value;


                    dataReaderBase.RowValidator = (record) =>
                    {
                        rowIndex++;
                        if (!value1.Equals(record.GetValue(colIndex1)))
                            throw new InvalidOperationException($"Value of {batch[0].Col} in row {rowIndex} does not match the batch value {value1}");
                        if (!value2.Equals(record.GetValue(colIndex2)))
                            throw new InvalidOperationException($"Value of {batch[1].Col} in row {rowIndex} does not match the batch value {value2}");
                    };
                }
                else
                {
                    // General case, with three arrays in batch order: reader ordinals, every
                    // allowed value with nulls turned into DBNull.Value, and the single value of
                    // each column or null.
                    var colInds = batch.Select(cv => colMapsDict[cv.Col]).ToArray();
                    var values = batch.Select(cv => cv.Values.Select(v => v ?? DBNull.Value).ToArray()).ToArray();
                    // null marks a column with several allowed values. A lone null batch value
                    // becomes DBNull.Value, not null, so it still takes the single-value branch.
                    // Example: Values {null} gives DBNull.Value, while Values {1, 2} gives null.
                    // An empty Values array also gives null, and then no row can match.
                    var singleValues = batch.Select(cv => cv.Values.Length != 1 ? null : cv.Values[0] ?? DBNull.Value).ToArray();

                    dataReaderBase.RowValidator = (record) =>
                    {
                        rowIndex++;

                        for (var i = 0; i < colInds.Length; ++i)
                        {
                            var colInd = colInds[i];
                            object colValue = record.GetValue(colInd);
                            var singleValue = singleValues[i];
                            if (singleValue != null)
                            {
                                if (!singleValue.Equals(colValue))
                                    throw new InvalidOperationException($"Value of {batch[i].Col} in row {rowIndex} does not match the batch value {singleValue}");
                            }
                            else
                            {
                                // else multiple values 
                                var multipleValues = values[i];
                                // Linear scan of the allowed values; the row passes this column as
                                // soon as one value equals the reader value.
                                bool matches = false;
                                for(var j = 0; j < multipleValues.Length; ++j)
                                {
                                    if (colValue.Equals(multipleValues[j]))
                                    {
                                        matches = true;
                                        break;
                                    }
                                }
                                if (!matches)
                                    throw new InvalidOperationException($"Value of {batch[i].Col} in row {rowIndex} does not match the batch values {string.Join(", ", multipleValues)}");
                            }
                        }
                    };
                }
            }
        }



        /// <summary>
        /// Saves data from a data reader to a temporary table.
        /// </summary>
        /// <param name="tempTableName">The name of the temporary table to save to.</param>
        /// <param name="connection">The connection to use.</param>
        /// <param name="dataReader">The data reader to read from. This should be a reader for a query that has already been executed.</param>
        /// <param name="columnNames">The names of the columns to read from the data reader.</param>
        /// <param name="inputId">The input ID to use.</param>
        /// <param name="inputDate">The input date to use.</param>
        /// <param name="batch">The batch column values each row must match.</param>
        /// <param name="commandTimeout">The command timeout to set on the command.</param>
        private static void SaveDataFromDataReaderToTempTable(
            string tempTableName,
            ScopedDbConnection connection,
            IDataReader dataReader,
            List<string> columnNames,
            Dictionary<string, int> colMapsDict,
            long inputId,
            DateTime inputDate,
            bool isEntity,
            (string Col, object[] Values)[] batch,
            int commandTimeout,
            LogExceptionDelegate log)
        {
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);
            string P(string identifier) => dialect.PlaceHolder(identifier);

            // The validator is attached before the reader is consumed below, so that every row
            // read by the copy passes through it.
            ValidateBatchConditions(batch, dataReader, colMapsDict, dialect);

            // PostgreSQL path: rows stream by binary COPY straight into the working table, with
            // one value written per entry of columnNames in that order. columnNames must therefore
            // match the working table's column order; CreateTempTable built that table from the
            // same list.
            if (dialect is PostgreSqlDialect)
            {
                // The cast reaches the Npgsql connection under the scoped wrapper, since
                // BeginBinaryImport exists only there.
                using (var writer = (connection.Connection as NpgsqlConnection).BeginBinaryImport($"COPY {Q(tempTableName)} FROM STDIN (FORMAT binary)"))
                {
                    // precalculate indices, types, and also type mapping
                    var colInds = new int[columnNames.Count];
                    var colTypes = new Type[columnNames.Count];
                    var npgsqlTypes = new NpgsqlDbType[columnNames.Count];

                    // A single pass resolves each column's reader ordinal, .NET type and COPY type
                    // before any row is read, so the per-row work is array lookups.
                    int i = 0;
                    int indStartInputId = -1;
                    int indStartDate = -1;
                    foreach (var name in columnNames)
                    {
                        // When the name is absent, TryGetValue leaves index at 0. For
                        // start_input_id and start_date that ordinal supplies no value, because
                        // theirs come from the input; any other absent column throws below.
                        var hasIndex = colMapsDict.TryGetValue(name, out var index);
                        colInds[i] = index;

                        //
                        // Column type (int, datetime, in this case) 
                        // corresponding to .NET datatype (e.g. int32, DateTime) 
                        // that will be inserted in that column. Types may also be specified 
                        // in the corresponding native database type (int4, timestamp, etc.)
                        // where appropriate.
                        //

                        colTypes[i] = dataReader.GetFieldType(index); // returns e.g. int32 or DateTime
                        // Bookkeeping columns get no COPY type. Their positions are remembered so
                        // the row loop writes inputId as bigint and inputDate as timestamp there.
                        // The names are matched for every table, so a start_date column always
                        // receives the input date.
                        if (name == "start_input_id")
                        {
                            indStartInputId = i;
                            // don't need explicit types for this column
                        }
                        else if (name == "start_date")
                        {
                            indStartDate = i;
                            // don't need explicit types for this column
                        }
                        else
                        {
                            if (!hasIndex)
                                throw new InvalidOperationException($"The column {name} is missing from the data reader");
                            // Nullable field types are unwrapped first, so a long? column maps
                            // like long.
                            npgsqlTypes[i] = MapToNpgsqlDbType(Nullable.GetUnderlyingType(colTypes[i]) ?? colTypes[i]);
                        }
                        ++i;
                    }

                    int rowIndex = -1;
                    while (dataReader.Read())
                    {
                        ++rowIndex;
                        // The binary COPY format needs StartRow before each row and exactly one
                        // write per column, in table order.
                        writer.StartRow(); // default cancellation token
                        i = 0;
                        foreach (var name in columnNames)
                        {
                            int colInd = colInds[i];
                            var colType = colTypes[i];
                            // The reader value is read for every column, including the two
                            // bookkeeping positions, where it is then ignored.
                            var colValue = dataReader.GetValue(colInd);

                            if (i == indStartInputId)
                            {
                                writer.Write(inputId, NpgsqlDbType.Bigint);
                            }
                            else if (i == indStartDate)
                            {
                                writer.Write(inputDate, NpgsqlDbType.Timestamp);
                            }
                            else
                            {
                                // Npgsql writes DBNull.Value as a database null; a plain null from
                                // the reader is converted to it first.
                                if (colValue is null)
                                    colValue = DBNull.Value;
                                writer.Write(colValue, npgsqlTypes[i]);
                            }

                            ++i;
                        }

                        // Logs at row indexes 0, 100000, 200000 and so on. rowIndex is zero-based,
                        // so the message shows the index of the row just written.
                        if (rowIndex % 100000 == 0)
                        {
                            log?.Invoke(LogSeverity.Debug, null, $"Wrote {rowIndex} rows");
                        }
                    }

                    // rowIndex holds the index of the last row written, one less than the row
                    // count, and -1 for an empty reader.
                    log?.Invoke(LogSeverity.Debug, null, $"Writing complete after {rowIndex} rows"); 

                    // Complete commits the COPY; disposing the importer without it cancels the
                    // import and discards every row.
                    writer.Complete();

                    log?.Invoke(LogSeverity.Debug, null, $"writer.Complete returned");
                }

                // Update statistics
                DbCommand cmd = connection.CreateCommand();
                // analyse refreshes planner statistics for the freshly filled working table, so
                // the joins in Replace are planned on its real size.
                cmd.CommandText = $"analyse {Q(tempTableName)}";
                cmd.CommandTimeout = commandTimeout;
                cmd.ExecuteNonQuery();

            }
            else if (dialect is SqlServerDialect)
            {   
                // SQL Server path: bulk copy cannot add start_input_id or start_date from the
                // input. Rows therefore land first in a #staging clone of the working table, then
                // are copied across with those values bound as parameters.
                var stagingTableName = "#staging";
                var cmd = connection.CreateCommand();
                // The staging name is fixed, so it is dropped first in case an earlier call on
                // this session left it.
                cmd.CommandText = "drop table if exists " + stagingTableName;
                cmd.ExecuteNonQuery();
                // select into keeps the working table's column nullability. Relaxing
                // start_input_id, and start_date for entities, lets the bulk copy leave them
                // empty.
                string nullStartDate = isEntity ? $"alter table {stagingTableName} alter column start_date date null;" : "";
                cmd.CommandText = $@"select * into {stagingTableName}
from {Q(tempTableName)}
where 1 = 0;

alter table {stagingTableName} alter column start_input_id bigint null;
{nullStartDate}";
                cmd.ExecuteNonQuery();

                // The scoped connection's transaction is passed explicitly, because SqlBulkCopy
                // throws when its connection has an open transaction that it was not given.
                using (var writer = new System.Data.SqlClient.SqlBulkCopy(connection.Connection as System.Data.SqlClient.SqlConnection, System.Data.SqlClient.SqlBulkCopyOptions.Default, (System.Data.SqlClient.SqlTransaction)connection.Transaction))
                {
                    writer.DestinationTableName = stagingTableName;
                    foreach (var name in columnNames)
                    {
                        if (name == "start_input_id" || name == "start_date")
                            continue;

                        // Columns are mapped by name, so the reader's column order need not match
                        // the table. The two bookkeeping columns stay unmapped and are null in
                        // staging.
                        writer.ColumnMappings.Add(name, name);
                    }
                    writer.BulkCopyTimeout = commandTimeout;
                    // WriteToServer consumes the entire reader. A BulkCopyTimeout of 0, the
                    // default passed down from Replace, means no time limit.
                    writer.WriteToServer(dataReader);
                }

                var selectColumns = string.Join(", ", columnNames.Where(t => t != "start_input_id" && t != "start_date").Select(t => Q(t)));
                var startDate = isEntity ? ", start_date" : "";
                var startDateValue = isEntity ? ", " + P("date") : "";
                
                // Example for an entity table with data columns a and b: insert into the working
                // table (a, b, start_input_id, start_date) select a, b, with the inputId and date
                // placeholders, from #staging.
                cmd.CommandText = $@"insert into {Q(tempTableName)} ({selectColumns}, start_input_id{startDate})
select {selectColumns}, {P("inputId")}{startDateValue} from {stagingTableName}
";
                cmd.AddParameter("date", inputDate);
                cmd.AddParameter("inputId", inputId);
                cmd.ExecuteNonQuery();

            }
        }



        /// <summary>
        /// Creates a temporary table holding the existing rows of the main table, joined with
        /// their end table entries, that satisfy the effectivity and batch filters.
        /// </summary>
        /// <param name="schemaName">The name of the schema in the database tables.</param>
        /// <param name="tableName">The name of the main table.</param>
        /// <param name="connection">The connection to use.</param>
        /// <param name="inputId">The input ID to use.</param>
        /// <param name="inputDate">The input date to use.</param>
        /// <param name="commandTimeout">The command timeout to set on the command.</param>
        private static string CreateTempFullMainTableAndInsertData(
            ScopedDbConnection connection,
            string schemaName,
            string tableName,
            string effFilter,
            string batchFilter,
            DateTime inputDate,
            long inputId,
            bool isEntity,
            int commandTimeout,
            List<string> keyColumns,
            bool useTemporaryTables)
        {
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);

            // The snapshot holds the main rows currently in effect for this batch, each joined to
            // its end_input_id and, for entities, its end_date. Later steps compare against this
            // fixed copy while the main and end tables change. The name is the table name plus
            // "__f" plus the input id, for example "orders__f42".
            var endTableName = tableName + "_end";

            // Entity snapshots carry end_date, which the retrospective cases compare with the next
            // date; record snapshots carry only end_input_id.
            var endDateSelectColumnString = isEntity ? ", et.end_date" : "";

            var cmd = connection.CreateCommand();
            cmd.CommandTimeout = commandTimeout;

            var sqlServerTemp = useTemporaryTables && dialect is SqlServerDialect ? "#" : "";
            string fullMainTable = $"{sqlServerTemp}{tableName}__f{inputId:0}";
            string ix = $"ix_{tableName}__f{inputId:0}";

            cmd.CommandText = $"drop table if exists {Q(fullMainTable)}";
            cmd.ExecuteNonQuery();

            if (dialect is PostgreSqlDialect)
            {

                var temp = useTemporaryTables ? "temp" : "unlogged";
                // effFilter and batchFilter are spliced into the where clause. batchFilter is
                // either empty or starts with " and (", which gives where (eff and (batch)). The
                // date placeholder inside effFilter is bound by the date parameter.
                cmd.CommandText = $@"
create {temp} table {Q(fullMainTable)} as 
select mt.*, et.end_input_id {endDateSelectColumnString}
from {Q(schemaName)}.{Q(tableName)} as mt
left join {Q(schemaName)}.{Q(endTableName)} as et
on mt.{Q("id")} = et.{Q("id")}
where ({effFilter}" + batchFilter + @")
";
                cmd.AddParameter("date", inputDate);
                cmd.AddParameter("inputId", inputId);
                cmd.ExecuteNonQuery();
            }
            else if (dialect is SqlServerDialect)
            {

                // SQL Server: cannot use INSERT INTO ... SELECT ... INTO (can't be both SELECT INTO and INSERT INTO)
                // Workaround: CREATE TABLE with structure, then INSERT INTO ... SELECT
                cmd.CommandText = $@"
select mt.*, et.end_input_id{endDateSelectColumnString}
into {Q(fullMainTable)}
from {Q(schemaName)}.{Q(tableName)} as mt
left join {Q(schemaName)}.{Q(endTableName)} as et
on mt.{Q("id")} = et.{Q("id")}
where 1 = 0
";
                cmd.ExecuteNonQuery();

                cmd.CommandText = $@"
insert into {Q(fullMainTable)}
select mt.*, et.end_input_id{endDateSelectColumnString}
from {Q(schemaName)}.{Q(tableName)} as mt
left join {Q(schemaName)}.{Q(endTableName)} as et
on mt.{Q("id")} = et.{Q("id")}
where ({effFilter}" + batchFilter + @")
";
                // Only the date parameter is bound, because the spliced filters reference no other
                // placeholder.
                cmd.AddParameter("date", inputDate);
                cmd.ExecuteNonQuery();
            }

            // Some dbs (e.g. Postgre) don't carry through the indexes created
            // in the temporary tables to the actual tables created from them
            if (keyColumns.Count > 0)
            {
                // The index covers the match columns that every join against the snapshot uses;
                // with no key columns, it is not created.
                var effKeyCols = string.Join(", ", keyColumns.Select(k => Q(k)));

                cmd.CommandText = $@"
create index {Q(ix)} on {Q(fullMainTable)} ({effKeyCols});";
                // Parameters from the fill step are cleared, since the create index statement has
                // none.
                cmd.Parameters.Clear();
                cmd.ExecuteNonQuery();

                if (dialect is PostgreSqlDialect)
                {
                    // Update statistics
                    DbCommand analyseCmd = connection.CreateCommand();
                    // Statistics are refreshed after the index exists, so the planner sees both
                    // the row count and the new index.
                    analyseCmd.CommandText = $"analyse {Q(fullMainTable)}";
                    analyseCmd.CommandTimeout = commandTimeout;
                    analyseCmd.ExecuteNonQuery();
                }
            }

            return fullMainTable;
        }



        /// <summary>
        /// Saves the contents of the specified data reader to the table specified, recording the upload in the audit table and returning the input ID used.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="isEntityTable">True if this is an entity table, false otherwise.</param>
        /// <param name="schemaName">The name of the schema.</param>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="auditTableName">The name of the audit table.</param>
        /// <param name="userId">The ID of the user who saved the contents of the data reader.</param>
        /// <param name="inputDate">The date the database effectivity is based on.</param>
        /// <param name="actualDate">The actual date recorded in the audit table.</param>
        /// <param name="batch">The column values that restrict the data being replaced.</param>
        /// <param name="dataReader">The data reader to be saved.</param>
        /// <param name="commandTimeout">The command timeout for the commands.</param>
        public static long Replace(
            ScopedDbConnection connection,
            bool isEntityTable,
            string schemaName,
            string tableName,
            string auditTableName,
            long userId,
            DateTime inputDate,
            DateTime actualDate,
            (string Col, object[] Values)[] batch,
            IDataReader dataReader,
            int commandTimeout = 0,
            LogExceptionDelegate log = null,
            bool dryRun = false
            )
        {
            if (log != null)
                log(LogSeverity.Debug, null, "Starting replace for " + tableName);

            DbProviderFactory factory = connection.Factory;
            ISqlDialect dialect = connection.Dialect;
            string Q(string identifier) => dialect.QuoteIdentifier(identifier);
            string P(string identifier) => dialect.PlaceHolder(identifier);

            // The companion table shares id values with the main table and holds end_input_id,
            // plus end_date for entities. A main row is current while its end columns are null or,
            // for entities, while the input date falls before end_date.
            var endTableName = tableName + "_end";




            //
            // Build table schema and list of columns
            //

            // Get the data table for the table we're saving to
            var (columnSchema, _) = GetTableSchema(
                schemaName, 
                tableName, 
                connection, 
                factory, 
                dialect, 
                commandTimeout);

            // Read the end table's schema too, which fails early when the end table is missing
            GetTableSchema(
                schemaName, 
                endTableName, 
                connection, 
                factory, 
                dialect, 
                commandTimeout);

            // make/get the List<string>
            var columns = columnSchema.Columns.Cast<DataColumn>().Select(t => t.ColumnName).ToList();

            // idInd and uidInd are -1 when the table lacks those columns, and then Except removes
            // nothing extra.
            var idInd = columns.IndexOf("id");

            var uidInd = columns.IndexOf("uid");

            // The primary-key ordinals are copied into a list here, before PrimaryKey is narrowed
            // below. If start_date and start_input_id belong to the key, they therefore stay out
            // of these compare columns. A difference in the remaining columns is what marks a
            // matching row as changed.
            var nonKeyColumnIndices = columnSchema.Columns.Cast<DataColumn>().Select(t => t.Ordinal).
                Except(columnSchema.PrimaryKey.Select(t => t.Ordinal).ToList()).ToList().Except(new List<int> { idInd, uidInd });


            // Update columnSchema.PrimaryKey so that it contains only those columns
            // which are not start_date or start_input_id
            columnSchema.PrimaryKey = columnSchema.PrimaryKey.Where(c => (!isEntityTable || c.ColumnName != "start_date") && c.ColumnName != "start_input_id").ToArray();

            // Match columns are the primary key without start_input_id, and without start_date for
            // entities, since every uploaded row gets fresh values there. Example: an entity key
            // (code, start_date, start_input_id) leaves [code]. Later steps call First() on this
            // list, which throws on an empty list.
            var keyColumns = columnSchema.PrimaryKey.Select(c => c.Ordinal).ToList().Select(i => columns[i]).ToList();

            // Every column except id and uid: the working-table layout, and the columns written
            // when uploaded rows are inserted.
            var nonIdColumns = columns.Where(t => t != "id" && t != "uid").ToList();




            //
            // Parse the contents of the DataReader and save to a temporary table
            //

            // Build the batch filter part of the command to select existing data
            string batchFilter = "";
            // Batch columns must be data columns of the table; bookkeeping columns and id are
            // rejected with ArgumentException before anything is written.
            if (batch is not null && batch.Length > 0)
            {
                foreach (var cv in batch)
                {
                    if ((isEntityTable && (cv.Col == "start_date" || cv.Col == "end_date")) || cv.Col == "start_input_id" || cv.Col == "end_input_id" || cv.Col == "id" || !nonIdColumns.Contains(cv.Col))
                        throw new ArgumentException($"Invalid column {cv.Col} in batch");
                }

                // Builds SQL text in which the dialect renders values as literals, with one group
                // per column joined by and; a column with several values becomes an or group.
                // Example: region [1] and kind [a, b] give (region = 1) and (kind = a or kind =
                // b), in the column and value forms those helpers produce.
                batchFilter =
                    string.Join(
                        " and ",
                        batch.Select(cv => cv.Values.Length == 1 ?
                            ("(" + StringUtils.AsQuoted(cv.Col) + " = " + dialect.LiteralValue(cv.Values[0]) + ")") :
                            ("(" + string.Join(" or ", cv.Values.Select(
                                v =>
                                    StringUtils.AsQuoted(cv.Col) + " = " + dialect.LiteralValue(v))) + ")")));
            }

            string effFilter;
            // The audit row is written before any table changes, with batchFilter as its batch
            // text. A dry run still inserts this row.
            long inputId = GetInputId(connection, schemaName, auditTableName, userId, inputDate, actualDate, batchFilter, commandTimeout);

            // A dry run forces ordinary tables, so the working and snapshot tables outlive the
            // session.
            var useTemporaryTables = !dryRun && UseTemporaryTables;
            string tempTableName = CreateTempTable(schemaName, tableName, nonIdColumns, connection, inputId, keyColumns, useTemporaryTables);

            // Read data from the data reader and save to the temporary table
            var columnMapsDict = GetColumnMapsDictionary(schemaName, tableName, columns, dataReader, isEntityTable);
            
            
            if (log != null) log(LogSeverity.Debug, null, "Starting to write data to temp table");
            // The reader is consumed here and cannot be read again, so every later comparison uses
            // only the working table.
            SaveDataFromDataReaderToTempTable(tempTableName, connection, dataReader, nonIdColumns, columnMapsDict, inputId, inputDate, isEntityTable, batch, commandTimeout, log);




            //
            // Create local table of existing data in intersection of new data
            //

            // Continue building the batch filter
            var batchFilterPart = string.IsNullOrEmpty(batchFilter) ? "" : " and (" + batchFilter + ")";

            // effFilter selects rows in effect at the input date. For entities, that means
            // start_date is at or before the date and end_date is null or after it; for records,
            // it means rows never ended. Example: a row from day 1 to day 10 is excluded for a
            // date of day 10, since the end is exclusive.
            if (isEntityTable)
            {
                string datePlaceHolder = P("date");
                effFilter = datePlaceHolder + " >= start_date and (end_date is null or " + datePlaceHolder + " < end_date)";
            }
            else
            {
                effFilter = $"end_input_id is null";
            }

            // The snapshot name is quoted once here, so every SQL string below uses fullMainTable
            // as it is and must not quote it again.
            string fullMainTable = Q(CreateTempFullMainTableAndInsertData(connection, schemaName, tableName, effFilter, batchFilterPart, inputDate, inputId, isEntityTable, commandTimeout, keyColumns, useTemporaryTables));


            // A dry run stops once the working and snapshot tables are filled; the main and end
            // tables are untouched, and the input id is still returned.
            if (dryRun)
                return inputId;





            //
            // Update tables based on comparison between existing data and new data in temporary table
            //

            var upsertKeyValuePairs = string.Join(",", keyColumns.Select(col => Q(col)));
            // endTableUpsertNonKeyValuePairs lists every non-id column and is used for uploaded
            // rows, whose start values already sit in the working table. upsertNonKeyValuePairs
            // drops start_date and start_input_id and is used when snapshot rows are copied with
            // new start values.
            var endTableUpsertNonKeyValuePairs = string.Join(", ", nonIdColumns.Select(col => Q(col)));
            var upsertNonKeyValuePairs = string.Join(", ", nonIdColumns.Where(t => t != "start_date" && t != "start_input_id").Select(col => Q(col)));

            var endTableNonKeyColumns = nonKeyColumnIndices.Select(i => columns[i]).ToList();

            // Key-column join predicates between the working table (tt), or newly inserted rows
            // (ir), and the snapshot; for example, keys [code] give tt.code = snapshot.code in
            // quoted form.
            var upsertKeyValuePairsPreppedForWhere = string.Join(" and ", keyColumns.Select(col => "tt." + Q(col) + " = " + fullMainTable + "." + Q(col)));
            var upsertKeyValuePairsPreppedForWhereIntersection = string.Join(" and ", keyColumns.Select(col => "ir." + Q(col) + " = " + fullMainTable + "." + Q(col)));

            List<string> insertedTableColumns = new List<string>();
            insertedTableColumns.AddRange(keyColumns);
            
            // Called on every dialect, but it builds a table only on SQL Server. "id" is put at
            // index 0 after creation, so the OUTPUT list starts with inserted.id and lines up with
            // the table's first column.
            var insertedTableInSQLServerName = CreateTempInsertedTableForSQLServer(schemaName, tableName, insertedTableColumns, connection, inputId, useTemporaryTables);
            insertedTableColumns.Insert(0, "id");
            var insertedInSQLServerColumnsPreppedForUpdate = string.Join(", ", insertedTableColumns.Select(col => "inserted." + Q(col)));



            var changedRowsFilter = string.Empty;
            // changedRowsFilter is true when a working row matched a snapshot row (the snapshot id
            // is not null) and at least one compare column differs, with two nulls counted as
            // equal. SQL Server gets this from NOT EXISTS over INTERSECT, PostgreSQL from IS
            // DISTINCT FROM. Example: null against null is unchanged, while 5 against null is
            // changed.
            if (dialect is SqlServerDialect)
            {
                changedRowsFilter = fullMainTable + @".id is not null and NOT Exists ((select " + string.Join(", ", endTableNonKeyColumns.Select(col => "tt." + Q(col))) + @") Intersect (select " + string.Join(", ", endTableNonKeyColumns.Select(col => fullMainTable + "." + Q(col) + " ")) + "))";
            }
            else if (dialect is PostgreSqlDialect)
            {
                changedRowsFilter = fullMainTable + ".id is not null and (" + string.Join(" or ", endTableNonKeyColumns.Select(col => "tt." + Q(col) + " Is Distinct from " + fullMainTable + "." + Q(col) + " ")) + ")";
            }

            // Returns the earliest start_date or end_date strictly after the input date among the
            // batch's rows, whether in effect or not, and null when there is none. The column name
            // is spliced in unquoted, so it must be a plain column name.
            DateTime? GetNextDate(string dateColumnName)
            {
                DbCommand dateCmd = connection.CreateCommand();
                dateCmd.CommandText = $"select min({dateColumnName}) from {Q(schemaName)}.{Q(tableName)} as mt left join {Q(schemaName)}.{Q(endTableName)} as et on mt.{Q("id")} = et.{Q("id")} where {dateColumnName} > {P("date")}{batchFilterPart}";
                dateCmd.AddParameter("date", inputDate);
                dateCmd.CommandTimeout = commandTimeout;
                object result = dateCmd.ExecuteScalar();
                if (result == DBNull.Value)
                    return null;
                return (DateTime?)result;
            }



#region save main table
            if (isEntityTable)
            {
                // A later start date means this upload lands before data that is already loaded,
                // so the new state may hold only until then. Without one, the upload becomes the
                // open-ended current state.
                var nextDate = GetNextDate(dateColumnName: "start_date");
                if (nextDate.HasValue)
                {
                    // Retrospective insertion - need to determine and override the end_date.
                    if (log != null) log(LogSeverity.Debug, null, "Upload is retrospective");

                    // Done manually using update and insert rather than MERGE

                    var endDate = GetNextDate(dateColumnName: "end_date");

                    // effItemEndDate is the earlier of the next start and the next end. Example:
                    // input on day 10, next start on day 20 and next end on day 15 give day 15;
                    // with no later end, the result is day 20.
                    var effItemEndDate = nextDate;
                    if (endDate.HasValue && nextDate.Value > endDate.Value)
                        effItemEndDate = endDate;

                    // One command carries every PostgreSQL step. Parameters are added once, before
                    // step 1, and reused, while only CommandText changes.
                    DbCommand cmd = connection.CreateCommand();
                    cmd.CommandTimeout = commandTimeout;

                    void ExecuteStep(string step)
                    {
                        if (log != null) log(LogSeverity.Debug, null, $"Step {step} query date: {inputDate:yyyy-MM-dd},inputId: {inputId}, next_date: {effItemEndDate:yyyy-MM-dd} \n {cmd.CommandText} \n");
                        cmd.ExecuteNonQuery();
                        if (log != null) log(LogSeverity.Debug, null, $"Step {step} complete");
                    }

                    // Rows present only in the snapshot are found through a right join in which
                    // the working table's first key column is null. This relies on uploaded key
                    // values never being null.
                    var firstKey = Q(keyColumns.First());

                    // The cases split on whether a key is in the upload (item) and in the snapshot
                    // (effItem), and on how the snapshot row's end_date relates to next_date. Each
                    // eff_table reads only the working and snapshot tables, which these steps
                    // never modify, so inserts from an earlier case do not change what a later
                    // case selects.
                    if (dialect is PostgreSqlDialect)
                    {
                        // Case 1 covers keys found only in the upload. The data-modifying CTE
                        // inserts them with the working table's start values, and its returned ids
                        // feed the end-table insert, so each new row ends at next_date.
                        cmd.CommandText = $@"

-- case 1: effItem is null, case when there are no matching rows present in the database 
with inserted_rows as (
    with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {fullMainTable}.{Q("id")} is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table
returning {Q("id")}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("next_date")} from inserted_rows;

-- case 1 end
";
                        cmd.AddParameter("date", inputDate);
                        cmd.AddParameter("inputId", inputId);
                        cmd.AddParameter("next_date", effItemEndDate);
                        ExecuteStep("1");

                        // Case 2 covers open-ended current rows that are absent from the upload.
                        // Each is ended at the input date, and a copy starting at next_date under
                        // this input id continues it from then on. eff_table is repeated because a
                        // CTE lasts only one statement.
                        cmd.CommandText = $@"
-- case 2: effecItem is not null and item is null and effItem_end_date is null
with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;
with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is null
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("date")} from eff_table;

-- case 2 end
";
                        ExecuteStep("2");

                        // Case 3: absent rows that already end at next_date only have their
                        // end_date moved back to the input date.
                        cmd.CommandText = $@"
-- case 3: effecItem is not null and item is null and end_date is not null and end_date = next_date
with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date = {P("next_date")}
)
update {Q(schemaName)}.{Q(endTableName)} as et
set end_date = {P("date")}
from eff_table 
where et.{Q("id")} = eff_table.{Q("id")};

-- case 3 end
";
                        ExecuteStep("3");

                        // Case 4: absent rows that end at some other date get a copy starting at
                        // next_date. The copy is matched back to its source by key to inherit the
                        // source's end_date, and the source is then ended at the input date.
                        // Example: with input day 10, next_date day 20 and a source ending day 30,
                        // the copy runs from 20 to 30 and the source now ends at 10.
                        cmd.CommandText = $@"
-- case 4: effecItem is not null and item is null and end_date is not null and end_date != next_date

with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date != {P("next_date")}
),
inserted_rows as (

    insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
    select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table
    returning {Q("id")}, {upsertKeyValuePairs}
),
combined_data as (
    select ir.id, {fullMainTable}.end_date
    from inserted_rows ir
    join {fullMainTable} on {upsertKeyValuePairsPreppedForWhereIntersection}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, {Q("end_date")} from combined_data;

with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date != {P("next_date")}
)
update {Q(schemaName)}.{Q(endTableName)} as et
set end_date = {P("date")}
from eff_table 
where et.{Q("id")} = eff_table.{Q("id")};

-- case 4 end
";
                        ExecuteStep("4");

                        // Case 5: for matched rows that end exactly at next_date, the uploaded
                        // version runs from the input date to next_date and the old row now ends
                        // at the input date. Values are not compared.
                        cmd.CommandText = $@"
-- case 5: effecItem is not null and item is not null and end_date == next_date

with inserted_rows as (
    with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date = {P("next_date")}
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table
returning {Q("id")}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("next_date")} from inserted_rows;

with eff_table as (

    select {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date = {P("next_date")}
)
update {Q(schemaName)}.{Q(endTableName)} as et
set end_date = {P("date")}
from eff_table 
where et.{Q("id")} = eff_table.{Q("id")};
-- case 5 end
";
                        ExecuteStep("5");

                        // Case 6 covers matched open-ended rows whose values changed, over three
                        // steps. 6-A inserts the uploaded version ending at next_date, 6-B copies
                        // the old values from next_date onward, and 6-C ends the old row at the
                        // input date. Matched open-ended rows with equal values are left as they
                        // are.
                        cmd.CommandText = $@"
-- case 6: effecItem is not null and item is not null and end_date is null and values of effItem and item are not equal

with inserted_rows as (
    with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table
returning {Q("id")}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("next_date")} from inserted_rows;";
                        ExecuteStep("6-A");

                        cmd.CommandText = $@"with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;";
                        ExecuteStep("6-B");

                        cmd.CommandText = $@"with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("date")} from eff_table;


-- case 6 end
";
                        ExecuteStep("6-C");

                        // Case 7: for matched rows that end at another date, the uploaded version
                        // runs until next_date, the old values are copied from next_date with
                        // their original end_date, and the old row is ended at the input date. As
                        // in case 5, values are not compared.
                        cmd.CommandText = $@"
-- case 7: 

with inserted_rows as (
    with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")} 
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table
returning {Q("id")}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("next_date")} from inserted_rows;

 with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")}
),
inserted_rows as (
    insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
    select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table
    returning id ,{upsertKeyValuePairs}

),
combined_data as (
    select ir.id, {fullMainTable}.end_date
    from inserted_rows ir
    inner join {fullMainTable} on {upsertKeyValuePairsPreppedForWhereIntersection}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {Q("end_date")} from combined_data;

with eff_table as (
    select {fullMainTable}.id
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")}
)
update {Q(schemaName)}.{Q(endTableName)} as et
set end_date = {P("date")}
from eff_table 
where et.{Q("id")} = eff_table.{Q("id")};
";
                        ExecuteStep("7");
                    }
                    else if (dialect is SqlServerDialect)
                    {
                        // SQL Server runs all seven cases as one batch. Ids of new main rows are
                        // captured with OUTPUT ... INTO the inserted-id table, which is emptied
                        // before each reuse. The @InsertedRows table variable pairs new ids with
                        // the snapshot's end_date in cases 4 and 7.
                        var inserted = Q(insertedTableInSQLServerName);
                        var insertedColumns = insertedInSQLServerColumnsPreppedForUpdate;

                        // Every with clause follows a statement that ends in a semicolon, which
                        // T-SQL requires before a common table expression.
                        cmd.CommandText = $@"

-- case 1: effItem is null, case when there are no matching rows present in the database 
declare @InsertedRows table (id int, end_date date);

with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {fullMainTable}.{Q("id")} is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
output {insertedColumns} into {inserted}
select {endTableUpsertNonKeyValuePairs} from eff_table;

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, {P("next_date")} from {inserted};

-- case 1 end

-- case 2: effecItem is not null and item is null and effItem_end_date is null
with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;

with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is null
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("date")} from eff_table;

-- case 2 end

-- case 3: effecItem is not null and item is null and end_date is not null and end_date = next_date
with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date = {P("next_date")}
)
update et
set end_date = {P("date")}
from {Q(schemaName)}.{Q(endTableName)} et
join eff_table on et.{Q("id")} = eff_table.{Q("id")};

-- case 3 end

-- case 4: effecItem is not null and item is null and end_date is not null and end_date != next_date
delete from @InsertedRows;
delete from {inserted};
with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date != {P("next_date")}
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
output {insertedColumns} into {inserted}
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;

insert into @InsertedRows (id, end_date)
select ir.id, {fullMainTable}.end_date
from {inserted} ir
join {fullMainTable} on {upsertKeyValuePairsPreppedForWhereIntersection};

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, end_date from @InsertedRows;


with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{firstKey} is null and end_date is not null and end_date != {P("next_date")}
)
update et
set et.end_date = {P("date")}
from {Q(schemaName)}.{Q(endTableName)} et
join eff_table on et.{Q("id")} = eff_table.{Q("id")};

-- case 4 end

-- case 5: effecItem is not null and item is not null and end_date == next_date
delete from {inserted};

with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date = {P("next_date")}
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
output {insertedColumns} into {inserted}
select {endTableUpsertNonKeyValuePairs} from eff_table;

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, {P("next_date")} from {inserted};

with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date = {P("next_date")}
)
update et
set et.end_date = {P("date")}
from {Q(schemaName)}.{Q(endTableName)} et
join eff_table on et.{Q("id")} = eff_table.{Q("id")};
-- case 5 end

-- case 6: effecItem is not null and item is not null and end_date is null and values of effItem and item are not equal

delete from {inserted};
with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
output {insertedColumns} into {inserted}
select {endTableUpsertNonKeyValuePairs} from eff_table;

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, {P("next_date")} from {inserted};


with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;
with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is null and {changedRowsFilter}
)
insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("date")} from eff_table;


-- case 6 end

-- case 7: 

delete from {inserted};

with eff_table as (

    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")} 
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
output {insertedColumns} into {inserted}
select {endTableUpsertNonKeyValuePairs} from eff_table;

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, {P("next_date")} from {inserted};

delete from @InsertedRows;
delete from {inserted};

with eff_table as (

    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")}
)
insert into {Q(schemaName)}.{Q(tableName)} ({upsertNonKeyValuePairs}, start_date, start_input_id)
output {insertedColumns} into {inserted}
select {upsertNonKeyValuePairs}, {P("next_date")}, {P("inputId")} from eff_table;

insert into @InsertedRows (id, end_date)
select ir.id, {fullMainTable}.end_date
from {inserted} ir
join {fullMainTable} on {upsertKeyValuePairsPreppedForWhereIntersection};

insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select id, {P("inputId")}, end_date from @InsertedRows;


with eff_table as (
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    inner join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where end_date is not null and end_date != {P("next_date")}
)
update et
set et.end_date = {P("date")}
from {Q(schemaName)}.{Q(endTableName)} et
join eff_table on et.{Q("id")} = eff_table.{Q("id")};
";
                        // All seven cases share these three parameters, bound once for the whole
                        // batch.
                        cmd.AddParameter("date", inputDate);
                        cmd.AddParameter("inputId", inputId);
                        cmd.AddParameter("next_date", effItemEndDate);
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
                else
                {
                    // Forward path: with no later start date, uploaded rows become open-ended and
                    // replaced rows end at the input date. Four steps run as separate commands,
                    // each logged with its SQL.
                    if (log != null) log(LogSeverity.Debug, null, "Upload is not retrospective");

                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    DbCommand cmd = connection.CreateCommand();
                    cmd.CommandTimeout = commandTimeout;

                    // endTableUpsertString ends a row whatever its current end-table state.
                    // PostgreSQL inserts, or on an id conflict overwrites end_input_id and
                    // end_date, which needs a unique index or constraint on the end table's id;
                    // SQL Server does the same with MERGE. It follows an eff_table CTE that must
                    // expose id.
                    string endTableUpsertString = "";
                    if (dialect is PostgreSqlDialect)
                    {
                        endTableUpsertString =
                            $@"insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id, end_date)
select {Q("id")}, {P("inputId")}, {P("date")} from eff_table
on conflict ({Q("id")})
do update set end_input_id = excluded.end_input_id, end_date = excluded.end_date;";
                    }
                    else if (dialect is SqlServerDialect)
                    {
                        endTableUpsertString =
$@"merge into {Q(schemaName)}.{Q(endTableName)} as target
using eff_table as source
on target.id = source.id
when matched then
    update set
        target.end_input_id = {P("inputId")},
        target.end_date = {P("date")}
when not matched by target then
    insert (id, end_input_id, end_date)
    values (source.id, {P("inputId")}, {P("date")});";
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }

                    cmd.AddParameter("date", inputDate);
                    cmd.AddParameter("inputId", inputId);

                    // Step 1: uploaded keys missing from the snapshot are inserted as new rows. No
                    // end row is written, so they stay current.
                    cmd.CommandText = $@"

with eff_table as (
    -- eff_table = temptable - (temptable ∩ table) 
    select tt.*
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {fullMainTable}.{Q("id")} is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table;
";

                    if (log != null) log(LogSeverity.Debug, null, $"Step 1 query date: {inputDate:yyyy-MM-dd},inputId: {inputId} \n {cmd.CommandText} \n");
                    cmd.ExecuteNonQuery();
                    if (log != null) log(LogSeverity.Debug, null, "Step 1 complete");


                    // Step 2: uploaded rows whose key matches but whose compare values differ are
                    // inserted as new versions. Because changedRowsFilter requires a snapshot id,
                    // this left join acts as an inner join, and matches with identical values are
                    // skipped.
                    cmd.CommandText = @$"
with eff_table as (
   -- eff_table = temptable ∩ table - values which satisfy all fields
    select tt.*
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {changedRowsFilter} 
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table;
";

                    if (log != null) log(LogSeverity.Debug, null, $"Step 2 query date: {inputDate:yyyy-MM-dd},inputId: {inputId} \n {cmd.CommandText} \n");
                    cmd.ExecuteNonQuery();
                    if (log != null) log(LogSeverity.Debug, null, "Step 2 complete");

                    // Step 3 ends the superseded rows. eff_table takes id from the snapshot, since
                    // the working table has no id column, and the upsert writes the input id and
                    // date for each row.
                    cmd.CommandText = @$"
with eff_table as (
    -- eff_table = temptable ∩ table
    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {changedRowsFilter} 
)
{endTableUpsertString}
";
                    if (log != null) log(LogSeverity.Debug, null, $"Step 3 query date: {inputDate:yyyy-MM-dd},inputId: {inputId} \n {cmd.CommandText} \n");
                    cmd.ExecuteNonQuery();
                    if (log != null) log(LogSeverity.Debug, null, "Step 3 complete");

                    // Step 4: current rows of the batch that are missing from the upload are ended
                    // at the input date, so an upload removes keys it no longer lists. With no
                    // batch, this covers every current row.
                    cmd.CommandText = @$"

with eff_table as (
    -- eff_table = table - (temptable ∩ table)
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{Q(keyColumns.First())} is null
)
{endTableUpsertString}
";
                    if (log != null) log(LogSeverity.Debug, null, $"Step 4 query date: {inputDate:yyyy-MM-dd},inputId: {inputId} \n {cmd.CommandText} \n");
                    cmd.ExecuteNonQuery();
                    if (log != null) log(LogSeverity.Debug, null, "Step 4 complete");

                    stopwatch.Stop();
                    // The elapsed time of the four steps goes to the console, not to log.
                    Console.WriteLine("Time elapsed - index: {0}", stopwatch.Elapsed);
                }
            }
            else
            {
                // Record tables: the same four steps are sent as one batch, but ending a row sets
                // only end_input_id, and a record is current while end_input_id is null.
                DbCommand cmd = connection.CreateCommand();
                cmd.CommandTimeout = commandTimeout;

                string endTableUpsertString = "";
                if (dialect is PostgreSqlDialect)
                {
                    // Same conflict rule as for entities: on PostgreSQL, the end table's id needs
                    // a unique index or constraint.
                    endTableUpsertString =
                        $@"insert into {Q(schemaName)}.{Q(endTableName)} ({Q("id")}, end_input_id)
select {Q("id")}, {P("inputId")} from eff_table
on conflict ({Q("id")})
do update set end_input_id = excluded.end_input_id;";
                }
                else if (dialect is SqlServerDialect)
                {
                    endTableUpsertString =
$@"merge into {Q(schemaName)}.{Q(endTableName)} as target
using eff_table as source
on target.id = source.id
when matched then
    update set
        target.end_input_id = {P("inputId")}
when not matched by target then
    insert (id, end_input_id)
    values (source.id, {P("inputId")});";
                }
                else
                {
                    throw new NotSupportedException();
                }

                // Case 1 inserts unmatched uploaded rows. Case 2 inserts changed versions and ends
                // their predecessors, and the last statement ends snapshot rows that are missing
                // from the upload.
                cmd.CommandText = @$"

-- case 1: effItem is null, case when there are no matching rows present in the database 

with eff_table as (
    -- eff_table = temptable - (temptable ∩ table) 
    select tt.*
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {fullMainTable}.{Q("id")} is null
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table;

-- case 1 end

-- case 2: 
with eff_table as (
   -- eff_table = temptable ∩ table - values which satisfy all fields
    select tt.*
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {changedRowsFilter} 
)
insert into {Q(schemaName)}.{Q(tableName)} ({endTableUpsertNonKeyValuePairs})
select {endTableUpsertNonKeyValuePairs} from eff_table;

with eff_table as (
    -- eff_table = temptable ∩ table
    select tt.*, {fullMainTable}.{Q("id")}
    from {Q(tempTableName)} as tt
    left join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where {changedRowsFilter} 
)
{endTableUpsertString}

with eff_table as (
    -- eff_table = table - (temptable ∩ table)
    select {fullMainTable}.*
    from {Q(tempTableName)} as tt
    right join {fullMainTable}
    on {upsertKeyValuePairsPreppedForWhere}
    where tt.{Q(keyColumns.First())} is null
)
{endTableUpsertString}
";

                cmd.AddParameter("date", inputDate);
                cmd.AddParameter("inputId", inputId);

                cmd.ExecuteNonQuery();
            }
            if (log != null) log(LogSeverity.Debug, null, "Replace complete table:" + tableName);
            // Every row written, copied or ended by this call carries this id in start_input_id or
            // end_input_id.
            return inputId;
#endregion
        }
    }
}
