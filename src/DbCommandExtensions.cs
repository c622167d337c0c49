using System;
using System.Data.Common;


namespace PrilaNex.AppModel.Sql
{
    public static class DbCommandExtensions
    {
        /// <summary>
        /// Adds a parameter with the given name and value to the command; a null value goes in as DBNull.
        /// </summary>
        public static DbParameter AddParameter(this DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
            return parameter;
        }
    }
}
