/*
 * End-to-end tests of request handling, mostly through Backend.Call: the startup log, a multipart
 * answer from an unlicensed module, refusal of a licensed call without a certificate, refusal of
 * an unlisted referer, and a non-multipart post. Failures are reported through the status code and
 * an x-telvovio-error header with the numeric GAibErrors value, and x-telvovio-id echoes the
 * request id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Telvovio.App.Interface;
using Telvovio.App.Interface.AibCoreConfig;
using Telvovio.App.Interface.GProtocols;
using Telvovio.General;
using Xunit;

namespace Telvovio.Aib.Server.Tests
{
    public sealed class StartTests
    {
        /// <summary>
        /// The error header carries the enum's integer value as decimal text, so the expected
        /// string is built the same way.
        /// </summary>
        private static string Error(GAibErrors error) => ((int)error).ToString();

        [Fact]
        public void StartupPrintsSysinfoInterfacesAndConnectors()
        {
            Backend.Start();

            string[] log = GComponentCatalog.Mediate<IGAppMessageStorage>().LoadAll().ToArray();
            Assert.Contains(log, line => line.Contains("|Sysinfo "));
            Assert.Contains(log, line => line.Contains("|Network interfaces"));
            // Startup must list Core 247.1 with a check mark and must not report its dll missing.
            Assert.Contains(log, line => line.Contains("✅ Core(247.1)"));
            Assert.DoesNotContain(log, line => line.Contains("[Core] dll is not present"));
        }

        [Fact]
        public void UnlicensedModuleCallAnswersMultipart()
        {
            Backend.Start();

            // The export test connector needs no licence, so the call answers 200 with a multipart
            // body whose response part holds the echoed JSON.
            HttpContext context = Backend.Call(typeof(ITestExportConnector), "Echo", new EchoRequest { Text = "hello" });

            Assert.Equal(200, context.Response.StatusCode);
            Assert.StartsWith("multipart/form-data", context.Response.ContentType);
            Assert.Contains("name=response", Backend.Body(context));
            Assert.Contains("\"Text\": \"hello\"", Backend.Body(context));
        }

        [Fact]
        public void LicensedCallWithoutCertificateIsRefusedAndLoggedInTheTenantFolder()
        {
            string logFolder = Backend.Start();
            Directory.CreateDirectory(Path.Combine(logFolder, "A_B_C"));
            Directory.CreateDirectory(Path.Combine(logFolder, "A_B_X"));
            string id = Guid.NewGuid().ToString();

            // A_B_X exists beside A_B_C, so the exact tenant must be picked. The call fails with
            // the event exception and status 500, and AIB.log in the tenant's dated folder must
            // contain the request id in brackets.
            HttpContext context = Backend.Call(typeof(IGAibCoreBase), "LoadTenants", new LoadTenants.Request(), tenant: "A_B_C", requestId: id);

            Assert.Equal(500, context.Response.StatusCode);
            Assert.Equal(Error(GAibErrors.AibEventException), context.Response.Headers["x-telvovio-error"]);
            Assert.Equal(id, context.Response.Headers["x-telvovio-id"]);
            Assert.Contains($" [{id}] ", Backend.ReadUnicode(Path.Combine(logFolder, "A_B_C", $"{DateTime.Now:yyyy-MM-dd}", "AIB.log")));
        }

        [Fact]
        public void WhiteListForbiddenRefusesAnUnlistedReferer()
        {
            string whitelist = Path.GetTempFileName();
            File.WriteAllLines(whitelist, new[] { "https://partner.example/" });
            Backend.Start(("Mode", "WhiteListForbidden"), ("WhiteList", whitelist));

            // Only the referer differs. The allowed call still fails, but with the event exception
            // rather than UnauthorizedAccess, which shows it got past the whitelist.
            HttpContext refused = Backend.Call(typeof(IGAibCoreBase), "LoadTenants", new LoadTenants.Request(), referer: "https://other.example/app");
            HttpContext allowed = Backend.Call(typeof(IGAibCoreBase), "LoadTenants", new LoadTenants.Request(), referer: "https://partner.example/app");

            Assert.Equal(401, refused.Response.StatusCode);
            Assert.Equal(Error(GAibErrors.UnauthorizedAccess), refused.Response.Headers["x-telvovio-error"]);
            Assert.Equal(Error(GAibErrors.AibEventException), allowed.Response.Headers["x-telvovio-error"]);
        }

        [Fact]
        public void NonMultipartPostIsAnUnspecifiedError()
        {
            Backend.Start();
            // A raw context is built and Program.HandleRequest called directly so that the content
            // type can be set to JSON instead of multipart.
            HttpContext context = Backend.NewContext();
            context.Request.ContentType = "application/json";
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{}"));

            Program.HandleRequest(context);

            Assert.Equal(500, context.Response.StatusCode);
            Assert.Equal(Error(GAibErrors.UnspecifiedError), context.Response.Headers["x-telvovio-error"]);
        }
    }
}
