/*
 * Supplies PostgreSQL's forms: double-quoted identifiers via StringUtils.AsQuoted, @-prefixed
 * parameters, true/false literals and microsecond timestamps.
 */
namespace PrilaNex.AppModel.Sql
{
    public class PostgreSqlDialect : ISqlDialect
    {
        public string QuoteIdentifier(string identifier) => StringUtils.AsQuoted(identifier);

        public string PlaceHolder(string name) => "@" + name;

        public string LiteralValue(object value) => SqlLiterals.Format(value, "", "true", "false", "yyyy-MM-dd HH:mm:ss.FFFFFF");
    }
}
