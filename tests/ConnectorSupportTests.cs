/*
 * Tests what the back end supplies to hosted app logic: module settings layered across tenant,
 * root and web configuration, a vault scoped to the module, secrets sent with a request, the proxy
 * and whitelist providers, binding of old-style connector calls, user equality and system
 * configuration answers. Each test first calls Backend.Start, sometimes with configuration pairs,
 * and only then reads components through GComponentCatalog.Mediate or a bound call context, so
 * starting must come before mediating. Module settings are written as tenant.json files into the
 * log folder that Start returns. The root folder carries one file and each tenant subfolder can
 * carry its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Telvovio.General;
using Xunit;

namespace Telvovio.Aib.Server.Tests
{
    /// <summary>What the back end hands to the app logic it runs and to the framework.</summary>
    public sealed class ConnectorSupportTests
    {
        /// <summary>
        /// Module attribute shared by the bindings below that target the export utility module.
        /// </summary>
        private static readonly AibModuleAttribute ExportUtility = new AibModuleAttribute(AibModules.ExportUtility, 99, 1);

        /// <summary>
        /// Creates the folder if needed and writes tenant.json with version 1 and a single module
        /// entry named exportutility, whose Parameters list holds the given name/value pairs in
        /// order.
        /// </summary>
        private static void WriteTenantJson(string folder, params (string Name, string Value)[] parameters)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "tenant.json"), JsonConvert.SerializeObject(new
            {
                Version = 1,
                Modules = new[] { new { ModuleName = "exportutility", Parameters = parameters.Select(p => new { p.Name, p.Value }) } },
            }));
        }

        [Fact]
        public void ModuleSettingsComeFromTenantThenRootThenWebConfigThenDefault()
        {
            // Each letter checks one layer: A is set in tenant and root, B in root and web, C only
            // in web and D nowhere.
            string logFolder = Backend.Start(("aibSettings/exportutility/C", "web"), ("aibSettings/exportutility/B", "web"));
            WriteTenantJson(logFolder, ("A", "root"), ("B", "root"));
            WriteTenantJson(Path.Combine(logFolder, "T_1_2"), ("A", "tenant"));
            // Binding to tenant T_1_2 puts the tenant folder's file in front of the root file.
            IGSystemConfiguration settings = new AibSystemConfigurationAppLogicExternal(Backend.CallContext("T_1_2").BindOldRequest(ExportUtility, "Echo"));

            // Expected trace: A takes the tenant value over root, B takes root over web, C comes
            // from web, and D falls through to the default passed in.
            Assert.Equal(new[] { "tenant", "root", "web", "default" }, new[] { "A", "B", "C", "D" }.Select(name => settings.GetSystemParameter(name, "default")));
        }

        [Fact]
        public void ScopedVaultMapsNamesWithUnderscoreThroughTheSettings()
        {
            // A self-signed certificate valid from yesterday to tomorrow is placed in the current
            // user's personal store, so the vault can find it by thumbprint.
            using var key = RSA.Create(2048);
            using X509Certificate2 certificate = new CertificateRequest("CN=aib-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            // The finally block removes the certificate from the store even when an assertion
            // fails.
            try
            {
                string logFolder = Backend.Start();
                // The vault name Sign_Cert is read as a module setting whose value is the
                // thumbprint. Other_Cert has no setting, so its secret must report that it does
                // not exist.
                WriteTenantJson(logFolder, ("Sign_Cert", certificate.Thumbprint));
                IAibCallContext context = Backend.CallContext().BindOldRequest(ExportUtility, "Echo");
                IGSecuredVault vault = new AibScopedVault(new AibSystemConfigurationAppLogicExternal(context), context);

                Assert.Equal(certificate.Thumbprint, vault.GetCertificateSecret("Sign_Cert").Certificate.Thumbprint);
                Assert.False(vault.GetCertificateSecret("Other_Cert").Exists);
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Fact]
        public void RequestSecretsReachTheAppLogicAndLeaveTheLoggedRequest()
        {
            string logFolder = Backend.Start();
            // The request secret is Base64 of a JSON object with a Path and a Secret value.
            string secret = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Path\":\"Api_Password\",\"Secret\":\"s3cr3t\"}"));
            string id = Guid.NewGuid().ToString();

            // The fixed request id lets the logged request file be found by name afterwards.
            Backend.Call(typeof(ITestExportConnector), "Echo", new EchoRequest(), requestId: id, secrets: new[] { secret });

            // The test connector records the secrets it receives. Exactly one must arrive, as a
            // password secret holding the decoded value.
            var received = Assert.IsAssignableFrom<IPasswordSecret>(Assert.Single(TestExportConnector.Secrets));
            Assert.Equal("s3cr3t", received.Secret);
            // The log is searched in every subfolder for the GWSIDS02 profile file of this
            // request, and the Base64 secret must not appear in it.
            string loggedRequest = File.ReadAllText(Directory.GetFiles(logFolder, $"GWSIDS02.Request-{id}-*.json", SearchOption.AllDirectories).Single());
            Assert.DoesNotContain(secret, loggedRequest);
        }

        [Fact]
        public void ProxyFollowsTheProxyTypeAndTheVault()
        {
            Backend.Start();
            // With no proxy settings the factory returns null.
            Assert.Null(GComponentCatalog.Mediate<IGHttpProxyFactory>().CreateWebProxy());

            // The proxy password comes from this environment variable rather than from the Start
            // pairs. The finally block clears it so later starts do not see it.
            Environment.SetEnvironmentVariable("SystemProxyPassword", "pw");
            try
            {
                Backend.Start(("SystemProxyType", "PasswordCredential"), ("SystemProxyUrl", "proxy.test:3128"), ("SystemProxyUserName", "joe"));
                var proxy = (WebProxy)GComponentCatalog.Mediate<IGHttpProxyFactory>().CreateWebProxy();
                // A URL given without a scheme is expected to come out as http.
                Assert.Equal(new Uri("http://proxy.test:3128"), proxy.Address);
                var credential = (NetworkCredential)proxy.Credentials;
                Assert.Equal(("joe", "pw"), (credential.UserName, credential.Password));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SystemProxyPassword", null);
            }

            // In DefaultCredential mode the proxy must hold the process's default credentials
            // object itself, checked by reference.
            Backend.Start(("SystemProxyType", "DefaultCredential"), ("SystemProxyUrl", "proxy.test:3128"));
            Assert.Same(CredentialCache.DefaultCredentials, GComponentCatalog.Mediate<IGHttpProxyFactory>().CreateWebProxy().Credentials);
        }

        [Fact]
        public void WhitelistAllowsListedPrefixesOnlyWhenForbiddenMode()
        {
            Backend.Start();
            // Without a mode setting, any URL is allowed.
            Assert.True(GComponentCatalog.Mediate<IGWhitelistProvider>().IsAllowed("https://any.example/"));

            string whitelist = Path.GetTempFileName();
            // The file holds a commented line, a blank line and two prefixes, one of them without
            // a trailing slash.
            File.WriteAllLines(whitelist, new[] { "#https://comment.example/", "", "https://partner.example/", "https://host.example" });
            Backend.Start(("Mode", "WhiteListForbidden"), ("WhiteList", whitelist));
            IGWhitelistProvider provider = GComponentCatalog.Mediate<IGWhitelistProvider>();

            Assert.True(provider.IsAllowed("https://partner.example/app"));
            Assert.False(provider.IsAllowed("https://other.example/app"));
            Assert.True(provider.IsAllowed("https://host.example/app"));
            // Although host.example was listed without a trailing slash, a longer host name that
            // starts with it is expected to be refused.
            Assert.False(provider.IsAllowed("https://host.example.other.example/app"));
            // A commented line is not an entry.
            Assert.False(provider.IsAllowed("#https://comment.example/app"));
            File.Delete(whitelist);
            // Once the list file is deleted, a check is expected to throw, so the provider depends
            // on the file still being present when it checks.
            Assert.Throws<Exception>(() => provider.IsAllowed("https://partner.example/app"));
        }

        [Fact]
        public void OldConnectorBindsTheModuleChecksTheLicenceAndTracesTheEnd()
        {
            Backend.Start();
            // Binding to the Core module 247.1 must throw GException, which the test name ties to
            // the licence check.
            Assert.Throws<GException>(() => Backend.CallContext().BindOldRequest(new AibModuleAttribute(AibModules.Core, 247, 1), "LoadTenants"));

            IAibCallContext context = Backend.CallContext().BindOldRequest(ExportUtility, "Export");
            // Ending the request is expected to leave a record containing |TRACES| in the app
            // message storage.
            context.EndRequest();

            Assert.Equal(AibModules.ExportUtility, context.Module);
            Assert.Contains(GComponentCatalog.Mediate<IGAppMessageStorage>().LoadAll(), record => record.Contains("|TRACES|"));
        }

        [Fact]
        public void AibUserComparesDomainAndName()
        {
            // Runs of backslashes between domain and name compare the same as a single one.
            Assert.Equal(new AibUser(@"DOM\user"), new AibUser(@"DOM\\\\user"));
            Assert.NotEqual(new AibUser(@"DOM\user"), new AibUser(@"OTHER\user"));
            // A name without a domain differs from the same name with one.
            Assert.NotEqual(new AibUser(@"DOM\user"), new AibUser("user"));
        }

        [Fact]
        public void SystemConfigurationAnswersArchivePathsAndAppSettings()
        {
            string logFolder = Backend.Start();
            // The tenant folder must exist before a context can be bound to it.
            Directory.CreateDirectory(Path.Combine(logFolder, "T_1_2"));
            IAibCallContext context = Backend.CallContext("T_1_2");
            IGSystemConfiguration configuration = GComponentCatalog.Mediate<IGSystemConfiguration>();

            Assert.Equal("GWSIDS02", configuration.GetSystemParameter("Profile", null));
            Assert.Equal("WindowsCertStore", configuration.GetSystemParameter("Vaults", null));
            // Archive-path is the tenant folder plus today's date as yyyy-MM-dd, while
            // Archive-path2 is the log root itself.
            Assert.Equal(Path.Combine(logFolder, "T_1_2", $"{DateTime.Now:yyyy-MM-dd}"), configuration.GetSystemParameter("Archive-path", null));
            Assert.Equal(logFolder, configuration.GetSystemParameter("Archive-path2", null));
            Assert.Equal("AIB-1", configuration.GetSystemParameter("Revize", null));
            Assert.Equal("default", configuration.GetSystemParameter("Missing", "default"));
            context.EndRequest();
        }
    }
}
