using System;
using System.Globalization;


namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// The parts of SQL that differ between databases.
    /// </summary>
    public interface ISqlDialect
    {
        /// <summary>
        /// Returns the identifier quoted for use in SQL.
        /// </summary>
        string QuoteIdentifier(string identifier);

        /// <summary>
        /// Returns the placeholder of the named command parameter.
        /// </summary>
        string PlaceHolder(string name);

        /// <summary>
        /// Returns the value written as an SQL literal.
        /// </summary>
        string LiteralValue(object value);
    }

    static class SqlLiterals
    {
        /// <summary>
        /// Writes null, strings, booleans, DateTime and numbers as SQL literals,
        /// with the string prefix, boolean literals and DateTime format of a dialect.
        /// </summary>
        public static string Format(object value, string stringPrefix, string trueLiteral, string falseLiteral, string dateTimeFormat)
        {
            if (value == null || value == DBNull.Value)
                return "null";
            else if (value is string s)
                return stringPrefix + "'" + s.Replace("'", "''") + "'";
            else if (value is bool b)
                return b ? trueLiteral : falseLiteral;
            else if (value is DateTime d)
                return "'" + d.ToString(dateTimeFormat, CultureInfo.InvariantCulture) + "'";
            else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint ||
                     value is long || value is ulong || value is float || value is double || value is decimal)
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            else
                throw new NotSupportedException($"Unsupported literal type: {value.GetType()}");
        }
    }
}
