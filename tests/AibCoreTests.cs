/*
 * Tests the core interface's calls, with each test first starting its own back end through
 * Backend.Start in a new temporary folder, so tenant folders, files and settings from one test
 * never reach another. Core builds the interface the way a call would get it, for an optional
 * tenant. Tests that need data write it into the log folder that Start returns, or make a real
 * call with Backend.Call, and then read it back through the core. TenantJson builds the tenant
 * configuration text that LoadConfig and SaveConfig compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Telvovio.App.Interface;
using Telvovio.App.Interface.AibCoreConfig;
using Telvovio.General;
using Xunit;

namespace Telvovio.Aib.Server.Tests
{
    /// <summary>AibCore's calls, behind the licence check: AibCore is created as the method invoker creates it.</summary>
    public sealed class AibCoreTests
    {
        /// <summary>
        /// Builds a new instance on each use; a null tenant gives a call context with no tenant
        /// header.
        /// </summary>
        private static IGAibCoreBase Core(string tenant = null) => Backend.Create<IGAibCoreBase>(Backend.CallContext(tenant));

        /// <summary>
        /// The JSON carries a Version and one ExportUtility module with a Url parameter.
        /// Serializing the same arguments twice gives the same text, which lets the config tests
        /// compare whole strings.
        /// </summary>
        private static string TenantJson(int version, string value) => JsonConvert.SerializeObject(new
        {
            Version = version,
            Modules = new[] { new { ModuleName = "ExportUtility", Parameters = new[] { new { Name = "Url", Value = value } } } },
        });

        [Fact]
        public void LoadTenantsListsTheTenantFolders()
        {
            string logFolder = Backend.Start();
            // Two tenant folders. The list is sorted before the comparison because the test does
            // not assert any order.
            Directory.CreateDirectory(Path.Combine(logFolder, "A_B_C"));
            Directory.CreateDirectory(Path.Combine(logFolder, "A_B_X"));

            // The context's tenant is "A_B_C", yet both folders are expected, so the context's
            // tenant does not narrow the list.
            string[] tenants = Core("A_B_C").LoadTenants(new LoadTenants.Request()).Tenants;

            Assert.Equal(new[] { "A_B_C", "A_B_X" }, tenants.OrderBy(t => t));
        }

        [Fact]
        public void GetRequestContextFindsTheLogLinesAndArchivedFilesOfACall()
        {
            string logFolder = Backend.Start();
            Directory.CreateDirectory(Path.Combine(logFolder, "T_1_2"));
            // A fresh GUID as the request id, so this call's log lines can be told apart from any
            // others.
            string id = Guid.NewGuid().ToString();
            Backend.Call(typeof(ITestExportConnector), "Echo", new EchoRequest { Text = "x" }, tenant: "T_1_2", requestId: id);

            GetRequestContextResponse response = Core().GetRequestContext(new GetRequestContextRequest { RequestID = id, EventTime = DateTime.Now, Tenant = "T_1_2" });

            Assert.NotEmpty(response.Lines);
            // Every returned line must hold the id in brackets with a space on each side.
            Assert.All(response.Lines, line => Assert.Contains($" [{id}] ", line));
            // Each stream name is cut at its first '-' and its fixed prefix is stripped; exactly
            // one Request and one Response stream must remain.
            Assert.Equal(new[] { "Request", "Response" }, response.StreamNames.Select(name => name.Split('-')[0]).OrderBy(n => n).Select(n => n.Substring("GWSIDS02.".Length)));
            Assert.All(response.Streams, stream => Assert.True(File.Exists(stream.Path)));
        }

        [Fact]
        public void GetRequestContextErrorAnswers()
        {
            Backend.Start();
            IGAibCoreBase core = Core();

            // Null request gives GNullReferenceException, a missing RequestID gives
            // GArgumentException, and DateTime.MinValue as EventTime gives
            // GArgumentOutOfRangeException.
            Assert.Throws<GNullReferenceException>(() => core.GetRequestContext(null));
            Assert.Throws<GArgumentException>(() => core.GetRequestContext(new GetRequestContextRequest { EventTime = DateTime.Now, Tenant = "T" }));
            Assert.Throws<GArgumentOutOfRangeException>(() => core.GetRequestContext(new GetRequestContextRequest { RequestID = "r", EventTime = DateTime.MinValue, Tenant = "T" }));
            // A blank tenant is not an error: it answers a single line and null streams.
            GetRequestContextResponse noTenant = core.GetRequestContext(new GetRequestContextRequest { RequestID = "r", EventTime = DateTime.Now, Tenant = " " });
            Assert.Single(noTenant.Lines);
            Assert.Null(noTenant.Streams);
        }

        [Fact]
        public void LoadLogsKeepsTheNewestLogAndExceptionRecords()
        {
            // With StorageLogsLimit set to 12, exactly 12 records are expected after the failing
            // call. The Error record with the method tag and the exception text must be among
            // them.
            Backend.Start(("StorageLogsLimit", "12"));
            Backend.Call(typeof(ITestExportConnector), "Echo", new EchoRequest { Fail = true });

            string[] records = Core().LoadLogs(new LoadLogsRequest()).LogRecords;

            Assert.Equal(12, records.Length);
            Assert.Contains(records, record => record.Contains(" Error ") && record.Contains("[ExportUtility.Echo]") && record.Contains("echo failed"));
            // The last record returned is expected to hold BeginRequest.
            Assert.Contains("BeginRequest", records.Last());
        }

        [Fact]
        public void LoadLicenseCertificateAnswersTheRootCertificate()
        {
            string logFolder = Backend.Start();
            // The certificate file is written straight into the log folder that Start returned;
            // LoadLicenseCertificate must answer exactly that one stream with its name and bytes.
            File.WriteAllBytes(Path.Combine(logFolder, "Licencni_certifikat_1.pdf"), new byte[] { 1, 2, 3 });

            var stream = Assert.Single(Core().LoadLicenseCertificate(new LoadLicenseCertificate.Request()).Streams);

            Assert.Equal("Licencni_certifikat_1.pdf", stream.ShortName);
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.ReadAllBytes());
        }

        [Fact]
        public void PingReportsWebConfigHashAndProxyPassword()
        {
            Backend.Start(("SystemProxyType", "PasswordCredential"));
            // Creates a new core for each lookup. Single throws when the named item is missing or
            // appears twice.
            Func<string, string> ping = name => ((IGAppLogicExternal)Core()).Ping(new GAibPingRequest()).Items.Single(i => i.Name == name).Value;

            // The proxy password item reports whether the SystemProxyPassword environment variable
            // is set. The variable is cleared again so it does not reach later tests.
            Environment.SetEnvironmentVariable("SystemProxyPassword", "secret");
            Assert.Equal("true", ping("AIB.SystemProxyPassword"));
            Environment.SetEnvironmentVariable("SystemProxyPassword", null);
            Assert.Equal("false", ping("AIB.SystemProxyPassword"));
            // The expected hash is the base64 SHA-1 of the web.config that Start wrote into
            // BaseFolder.
            Assert.Equal(Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(Path.Combine(Backend.BaseFolder, "web.config")))), ping("AIB.WebConfigHash"));
        }

        [Fact]
        public void LoadConfigAnswersTheTenantConfig()
        {
            string logFolder = Backend.Start();
            Directory.CreateDirectory(Path.Combine(logFolder, "T_1_2"));
            File.WriteAllText(Path.Combine(logFolder, "T_1_2", "tenant.json"), TenantJson(4, "a"));

            LoadConfig.Response response = Core().LoadConfig(new LoadConfig.Request { Tenant = "T_1_2" });

            Assert.Equal(TenantJson(4, "a"), response.Config);
            // The Version comes from the Version field inside the stored JSON, here 4.
            Assert.Equal(4, response.Version);
        }

        [Fact]
        public void SaveConfigWritesTheTenantConfigAndDropsTheCache()
        {
            string logFolder = Backend.Start();
            Directory.CreateDirectory(Path.Combine(logFolder, "T_1_2"));
            // A context bound to an old ExportUtility request (module 99.1, method Echo); settings
            // read the tenant's module parameters through it.
            IAibCallContext context = Backend.CallContext("T_1_2").BindOldRequest(new AibModuleAttribute(AibModules.ExportUtility, 99, 1), "Echo");
            IGSystemConfiguration settings = new AibSystemConfigurationAppLogicExternal(context);

            Core().SaveConfig(new SaveConfig.Request { Tenant = "T_1_2", Config = TenantJson(1, "first") });
            // This read comes before the second save. For the last assert to see "second",
            // SaveConfig must drop any value kept from this read.
            Assert.Equal("first", settings.GetSystemParameter("Url", "default"));
            SaveConfig.Response response = Core().SaveConfig(new SaveConfig.Request { Tenant = "T_1_2", Config = TenantJson(2, "second") });

            Assert.Equal(2, response.Version);
            Assert.Equal(TenantJson(2, "second"), File.ReadAllText(Path.Combine(logFolder, "T_1_2", "tenant.json")));
            Assert.Equal("second", settings.GetSystemParameter("Url", "default"));
        }
    }
}
