using System.Data.Common;


namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// An open connection together with the transaction its commands run in
    /// and the SQL dialect of its database.
    /// </summary>
    public class ScopedDbConnection
    {
        /// <param name="connection">The open connection.</param>
        /// <param name="dialect">The SQL dialect of the connection's database.</param>
        /// <param name="transaction">The transaction the commands are enlisted in, or null.</param>
        public ScopedDbConnection(DbConnection connection, ISqlDialect dialect, DbTransaction transaction = null)
        {
            Connection = connection;
            Dialect = dialect;
            Transaction = transaction;
            Factory = DbProviderFactories.GetFactory(connection);
        }

        public DbConnection Connection { get; }

        public DbTransaction Transaction { get; }

        public ISqlDialect Dialect { get; }

        public DbProviderFactory Factory { get; }

        /// <summary>
        /// Returns a new command on the connection, enlisted in the transaction.
        /// </summary>
        public DbCommand CreateCommand()
        {
            var cmd = Connection.CreateCommand();
            cmd.Transaction = Transaction;
            return cmd;
        }
    }
}
