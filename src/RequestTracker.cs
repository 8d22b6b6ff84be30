/*
 * Keeps one row per identificator in an application database table, so GetTable can return an
 * answer that a background call finishes later. Insert creates the row holding "Processing",
 * Update overwrites it with the answer or error text, GetResult reads it, and CleanupOld removes
 * it once it is older than 24 hours. Every method except Insert swallows its own failures.
 */
using System;
using System.Data;
using System.Collections.Generic;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;

namespace e1_ai_documentsprocessing
{
    internal static class RequestTracker
    {
        private const string TableName = "pe1_ai_documentprocessing_requests";

        /// <summary>
        /// Creates the table if it is absent and ignores any error. The UNIQUE constraint on
        /// identificator is what makes a second Insert of the same value fail.
        /// </summary>
        public static void EnsureTable(IPluginHost host)
        {
            try
            {
                host.SQLData.ExecuteCommand(enSQLConnectionType.Application,
                    $"CREATE TABLE IF NOT EXISTS {TableName} (id INTEGER PRIMARY KEY, timestamp TEXT NOT NULL, identificator TEXT NOT NULL UNIQUE, result TEXT, response TEXT)",
                    new Dictionary<string, object>());
            }
            catch { }
        }

        /// <summary>
        /// Timestamps are fixed-width, zero-padded text, so comparing them as strings follows time
        /// order. A row stamped 25 hours ago sorts before the cutoff and is deleted; one stamped 23
        /// hours ago stays. Both sides use local time.
        /// </summary>
        public static void CleanupOld(IPluginHost host)
        {
            try
            {
                host.SQLData.ExecuteCommand(enSQLConnectionType.Application,
                    $"DELETE FROM {TableName} WHERE timestamp < @cutoff",
                    new Dictionary<string, object> { { "@cutoff", DateTime.Now.AddHours(-24).ToString("yyyy-MM-dd HH:mm:ss") } });
            }
            catch { }
        }

        /// <summary>
        /// Returns (null, null) both when no row matches and when the query fails. A column stored
        /// as NULL also reads as null.
        /// </summary>
        public static (string Result, string Response) GetResult(IPluginHost host, string identificator)
        {
            try
            {
                var ds = host.SQLData.Select(enSQLConnectionType.Application,
                    $"SELECT result, response FROM {TableName} WHERE identificator = @identificator",
                    new Dictionary<string, object> { { "@identificator", identificator } });
                if (ds != null && ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    var row = ds.Tables[0].Rows[0];
                    var result = row["result"] != DBNull.Value ? Convert.ToString(row["result"]) : null;
                    var response = row["response"] != DBNull.Value ? Convert.ToString(row["response"]) : null;
                    return (result, response);
                }
            }
            catch { }
            return (null, null);
        }

        /// <summary>
        /// Not wrapped in try, so a duplicate identificator or a database error reaches GetTable.
        /// GetTable then uses GetResult to decide whether to answer "Processing".
        /// </summary>
        public static void Insert(IPluginHost host, string identificator)
        {
            host.SQLData.ExecuteCommand(enSQLConnectionType.Application,
                $"INSERT INTO {TableName} (timestamp, identificator, result) VALUES (@timestamp, @identificator, @result)",
                new Dictionary<string, object> {
                    { "@timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "@identificator", identificator },
                    { "@result", "Processing" }
                });
        }

        /// <summary>
        /// Matches on identificator alone, so it changes nothing if CleanupOld has already removed
        /// the row.
        /// </summary>
        public static void Update(IPluginHost host, string identificator, string result, string response)
        {
            try
            {
                host.SQLData.ExecuteCommand(enSQLConnectionType.Application,
                    $"UPDATE {TableName} SET result = @result, response = @response WHERE identificator = @identificator",
                    new Dictionary<string, object> {
                        { "@result", result },
                        { "@response", response },
                        { "@identificator", identificator }
                    });
            }
            catch { }
        }
    }
}
