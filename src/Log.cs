/*
 * Records diagnostic messages as rows in a table on the host's limeconfig SQL connection, named
 * after the executing assembly's file. PrepareTable creates the table and WriteLog inserts into
 * it, so PrepareTable has to run first or every insert fails and is discarded unseen. Both methods
 * catch every exception, so logging never interrupts the caller. WriteLog drops INFO rows for a
 * request unless its @verboseLog parameter is true.
 */
using System;
using System.Reflection;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Enums;

namespace e1_ai_documentsprocessing
{
    /// <summary>
    /// Logging helper persisted into p&lt;DLLNAME&gt;_Log table.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Computed once from the assembly file name without its extension, so PrepareTable and
        /// WriteLog address the same table; an assembly file e1_ai_documentsprocessing.dll gives
        /// pe1_ai_documentsprocessing_Log.
        /// </summary>
        public static string LogTableName =
            $"p{System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location)}_Log";

        /// <summary>
        /// Stored as the member's name text, such as "WARNING", in the type column through
        /// ToString.
        /// </summary>
        public enum MessageType
        {
            INFO,
            WARNING,
            ERROR,
            OTHER
        }

        /// <summary>
        /// Creates the log table if it does not exist.
        /// </summary>
        public static void PrepareTable(IPluginHost IHost)
        {
            try
            {
                // The columns match the INSERT in WriteLog, which leaves id for the database to
                // fill and stores created_date as formatted text.
                IHost.SQLData.ExecuteCommand(enSQLConnectionType.limeconfig,
                    $"CREATE TABLE IF NOT EXISTS {LogTableName} (id INTEGER PRIMARY KEY, created_date TEXT NOT NULL, method TEXT NOT NULL, location TEXT NOT NULL, type TEXT NOT NULL, message TEXT NOT NULL)",
                    new System.Collections.Generic.Dictionary<string, object>());
            }
            catch
            {
                // swallow errors
            }
        }

        public static bool IsVerboseLog(PluginRequest1 request)
        {
            string v = Tools.GetParamByNameFromRequestAsString(request, "@verboseLog");
            // Only the value "true", in any letter case and with any surrounding whitespace, turns
            // verbose logging on; a missing, blank or other value such as "1" or "yes" counts as
            // off.
            return !string.IsNullOrWhiteSpace(v) && v.Trim().ToLower() == "true";
        }

        /// <summary>
        /// Writes a log row. When <paramref name="request"/> is provided and verboseLog is not set to "true",
        /// INFO messages are not persisted.
        /// </summary>
        public static void WriteLog(string method, MessageType type, string message, IPluginHost IHost, PluginRequest1 request = null)
        {
            try
            {
                // INFO is filtered only when a request is given, so calls without one, such as
                // those from plugin configuration, always store INFO; WARNING, ERROR and OTHER are
                // never filtered.
                if (request != null && !IsVerboseLog(request) && type == MessageType.INFO)
                {
                    return;
                }
                // Line breaks become spaces so each stored message stays on one line; "a\r\nb"
                // becomes "a  b" with two spaces. A null message throws here, is caught, and
                // nothing is written.
                string sMessage = message.Replace("\r", " ").Replace("\n", " ");
                IHost.SQLData.ExecuteCommand(enSQLConnectionType.limeconfig,
                    $"INSERT INTO {LogTableName} (created_date, method, location, type, message) VALUES (@created_date, @method, @location, @type, @message)",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "@created_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                        { "@method", method },
                        { "@location", System.Reflection.Assembly.GetExecutingAssembly().GetName().Name ?? "" },
                        { "@type", type.ToString() },
                        { "@message", sMessage }
                    });
            }
            catch
            {
                // swallow errors
            }
        }
    }
}
