// Stand-in for the ERP host's SQL service, which the host hands to the plug-in: each
// connection type is one SQLite database file (limeconfig.db, application.db) in a folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using Microsoft.Data.Sqlite;

namespace ERPIO.AppSDK.Host
{
    public class PluginHost : IPluginHost, ISQLData
    {
        private readonly string _folder;

        public PluginHost(string folder)
        {
            _folder = folder;
        }

        public ISQLData SQLData => this;

        private string DatabasePath(enSQLConnectionType connection) =>
            Path.Combine(_folder, connection == enSQLConnectionType.limeconfig ? "limeconfig.db" : "application.db");

        public void ExecuteCommand(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters)
        {
            using (var con = Open(connection))
            using (var cmd = Command(con, sql, parameters))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public DataSet Select(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters)
        {
            using (var con = Open(connection))
            using (var cmd = Command(con, sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                var tab = new DataTable("Result");
                tab.Load(reader);
                var ds = new DataSet();
                ds.Tables.Add(tab);
                return ds;
            }
        }

        // A new connection per call: the plug-in calls from background tasks too.
        private SqliteConnection Open(enSQLConnectionType connection)
        {
            var con = new SqliteConnection("Data Source=" + DatabasePath(connection));
            con.Open();
            return con;
        }

        private static SqliteCommand Command(SqliteConnection con, string sql, Dictionary<string, object> parameters)
        {
            var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return cmd;
        }
    }
}
