// Plays the ERP host: loads the plug-in with the stand-in SQL service on the current folder
// (limeconfig.db, application.db) and calls it as the host does.
//   Example.exe                                    lists the models
//   Example.exe MODEL @name=value ...              GetDataTable, prints the table
//   Example.exe MODEL rows.csv @name=value ...     SetLargeDataTable on the rows, prints them
using System;
using System.Data;
using System.IO;
using System.Linq;
using e1_ai_documentsprocessing;
using ERPIO.AppSDK.Host;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            var host = new PluginHost(Environment.CurrentDirectory);
            IgwPlugin1 plugin = new Plugin();
            plugin.RunPluginConfiguration(host);
            var models = plugin.GetAvailableModels(host);
            if (args.Length == 0)
            {
                foreach (var m in models)
                    Console.WriteLine($"{m.SysName}\t{m.PubName}\t{m.PluginGIDModel}\t{string.Join(" ", m.AvailableParams.Params.Select(p => p.ParName))}");
                return 0;
            }

            var model = models.FirstOrDefault(m => m.SysName == args[0])?.PluginGIDModel ?? Guid.Parse(args[0]);
            var request = new PluginRequest1 { PluginGIDModel = model };
            var csv = args.Length > 1 && !args[1].StartsWith("@") && !args[1].StartsWith("__") ? args[1] : null;
            foreach (var arg in args.Skip(csv == null ? 1 : 2))
            {
                var eq = arg.IndexOf('=');
                if (eq < 0)
                    throw new ArgumentException($"Expected @name=value, got {arg}");
                request.Params.Params.Add(new EParams1 { ParName = arg.Substring(0, eq), Val = arg.Substring(eq + 1) });
            }

            DataTable tab;
            if (csv == null)
            {
                tab = plugin.GetDataTable(request, host).Tables[0];
            }
            else
            {
                tab = ReadCsv(csv);
                plugin.SetLargeDataTable(request, tab, host);
            }
            Print(tab);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // First line the column names; comma-separated, no quoting; every column is text.
    private static DataTable ReadCsv(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
        var tab = new DataTable("Rows");
        foreach (var name in lines[0].Split(','))
            tab.Columns.Add(name, typeof(string));
        foreach (var line in lines.Skip(1))
            tab.Rows.Add(line.Split(','));
        return tab;
    }

    private static void Print(DataTable tab)
    {
        Console.WriteLine(string.Join(" | ", tab.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow row in tab.Rows)
            Console.WriteLine(string.Join(" | ", row.ItemArray.Select(v => v is byte[] b ? $"({b.Length} bytes)" : Convert.ToString(v))));
    }
}
