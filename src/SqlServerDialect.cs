/*
 * Supplies SQL Server's forms: bracketed identifiers with ] doubled, @ parameters, N-prefixed
 * strings, 1/0 booleans and millisecond timestamps.
 */
namespace PrilaNex.AppModel.Sql
{
    public class SqlServerDialect : ISqlDialect
    {
        public string QuoteIdentifier(string identifier) => "[" + identifier.Replace("]", "]]") + "]";

        public string PlaceHolder(string name) => "@" + name;

        public string LiteralValue(object value) => SqlLiterals.Format(value, "N", "1", "0", "yyyy-MM-ddTHH:mm:ss.fff");
    }
}
