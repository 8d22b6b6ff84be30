using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;

namespace e1_ai_documentsprocessing
{
    /// <summary>
    /// Request parameter access, the result command, and the tables GetDataTable shares across
    /// providers.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Val of the parameter whose ParName matches, ignoring case; null when there is none.
        /// </summary>
        public static object GetParamByNameFromRequest(PluginRequest1 request, string name)
        {
            return request.Params.Params.FirstOrDefault(p => string.Equals(p.ParName, name, StringComparison.OrdinalIgnoreCase))?.Val;
        }

        public static string GetParamByNameFromRequestAsString(PluginRequest1 request, string name)
        {
            var val = GetParamByNameFromRequest(request, name);
            return val == null ? null : Convert.ToString(val);
        }

        /// <summary>
        /// A number, or text that parses with the current culture; otherwise null.
        /// </summary>
        public static double? GetParamByNameFromRequestAsDouble(PluginRequest1 request, string name)
        {
            var val = GetParamByNameFromRequest(request, name);
            if (val is double or float or decimal or int or long or short or byte)
                return Convert.ToDouble(val);
            return double.TryParse(Convert.ToString(val), out var parsed) ? parsed : null;
        }

        public static bool? GetParamByNameFromRequestAsBool(PluginRequest1 request, string name)
        {
            var val = GetParamByNameFromRequest(request, name);
            if (val is bool b)
                return b;
            return bool.TryParse(Convert.ToString(val), out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Whether path, taken from the current folder, stays inside that folder; a document is
        /// read from a file path only then.
        /// </summary>
        public static bool IsInsideCurrentFolder(string path)
        {
            var folder = System.IO.Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal);
        }

        public static bool IsRequestSchemaOnly(PluginRequest1 request)
        {
            return request.Params.Params.Any(p => string.Equals(p.ParName, "__schemaonly", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Runs cmd on the application database with the request parameters, the row's columns
        /// (as @name), @result and @response as SQL parameters; a later one of the same name wins.
        /// </summary>
        public static void ExecuteResultCmd(PluginRequest1 request, IPluginHost host, string cmd, string result, string response, DataRow row = null)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The later entry replaces the earlier one, its name's spelling too (@Result, @result).
            void Set(string name, object value)
            {
                parameters.Remove(name);
                parameters[name] = value;
            }
            foreach (var p in request.Params.Params)
                Set(p.ParName, p.Val);
            if (row != null)
                foreach (DataColumn col in row.Table.Columns)
                    Set(col.ColumnName.StartsWith("@") ? col.ColumnName : "@" + col.ColumnName, row[col]);
            Set("@result", result);
            Set("@response", response);
            host.SQLData.ExecuteCommand(enSQLConnectionType.Application, cmd, parameters);
        }

        /// <summary>
        /// The table returned for an unknown model: the plug-in's name, version and description
        /// and the requested model's id.
        /// </summary>
        public static DataTable CreateDemoDataTable(IgwPlugin1 plugin, PluginRequest1 request)
        {
            var tab = new DataTable("Demo") { Columns = { { "Name", typeof(string) }, { "Value", typeof(string) } } };
            tab.Rows.Add("PluginName", plugin.PluginName);
            tab.Rows.Add("PluginVersion", plugin.PluginVersion);
            tab.Rows.Add("PluginDescription", plugin.PluginDescription);
            tab.Rows.Add("Model", request.PluginGIDModel.ToString());
            return tab;
        }

        /// <summary>
        /// With a non-empty "__search" parameter, keeps the rows in which some cell's text
        /// contains it, ignoring case; otherwise returns tab unchanged.
        /// </summary>
        public static DataTable CustomSearch(PluginRequest1 request, DataTable tab)
        {
            var search = GetParamByNameFromRequestAsString(request, "__search");
            if (tab == null || string.IsNullOrEmpty(search))
                return tab;
            var found = tab.Clone();
            foreach (DataRow row in tab.Rows)
                if (row.ItemArray.Any(cell => Convert.ToString(cell).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                    found.ImportRow(row);
            return found;
        }
    }
}
