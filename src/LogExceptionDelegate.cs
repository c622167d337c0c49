using System;


namespace PrilaNex.AppModel.Sql
{
    public enum LogSeverity
    {
        Debug
    }

    /// <summary>
    /// Receives a log message, with the exception that caused it if any.
    /// </summary>
    public delegate void LogExceptionDelegate(LogSeverity severity, Exception exception, string message);
}
