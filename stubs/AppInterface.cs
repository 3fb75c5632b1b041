// Stand-in for the maker's framework (namespaces Telvovio.App.Interface, .GProtocols and
// .AibCoreConfig): not the real library, only the contracts the back end calls.
using System;
using Newtonsoft.Json;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.App.Interface
{
    public interface IGAppLogicExternal
    {
        GAibPingResponse Ping(GAibPingRequest request);
    }

    [AibModule(AibModules.Core, 247, 1)]
    public interface IGAibCoreBase : IGAppLogicExternal
    {
        LoadLogsResponse LoadLogs(LoadLogsRequest request);
        GetRequestContextResponse GetRequestContext(GetRequestContextRequest request);
        LoadLicenseCertificate.Response LoadLicenseCertificate(LoadLicenseCertificate.Request request);
        AibCoreConfig.LoadConfig.Response LoadConfig(AibCoreConfig.LoadConfig.Request request);
        AibCoreConfig.SaveConfig.Response SaveConfig(AibCoreConfig.SaveConfig.Request request);
        AibCoreConfig.LoadTenants.Response LoadTenants(AibCoreConfig.LoadTenants.Request request);
    }

    public sealed class GAibPingRequest
    {
    }

    public sealed class GAibPingResponse
    {
        public GAibPingResponse(StatusItem[] items)
        {
            Items = items;
        }

        public StatusItem[] Items { get; }

        public sealed class StatusItem
        {
            public StatusItem(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }
            public string Value { get; }
        }
    }

    public sealed class LoadLogsRequest
    {
    }

    public sealed class LoadLogsResponse
    {
        public string[] LogRecords { get; set; }
    }

    public sealed class GetRequestContextRequest
    {
        public string RequestID { get; set; }
        public DateTime EventTime { get; set; }
        public string Tenant { get; set; }
    }

    public sealed class GetRequestContextResponse
    {
        public GetRequestContextResponse(string[] lines, GTransportStreams streams, string[] streamNames)
        {
            Lines = lines;
            Streams = streams;
            StreamNames = streamNames;
        }

        public string[] Lines { get; }

        [JsonIgnore]
        public GTransportStreams Streams { get; }

        public string[] StreamNames { get; }
    }

    public static class LoadLicenseCertificate
    {
        public sealed class Request
        {
        }

        public sealed class Response
        {
            [JsonIgnore]
            public GTransportStreams Streams { get; set; }
        }
    }
}

namespace Telvovio.App.Interface.GProtocols
{
    /// <summary>The error codes sent in the x-telvovio-error header.</summary>
    public enum GAibErrors
    {
        UnspecifiedError = 1,
        UnauthorizedAccess = 2,
        AibEventException = 3,
    }
}

namespace Telvovio.App.Interface.AibCoreConfig
{
    /// <summary>Loads a tenant's tenant.json (empty tenant: the root one).</summary>
    public static class LoadConfig
    {
        public sealed class Request
        {
            public string Tenant { get; set; }
        }

        public sealed class Response
        {
            public string Config { get; set; }
            public int Version { get; set; }
        }
    }

    /// <summary>Saves a tenant's tenant.json text (empty tenant: the root one).</summary>
    public static class SaveConfig
    {
        public sealed class Request
        {
            public string Tenant { get; set; }
            public string Config { get; set; }
        }

        public sealed class Response
        {
            public int Version { get; set; }
            public bool Success { get; set; }
        }
    }

    public static class LoadTenants
    {
        public sealed class Request
        {
        }

        public sealed class Response
        {
            public string[] Tenants { get; set; }
        }
    }
}
