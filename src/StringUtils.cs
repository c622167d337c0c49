namespace PrilaNex.AppModel.Sql
{
    public static class StringUtils
    {
        /// <summary>
        /// Returns the name as a double-quoted identifier.
        /// </summary>
        public static string AsQuoted(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
