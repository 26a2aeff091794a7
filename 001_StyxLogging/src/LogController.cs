/*
 * Static wrappers that turn log operations into named stored procedure calls on an IDataProvider:
 * reading all logs or the logs of one severity, deleting all logs, and adding one entry. Reads map
 * rows to LogInfo through ObjectTransformation.FillCollection, and the queued writes of
 * DbLogProvider arrive through the LogInfo overload of AddData.
 */
using System;
using System.Collections.Generic;

using Styx.Data;

namespace Styx.Logging
{
    internal static class LogController
    {
        public static List<LogInfo> GetLogs(IDataProvider dataProvider)
        {
            return ObjectTransformation.
                FillCollection<LogInfo>(dataProvider.
                GetDataReader("Log_GetLogs", null)                
                );
        }

        /// <summary>
        /// Log_DeleteLogs is called with no parameters, so it is not limited to any severity or
        /// category.
        /// </summary>
        public static void DeleteLogs(IDataProvider dataProvider )
        {
            dataProvider.Execute("Log_DeleteLogs", null);
        }

        public static List<LogInfo> GetLogsBySeverity(IDataProvider dataProvider, Severity severity)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The severity's integer value is sent as text; for example, a member with value 3 is
            // sent as "3".
            param.Add("@SeverityId", ((int)severity).ToString());

            return ObjectTransformation.
                FillCollection<LogInfo>(dataProvider.
                GetDataReader("Log_GetLogsBySeverity", param));
        }

        /// <summary>
        /// Add log record to data base
        /// </summary>
        /// <param name="severity">Severity</param>
        /// <param name="category">Category</param>
        /// <param name="message">Text</param>
        /// <param name="stackTrace">Error info</param>
        /// <param name="extendedInfo">Additional info (parameters, for example)</param>
        public static void AddData(IDataProvider dataProvider,
            Severity severity, Category category, string component,
            string message, string extendedInfo, string stackTrace, int? threadId)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();

            // The time is taken when the row is written, so for a queued LogInfo the stored time
            // is the write time, not its TimeTrace.
            param.Add("@TimeTrace", DateTime.UtcNow);
            param.Add("@Severity", (int)severity);
            param.Add("@Component", component);
            param.Add("@Category", (int)category);
            param.Add("@Message", message);
            // Hashes come from string.GetHashCode; a null message or stack trace gives 0 instead
            // of throwing.
            param.Add("@MessageHash", message != null ? message.GetHashCode() : 0);
            param.Add("@StackTrace", stackTrace);            
            param.Add("@StackTraceHash", stackTrace != null ? stackTrace.GetHashCode() : 0);
            param.Add("@ExtendedInfo", extendedInfo);
            // A null threadId is passed into the dictionary as null.
            param.Add("@ThreadId", threadId);

            dataProvider.Execute("Log_AddData", param);            
        }

        /// <summary>
        /// Add log record to data base
        /// </summary>
        /// <param name="logItem">Log item</param>
        public static void AddData(IDataProvider dataProvider, LogInfo logItem)
        {
            // Unpacks the entry field by field; its Id, TimeTrace and IsLocked are not passed on.
            AddData(dataProvider, logItem.Severity, logItem.Category,
                logItem.Component, logItem.Message, logItem.ExtendedInfo,
                logItem.StackTrace, logItem.ThreadId);
        }
    }
}
