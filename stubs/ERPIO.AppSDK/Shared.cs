// Stand-in for the ERP host's SDK: only the types and members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Data;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;

namespace ERPIO.AppSDK.Shared.Enums
{
    public enum enSQLConnectionType { limeconfig, Application }

    public enum enDataType { VarChar, String, Image, Binary, Double, Number, Boolean }
}

namespace ERPIO.AppSDK.Shared.Models
{
    public class EParams1
    {
        public string ParName { get; set; }
        public enDataType DType { get; set; }
        public string ValName { get; set; }
        public object Val { get; set; }
    }

    public class ParamsObject1
    {
        public List<EParams1> Params { get; set; } = new List<EParams1>();
    }

    public class PluginRequest1
    {
        public Guid PluginGIDModel { get; set; }
        public ParamsObject1 Params { get; set; } = new ParamsObject1();
    }

    public class PluginProvider1
    {
        public Guid PluginGIDModel { get; set; }
        public string PubName { get; set; }
        public string SysName { get; set; }
        public string Description { get; set; }
        public ParamsObject1 AvailableParams { get; set; }
    }
}

namespace ERPIO.AppSDK.Shared.Interfaces
{
    public interface ISQLData
    {
        void ExecuteCommand(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters);
        DataSet Select(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters);
    }

    public interface IPluginHost
    {
        ISQLData SQLData { get; }
    }
}

namespace ERPIO.AppSDK.Shared.Plugins.Interfaces
{
    public interface IgwPlugin1
    {
        List<PluginProvider1> GetAvailableModels(IPluginHost IHost);
        DataSet GetDataTable(PluginRequest1 request, IPluginHost IHost);
        void RunPluginConfiguration(IPluginHost IHost);
        void SetLargeDataTable(PluginRequest1 request, DataTable tab, IPluginHost IHost);
        string PluginVersion { get; }
        Guid PluginGID { get; }
        string PluginName { get; }
        string PluginDescription { get; }
    }
}
